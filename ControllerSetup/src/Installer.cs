/*
 * Installs the gamepad wheel add-on into a chosen game folder by one of two paths. Run first calls
 * MyModTemplate.Ensure when no supported release has a manifest, then hands a game with a MyMod
 * folder to InstallMyMod. Otherwise it checks the version, engine, manifest, running processes,
 * control layout and pilots, and then picks a joystick and its stick axes. It replaces the add-on
 * folder while keeping the user's Lua config table, writes the generated control preset, and then
 * backs up and copies the launchers. InstallMyMod merges a control table onto the game's own and
 * copies files one at a time, backing up each target and rolling all of them back on any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class Installer
{
    /// <summary>
    /// Ordered newest first: when no version is requested, Run takes the first entry whose release
    /// folder holds mod.json, so the newest installed supported release wins.
    /// </summary>
    public static readonly string[] SupportedVersions = new[] { "1.1.3", "1.1.2", "1.1.1", "1.1.0" };
    /// <summary>
    /// Launchers copied from the package root into the game root; Run's last log lines treat the
    /// first as the play launcher and the second as the configure launcher.
    /// </summary>
    private static readonly string[] LauncherNames = new[]
    {
        "Play with Gamepad Wheel.exe", "Configure Gamepad Wheel.exe", "Play with Gamepad Wheel VR.exe"
    };
    /// <summary>
    /// Older launcher scripts: they are backed up along with the current launchers and deleted once
    /// the new launchers are in place.
    /// </summary>
    private static readonly string[] LegacyNames = new[]
    {
        "Play with Gamepad Wheel.cmd", "Configure Gamepad Wheel.cmd"
    };
    /// <summary>
    /// Passing false leaves out the byte order mark, so every text file written with this encoding
    /// starts directly with its content.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

    /// <summary>
    /// Local time down to the millisecond, largest field first, so backup folder names sort in time
    /// order; two calls in the same millisecond return the same name.
    /// </summary>
    private static string Stamp()
    {
        return DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
    }

    /// <summary>
    /// Release folder for one version inside the game library; for example, version 1.1.3 maps to
    /// FotG_R\FotG_R-1.1.3 under GameLayout.Library(root).
    /// </summary>
    private static string Release(string root, string version)
    {
        return Path.Combine(GameLayout.Library(root), "FotG_R", "FotG_R-" + version);
    }

    /// <summary>
    /// Each refusal is thrown as an InstallException with a message meant for the user; log and
    /// warn are callbacks for progress and non-fatal notices. All the checks run before the first
    /// backup or write of the add-on folder.
    /// </summary>
    public static void Run(InstallOptions o, Action<string> log, Action<string> warn)
    {
        // Trailing backslashes are trimmed so the later prefix checks can append exactly one
        // separator; for example, C:\Games\ becomes C:\Games.
        string root = Path.GetFullPath(o.GameRoot).TrimEnd('\\');
        if (!SupportedVersions.Any(v => File.Exists(Path.Combine(Release(root, v), "mod.json"))))
            MyModTemplate.Ensure(root, log);
        // A game with a MyMod folder is a standalone install.
        if (GameInstall.HasMyMod(root)) { InstallMyMod(o, root, log); return; }
        // Oldest to newest for messages: 1.1.0, 1.1.1, 1.1.2, 1.1.3.
        string levels = String.Join(", ", SupportedVersions.Reverse().ToArray());
        // Set only when an unsupported requested version is accepted through the override; it
        // later drives the warning and the version-override.txt marker.
        bool overridden = false;
        string version = o.GameVersion;
        // An explicit version must be supported or overridden, and in both cases its release must
        // exist; there is no fallback to another version.
        if (!String.IsNullOrEmpty(version))
        {
            if (!SupportedVersions.Contains(version))
            {
                if (!o.OverrideVersionCheck)
                    throw new InstallException("Fate of the Galaxy " + version + " is not supported by this build (supported: " + levels + "). Use the version override to install anyway; compatibility cannot be guaranteed.");
                overridden = true;
            }
            if (!File.Exists(Path.Combine(Release(root, version), "mod.json")))
                throw new InstallException("Fate of the Galaxy " + version + " was not found in this game folder.");
        }
        else
            version = SupportedVersions.FirstOrDefault(v => File.Exists(Path.Combine(Release(root, v), "mod.json")));
        // Null only in the auto-detect branch, when none of the supported releases has a manifest;
        // the layout diagnosis is added only if GameLayout.Valid rejects the root.
        if (version == null)
            throw new InstallException("Select a complete Fate of the Galaxy " + levels + " Windows installation (the folder containing kn_portable, or your Knossos library folder)." + (GameLayout.Valid(root) ? "" : " " + GameLayout.WhatIsWrong(root)));
        if (overridden)
            warn("VERSION CHECK OVERRIDDEN: Fate of the Galaxy " + version + " is not on this build's supported list (" + levels + "). Compatibility cannot be guaranteed until Flight Control is updated for this version.");
        // The engine is looked up per version; its Sdl3 flag selects the probe, where the axis map
        // comes from, and the sdl2/sdl3 label written to engine-axes.txt.
        EngineInfo engine = GameInstall.FindEngine(root, version);
        if (engine == null)
            throw new InstallException("Fate of the Galaxy " + version + " was found, but not its FSO engine in the game library's bin folder. Launch the game once from Knossos so it installs the engine, then try again.");
        string sdlName = engine.Sdl3 ? "sdl3" : "sdl2";
        log("Engine: " + engine.Label);
        // Raises the serializer's length limit to 16 * 1024 * 1024 characters so a large manifest
        // is not rejected.
        var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        var manifest = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Release(root, version), "mod.json")));
        // The manifest's version field, converted to a string, must exactly equal the version
        // taken from the folder name.
        if (manifest == null
            || !manifest.ContainsKey("version")
            || Convert.ToString(manifest["version"]) != version)
            throw new InstallException("The FotG_R-" + version + " manifest reports a different version. Repair the game in Knossos first.");
        log("Fate of the Galaxy " + version + " found.");
        // Running matches by prefix, so any process whose name starts with fs2_open counts.
        if (Running("fs2_open"))
            throw new InstallException("Close Fate of the Galaxy before installing the command wheel.");
        if (Running("ControllerSetup") || Running("WheelBridge"))
            throw new InstallException("Close the Gamepad Wheel settings app and controller bridge before installing or repairing.");
        // This Flight Control build hand-writes the v1.1.x control table: refuse a layout it does not
        // recognise rather than install a controller layout scrambled by matching by position alone.
        try { Presets.Build(root, version, Presets.Sdl3Axes); }
        catch (Exception ex) { throw new InstallException("The control defaults of Fate of the Galaxy " + version + " are not in a layout Flight Control recognises, so nothing was changed. Wait for a Flight Control update for this version. Details: " + ex.Message); }
        // Pilots and the settings ini files live under data inside the preferences folder from
        // GameLayout.Prefs.
        string prefs = Path.Combine(GameLayout.Prefs(root), "data");
        // These pilot checks are skipped under the same option that skips the helper's
        // --reserve-wheel run near the end.
        if (!o.SkipPilotReservation)
        {
            string players = Path.Combine(prefs, "players");
            if (!Directory.Exists(players) || !File.Exists(Path.Combine(prefs, "FotG_R_settings.ini")))
                throw new InstallException("Run Fate of the Galaxy once, create a pilot, then close it before installing the wheel.");
            // A pilot file counts as native when its JSON parses to an object whose version field
            // converts to the integer 4; unreadable or malformed files just don't count and do not
            // stop the install.
            bool native = Directory.GetFiles(players, "*.json").Any(f =>
            {
                try
                {
                    var p = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(File.ReadAllText(f));
                    return p != null && p.ContainsKey("version") && Convert.ToInt32(p["version"]) == 4;
                }
                catch { return false; }
            });
            if (!native)
                throw new InstallException("No native version-4 pilot was found. Run the game, create a pilot, then close it before installing the wheel.");
        }
        // Package layout: add-on files sit under FotG_Gamepad_Wheel and launchers at the package
        // root; every required file is checked before anything is replaced.
        string pkg = o.PackageRoot;
        string source = Path.Combine(pkg, "FotG_Gamepad_Wheel");
        foreach (string path in new[] { "WheelBridge.exe", @"ControllerSetup\ControllerSetup.exe", @"data\tables\lua\zzz_fotg_wheel-sct.lua", @"data\tables\lua\zz_fotg_wheel_config-sct.lua", @"data\tables\zzz_fotg_wheel-hdg.tbm" })
            if (!File.Exists(Path.Combine(source, path))) throw new InstallException("Package is incomplete: " + path);
        foreach (string name in LauncherNames)
            if (!File.Exists(Path.Combine(pkg, name))) throw new InstallException("Package is incomplete: " + name);

        // The settings ini is read once here; config stays null when the file is absent, and that
        // later selects writing a fresh [Input] section.
        string settings = Path.Combine(prefs, "GamepadMods_settings.ini");
        string config = File.Exists(settings) ? File.ReadAllText(settings) : null;
        // Accepts only a whole line XInputSlot = 0 to 3, case-insensitive and with spaces allowed
        // around the equals sign; for example, 'XInputSlot = 2' gives 2. Anything else leaves
        // preferredSlot at -1, meaning no saved slot.
        var slotMatch = Regex.Match(config ?? "", @"(?im)^XInputSlot\s*=\s*([0-3])\s*$");
        int preferredSlot = slotMatch.Success ? int.Parse(slotMatch.Groups[1].Value) : -1;
        // Value of the first Joystick= line, trimmed, or empty; it is compared with the newly
        // built selection to decide whether the ini must be rewritten.
        string joystick = config != null ? Regex.Match(config, @"(?im)^Joystick\s*=[ \t]*([^\r\n]+)").Groups[1].Value.Trim() : "";
        string axisState = Path.Combine(root, "GamepadMods", "FotG_Gamepad_Wheel", "engine-axes.txt");
        // Previous install's record, of the form 'sdl2 MAP' or 'sdl3 MAP' as written near the end
        // of Run.
        string priorAxisState = File.Exists(axisState) ? File.ReadAllText(axisState).Trim() : "";
        // SDL3 builds keep this default map; only the SDL2 path can replace it.
        string axisMap = Presets.Sdl3Axes;   // engine-native default for an SDL3 build
        List<SdlPad> pads;
        if (engine.Sdl3)
        {
            pads = SdlProbe.Sdl3(Path.GetDirectoryName(engine.Exe));
        }
        else
        {
            // SDL2 needs axis indices resolved per controller, so analogue triggers never drive the
            // flight sticks; the probe also reports whether it actually found the sticks.
            pads = SdlProbe.Sdl2(Path.GetDirectoryName(engine.Exe));
            // Reuses the previous SDL2 map when no controller gets chosen below; a prior sdl3
            // record, or a map with characters other than letters, underscores and commas, falls
            // back to the SDL3 default.
            var priorMap = Regex.Match(priorAxisState, @"^sdl2 (?<map>[A-Z_,]+)$", RegexOptions.IgnoreCase);
            axisMap = priorMap.Success ? priorMap.Groups["map"].Value : Presets.Sdl3Axes;
        }
        string pick = null;
        SdlPad chosen = null;
        // With no saved slot, a single pad is taken as is, and among several pads the first whose
        // name mentions XInput, Controller or Gamepad is taken. With a saved slot, only the pad
        // reporting that player index qualifies.
        if (pads.Count > 0)
        {
            chosen = preferredSlot < 0
                ? (pads.Count == 1 ? pads[0] : pads.FirstOrDefault(d => Regex.IsMatch(d.Name ?? "", @"XInput|Controller|Gamepad", RegexOptions.IgnoreCase)))
                : pads.FirstOrDefault(d => d.PlayerIndex == preferredSlot);
            if (chosen == null)
            {
                // A missing match is fatal unless a slot was saved and a Joystick line exists; in
                // that case the line is kept as the pick, which equals joystick, so the ini is
                // left untouched.
                if (preferredSlot < 0 || String.IsNullOrEmpty(joystick))
                    throw new InstallException("Multiple joysticks were found. Select the active gamepad in Hangar Bay (Service > Choose controller).");
                warn("The saved controller for XInput slot " + preferredSlot + " is unavailable; its FSO joystick selection was preserved.");
                pick = joystick;
            }
            else
            {
                // Selection in JSON form; for example, guid abc and id 0 give
                // {"guid":"abc","id":0}.
                pick = "{\"guid\":\"" + chosen.Guid + "\",\"id\":" + chosen.Id + "}";
                if (!engine.Sdl3)
                {
                    // On SDL2 the chosen pad's own axis map replaces the prior or default map;
                    // Detected being false means that map is an assumed layout.
                    axisMap = chosen.AxisMap;
                    if (!chosen.Detected)
                        warn("The sticks of " + chosen.Name + " could not be told apart from its triggers; the common Xbox layout was assumed. Check the axes in flight.");
                }
            }
        }
        else if (config == null || !Regex.IsMatch(config, @"(?im)^Joystick\s*=")) throw new InstallException("Connect the gamepad and run Install / Repair again so the engine can identify its flight axes.");
        else warn("No connected gamepad was found. Existing joystick selection was kept; run Install / Repair with the gamepad connected before testing flight.");
        // The ini is rewritten only when a new selection differs from the saved one, and the old
        // ini is first copied into a timestamped folder next to the data folder.
        if (pick != null && pick != joystick)
        {
            string backupPad = Path.Combine(prefs, "..", "ControllerSetupBackups", Stamp() + "-before-wheel-profile");
            Directory.CreateDirectory(backupPad);
            if (config != null) File.Copy(settings, Path.Combine(backupPad, "GamepadMods_settings.ini"), true);
            // Replaces every existing Joystick line, or else inserts one after an [Input] header,
            // or else appends a new [Input] section; with no file at all, a minimal ini is
            // written. A $ is doubled because Regex.Replace reads $ in a replacement as a group
            // reference.
            string replacement = config == null ? "[Input]\r\nJoystick=" + pick + "\r\n"
                : Regex.IsMatch(config, @"(?im)^Joystick\s*=")
                    ? Regex.Replace(config, @"(?im)^Joystick\s*=[^\r\n]*", "Joystick=" + pick.Replace("$", "$$"))
                    : Regex.IsMatch(config, @"(?im)^\[Input\][ \t]*\r?$")
                        ? Regex.Replace(config, @"(?im)^(\[Input\][ \t]*\r?\n)", "$1Joystick=" + pick.Replace("$", "$$") + "\r\n")
                        : config.TrimEnd() + "\r\n\r\n[Input]\r\nJoystick=" + pick + "\r\n";
            File.WriteAllText(settings, replacement, Utf8NoBom);
            log("Selected " + sdlName.ToUpperInvariant() + " joystick: " + chosen.Name + " (" + chosen.Guid + ")");
        }
        // Add-on destination; its parent GamepadMods folder also holds the timestamped backups of
        // earlier installs.
        string dst = Path.Combine(root, "GamepadMods", "FotG_Gamepad_Wheel");
        string modRoot = Path.GetDirectoryName(dst);
        Directory.CreateDirectory(modRoot);
        string table = Path.Combine(dst, "data", "tables", "lua", "zz_fotg_wheel_config-sct.lua");
        // The user's Lua config table is read before the folder is replaced and written back over
        // the packaged copy afterwards.
        byte[] preservedTable = File.Exists(table) ? File.ReadAllBytes(table) : null;
        string backup = Path.Combine(modRoot, "_WheelInstallBackups"), previous = null;
        // A previous install is copied to _WheelInstallBackups\<stamp> first, and the recursive
        // delete runs only after the full path is confirmed to lie inside GamepadMods and be named
        // FotG_Gamepad_Wheel.
        if (Directory.Exists(dst)) { previous = Path.Combine(backup, Stamp()); CopyTree(dst, Path.Combine(previous, "FotG_Gamepad_Wheel"));
            string fullDst = Path.GetFullPath(dst).TrimEnd('\\');
            string allowed = Path.GetFullPath(modRoot).TrimEnd('\\');
            if (!fullDst.StartsWith(allowed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !String.Equals(Path.GetFileName(fullDst), "FotG_Gamepad_Wheel", StringComparison.OrdinalIgnoreCase)) throw new InstallException("The add-on destination did not resolve inside GamepadMods.");
            Directory.Delete(fullDst, true); }
        // Packaged files go into an emptied folder, then the preserved table overwrites the
        // packaged default.
        CopyTree(source, dst);
        if (preservedTable != null) File.WriteAllBytes(table, preservedTable);
        // The preset is regenerated on every run from the game's own defaults, using the axis map
        // chosen above.
        File.WriteAllText(Path.Combine(dst, "data", "tables", "Controlconfigdefaults.tbl"), Presets.Build(root, version, axisMap), Utf8NoBom);
        log("Generated FotG Classic Native preset at " + Path.Combine(dst, "data", "tables", "Controlconfigdefaults.tbl"));
        // Records the engine kind followed by the map, so a later SDL2 run with no matched pad can
        // reuse the map.
        File.WriteAllText(axisState, sdlName + " " + axisMap, Utf8NoBom);
        log("Stick axes (" + sdlName + "): " + axisMap);
        // Surface a deliberately accepted (overridden) mismatch in Help so players are never deceived
        // about compatibility; no marker means the build's exact supported version.
        string overrideMarker = Path.Combine(dst, "version-override.txt");
        // The marker holds the accepted version; when the version was not overridden, any marker
        // present in the folder is deleted.
        if (overridden) File.WriteAllText(overrideMarker, version, Utf8NoBom);
        else if (File.Exists(overrideMarker)) File.Delete(overrideMarker);
        // A preserved table is upgraded in two steps. If it lacks flight_axes, flight_axes =
        // "classic" is inserted after the exact text FotGWheelConfig = {. Then
        // ConfigMigration.Migrate runs on the result.
        if (preservedTable != null)
        {
            string current = File.ReadAllText(table);
            if (!Regex.IsMatch(current, @"\bflight_axes\s*=", RegexOptions.IgnoreCase))
            {
                current = current.Replace("FotGWheelConfig = {", "FotGWheelConfig = {\r\n    flight_axes = \"classic\",");
                File.WriteAllText(table, current, Utf8NoBom);
            }
            var migrationNotes = new List<string>();
            string migrated = ConfigMigration.Migrate(current, migrationNotes);
            // Only a changed table is written, logged and explained in migration-notice.txt, with
            // the notes separated by blank lines.
            if (migrated != current)
            {
                File.WriteAllText(table, migrated, Utf8NoBom);
                log("Updated your saved settings for this version. Your previous settings are saved in " + previous + ".");
                foreach (string note in migrationNotes) log("  " + note);
                string noticePath = Path.Combine(dst, "migration-notice.txt");
                File.WriteAllText(noticePath,
                    "Flight Control was updated and kept your settings.\r\n\r\n"
                    + String.Join("\r\n\r\n", migrationNotes.ToArray())
                    + "\r\n\r\nYour previous settings were saved in:\r\n" + previous + "\r\n",
                    Utf8NoBom);
            }
        }
        string helper = Path.Combine(dst, "ControllerSetup", "ControllerSetup.exe");
        // Decoded from the bytes read before the reinstall, so the Custom check sees the table as
        // it was before this run's edits.
        string restoredTable = preservedTable != null ? Encoding.UTF8.GetString(preservedTable) : null;
        // Flight sticks are engine bindings, not low-level joystick mappings.
        // Restore Custom assignments after a FSO binary update.
        if (restoredTable != null && Regex.IsMatch(restoredTable, @"\bflight_axes\s*=\s*""custom""", RegexOptions.IgnoreCase))
        {
            // Calls the helper copy just installed into the add-on folder; a nonzero exit code
            // only produces a warning.
            if (RunConsole(helper, "--apply-custom-axes", root) != 0)
                warn("Your Custom flight axes could not be restored; the game will use Classic until you open Configure and save them again.");
            else log("Custom flight axes restored.");
        }
        // A failure here stops the run after the add-on is already copied, so the launchers are
        // left as they were.
        if (!o.SkipPilotReservation && RunConsole(helper, "--reserve-wheel", root) != 0)
            throw new InstallException("Pilot control reservation failed. The add-on was copied, but launchers were not created. Open the Hangar Bay Console for details.");
        // Every existing launcher and legacy script is backed up before any is overwritten. The
        // backup folder reuses the add-on backup stamp, or takes a new stamp when there was no
        // previous install. The full-path prefix check rejects any name that resolves outside
        // root.
        foreach (string name in LauncherNames.Concat(LegacyNames))
        {
            string target = Path.GetFullPath(Path.Combine(root, name));
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InstallException("Launcher path escaped the selected game folder.");
            if (File.Exists(target)) { if (previous == null) previous = Path.Combine(backup, Stamp()); Directory.CreateDirectory(previous); File.Copy(target, Path.Combine(previous, name), true); }
        }
        foreach (string name in LauncherNames) File.Copy(Path.Combine(pkg, name), Path.Combine(root, name), true);
        // Both executables are optional, and Setup.exe is installed as Flight Control Setup.exe.
        // An IOException on Hangar Bay.exe only warns, while one on Setup.exe is rethrown.
        foreach (string exe in new[] { "Hangar Bay.exe", "Setup.exe" })
        {
            string src = Path.Combine(pkg, exe);
            if (File.Exists(src)) try { File.Copy(src, Path.Combine(root, exe == "Setup.exe" ? "Flight Control Setup.exe" : exe), true); }
                catch (IOException) { if (exe != "Hangar Bay.exe") throw; warn("Hangar Bay is open; its executable will be refreshed the next time Setup runs while it is closed."); }
        }
        // Legacy scripts are deleted only after the new launchers exist; their copies are already
        // in the backup folder.
        foreach (string name in LegacyNames) { string stale = Path.Combine(root, name); if (File.Exists(stale)) File.Delete(stale); }
        log("Installed addon at " + dst);
        log("Launch with: " + Path.Combine(root, LauncherNames[0]));
        log("Configure with: " + Path.Combine(root, LauncherNames[1]));
        log(o.SkipPilotReservation ? "Before flight, open the Hangar Bay Console and use Reserve wheel buttons for each pilot."
            : "Native pilot A, B, X, Y, LB, RB, Start, L3, R3 and D-pad bindings were reserved with backups where needed.");
    }

    // In-game modder's install: a flat file copy into the game folder's own tables+scripts,
    // merging a starter table onto the game's defaults.
    private static void InstallMyMod(InstallOptions o, string root, Action<string> log)
    {
        // Hangar Bay must be closed only when its executable is going to be replaced, that is,
        // when KeepHangarBay is false.
        if (Running("fs2_open") || Running("WheelBridge") || (!o.KeepHangarBay && Running("Hangar Bay")))
            throw new InstallException("Close the game, WheelBridge, and Hangar Bay before installing.");
        string prefs = GameLayout.Prefs(root);
        string settings = Path.Combine(prefs, @"data\FotG_2_settings.ini");
        string players = Path.Combine(prefs, @"data\players");
        // Requires the settings ini, the players folder and at least one pilot JSON; unlike Run,
        // pilot versions are not checked.
        if (!File.Exists(settings) || !Directory.Exists(players) || !Directory.GetFiles(players, "*.json").Any())
            throw new InstallException("Launch FotG 2 and create a pilot before installing.");
        if (GameInstall.FindEngine(root, "2.0.2") == null)
            throw new InstallException("The FotG 2 SDL3 engine is missing.");

        string package = Path.Combine(o.PackageRoot, "FotG_Gamepad_Wheel");
        string tools = Path.Combine(root, "Flight Control Console");
        // core receives the data files and the generated table, while tools is a folder in the
        // game root for the executables and help files.
        string core = GameInstall.MyModCore(root);
        // The control table to merge onto is the game's own.
        string coreRoot = Path.Combine(GameLayout.Library(root), "FotG_2", "FotG_2-2.0.2");
        // Tries the FG_Core subfolder first, then falls back to data\tables directly under the
        // release folder.
        string coreTable = Path.Combine(coreRoot, @"FG_Core\data\tables\Controlconfigdefaults.tbl");
        if (!File.Exists(coreTable) && File.Exists(Path.Combine(coreRoot, @"data\tables\Controlconfigdefaults.tbl")))
            coreTable = Path.Combine(coreRoot, @"data\tables\Controlconfigdefaults.tbl");
        string wheelTable = Path.Combine(core, @"data\tables\Controlconfigdefaults.tbl");
        string table = Path.Combine(core, @"data\tables\lua\zz_fotg_wheel_config-sct.lua");
        // This Flight Control build ships the FotG_2 control table only: refuse anything else
        // outright rather than reshape an unknown or older table into an arbitrary layout.
        if (!File.Exists(coreTable))
            throw new InstallException("This Flight Control build supports Fate of the Galaxy 2.0.2 only, and its control table was not found at " + coreTable + ". Nothing was changed.");
        string merged = Presets.FromTable(File.ReadAllText(coreTable), Presets.Sdl3Axes, true);
        // Matches blocks from a #ControlConfigOverride line to the nearest #End line, and exactly
        // three must exist. The first block is replaced by a copy of the second renamed to
        // default, so the second block's bindings also serve as the default preset.
        var presetBlocks = Regex.Matches(merged, @"(?ms)^#ControlConfigOverride\b.*?^#End\b");
        if (presetBlocks.Count != 3) throw new InstallException("Unexpected FotG 2 control presets.");
        merged = merged.Remove(presetBlocks[0].Index, presetBlocks[0].Length)
            .Insert(presetBlocks[0].Index, presetBlocks[1].Value.Replace("$Name: FotG Classic Native", "$Name: default"));
        merged = Presets.DefaultSectionLast(merged);
        string backups = Path.Combine(root, "Flight Control Backups", Stamp());
        // Maps each target path to its source path, ignoring case, and a null source stands for
        // the merged table. Add throws on a duplicate target.
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string packageData = Path.Combine(package, "data");
        foreach (string source in Directory.GetFiles(packageData, "*", SearchOption.AllDirectories))
            files.Add(Path.Combine(core, "data", source.Substring(packageData.Length + 1)), source);
        foreach (string file in new[] { "ControllerSetup.exe", "Help.html", "About.html", @"Assets\FlightControl.ico", @"Assets\FlightControl.png" })
            files.Add(Path.Combine(tools, file), Path.Combine(package, @"ControllerSetup", file));
        // The help icons are optional; a package without them skips them.
        string helpIcons = Path.Combine(package, @"ControllerSetup\Assets\help");
        if (Directory.Exists(helpIcons))
            foreach (string icon in Directory.GetFiles(helpIcons, "*.png"))
                files.Add(Path.Combine(tools, "Assets", "help", Path.GetFileName(icon)), icon);
        files.Add(Path.Combine(tools, "WheelBridge.exe"), Path.Combine(package, "WheelBridge.exe"));
        if (!o.KeepHangarBay)
            files.Add(Path.Combine(root, "Hangar Bay.exe"), Path.Combine(o.PackageRoot, "Hangar Bay.exe"));
        // All sources are checked before any target is touched; the null entry for the generated
        // table is added later, so it is never checked.
        foreach (string source in files.Values)
            if (!File.Exists(source)) throw new InstallException("Package file missing: " + source);
        // An earlier install is recognised when the config table, the control table and the main
        // script all exist. In that case the user's config table is dropped from the copy list,
        // and the existing control table is at most reordered, not replaced by the merged one.
        bool alreadyHadLua = File.Exists(table)
            && File.Exists(wheelTable)
            && File.Exists(Path.Combine(core, @"data\tables\lua\zzz_fotg_wheel-sct.lua"));
        if (alreadyHadLua) files.Remove(table);
        if (!alreadyHadLua) files.Add(wheelTable, null);
        string original = alreadyHadLua ? File.ReadAllText(wheelTable) : null;
        string reordered = original == null ? null : Presets.DefaultSectionLast(original);
        bool reorderedTable = reordered != null && reordered != original;
        // Each target is recorded before it is written, so the catch block can restore or delete
        // even a partly written file.
        var writtenTargets = new List<string>();
        try
        {
            if (reorderedTable)
            {
                // Backup paths mirror the target's path relative to root, so each target must lie
                // under root; for example, root\a\b is backed up as <backups>\a\b.
                string backupTable = Path.Combine(backups, wheelTable.Substring(root.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(backupTable));
                File.Copy(wheelTable, backupTable, true);
                writtenTargets.Add(wheelTable);
                File.WriteAllText(wheelTable, reordered, Utf8NoBom);
                log("Reordered the FotG 2 control presets so the pilot's default preset is found. The previous table is in Flight Control Backups.");
            }
            foreach (var pair in files)
            {
                string target = pair.Key;
                if (File.Exists(target))
                {
                    string backup = Path.Combine(backups, target.Substring(root.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Copy(target, backup);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                writtenTargets.Add(target);
                // A null source means the merged control table is written instead of a file being
                // copied.
                if (pair.Value == null) File.WriteAllText(target, merged, Utf8NoBom);
                else File.Copy(pair.Value, target, true);
            }
            // Runs the console helper just copied into tools; a nonzero exit throws, which rolls
            // back every written target.
            if (!o.SkipPilotReservation && RunConsole(Path.Combine(tools, "ControllerSetup.exe"), "--reserve-wheel", root) != 0)
                throw new InstallException("Could not reserve the pilot's wheel buttons.");
        }
        catch
        {
            // Targets with a backup get their old content back; targets without one were newly
            // created and are deleted.
            foreach (string target in writtenTargets)
            {
                string backup = Path.Combine(backups, target.Substring(root.Length + 1));
                if (File.Exists(backup)) File.Copy(backup, target, true);
                else File.Delete(target);
            }
            throw;
        }
        log("Installed Flight Control into MyMod. Open Hangar Bay.exe in " + root + ".");
    }

    /// <summary>
    /// Case-insensitive prefix match against every running process name; processes whose name
    /// cannot be read are skipped instead of failing the check.
    /// </summary>
    internal static bool Running(string prefix)
    {
        return Process.GetProcesses().Any(p =>
        {
            try { return p.ProcessName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        });
    }

    /// <summary>
    /// Starts exe without a window and with arguments such as --reserve-wheel --game "C:\Games",
    /// waits for it to exit and returns its exit code, so the caller blocks for as long as the
    /// helper runs.
    /// </summary>
    private static int RunConsole(string exe, string verb, string root)
    {
        var startInfo = new ProcessStartInfo(exe, verb + " --game \"" + root + "\"") { UseShellExecute = false, CreateNoWindow = true };
        using (Process process = Process.Start(startInfo))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Copies every file under from to the same relative path under to, overwriting existing files;
    /// folders with no files are not recreated. The relative part starts at from.Length + 1, so
    /// from must have no trailing separator.
    /// </summary>
    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }
}
