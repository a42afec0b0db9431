/*
 * Works out where a chosen game folder keeps its Knossos mod library and FreeSpace Open
 * preferences. A folder counts as portable when it holds kn_portable, and as a library itself when
 * it holds bin, FotG_R or FotG_2. LibraryRel, Library, Rel and Prefs all branch on these two
 * checks, so a portable folder or an unrecognized one resolves to kn_portable\Library.
 * KnossosLibrary reads the library path Knossos has saved, and WhatIsWrong uses it to explain a
 * rejected folder.
 */
using System;
using System.IO;
using System.Text;

static class GameLayout {
    internal static bool Portable(string root) { return Directory.Exists(Path.Combine(root, "kn_portable")); }
    internal static bool LooksLikeLibrary(string folder) {
        // Any file-system exception, such as one from a malformed path, counts as not a library.
        try { return Directory.Exists(Path.Combine(folder, "bin")) || Directory.Exists(Path.Combine(folder, "FotG_R")) || Directory.Exists(Path.Combine(folder, "FotG_2")); }
        catch { return false; }
    }
    internal static bool Valid(string root) { return Portable(root) || LooksLikeLibrary(root); }
    // "" when the path itself is the library (portable game root or a custom library); else "kn_portable\\Library".
    internal static string LibraryRel(string root) { return (Portable(root) || !LooksLikeLibrary(root)) ? "kn_portable\\Library" : ""; }
    /// <summary>
    /// Example: a portable root C:\G gives C:\G\kn_portable\Library, while a folder holding FotG_2
    /// but no kn_portable is returned unchanged.
    /// </summary>
    internal static string Library(string root) { string rel = LibraryRel(root); return rel.Length == 0 ? root : Path.Combine(root, rel); }
    internal static string Rel(string root, string insideLibrary) {
        string rel = LibraryRel(root);
        // Joins with a backslash, so for a portable root FotG_R\x becomes
        // kn_portable\Library\FotG_R\x, and for a plain library folder it stays FotG_R\x.
        return rel.Length == 0 ? insideLibrary : rel + "\\" + insideLibrary;
    }
    internal static string Prefs(string root) {
        // Uses the same test as LibraryRel, so portable or unrecognized folders keep preferences
        // under kn_portable. Only a plain library folder falls through to the environment
        // variable, and then to the per-user AppData location.
        if (Portable(root) || !LooksLikeLibrary(root)) { return Path.Combine(root, "kn_portable", "HardLightProductions", "FreeSpaceOpen"); }
        string fso = Environment.GetEnvironmentVariable("FSO_PREFERENCES_PATH");
        if (!string.IsNullOrEmpty(fso)) { return fso; }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HardLightProductions", "FreeSpaceOpen");
    }
    internal static string KnossosLibrary() {
        try {
            // The settings file is looked for first directly in AppData\KnossosNET, then in the
            // first subfolder there that has its own settings.json.
            string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KnossosNET", "settings.json");
            if (!File.Exists(settings)) {
                string[] subfolders = Directory.Exists(Path.GetDirectoryName(settings)) ? Directory.GetDirectories(Path.GetDirectoryName(settings)) : new string[0];
                foreach (string subfolder in subfolders) {
                    if (File.Exists(Path.Combine(subfolder, "settings.json"))) { settings = Path.Combine(subfolder, "settings.json"); break; }
                }
            }
            if (!File.Exists(settings)) { return ""; }
            string json = File.ReadAllText(settings);
            // A hand-rolled scan rather than a JSON parser: it takes the first "base_path" key and
            // the quoted string value after it.
            int i = json.IndexOf("\"base_path\"", StringComparison.Ordinal);
            if (i < 0) { return ""; }
            // If no colon follows, IndexOf gives -1 and i becomes 0, which the i > 0 checks below
            // turn into an empty result.
            i = json.IndexOf(':', i) + 1;
            while (i > 0 && i < json.Length && char.IsWhiteSpace(json[i])) { i++; }
            if (i <= 0 || i >= json.Length || json[i] != '"') { return ""; }
            StringBuilder path = new StringBuilder();
            for (int k = i + 1; k < json.Length && json[k] != '"'; k++) {
                // A backslash makes the next character literal, so the JSON text C:\\Games yields
                // C:\Games, and an escaped quote does not end the value.
                if (json[k] == '\\' && k + 1 < json.Length) { k++; }
                path.Append(json[k]);
            }
            return path.ToString();
        } catch { return ""; }
    }
    internal static string WhatIsWrong(string root) {
        // Detects the Knossos app folder by its executable, with or without .exe, only to choose
        // the wording of the message.
        bool app = File.Exists(Path.Combine(root, "Knossos.NET.exe")) || File.Exists(Path.Combine(root, "Knossos.NET"));
        string lib = KnossosLibrary();
        return (app ? "This looks like the Knossos app folder, not the game library. " :
            "This folder has no kn_portable folder and does not look like a Knossos library. ") +
            "Choose the folder that holds the Fate of the Galaxy mod folders (FotG_R or FotG_2) and bin: the folder that contains kn_portable (portable Knossos), or your Knossos library folder (in Knossos, Settings shows it; the default is Documents\\Freespace2-mods)." +
            (lib.Length > 0 ? " Knossos reports your library as " + lib + "." : "");
    }
}
