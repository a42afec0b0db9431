/*
 * Entry point of the controller bridge, dispatching on the first argument. --self-test runs
 * built-in checks and returns a code for the first failing group. --engine prints the engine found
 * for a game folder to stdout. --hotas-probe and --hotas-pulsetest drive the SDL3 joystick reader
 * against a map file and write a log to a given path. Other arguments start the Bridge window,
 * guarded by a named mutex so only one bridge runs per session, and exceptions there are shown in
 * a message box with exit code 1.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

static class Program {
    /// <summary>
    /// Strips surrounding whitespace and double quotes before resolving, so an argument ending in a
    /// backslash and a stray quote becomes a full path ending in the backslash.
    /// </summary>
    static string NormalizeGameRoot(string value) {
        return System.IO.Path.GetFullPath(value.Trim().Trim('"'));
    }
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on its UI thread.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        try {
            if (args.Length > 0 && args[0] == "--self-test") { return SelfTest(); }
            // Output is exe|sdl3 or exe|sdl2 followed by |label, with no newline. Exit 1 means
            // --game or its value is missing, and 2 means no engine was found.
            if (args.Length > 0 && args[0] == "--engine") {
                int i = Array.IndexOf(args, "--game");
                if (i < 0 || i + 1 >= args.Length) { return 1; }
                // Unlike the window path below, this mode also strips trailing backslashes before
                // the lookup.
                string root = NormalizeGameRoot(args[i + 1]).TrimEnd('\\');
                EngineInfo e = GameInstall.FindEngine(root, Bridge.GameVersion(root));
                if (e == null) { return 2; }
                Console.Out.Write(e.Exe + "|" + (e.Sdl3 ? "sdl3" : "sdl2") + "|" + e.Label);
                Console.Out.Flush();
                return 0;
            }
            // These modes take positional arguments: game folder, map file and log path. With
            // fewer than four arguments they fall through to the --game parsing below.
            if (args.Length > 3 && args[0] == "--hotas-probe") {
                return HotasProbe(NormalizeGameRoot(args[1]), args[2], args[3]);
            }
            if (args.Length > 3 && args[0] == "--hotas-pulsetest") {
                return HotasPulseTest(NormalizeGameRoot(args[1]), args[2], args[3]);
            }

            string game = null, extraMod = null;
            bool ownEngine = true, vr = false;
            // Flags can come in any order. A repeated --game or --extra-mod keeps the last value,
            // and unknown arguments are ignored.
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--game" && i + 1 < args.Length) { game = args[++i]; }
                else if (args[i] == "--attach") { ownEngine = false; }
                else if (args[i] == "--vr") { vr = true; } // user wears the headset
                else if (args[i] == "--extra-mod" && i + 1 < args.Length) { extraMod = args[++i]; }
            }
            // The exception is caught below, shown in a message box and turned into exit code 1.
            if (string.IsNullOrWhiteSpace(game)) {
                throw new ArgumentException("Use --game <Fate of the Galaxy game folder>.");
            }
            game = NormalizeGameRoot(game);

            bool created;
            // Requests initial ownership. created is false when another process already made the
            // mutex, and the Local\ prefix scopes the name to the current session.
            System.Threading.Mutex mutex = new System.Threading.Mutex(true, @"Local\FotGGamepadWheelBridge", out created);
            try {
                if (!created) { throw new InvalidOperationException("The controller bridge is already running."); }
                Application.EnableVisualStyles();
                // Run blocks until the Bridge form closes, so the mutex is held for the bridge's
                // whole lifetime and disposed in the finally.
                Application.Run(new Bridge(game, ownEngine, vr, extraMod));
            } finally { if (mutex != null) { mutex.Dispose(); } }
            return 0;
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "FotG controller bridge");
            return 1;
        }
    }

    // --hotas-pulsetest: injects synthetic SDL3 presses of buttons 7 and 2 on device 0 and checks
    // that the reader counts them, and that reading clears the count.
    static int HotasPulseTest(string game, string mapPath, string outPath) {
        // Exit codes: 0 pass, 3 skipped, 4 SDL rejected an injected event, 5 wrong counts, 6
        // exception. The finally writes the log in each of these cases, including early returns.
        System.Text.StringBuilder log = new System.Text.StringBuilder();
        try {
            HotasMapFile map = HotasMapFile.Load(mapPath);
            // HotasJoysticks is created from the engine executable's folder, and the test requires
            // the SDL3 build.
            EngineInfo engine = GameInstall.FindEngine(game, null);
            if (map == null || engine == null || !engine.Sdl3) { log.AppendLine("SKIP: no map or no SDL3 engine"); return 3; }
            using (HotasJoysticks reader = new HotasJoysticks(System.IO.Path.GetDirectoryName(engine.Exe))) {
                reader.Attach(map);
                if (!reader.Connected(0)) { log.AppendLine("SKIP: device 0 is not connected"); return 3; }
                // Reading buttons 7 and 2 once before injecting discards presses already counted,
                // so the expected counts are exactly 3 and 1.
                reader.Poll();
                reader.Presses(0, 7);
                reader.Presses(0, 2);

                for (int i = 0; i < 3; i++) {
                    if (!reader.PushTestPress(0, 7)) { log.AppendLine("FAIL: SDL refused the test event"); return 4; }
                }
                if (!reader.PushTestPress(0, 2)) { log.AppendLine("FAIL: SDL refused the test event"); return 4; }
                // One Poll after all four injections must pick up every queued press.
                reader.Poll();
                int good = reader.Presses(0, 7);
                int other = reader.Presses(0, 2);
                // A second read of button 7 must return 0, showing that Presses clears the count
                // it returns.
                int again = reader.Presses(0, 7);
                log.AppendLine("button 7 presses=" + good + " button 2 presses=" + other + " after reading=" + again);
                // Any mismatch, such as 2 presses of button 7 or a non-zero second read, gives 5.
                return (good == 3 && other == 1 && again == 0) ? 0 : 5;
            }
        } catch (Exception ex) {
            log.AppendLine("ERROR: " + ex.Message);
            return 6;
        } finally {
            System.IO.File.WriteAllText(outPath, log.ToString());
        }
    }

    /// <summary>
    /// Exit codes: 0 done, 3 missing or invalid map, 4 no SDL3 engine, 5 exception. The log file is
    /// written in each case.
    /// </summary>
    static int HotasProbe(string game, string mapPath, string outPath) {
        System.Text.StringBuilder log = new System.Text.StringBuilder();
        try {
            HotasMapFile map = HotasMapFile.Load(mapPath);
            if (map == null) { log.AppendLine("The map file is missing or invalid."); return 3; }
            EngineInfo engine = GameInstall.FindEngine(game, null);
            if (engine == null || !engine.Sdl3) { log.AppendLine("No SDL3 engine."); return 4; }
            using (HotasJoysticks reader = new HotasJoysticks(System.IO.Path.GetDirectoryName(engine.Exe))) {
                reader.Attach(map);
                bool connected = false;
                HotasPadState state = new HotasPadState();
                // Twenty polls 25 ms apart give the reader about half a second. Only the state and
                // connection flag from the last Compose are reported.
                for (int i = 0; i < 20; i++) {
                    reader.Poll();
                    state = HotasPad.Compose(map, reader, out connected);
                    System.Threading.Thread.Sleep(25);
                }
                for (int d = 0; d < map.Devices.Count; d++) {
                    log.AppendLine("device " + d + " " + map.Devices[d].Guid + " connected=" + reader.Connected(d));
                }
                // Flight axes are composed from the reader state left by the final poll.
                HotasFlightState fly = HotasPad.ComposeFlight(map, reader);
                log.AppendLine("flight axes: mask=" + fly.Mask + " pitch=" + fly.Pitch + " yaw=" + fly.Yaw + " roll=" + fly.Roll + " throttle=" + fly.Throttle);
                log.AppendLine("connected=" + connected + " buttons=" + state.Buttons + " lt=" + state.LeftTrigger + " rt=" + state.RightTrigger + " lx=" + state.LeftX + " ly=" + state.LeftY + " rx=" + state.RightX + " ry=" + state.RightY);
            }
            return 0;
        } catch (Exception ex) {
            log.AppendLine("ERROR: " + ex.Message);
            return 5;
        } finally {
            System.IO.File.WriteAllText(outPath, log.ToString());
        }
    }
    /// <summary>
    /// Builds a throwaway portable layout in the temp folder and checks how GameVersion and
    /// GameDataFolders respond as mod versions and an override file are added. The folder is
    /// deleted afterwards, with errors ignored.
    /// </summary>
    static bool SelfTestGameLayouts() {
        string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FotGWheelSelfTest-" + System.Guid.NewGuid().ToString("N"));
        try {
            string mods = System.IO.Path.Combine(temp, "kn_portable", "Library", "FotG_R");
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(mods, "FotG_R-1.1.1", "FG_Core"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(mods, "FotG_R-1.1.1", "FG_UI"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(mods, "FotG_R-1.1.1", "mod.json"), "{}");
            // A version folder holding a mod.json and FG_Core/FG_UI subfolders must report 1.1.1,
            // and its data folders must be exactly those two subfolders.
            if (Bridge.GameVersion(temp) != "1.1.1") { return false; }
            string[] oldFolders = Bridge.GameDataFolders(temp, @"kn_portable\Library\FotG_R\FotG_R-1.1.1");
            if (oldFolders.Length != 2 || !oldFolders[0].EndsWith("\\FG_Core") || !oldFolders[1].EndsWith("\\FG_UI")) { return false; }
            // A newer version with a data folder must take over, and GameDataFolders must then
            // return the version folder itself as its single entry.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(mods, "FotG_R-1.1.2", "data"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(mods, "FotG_R-1.1.2", "mod.json"), "{}");
            if (Bridge.GameVersion(temp) != "1.1.2") { return false; }
            string[] newFolders = Bridge.GameDataFolders(temp, @"kn_portable\Library\FotG_R\FotG_R-1.1.2");
            if (newFolders.Length != 1 || newFolders[0] != @"kn_portable\Library\FotG_R\FotG_R-1.1.2") { return false; }
            // Adding FotG_R-9.9.9 must not change the result; the test expects 1.1.2 to stay
            // reported.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(mods, "FotG_R-9.9.9", "data"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(mods, "FotG_R-9.9.9", "mod.json"), "{}");
            if (Bridge.GameVersion(temp) != "1.1.2") { return false; }
            string modFolder = System.IO.Path.Combine(temp, "GamepadMods", "FotG_Gamepad_Wheel");
            System.IO.Directory.CreateDirectory(modFolder);
            // An override naming 9.9.9 must be honored, while 8.8.8, which has no matching folder,
            // must fall back to 1.1.2.
            System.IO.File.WriteAllText(System.IO.Path.Combine(modFolder, "version-override.txt"), "9.9.9");
            if (Bridge.GameVersion(temp) != "9.9.9") { return false; }
            System.IO.File.WriteAllText(System.IO.Path.Combine(modFolder, "version-override.txt"), "8.8.8");
            if (Bridge.GameVersion(temp) != "1.1.2") { return false; }
            // A real 1.1.3 folder must then win, even with the 8.8.8 override still present.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(mods, "FotG_R-1.1.3", "data"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(mods, "FotG_R-1.1.3", "mod.json"), "{}");
            return Bridge.GameVersion(temp) == "1.1.3";
        } catch {
            return false;
        } finally {
            try { System.IO.Directory.Delete(temp, true); } catch { }
        }
    }
    /// <summary>
    /// Returns 0 when every check passes, otherwise a code for the failing group. 15 is shared by
    /// the mission key and scan code checks.
    /// </summary>
    static int SelfTest() {
        WinInput.DryRun = true;
        MissionKeys keys = new MissionKeys();
        // The test expects the first read (sequence 8) to give 0 and a new sequence to give the
        // key's code once. A repeated sequence, an unknown key, sequence 0 and a non-numeric
        // sequence must each give 0. Named keys map to codes such as log 115 and shield_front 256.
        if (keys.Read("FLIGHT|missionkey=1|missionseq=8") != 0 ||
            keys.Read("FLIGHT|missionkey=1|missionseq=9") != 49 ||
            keys.Read("FLIGHT|missionkey=1|missionseq=9") != 0 ||
            keys.Read("FLIGHT|missionkey=arbitrary|missionseq=10") != 0 ||
            keys.Read("FLIGHT|missionkey=log|missionseq=11") != 115 ||
            keys.Read("FLIGHT|missionkey=fleet|missionseq=12") != 122 ||
            keys.Read("FLIGHT|missionkey=fleet_page|missionseq=13") != 32 ||
            keys.Read("FLIGHT|missionkey=enter|missionseq=131") != 13 ||
            keys.Read("FLIGHT|missionkey=mouse_mode|missionseq=132") != 78 ||
            keys.Read("FLIGHT|missionkey=link_guns|missionseq=133") != 69 ||
            keys.Read("FLIGHT|missionkey=link_torpedoes|missionseq=134") != 81 ||
            keys.Read("FLIGHT|missionkey=shield_front|missionseq=135") != 256 ||
            keys.Read("FLIGHT|missionkey=targeting_computer|missionseq=136") != 90 ||
            keys.Read("FLIGHT|missionkey=power_shields|missionseq=137") != 257 ||
            keys.Read("FLIGHT|missionkey=power_lasers|missionseq=138") != 258 ||
            keys.Read("FLIGHT|missionkey=power_engines|missionseq=139") != 259 ||
            keys.Read("FLIGHT|missionkey=0|missionseq=14") != 48 ||
            keys.Read("FLIGHT|missionkey=9|missionseq=15") != 57 ||
            keys.Read("FLIGHT|missionkey=9|missionseq=0") != 0 ||
            keys.Read("FLIGHT|missionkey=9|missionseq=bad") != 0)
        { return 15; }
        if (!SelfTestHyperspace()) { return 14; }
        if (!HotasPad.SelfTest()) { return 16; }
        // Expects 40 bytes, the size of the Win32 INPUT structure in a 64-bit process.
        if (Marshal.SizeOf(typeof(WinInput.INPUT)) != 40) { return 1; }
        if (Marshal.SizeOf(typeof(XPad)) != 12 || Marshal.SizeOf(typeof(XState)) != 16) { return 2; }
        // Scaling the most negative short by 32767 gives slightly below -1, which the clamp must
        // bring back to a magnitude of exactly 1.0.
        if (Math.Abs(Math.Max(-1.0, -32768.0 / 32767.0)) != 1.0) { return 3; }
        if (!SelfTestGameLayouts()) { return 11; }
        if (!GameInstall.SelfTest()) { return 12; }
        // The VR flags must include -vr followed by -stretch_menu, and the non-VR flags must not
        // contain -vr at all.
        if (!Bridge.EngineFlags(true).Contains(" -vr -stretch_menu") || Bridge.EngineFlags(false).Contains(" -vr")) { return 13; }
        // Runs only where backslash is the separator. The stray trailing quote is removed and the
        // trailing backslash kept.
        if (System.IO.Path.DirectorySeparatorChar == '\\' && NormalizeGameRoot(@"C:\Games\Fate of the Galaxy 1.1.0\""") != @"C:\Games\Fate of the Galaxy 1.1.0\") { return 4; }
        // Arrow virtual keys 37 to 40 map to set-1 scan codes 0x4B, 0x48, 0x4D and 0x50. The flags
        // are SendInput bits: 0x8 scancode, 0x1 extended, 0x2 key-up. So an arrow press is 0x9 and
        // its release 0xB, an A press is 0x8, and key 255 gets no scancode flag.
        if (WinInput.ArrowScan(38) != 0x48 || WinInput.ArrowScan(37) != 0x4B || WinInput.ArrowScan(39) != 0x4D || WinInput.ArrowScan(40) != 0x50 ||
            WinInput.KeyFlags(38, true) != 0x0009u || WinInput.KeyFlags(38, false) != 0x000Bu || WinInput.KeyFlags(65, true) != 0x0008u || WinInput.KeyFlags(65, false) != 0x000Au ||
            WinInput.KeyFlags(255, true) != 0u || WinInput.KeyFlags(255, false) != 0x0002u) { return 10; }
        bool ext;
        // Ordinary keys such as Tab, Escape, Enter, digits, F4 (115) and F11 (122) must map to
        // their scan codes. ext is checked only once, after the last call for W (87).
        if (WinInput.ScanFor(9, out ext) != 0x0F || WinInput.ScanFor(27, out ext) != 0x01 || WinInput.ScanFor(13, out ext) != 0x1C ||
            WinInput.ScanFor(8, out ext) != 0x0E || WinInput.ScanFor(32, out ext) != 0x39 || WinInput.ScanFor(16, out ext) != 0x2A || WinInput.ScanFor(18, out ext) != 0x38 ||
            WinInput.ScanFor(49, out ext) != 0x02 || WinInput.ScanFor(57, out ext) != 0x0A || WinInput.ScanFor(48, out ext) != 0x0B ||
            WinInput.ScanFor(115, out ext) != 0x3E || WinInput.ScanFor(122, out ext) != 0x57 ||
            WinInput.ScanFor(78, out ext) != 0x31 || WinInput.ScanFor(69, out ext) != 0x12 || WinInput.ScanFor(81, out ext) != 0x10 || WinInput.ScanFor(90, out ext) != 0x2C || WinInput.ScanFor(87, out ext) != 0x11 || ext) { return 15; }
        // End (35) must be extended with scan code 0x4F, and a following call for Escape must
        // reset ext to false.
        if (WinInput.ScanFor(35, out ext) != 0x4F || !ext || WinInput.KeyFlags(35, true) != 0x0009u ||
            WinInput.ScanFor(27, out ext) == 0 || ext) { return 15; }
        // Each digit key 0 to 9 needs a non-zero, non-extended scan code.
        for (ushort k = 0x30; k <= 0x39; k++) { if (WinInput.ScanFor(k, out ext) == 0 || ext) { return 15; } }
        DpadGesture g = new DpadGesture();
        // With 250 passed in, a hold of direction 1 released at 249 ms gives no look and then a
        // tap of 1.
        if (g.Update(1, 0, 250, true, false).Tap != 0 || g.Update(1, 249, 250, true, false).Look != 0 || g.Update(0, 249, 250, true, false).Tap != 1) { return 5; }
        // Held from 300 to 550, exactly 250 ms, direction 8 becomes a look, and its release then
        // gives no tap.
        if (g.Update(8, 300, 250, true, false).Tap != 0 || g.Update(8, 550, 250, true, false).Look != 8 || g.Update(0, 600, 250, true, false).Tap != 0) { return 6; }
        g.Reset();
        // With the fourth argument false, the tap is reported on the press itself, not on release.
        if (g.Update(4, 700, 250, false, false).Tap != 4 || g.Update(0, 900, 250, false, false).Tap != 0) { return 7; }
        g.Reset();
        // With the fifth argument true, the press is tapped at once and a 500 ms hold still gives
        // no look.
        if (g.Update(2, 1000, 250, true, true).Tap != 2 || g.Update(2, 1500, 250, true, true).Look != 0) { return 8; }
        g.Reset();
        // A release exactly 250 ms after the press still counts as a tap.
        if (g.Update(1, 2000, 250, true, false).Tap != 0 || g.Update(0, 2250, 250, true, false).Tap != 1) { return 9; }
        return 0;
    }

    /// <summary>
    /// Walks HyperspaceGesture through timed masks. 0x0100 and 0x0200 held together for 300 ms make
    /// a single jump, while a bit such as 0x1000 passes straight through.
    /// </summary>
    static bool SelfTestHyperspace() {
        HyperspaceGesture g = new HyperspaceGesture();
        g.Update(0, 0);
        // While 0x0100 could still start the pair it is held back, and only 0x1000 is output.
        if (g.Update(0x1100, 10).Buttons != 0x1000) { return false; }
        if (g.Update(0x1300, 110).Buttons != 0x1000) { return false; }
        if (g.Update(0x0300, 409).Jump) { return false; }
        // The jump fires at 410, 300 ms after both bits were down at 110, and only once while they
        // stay held.
        if (!g.Update(0x0300, 410).Jump || g.Update(0x0300, 900).Jump) { return false; }
        // Dropping to 0x0100 outputs nothing, and re-adding 0x0200 without a full release does not
        // arm a new jump.
        if (g.Update(0x0100, 920).Buttons != 0 || g.Update(0x0300, 930).Jump) { return false; }
        g.Update(0, 950);
        // A lone 0x0200 tap is withheld while down and sent for one update when released at 1050.
        if (g.Update(0x0200, 1000).Buttons != 0 || g.Update(0, 1050).Buttons != 0x0200 || g.Update(0, 1075).Buttons != 0) { return false; }
        g.Update(0x0100, 1100);
        // 0x0100 held alone for 120 ms passes through. Once it has passed, adding 0x0200 outputs
        // 0x0300 unchanged and never jumps.
        if (g.Update(0x0100, 1220).Buttons != 0x0100 || g.Update(0x0300, 1230).Buttons != 0x0300 || g.Update(0x0300, 1800).Jump) { return false; }
        g.Update(0, 1900); g.Update(0x0300, 2000);
        // Breaking the pair at 2100, before 300 ms, cancels the jump even when the pair returns.
        if (g.Update(0x0200, 2100).Buttons != 0 || g.Update(0x0300, 2500).Jump) { return false; }
        // Reset mid-pair clears it, so the still-held pair neither jumps nor outputs anything.
        g.Update(0, 2600); g.Update(0x0300, 2700); g.Reset();
        if (g.Update(0x0300, 3200).Jump || g.Update(0x0300, 3200).Buttons != 0) { return false; }
        g.Update(0, 3300); g.Update(0x0200, 3400);
        // 0x0200 followed by 0x0100 120 ms later still forms the pair, jumping 300 ms after 3520.
        if (g.Update(0x1300, 3520).Buttons != 0x1000 || !g.Update(0x0300, 3820).Jump) { return false; }
        // A partner arriving 121 ms after 0x0100 is too late to form the pair.
        g.Update(0, 3900); g.Update(0x0100, 4000); if (g.Update(0x0300, 4121).Jump || g.Update(0x0300, 4600).Jump) { return false; }
        return true;
    }
}
