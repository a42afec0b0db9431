/*
 * Turns a hardware profile into text for the game's control table and a JSON sidecar map, and also
 * dispatches the command line, restores backups and reads INI values. HotasTable removes any
 * earlier block between the HotasStart and HotasEnd markers and inserts a new one just before the
 * #End of the default override. HotasDroppedActions compares that earlier block with the profile,
 * and HotasMapJson writes the virtual controls and the Precision flight axes. Atomic is the write
 * path for changed files. The instance members share the prefs folder and the json serializer, and
 * the static StartGame and AutoConfirm values are set before the form runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal partial class ControllerSetup : Form
{
    /// <summary>
    /// Writes the whole text to a sibling temp file as UTF-8 without a byte order mark, then swaps
    /// it in. File.Replace is used when the target exists and File.Move when it does not, so a
    /// reader sees either the old file or the new one. The finally removes the temp file if the
    /// swap threw and left it behind.
    /// </summary>
    static void Atomic(string path, string text)
    {
        // The temp file sits next to the target, so the replace or move never crosses volumes.
        string tmp = path + ".controller-tmp";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        try
        {
            // A null backup name means File.Replace keeps no copy of the replaced file.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Restores the newest usable backup of the pilot file and its settings file, after first
    /// saving the current pair under a "-before-restore" folder.
    /// </summary>
    void Restore()
    {
        // Runs before any file is read or written.
        EnsureClosed();
        string pilot = PilotPath(), backups = Path.Combine(prefs, "ControllerSetupBackups");
        // Plain exceptions carry a short message for the caller to show.
        if (!Directory.Exists(backups)) throw new Exception("No backups found.");
        // Only the file name of the active settings path is used, both to test backup folders and
        // to pick the restore target.
        string activeName = Path.GetFileName(this.SettingsPath());
        // Folder names are compared as strings, highest first. The timestamp format used below
        // sorts the same lexically and chronologically. A candidate needs the pilot file plus
        // either the active or the legacy settings file; the snapshots taken before a restore are
        // skipped, so a second restore applies the backup again instead of undoing the first.
        string backup = Directory.GetDirectories(backups).Where(x=>!x.EndsWith("-before-restore")).OrderByDescending(x=>x)
            .FirstOrDefault(x=>File.Exists(Path.Combine(x,Path.GetFileName(pilot))) && (File.Exists(Path.Combine(x,activeName)) || File.Exists(Path.Combine(x,"FotG_R_settings.ini"))));
        // Thrown when backup folders exist but none holds the pilot file plus a settings file.
        if (backup == null) throw new Exception("No backup for this pilot.");
        // A legacy backup restores over the legacy settings file name; otherwise the
        // active settings file is restored.
        string restoredName = File.Exists(Path.Combine(backup, activeName)) ? activeName : "FotG_R_settings.ini";
        // The restored settings file is always written under prefs\data, with the name taken from
        // the backup.
        string currentSettings = Path.Combine(prefs, "data", restoredName);
        // Snapshot whatever is there now first, so a restore never discards work.
        string pre = Path.Combine(backups, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-before-restore");
        // The millisecond timestamp makes each snapshot folder distinct, so File.Copy without
        // overwrite does not collide with an older snapshot.
        Directory.CreateDirectory(pre);
        // If the current pilot or settings file is missing, File.Copy throws here, before either
        // live file has been overwritten.
        File.Copy(pilot, Path.Combine(pre, Path.GetFileName(pilot)));
        File.Copy(currentSettings, Path.Combine(pre, restoredName));
        // Atomic, like every other write in this tool: a read racing the game's own writer
        // must never see a truncated file.
        Atomic(pilot, File.ReadAllText(Path.Combine(backup, Path.GetFileName(pilot))));
        // The pilot file is replaced first. If this second write fails, the pilot file has already
        // been restored, and the pre-restore snapshot still holds both originals.
        Atomic(currentSettings, File.ReadAllText(Path.Combine(backup, restoredName)));
        // Called only after both files are in place.
        LoadPilot();
        MessageBox.Show("Restored " + backup, this.Text);
    }
    /// <summary>
    /// Parses the global --game option, then either runs one command-line mode and returns its exit
    /// code, or opens the form.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // --game takes the following argument as its value. It is read before any mode runs, so
        // every mode sees StartGame.
        int gameAt = Array.IndexOf(args, "--game");
        // Surrounding spaces and double quotes are stripped, so a quoted path passed through a
        // shell still works.
        if (gameAt >= 0 && gameAt + 1 < args.Length) StartGame = args[gameAt + 1].Trim().Trim('"');
        // Flags are tested in this order and only the first match runs. For example, passing both
        // --hotas-scan and --render-axes runs the scan.
        if (args.Contains("--reserve-wheel")) return ReserveWheelCli(args);
        if (args.Contains("--render-hotas")) return RenderHotasCli(args);
        if (args.Contains("--hotas-scan")) return HotasScanCli(args);
        if (args.Contains("--hotas-dryrun")) return HotasDryRunCli(args);
        if (args.Contains("--hotas-uitest")) return HotasUiTestCli(args);
        if (args.Contains("--hotas-flowtest")) return HotasFlowTestCli(args);
        if (args.Contains("--hotas-sharetest")) return HotasShareTestCli(args);
        if (args.Contains("--hotas-stresstest")) return HotasStressTestCli(args);
        if (args.Contains("--hotas-captest")) return HotasCapTestCli(args);
        if (args.Contains("--render-axes")) return RenderAxesCli(args);
        if (args.Contains("--apply-custom-axes")) return ApplyCustomAxesCli(args);
        // Each failing check returns its own code from 1 to 4, so a script can tell which check
        // failed.
        if (args.Contains("--self-test"))
        {
            // The same key appears in two sections to prove that SetIni changes only the [Input]
            // one.
            string sample = "[Input]\r\nJoystickSensitivity=9\r\n[Audio]\r\nJoystickSensitivity=7";
            string changed = SetIni(sample, "Input", "JoystickSensitivity", "5");
            if (!changed.Contains("JoystickSensitivity=5") || !changed.Contains("[Audio]\r\nJoystickSensitivity=7")) return 1;
            // The sample has no [Input] section, so a CRLF-separated section holding the key must
            // be added.
            if (!SetIni("[Audio]\nVolume=1", "Input", "UseMouse", "false").Contains("[Input]\r\nUseMouse=false")) return 2;
            // Shipped as part of the tool, so a packaging error cannot pass quietly.
            if (!WheelSelfTest()) return 3;
            if (!Updater.SelfTest()) return 4;
            // The report file is written only after every check has passed.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-test.txt"),"PASS: INI section isolation, setting replacement, missing section insertion, wheel button isolation, macro label escaping. No game settings changed.");
            return 0;
        }
        // With no recognised mode flag, the GUI runs and the exit code is 0.
        Application.EnableVisualStyles(); Application.Run(new ControllerSetup()); return 0;
    }
    // Pure, for the self-test and the dry run.
    internal static string HotasCategory(string action) { var row = HotasCatalog.FirstOrDefault(r=>r[1]==action); return row == null ? null : row[0]; }

    /// <summary>
    /// Maps the hat direction constants to native codes 0 to 2, and any other value to 3.
    /// HotasTable adds 128 to the result.
    /// </summary>
    static int NativeHatCode(int direction) { switch (direction) { case HotasModel.HatDown: return 0; case HotasModel.HatUp: return 1; case HotasModel.HatLeft: return 2; default: return 3; } }

    // Replaces everything this tool wrote into a pilot's control table with exactly what
    // the profile says now. Pure — no file or UI access — so the self-test drives it directly.
    internal static string HotasTable(string table, HardwareProfile profile, Dictionary<int,int> slots)
    {
        // The start marker lets a later call find and remove exactly this block.
        var text = new StringBuilder(); text.AppendLine(HotasStart);
        // A profile without FlightAxes writes no axis bindings.
        var axes = profile.FlightAxes ?? new Dictionary<string, FlightAxisBinding>();
        // Precision only takes effect when at least one flight axis is named. With none, no axis
        // is unbound.
        if (profile.AxisMode == "Precision" && axes.Count > 0)
        {
            // Precision opts out of merging: every axis the game knows about is withdrawn,
            // named or not.
            foreach (string action in HotasAxisActions.Values) AppendHotasUnbound(text, action);
            // Clearing the map means no axis gets a joystick binding in Precision mode, because
            // those axes go to the sidecar map.
            axes = new Dictionary<string, FlightAxisBinding>();
        }
        foreach (var item in axes)
        {
            // Only the axis keyed "Absolute throttle" is written without RELATIVE.
            bool throttleIsAbsolute = item.Key == "Absolute throttle";
            var binding = item.Value;
            var flags = new List<string>{"AXIS"};
            // For example, an inverted "Yaw" axis gets the flags "AXIS, RELATIVE, INVERTED".
            if (!throttleIsAbsolute) flags.Add("RELATIVE");
            if (binding.Invert) flags.Add("INVERTED");
            // slots maps a profile device index to the CID_JOY number. A device index that is not
            // in slots, or an axis name that is not in HotasAxisActions, throws
            // KeyNotFoundException.
            AppendHotasBinding(text, HotasAxisActions[item.Key], "Primary", slots[binding.DeviceIndex],
                string.Join(", ", flags), binding.InputIndex);
            // The relative-throttle entry is written only when the profile does not bind that axis
            // itself.
            if (throttleIsAbsolute && !axes.ContainsKey("Relative throttle"))
                // Left at CID_NONE it overrides the game's default relative-throttle binding outright.
                text.AppendLine("    $Bind: JOY_REL_THROTTLE_AXIS")
                    .AppendLine("        $Primary:")
                    .AppendLine("            $Controller: CID_NONE")
                    .AppendLine("        $Secondary:")
                    .AppendLine("            $Controller: CID_NONE");
        }
        // Every named button is written, whatever AxisMode is.
        if (profile.FlightButtons != null) foreach (var item in profile.FlightButtons) {
            var b = item.Value; string action = HotasButtonActions[item.Key];
            // A plain button keeps the flag NONE and its own input index.
            string flags = "NONE"; int input = b.InputIndex;
            string kind = HotasModel.KindOf(HotasModel.Group.NativeAction, b);
            // For example, a hat whose native code is 1 is written as input 129.
            if (kind == "Hat") { flags = "HAT"; input = 128 + NativeHatCode(b.Direction); }
            else if (kind == "AxisButton") flags = b.Direction < 0 ? "AXIS_BTN, INVERTED" : "AXIS_BTN";
            // Default keeps Primary for an empty action; otherwise HOTAS owns the alternate slot.
            AppendHotasBinding(text, action, DefaultPrimaryIsEmpty(table, action) ? "Primary" : "Secondary", slots[b.DeviceIndex], flags, input);
        }
        // The end marker closes the block, and both markers are matched by the removal pattern
        // below.
        text.AppendLine(HotasEnd);
        // Multiline and singleline options with a lazy .*? match each marked block from its start
        // line to its end line, plus a trailing newline if present.
        string old = @"(?ms)^" + Regex.Escape(HotasStart) + @"\r?\n.*?^" + Regex.Escape(HotasEnd) + @"\r?\n?";
        // Every marked block is removed, so rewriting a table already produced here gives back the
        // same text. The self-test checks this.
        string clean = Regex.Replace(table, old, "");
        // Any marker left after removal, or a block named "Flight Control HOTAS", is something the
        // removal pattern did not recognise. Writing anyway would leave two presets in the table.
        if (clean.Contains(HotasStart) || clean.Contains(HotasEnd) ||
            Regex.IsMatch(clean, @"(?im)^\s*\$Name:\s*Flight Control HOTAS\s*(?:;.*)?$"))
            throw new InvalidDataException("The control table already contains an unrecognized HOTAS preset.");
        // The new block is placed inside an override, so a table with no override line is refused.
        if (!Regex.IsMatch(clean, @"(?im)^#ControlConfigOverride\b"))
            throw new InvalidDataException("The FotG control table has no default override.");
        // Matches an override whose first line that is not blank or a comment is "$Name: default",
        // up to but not including the first #End that follows it.
        var block = Regex.Match(clean, @"(?ims)^#ControlConfigOverride[^\r\n]*\r?\n(?:[ \t]*(?:;[^\r\n]*)?\r?\n)*[ \t]*\$Name:[ \t]*default\b.*?^(?=#End\b)");
        if (!block.Success) throw new InvalidDataException("Could not locate the FotG default override.");
        // Inserting at the match end puts the block directly before that #End line.
        return clean.Insert(block.Index + block.Length, text.ToString());
    }
    // Action names (not ids) the last syncable write would have carried into the game but
    // now drops, so the UI can say why an axis stopped responding before it moves.
    internal static List<string> HotasDroppedActions(string table, HardwareProfile profile)
    {
        // Finds the block written earlier. A table with no block has nothing to drop and returns
        // an empty list.
        var match = Regex.Match(table, @"(?ms)^" + Regex.Escape(HotasStart) + @"\r?\n.*?^" + Regex.Escape(HotasEnd));
        var dropped = new List<string>();
        if (!match.Success) return dropped;
        // kept holds the native action ids the next HotasTable call would write for this profile.
        var kept = new HashSet<string>((profile.FlightAxes ?? new Dictionary<string, FlightAxisBinding>()).Keys.Select(k=>HotasAxisActions[k])
            .Concat((profile.FlightButtons ?? new Dictionary<string, FlightAxisBinding>()).Keys.Select(k=>HotasButtonActions[k])));
        // In Precision every game axis is written as unbound, so none of them counts as dropped.
        if (profile.AxisMode == "Precision" && profile.FlightAxes != null && profile.FlightAxes.Count > 0)
            foreach (string action in HotasAxisActions.Values) kept.Add(action);
        // When the absolute throttle is bound alone, the next write still emits a
        // relative-throttle entry, so that id is also treated as kept.
        bool absoluteThrottle = kept.Contains("JOY_ABS_THROTTLE_AXIS") && !kept.Contains("JOY_REL_THROTTLE_AXIS");
        foreach (Match bind in Regex.Matches(match.Value, @"(?im)^\s*\$Bind:\s*(\w+)"))
        {
            string id = bind.Groups[1].Value;
            if (id == "JOY_REL_THROTTLE_AXIS" && absoluteThrottle) continue;
            if (kept.Contains(id)) continue;
            // Turns the id back into the profile's action name, falling back to the raw id if no
            // name maps to it.
            string name = HotasAxisActions.Concat(HotasButtonActions).Where(p=>p.Value==id).Select(p=>p.Key).FirstOrDefault() ?? id;
            // Removes duplicates while keeping the order of the old block.
            if (!dropped.Contains(name)) dropped.Add(name);
        }
        return dropped;
    }
    // The sidecar that records which physical joystick each control ships on, and the
    // precise flight axes with their shapes.
    internal static string HotasMapJson(HardwareProfile profile)
    {
        // Flight axes go into the map only in Precision mode with at least one axis.
        bool hasFlight = profile.AxisMode == "Precision" && profile.FlightAxes != null && profile.FlightAxes.Count > 0;
        bool hasVirtual = profile.Virtual != null && profile.Virtual.Count > 0;
        // Returns null when there is neither a virtual control nor a Precision axis, and the
        // self-test treats that as no map written.
        if (!hasVirtual && !hasFlight) return null;
        var used = new List<int>();
        if (hasVirtual) used.AddRange(profile.Virtual.Values.Select(b => b.DeviceIndex));
        if (hasFlight) used.AddRange(profile.FlightAxes.Values.Select(b => b.DeviceIndex));
        // Only the devices actually used are listed, sorted by profile index. For example, if
        // bindings use devices 2 and 0, the list is [0, 2] and a device-2 binding gets DeviceIndex
        // 1.
        var order = used.Distinct().OrderBy(i => i).ToList();
        var map = new HotasMapFile{
            Version = 1,
            Devices = new List<HotasMapDevice>(),
            Controls = new Dictionary<string, HotasMapBinding>(),
        };
        // GUIDs are written in upper case, and the serial is taken from the profile as it is.
        foreach (var device in order) map.Devices.Add(new HotasMapDevice{
            Guid = profile.Devices[device].Guid.ToUpperInvariant(), Serial = profile.Devices[device].Serial,
        });
        if (hasVirtual) foreach (var item in profile.Virtual) {
            var b = item.Value; string kind = HotasModel.KindOf(HotasModel.Group.Virtual, b);
            // DeviceIndex is the position in the map's own device list, not the profile index.
            map.Controls[item.Key] = new HotasMapBinding{
                DeviceIndex = order.IndexOf(b.DeviceIndex), Kind = kind, Index = b.InputIndex, Direction = b.Direction,
                Invert = b.Invert, Shape = b.Shape == null ? null : b.Shape.Copy(),
            };
        }
        if (hasFlight) {
            map.Flight = new Dictionary<string, HotasFlightAxis>();
            foreach (var item in profile.FlightAxes) {
                var b = item.Value;
                // Without a shape the default deadzone applies, smaller for throttles.
                var shape = b.Shape != null ? b.Shape.Copy() : new HotasAxisSettings{ Deadzone = item.Key.EndsWith("throttle") ? .02 : .05 };
                // The binding's Invert overrides any value stored in the shape.
                shape.Invert = b.Invert;
                map.Flight[item.Key] = new HotasFlightAxis{
                    DeviceIndex = order.IndexOf(b.DeviceIndex), Index = b.InputIndex, Shape = shape,
                };
            }
        }
        // The finished map must pass the same check a reader uses, or nothing is serialized.
        if (!HotasMapFile.Check(map)) throw new InvalidDataException("The Flight Control bindings are not valid.");
        return new JavaScriptSerializer().Serialize(map);
    }
    /// <summary>
    /// Builds a two-device profile in memory and returns false at the first check that fails. No
    /// file or UI is touched.
    /// </summary>
    static bool HotasSelfTest()
    {
        // Directly exercises the native block replacement and duplicate checks.
        var stick = new HardwareDevice{Name="Stick",Guid=new string('A',32),Inputs=new List<HardwareInput>()};
        for (int i=0;i<8;i++) stick.Inputs.Add(new HardwareInput{Kind="Button",Index=i});
        for (int i=0;i<4;i++) stick.Inputs.Add(new HardwareInput{Kind="Axis",Index=i});
        stick.Inputs.Add(new HardwareInput{Kind="Hat",Index=0});
        var pedals = new HardwareDevice{Name="Pedals",Guid=new string('B',32),Inputs=new List<HardwareInput>{new HardwareInput{Kind="Axis",Index=0},new HardwareInput{Kind="Axis",Index=1},new HardwareInput{Kind="Button",Index=0}}};
        var fire = new FlightAxisBinding{DeviceIndex=0,InputIndex=3};
        var profile = new HardwareProfile{SchemaVersion=HardwareInspector.CurrentSchema,Backend="SDL3",Devices=new List<HardwareDevice>{stick,pedals},FlightButtons=new Dictionary<string, FlightAxisBinding>{{"Fire primary",fire},{"Fire secondary",new FlightAxisBinding{DeviceIndex=0,InputIndex=3}}},FlightAxes=new Dictionary<string, FlightAxisBinding>()};
        // Two buttons on stick input 3 must give exactly one conflict.
        if (HotasModel.Conflicts(profile).Count != 1) return false;
        profile.FlightButtons["Fire secondary"].InputIndex=4;
        if (HotasModel.Conflicts(profile).Count != 0) return false;
        HardwareInspector.Validate(profile);

        const string native = "#ControlConfigOverride\r\n$Name: default\r\n#End\r\n";
        var slots = new Dictionary<int,int>{{0,0},{1,1}};
        string text = HotasTable(native, profile, slots);
        // Running HotasTable again on its own output must give identical text.
        if (!text.Contains("$Bind: FIRE_PRIMARY") || !text.Contains("CID_JOY0") || HotasTable(text, profile, slots) != text) return false;
        // "Fire secondary" is no longer bound, so the earlier block reports it as dropped.
        profile.FlightButtons.Remove("Fire secondary");
        var dropped = HotasDroppedActions(text, profile);
        if (dropped.Count != 1 || dropped[0] != "Fire secondary") return false;
        // A hat direction and an inverted axis button become native bind flags; a hat
        // input is 128 plus its direction code.
        profile.FlightButtons["Target next ship"] = new FlightAxisBinding{DeviceIndex=0,InputIndex=0,Kind="Hat",Direction=1};
        profile.FlightButtons["Afterburner"] = new FlightAxisBinding{DeviceIndex=0,InputIndex=2,Kind="AxisButton",Direction=-1};
        profile.FlightAxes["Yaw"] = new FlightAxisBinding{DeviceIndex=1,InputIndex=0,Invert=true};
        // Virtual controls: a button, a hat direction and an inverted axis.
        profile.Virtual = new Dictionary<string,FlightAxisBinding>{
            {"A", new FlightAxisBinding{DeviceIndex=1,InputIndex=0,Kind="Button"}},
            {"Dpad left", new FlightAxisBinding{DeviceIndex=0,InputIndex=0,Kind="Hat",Direction=8}},
            {"Right stick X", new FlightAxisBinding{DeviceIndex=1,InputIndex=1,Kind="Axis",Invert=true}},
        };
        HardwareInspector.Validate(profile);
        string mixed = HotasTable(native, profile, slots);
        if (!mixed.Contains("$Input: 129") || !mixed.Contains("$Flags: HAT") ||
            !mixed.Contains("$Flags: AXIS_BTN, INVERTED") ||
            !mixed.Contains("$Flags: AXIS, RELATIVE, INVERTED") || !mixed.Contains("CID_JOY1")) return false;
        var decoded = new JavaScriptSerializer().Deserialize<HotasMapFile>(HotasMapJson(profile));
        if (!HotasMapFile.Check(decoded) || decoded.Devices.Count != 2 || decoded.Controls["Dpad left"].Direction != 8) return false;
        if (HotasModel.Overlaps(profile).Count != 0) return false;
        // Removing the block must give back the untouched native table, byte for byte.
        if (RemoveHotasBlock(mixed) != native) return false;
        // RemoveIni touches only the named section.
        const string joystickIni = "[Input]\r\nJoystick={\"guid\":\"AA\",\"id\":-1}\r\nJoystick1=x\r\n[Other]\r\nJoystick1=keep";
        // A key that is not in the section returns null rather than an empty string.
        if (GetIni(joystickIni, "Input", "Joystick1") != "x" || GetIni(joystickIni, "Input", "Joystick2") != null) return false;
        string withoutPad = RemoveIni(joystickIni, "Input", "Joystick1");
        if (GetIni(withoutPad, "Input", "Joystick1") != null || GetIni(withoutPad, "Other", "Joystick1") != "keep" ||
            GetIni(withoutPad, "Input", "Joystick") == null) return false;
        // A shared copy drops device serials and local image paths, and leaves the original alone.
        stick.Serial = "SN-1";
        profile.Layouts = new List<DeviceLayout>{new DeviceLayout{DeviceIndex=0,BackgroundImage=@"\\server\share\a.png",Widgets=new List<LayoutWidget>()}};
        var shared = ShareableCopy(profile);
        if (shared.Devices[0].Serial != null || shared.Layouts[0].BackgroundImage != null ||
            stick.Serial != "SN-1" || profile.Layouts[0].BackgroundImage == null) return false;
        // Virtual controls travel too.
        if (shared.Virtual["Dpad left"].Direction != 8) return false;
        stick.Serial = null; profile.Layouts = null;
        // A virtual button on a port a native action already uses is reported as an overlap.
        profile.Virtual["B"] = new FlightAxisBinding{DeviceIndex=0,InputIndex=3,Kind="Button"};
        if (HotasModel.Overlaps(profile).Count != 1) return false;
        profile.Virtual.Remove("B");
        // Precision unbinds every game axis and keeps the native buttons.
        profile.FlightAxes["Pitch"] = new FlightAxisBinding{DeviceIndex=0,InputIndex=1,Shape=new HotasAxisSettings{Deadzone=.12,Curve=.3}};
        profile.AxisMode = "Precision";
        HardwareInspector.Validate(profile);
        string precise = HotasTable(native, profile, slots);
        if (Regex.IsMatch(precise, @"^\s*\$Flags: AXIS\s*(,|$)", RegexOptions.Multiline)) return false;
        // In Precision the test expects exactly five axis bind entries, all unbound.
        if (Regex.Matches(precise, @"\$Bind: JOY_\w+_AXIS").Count != 5) return false;
        if (!Regex.IsMatch(precise, @"\$Bind: JOY_PITCH_AXIS\s+\$Primary:\s+\$Controller: CID_NONE")) return false;
        if (!precise.Contains("$Bind: AFTERBURNER")) return false;
        // The Precision table drops nothing compared with itself.
        if (HotasDroppedActions(precise, profile).Count != 0) return false;
        // Precision writes its axes and their shapes to the map instead.
        var decodedPrecise = new JavaScriptSerializer().Deserialize<HotasMapFile>(HotasMapJson(profile));
        if (!HotasMapFile.Check(decodedPrecise) || decodedPrecise.Flight == null || decodedPrecise.Flight.Count != 2) return false;
        if (decodedPrecise.Flight["Pitch"].Shape.Deadzone != .12 || decodedPrecise.Flight["Pitch"].Shape.Curve != .3 || !decodedPrecise.Flight["Yaw"].Shape.Invert) return false;
        // The device index points into the map's own device list.
        if (decodedPrecise.Flight["Yaw"].DeviceIndex < 0 || decodedPrecise.Flight["Yaw"].DeviceIndex >= decodedPrecise.Devices.Count) return false;
        profile.AxisMode = "Game";
        // Switching back to Game mode must keep flight axes out of the map.
        if (HotasMapJson(profile).Contains("\"Flight\":{")) return false;   // only Precision writes flight axes to the map
        // Each of these is refused by validation instead of written.
        profile.FlightAxes["Pitch"].Shape = new HotasAxisSettings{Deadzone=.95};
        // Each of the following cases must make Validate throw InvalidDataException, and reaching
        // the return means the check failed.
        try { HardwareInspector.Validate(profile); return false; } catch (InvalidDataException) {}
        profile.FlightAxes["Pitch"].Shape = null; profile.AxisMode = "Sideways";
        try { HardwareInspector.Validate(profile); return false; } catch (InvalidDataException) {}
        profile.AxisMode = null; profile.FlightAxes.Remove("Pitch");
        profile.FlightButtons["Afterburner"].Direction = 0;
        try { HardwareInspector.Validate(profile); return false; } catch (InvalidDataException) {}
        profile.FlightButtons["Afterburner"].Direction = 1;
        profile.FlightButtons["Target next ship"].Direction = 3;
        try { HardwareInspector.Validate(profile); return false; } catch (InvalidDataException) {}
        profile.FlightButtons["Target next ship"].Direction = 1;
        profile.Virtual["Left stick X"] = new FlightAxisBinding{DeviceIndex=0,InputIndex=5,Kind="Axis"};
        try { HardwareInspector.Validate(profile); return false; } catch (InvalidDataException) {}
        profile.Virtual.Remove("Left stick X");
        // Nothing to sync, no map written.
        if (HotasMapJson(new HardwareProfile{Devices=profile.Devices}) != null) return false;
        if (!HotasPad.SelfTest()) return false;
        if (!InputCapture.SelfTest()) return false;
        if (!AxisCalibrator.SelfTest()) return false;
        // An older profile's AxisIndex still decodes as InputIndex and is not written back.
        var legacy = new JavaScriptSerializer().Deserialize<HardwareProfile>(@"{""SchemaVersion"":1,""FlightButtons"":{""Fire primary"":{""DeviceIndex"":0,""AxisIndex"":7}}}");
        if (legacy.FlightButtons["Fire primary"].InputIndex != 7) return false;
        return !new JavaScriptSerializer().Serialize(legacy).Contains("AxisIndex");
    }
    /// <summary>
    /// True when the first override lists the action with a Primary controller of CID_NONE. An
    /// action that is absent gives false, so HotasTable writes it to Secondary.
    /// </summary>
    static bool DefaultPrimaryIsEmpty(string table, string action)
    {
        // The tempered dot stops before the first #End line, so only the first override is
        // searched.
        var block = Regex.Match(table, @"(?ims)^#ControlConfigOverride[^\r\n]*\r?\n(?:(?!^#End\b).)*");
        return Regex.IsMatch(block.Value, @"(?im)^\s*\$Bind:\s*" + Regex.Escape(action) + @"[ \t]*(?:;[^\r\n]*)?\r?\n\s*\$Primary:\s*\$Controller:\s*CID_NONE\b");
    }
    static void AppendHotasUnbound(StringBuilder text, string action)
    {
        // Both slots are set to CID_NONE, which withdraws the action from every controller.
        text.AppendLine("    $Bind: " + action).AppendLine("        $Primary:").AppendLine("            $Controller: CID_NONE")
            .AppendLine("        $Secondary:").AppendLine("            $Controller: CID_NONE");
    }
    static void AppendHotasBinding(StringBuilder text, string action, string position, int slot, string flags, int input)
    {
        // The invariant culture keeps the input number in plain ASCII digits under any system
        // locale.
        text.AppendLine("    $Bind: " + action).AppendLine("        $" + position + ":")
            .AppendLine("            $Controller: CID_JOY" + slot).AppendLine("            $Flags: " + flags)
            .AppendLine("            $Input: " + input.ToString(CultureInfo.InvariantCulture));
    }
    // A copy safe to share: no device serials and no local image paths.
    internal static HardwareProfile ShareableCopy(HardwareProfile profile)
    {
        // A serializer round trip gives a separate object graph, so clearing fields on the copy
        // leaves the profile alone, as the self-test checks.
        var serializer = new JavaScriptSerializer();
        var copy = serializer.Deserialize<HardwareProfile>(serializer.Serialize(profile));
        foreach (var device in copy.Devices) device.Serial = null;
        if (copy.Layouts != null) foreach (var layout in copy.Layouts) layout.BackgroundImage = null;
        return copy;
    }
    /// <summary>
    /// When AutoConfirm is set, no dialog opens. true answers OK and false answers Cancel, whatever
    /// buttons were asked for.
    /// </summary>
    static DialogResult Say(IWin32Window owner, string text, string title, MessageBoxButtons buttons = MessageBoxButtons.OK)
    {
        if (AutoConfirm.HasValue) return AutoConfirm.Value ? DialogResult.OK : DialogResult.Cancel;
        return MessageBox.Show(owner, text, title, buttons);
    }

    string HotasStatePath() { return Path.Combine(prefs, "data", "players", "fotg-hotas-state.hotas"); }
    /// <summary>
    /// Returns null when prefs is unset, when the file is missing, or when reading or parsing
    /// throws.
    /// </summary>
    HotasState LoadHotasState()
    {
        try
        {
            if (string.IsNullOrEmpty(prefs) || !File.Exists(HotasStatePath())) return null;
            return json.Deserialize<HotasState>(File.ReadAllText(HotasStatePath()));
        }
        catch (Exception) { return null; }   // a bad state file is exactly the state to ignore
    }
    /// <summary>
    /// Line endings are normalised first, then the first matching section header is found, ignoring
    /// case. The section ends at the next line starting with '['. Keys are trimmed and compared
    /// ignoring case, and the text after the first '=' is returned untrimmed. For example,
    /// Joystick1 in [Input] gives "x", not the "keep" from [Other].
    /// </summary>
    internal static string GetIni(string text, string section, string key)
    {
        string[] lines = text.Replace("\r\n","\n").Split('\n');
        int start = Array.FindIndex(lines,l=>l.Trim().Equals("["+section+"]",StringComparison.OrdinalIgnoreCase));
        if (start < 0) return null;
        for (int i=start+1;i<lines.Length && !lines[i].TrimStart().StartsWith("[");i++)
        {
            int at = lines[i].IndexOf('=');
            if (at>0 && lines[i].Substring(0,at).Trim().Equals(key,StringComparison.OrdinalIgnoreCase)) return lines[i].Substring(at+1);
        }
        return null;
    }
}
