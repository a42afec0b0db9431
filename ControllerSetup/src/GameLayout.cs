/*
 * Works out where the Knossos library and the FSO preferences live for a root folder the user
 * picked. Two layouts are accepted. A portable root contains kn_portable, and its library is
 * kn_portable\Library. A plain library root itself holds bin, FotG_R or FotG_2. Portable wins when
 * both apply. KnossosLibrary and WhatIsWrong only build advice text for a root that fails Valid.
 */
using System;
using System.IO;
using System.Text;

internal static class GameLayout
{
    internal static bool Portable(string root)
    {
        return Directory.Exists(Path.Combine(root, "kn_portable"));
    }

    internal static bool LooksLikeLibrary(string folder)
    {
        try
        {
            // Any one of the three folders is enough. An exception counts as not a library.
            return Directory.Exists(Path.Combine(folder, "bin"))
                || Directory.Exists(Path.Combine(folder, "FotG_R"))
                || Directory.Exists(Path.Combine(folder, "FotG_2"));
        }
        catch { return false; }
    }

    internal static bool Valid(string root)
    {
        return Portable(root) || LooksLikeLibrary(root);
    }

    internal static string LibraryRel(string root)
    {
        // Also returns the portable path for a root that matches neither layout.
        if (!Portable(root) && LooksLikeLibrary(root)) return "";
        return "kn_portable\\Library";
    }

    internal static string Library(string root)
    {
        string rel = LibraryRel(root);
        return rel.Length != 0 ? Path.Combine(root, rel) : root;
    }

    internal static string Rel(string root, string insideLibrary)
    {
        string rel = LibraryRel(root);
        // Joins with a backslash. With "bin", a portable root gives "kn_portable\Library\bin" and
        // a library root gives "bin".
        return rel.Length != 0 ? rel + "\\" + insideLibrary : insideLibrary;
    }

    internal static string Prefs(string root)
    {
        // A portable or unrecognised root keeps preferences inside kn_portable. Otherwise
        // FSO_PREFERENCES_PATH is used when it is set, with the per-user AppData folder as the
        // fallback.
        if (Portable(root) || !LooksLikeLibrary(root))
            return Path.Combine(root, "kn_portable", "HardLightProductions", "FreeSpaceOpen");
        string env = Environment.GetEnvironmentVariable("FSO_PREFERENCES_PATH");
        if (!string.IsNullOrEmpty(env)) return env;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HardLightProductions", "FreeSpaceOpen");
    }

    // The library folder Knossos.NET has in its settings, or "" when none is found.
    internal static string KnossosLibrary()
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KnossosNET");
            string settings = Path.Combine(folder, "settings.json");
            // If no settings.json sits at the top, the first subfolder that has one is used.
            if (!File.Exists(settings) && Directory.Exists(folder))
            {
                foreach (string sub in Directory.GetDirectories(folder))
                {
                    if (File.Exists(Path.Combine(sub, "settings.json")))
                    {
                        settings = Path.Combine(sub, "settings.json");
                        break;
                    }
                }
            }
            if (!File.Exists(settings)) return "";
            string text = File.ReadAllText(settings);
            int key = text.IndexOf("\"base_path\"", StringComparison.Ordinal);
            if (key < 0) return "";
            // A missing colon makes IndexOf return -1 and pos 0, and the pos > 0 guards then
            // return "".
            int pos = text.IndexOf(':', key) + 1;
            while (pos > 0 && pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            if (pos <= 0 || pos >= text.Length || text[pos] != '"') return "";
            StringBuilder value = new StringBuilder();
            for (int i = pos + 1; i < text.Length && text[i] != '"'; i++)
            {
                // A backslash makes the next character literal. So "C:\\Games" yields C:\Games,
                // and an escaped quote does not end the value.
                if (text[i] == '\\' && i + 1 < text.Length) i++;
                value.Append(text[i]);
            }
            return value.ToString();
        }
        catch { return ""; }
    }

    internal static string WhatIsWrong(string root)
    {
        // Both the Windows and the extensionless app name count as the app folder.
        bool appFolder = File.Exists(Path.Combine(root, "Knossos.NET.exe")) || File.Exists(Path.Combine(root, "Knossos.NET"));
        string library = KnossosLibrary();
        return (appFolder ? "This looks like the Knossos app folder, not the game library. "
                          : "This folder has no kn_portable folder and does not look like a Knossos library. ")
            + "Choose the folder that holds the Fate of the Galaxy mod folders (FotG_R or FotG_2) and bin: the folder that contains kn_portable (portable Knossos), or your Knossos library folder (in Knossos, Settings shows it; the default is Documents\\Freespace2-mods)."
            + (library.Length > 0 ? " Knossos reports your library as " + library + "." : "");
    }
}
