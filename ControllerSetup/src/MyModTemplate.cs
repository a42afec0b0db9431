using System;
using System.IO;
using System.Text;

/// <summary>
/// Creates a MyMod 1.0.0 mod at install time instead of shipping one: it depends on the installed
/// Fate of the Galaxy 2, so the version has to match that installation.
/// </summary>
internal static class MyModTemplate
{
    /// <summary>
    /// The FSO_2601SDL3 &gt;=26.0.1-1 dependency matches the engine folder FindEngine uses once
    /// MyMod exists. FotG_2 &gt;=2.0.2 matches the release HasFotG2 checks for.
    /// </summary>
    private const string Json = "{\r\n  \"mod_source\": \"nebula\",\r\n  \"installed\": true,\r\n  \"id\": \"MyMod\",\r\n  \"title\": \"MyMod\",\r\n  \"type\": \"mod\",\r\n  \"parent\": \"FotG_2\",\r\n  \"version\": \"1.0.0\",\r\n  \"private\": true,\r\n  \"stability\": null,\r\n  \"description\": \"\",\r\n  \"notes\": \"\",\r\n  \"logo\": null,\r\n  \"tile\": null,\r\n  \"banner\": null,\r\n  \"release_thread\": null,\r\n  \"videos\": [],\r\n  \"screenshots\": [],\r\n  \"attachments\": [],\r\n  \"first_release\": null,\r\n  \"last_update\": null,\r\n  \"cmdline\": \"\",\r\n  \"mod_flag\": [\r\n    \"MyMod\",\r\n    \"FotG_2\"\r\n  ],\r\n  \"dev_mode\": true,\r\n  \"custom_build\": null,\r\n  \"owners\": null,\r\n  \"packages\": [\r\n    {\r\n      \"name\": \"core\",\r\n      \"notes\": \"\",\r\n      \"status\": \"required\",\r\n      \"dependencies\": [\r\n        {\r\n          \"id\": \"FotG_2\",\r\n          \"version\": \">=2.0.2\",\r\n          \"packages\": []\r\n        },\r\n        {\r\n          \"id\": \"FSO_2601SDL3\",\r\n          \"version\": \">=26.0.1-1\",\r\n          \"packages\": []\r\n        }\r\n      ],\r\n      \"environment\": null,\r\n      \"folder\": \"core\",\r\n      \"is_vp\": false,\r\n      \"files\": [],\r\n      \"filelist\": [],\r\n      \"executables\": [],\r\n      \"check_notes\": null,\r\n      \"isEnabled\": true\r\n    }\r\n  ]\r\n}";

    // Only players with Fate of the Galaxy 2 installed need a MyMod of their own.
    internal static bool HasFotG2(string root)
    {
        return File.Exists(Path.Combine(GameLayout.Library(root), "FotG_2", "FotG_2-2.0.2", "mod.json"));
    }

    internal static bool Ensure(string root, Action<string> log)
    {
        // An existing MyMod is never overwritten, and a repeat call does nothing and returns
        // false.
        if (GameInstall.HasMyMod(root) || !HasFotG2(root)) return false;
        string folder = Path.Combine(GameLayout.Library(root), "FotG_2", "MyMod-1.0.0");
        Directory.CreateDirectory(Path.Combine(folder, "core", "data"));
        // mod.json is written with CRLF line endings and no byte order mark.
        File.WriteAllText(Path.Combine(folder, "mod.json"), Json.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            new UTF8Encoding(false));
        // Logged only after the write succeeds; a failed write throws before this.
        log("Created MyMod 1.0.0 for Fate of the Galaxy 2 in your library (Knossos lists it as a private mod).");
        return true;
    }
}
