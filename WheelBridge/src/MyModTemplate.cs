/*
 * Adds a private dev-mode MyMod to the player's Knossos library when Fate of the Galaxy 2 version
 * 2.0.2 is installed and GameInstall reports no MyMod yet. Ensure places it next to FotG_2 under
 * GameLayout.Library, creating the core\data folder and writing the embedded mod.json.
 */
using System;
using System.IO;
using System.Text;

// Creates the private dev-mode MyMod for Fate of the Galaxy 2 in the player's library.
static class MyModTemplate {
    // mod.json of a private dev-mode mod depending on FotG_2 and the SDL3 engine build.
    const string Json = "{\r\n  \"mod_source\": \"nebula\",\r\n  \"installed\": true,\r\n  \"id\": \"MyMod\",\r\n  \"title\": \"MyMod\",\r\n  \"type\": \"mod\",\r\n  \"parent\": \"FotG_2\",\r\n  \"version\": \"1.0.0\",\r\n  \"private\": true,\r\n  \"stability\": null,\r\n  \"description\": \"\",\r\n  \"notes\": \"\",\r\n  \"logo\": null,\r\n  \"tile\": null,\r\n  \"banner\": null,\r\n  \"release_thread\": null,\r\n  \"videos\": [],\r\n  \"screenshots\": [],\r\n  \"attachments\": [],\r\n  \"first_release\": null,\r\n  \"last_update\": null,\r\n  \"cmdline\": \"\",\r\n  \"mod_flag\": [\r\n    \"MyMod\",\r\n    \"FotG_2\"\r\n  ],\r\n  \"dev_mode\": true,\r\n  \"custom_build\": null,\r\n  \"owners\": null,\r\n  \"packages\": [\r\n    {\r\n      \"name\": \"core\",\r\n      \"notes\": \"\",\r\n      \"status\": \"required\",\r\n      \"dependencies\": [\r\n        {\r\n          \"id\": \"FotG_2\",\r\n          \"version\": \">=2.0.2\",\r\n          \"packages\": []\r\n        },\r\n        {\r\n          \"id\": \"FSO_2601SDL3\",\r\n          \"version\": \">=26.0.1-1\",\r\n          \"packages\": []\r\n        }\r\n      ],\r\n      \"environment\": null,\r\n      \"folder\": \"core\",\r\n      \"is_vp\": false,\r\n      \"files\": [],\r\n      \"filelist\": [],\r\n      \"executables\": [],\r\n      \"check_notes\": null,\r\n      \"isEnabled\": true\r\n    }\r\n  ]\r\n}";

    /// <summary>
    /// Checks one exact version folder, FotG_2-2.0.2, so another installed FotG_2 version does not
    /// count.
    /// </summary>
    internal static bool HasFotG2(string root) { return File.Exists(Path.Combine(GameLayout.Library(root), "FotG_2", "FotG_2-2.0.2", "mod.json")); }

    /// <summary>
    /// Returns true only when it created the mod. An existing MyMod or a missing FotG_2 returns
    /// false without writing or logging.
    /// </summary>
    internal static bool Ensure(string root, Action<string> log) {
        if (GameInstall.HasMyMod(root) || !HasFotG2(root)) { return false; }
        string dir = Path.Combine(GameLayout.Library(root), "FotG_2", "MyMod-1.0.0");
        // Creating core\data also creates MyMod-1.0.0 itself, so the mod.json write below has its
        // folder.
        Directory.CreateDirectory(Path.Combine(dir, "core", "data"));
        // CRLF is first collapsed to LF and then every LF expanded, so the file has CRLF
        // throughout. It is written as UTF-8 without a byte order mark.
        File.WriteAllText(Path.Combine(dir, "mod.json"), Json.Replace("\r\n", "\n").Replace("\n", "\r\n"), new UTF8Encoding(false));
        log("Created MyMod 1.0.0 for Fate of the Galaxy 2 in your library (Knossos lists it as a private mod).");
        return true;
    }
}
