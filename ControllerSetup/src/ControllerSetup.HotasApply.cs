/*
 * Switches a pilot between HOTAS and gamepad control by rewriting three live files together: the
 * pilot JSON, the settings INI and the control table, plus a HOTAS map and a HOTAS state file.
 * ApplyHotas and ReturnToGamepad follow the same steps. They build every new file content in
 * memory, ask the user to confirm, copy the existing files into a timestamped folder under
 * ControllerSetupBackups, write each file with Atomic, and on failure rewrite the finished ones
 * from that folder. The state file records the preset and joystick keys from before HOTAS, plus
 * the device GUIDs placed in each slot. ReturnToGamepad uses it to undo, and HotasSlotNote uses it
 * to detect later drift. RestoreHotas copies back the newest apply backup, and HotasDryRunCli runs
 * the table and map builders without any dialogs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal partial class ControllerSetup : Form {
    /// <summary>
    /// Line endings are normalised to \n before the search and always rejoined with \r\n. Only the
    /// first matching key inside the section is removed, and a line beginning with '=' is never
    /// treated as a key. Example: "[Input]\nJoy0=x\nJoy1=y" with key Joy0 returns
    /// "[Input]\r\nJoy1=y". When the section is absent, the text comes back untouched, with its
    /// original endings.
    /// </summary>
    internal static string RemoveIni(string text, string section, string key) {
        var lines = new List<string>(text.Replace("\r\n", "\n").Split('\n'));
        int header = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
        if (header < 0) return text; // absent is already correct
        // The section ends at the next line whose trimmed start is '[', so keys in later sections
        // with the same name stay intact.
        for (int i = header + 1; i < lines.Count && !lines[i].TrimStart().StartsWith("["); i++) {
            int sep = lines[i].IndexOf('=');
            if (sep > 0 && lines[i].Substring(0, sep).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) { lines.RemoveAt(i); break; }
        }
        return string.Join("\r\n", lines);
    }

    internal static string RemoveHotasBlock(string table) {
        // Multiline makes ^ match at each line start, and singleline lets the lazy .*? cross
        // lines. Each span from a start-marker line to the nearest following end-marker line is
        // removed, including that line's break. Both markers are escaped, so they match literally.
        return Regex.Replace(table, "(?ms)^" + Regex.Escape(HotasStart) + "\\r?\\n.*?^" + Regex.Escape(HotasEnd) + "\\r?\\n?", "");
    }

    // Non-null when the settings file no longer matches what HOTAS Mode
    // applied: the applied device GUIDs against the game's joystick slots.
    string HotasSlotNote() {
        try {
            var state = LoadHotasState();
            // No active state, or no recorded slots, means there is nothing to compare, so no
            // note.
            if (state == null || !state.Active || state.AppliedSlots == null || state.AppliedSlots.Count == 0) return null;
            string settings = SettingsPath();
            if (!File.Exists(settings)) return null;
            string text = File.ReadAllText(settings);
            // Slots are compared in order, up to the shorter of AppliedSlots and JoystickKeys. A
            // missing key or a value without a "guid" field yields null, which never equals a
            // recorded GUID. The comparison ignores case, although ApplyHotas stores uppercase.
            for (int i = 0; i < state.AppliedSlots.Count && i < JoystickKeys.Length; i++) {
                string raw = GetIni(text, "Input", JoystickKeys[i]);
                string guid = null;
                if (raw != null) {
                    var held = json.Deserialize<Dictionary<string, object>>(raw);
                    object g;
                    if (held != null && held.TryGetValue("guid", out g)) guid = g as string;
                }
                if (!string.Equals(guid, state.AppliedSlots[i], StringComparison.OrdinalIgnoreCase))
                    return "The game's joystick slots no longer match your HOTAS (gamepad settings were applied since). Apply to pilot to re-sync.";
            }
        } catch (Exception) { ; }
        return null;
    }

    void ReturnToGamepad() {
        EnsureClosed();
        string pilot = PilotPath(), settings = SettingsPath(), table = ControlTablePath(GameInstall.MyModCore(root.Text)), map = Path.Combine(prefs, "data", "players", HotasMapFile.FileName), state = HotasStatePath();
        if (!File.Exists(settings) || !File.Exists(table)) throw new InvalidOperationException("Install Flight Control for FotG 2 first.");
        var hotasState = LoadHotasState();
        string tableText = File.ReadAllText(table);
        // Any single trace of HOTAS is enough to continue: the table block, the map file, or an
        // active state.
        if (!tableText.Contains(HotasStart) && !File.Exists(map) && (hotasState == null || !hotasState.Active)) throw new InvalidOperationException("HOTAS is not applied, so there is nothing to switch back.");
        var doc = Read(pilot); if (Convert.ToInt32(doc["version"]) != 4) throw new InvalidOperationException("This needs an FSO version 4 pilot.");
        string cleaned = RemoveHotasBlock(tableText);
        // The preset is chosen in order: the one recorded before HOTAS, else "FotG Classic Native"
        // if the cleaned table defines it, else "default".
        string returnPreset = hotasState != null && !string.IsNullOrEmpty(hotasState.PreviousPreset) ? hotasState.PreviousPreset : (PresetSection(cleaned, "FotG Classic Native") != null ? "FotG Classic Native" : "default");
        // A recorded preset that the cleaned table no longer defines falls back to "default".
        // Example: a recorded "MyPreset" missing from the table becomes "default".
        if (returnPreset != "default" && PresetSection(cleaned, returnPreset) == null) returnPreset = "default";
        Section(Section(doc, "sections"), "controls")["preset"] = returnPreset;
        string settingsText = File.ReadAllText(settings);
        bool restoreJoystick = hotasState != null && hotasState.PreviousJoystick != null;
        // Each joystick key is put back as recorded. A recorded null removes the key, and a value
        // rewrites it. Without a recorded dictionary, the settings text is left as read.
        if (restoreJoystick) foreach (string key in JoystickKeys) {
            string raw; hotasState.PreviousJoystick.TryGetValue(key, out raw);
            settingsText = raw == null ? RemoveIni(settingsText, "Input", key) : SetIni(settingsText, "Input", key, raw);
        }
        if (Say(this, "Switch " + Path.GetFileNameWithoutExtension(pilot) + " back to the gamepad?\r\n\r\nThis removes the HOTAS game bindings and the Flight Control HOTAS map, and selects the pilot preset \"" + returnPreset + "\"." + (restoreJoystick ? " The game's joystick selection goes back to how it was." : "\r\n\r\nThe previous joystick selection was not recorded: afterwards open Flight response, check the gamepad slot and press APPLY WITH BACKUP.") + "\r\n\r\nYour HOTAS profile is kept; Apply to pilot brings HOTAS back.", "Gamepad mode", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        EnsureClosed();
        // The folder name starts with a UTC time including milliseconds, so names sort by time.
        // Its "-hotas-off" suffix keeps it out of RestoreHotas's "*-hotas" search.
        string backup = Path.Combine(prefs, "ControllerSetupBackups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-hotas-off");
        Directory.CreateDirectory(backup);
        // A null content means delete. The map and state files are removed, which leaves
        // HotasSlotNote and a later apply without recorded state.
        var files = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(table, cleaned), new KeyValuePair<string, string>(settings, settingsText), new KeyValuePair<string, string>(pilot, json.Serialize(doc)), new KeyValuePair<string, string>(map, null), new KeyValuePair<string, string>(state, null) };
        // Backups are keyed by file name only, so two live files with the same name would collide
        // in one folder.
        foreach (var f in files) if (File.Exists(f.Key)) File.Copy(f.Key, Path.Combine(backup, Path.GetFileName(f.Key)));
        var written = new List<string>();
        // Each path is added to the written list only after its write or delete succeeds, so the
        // rollback touches only completed files.
        try { foreach (var f in files) { if (f.Value == null) { if (File.Exists(f.Key)) File.Delete(f.Key); } else Atomic(f.Key, f.Value); written.Add(f.Key); } }
        catch { foreach (string done in written) { string old = Path.Combine(backup, Path.GetFileName(done)); if (File.Exists(old)) Atomic(done, File.ReadAllText(old)); } throw; }
        Say(this, "Back to gamepad mode (preset \"" + returnPreset + "\"). Launch the game through Flight Control and check the gamepad.\r\nBackup: " + backup, "Gamepad mode", MessageBoxButtons.OK);
    }
    void RestoreHotas() {
        EnsureClosed();
        string parent = Path.Combine(prefs, "ControllerSetupBackups");
        // Only folder names ending in "-hotas" are searched, which are the folders ApplyHotas
        // creates. The leading UTC timestamp makes the descending string order newest-first.
        string last = Directory.Exists(parent) ? Directory.GetDirectories(parent, "*-hotas").OrderByDescending(v => v).FirstOrDefault() : null;
        if (last == null) throw new InvalidOperationException("There is no HOTAS backup yet. One is made each time you apply.");
        string pilot = PilotPath(), settings = SettingsPath(), table = ControlTablePath(GameInstall.MyModCore(root.Text)), map = Path.Combine(prefs, "data", "players", HotasMapFile.FileName);
        string[] required = { pilot, settings, table };
        // The backup must hold copies whose names match the current pilot, settings and table. A
        // folder made for another pilot file name fails this check before anything is written.
        foreach (string live in required) if (!File.Exists(Path.Combine(last, Path.GetFileName(live)))) throw new InvalidOperationException("The newest HOTAS backup was made for a different pilot or installation:" + Environment.NewLine + last);
        if (Say(this, "Restore the pilot, settings and control table from the last HOTAS apply?" + Environment.NewLine + last + Environment.NewLine + Environment.NewLine + "The current files are saved first.", "Restore HOTAS backup", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        // The current files are saved first, under a "-before-hotas-restore" name that the
        // "*-hotas" search never picks up.
        string current = Path.Combine(parent, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-before-hotas-restore"); Directory.CreateDirectory(current);
        string state = HotasStatePath();
        string[] saved = { pilot, settings, table, map, state };
        foreach (var l in saved) if (File.Exists(l)) File.Copy(l, Path.Combine(current, Path.GetFileName(l)));
        // ApplyHotas fills its backup before writing, so this brings back the files as they were
        // just before the last apply.
        foreach (string live in new[] { pilot, settings, table }) Atomic(live, File.ReadAllText(Path.Combine(last, Path.GetFileName(live))));
        string lastMap = Path.Combine(last, HotasMapFile.FileName);
        // The map and state files mirror the backup. If a copy is present it is written; if it is
        // absent, the live file is deleted. The HOTAS state therefore matches that moment too.
        if (File.Exists(lastMap)) Atomic(map, File.ReadAllText(lastMap)); else if (File.Exists(map)) File.Delete(map);
        string lastState = Path.Combine(last, Path.GetFileName(state));
        if (File.Exists(lastState)) Atomic(state, File.ReadAllText(lastState)); else if (File.Exists(state)) File.Delete(state);
        // The pilot is reloaded so the form shows the restored file.
        LoadPilot(); Say(this, "Restored from " + last, "Restore HOTAS backup", MessageBoxButtons.OK);
    }

    // Headless entry. Needs no GUI: builds the profile straight from the
    // JSON the hardware inspector saved, runs it through the functions
    // HOTAS Mode uses, and writes a report. Usage:
    // --hotas-dryrun <mymod-path> <hardware-profile.json> <out.txt>
    static int HotasDryRunCli(string[] args) {
        int start = Array.IndexOf(args, "--hotas-dryrun");
        // A return of 1 means a missing flag or fewer than three following arguments. Otherwise it
        // returns 0 even when processing fails, because the exception text goes into the report.
        if (start < 0 || start + 3 >= args.Length) return 1;
        var report = new StringBuilder();
        try {
            var json = new JavaScriptSerializer();
            var profile = json.Deserialize<HardwareProfile>(File.ReadAllText(args[start + 2]));
            HardwareInspector.Validate(profile);
            report.AppendLine("validated; conflicts=" + HotasModel.Conflicts(profile).Count);
            string table = ControlTablePath(GameInstall.MyModCore(args[start + 1]));
            var assigned = profile.FlightAxes ?? new Dictionary<string, FlightAxisBinding>();
            var buttonBindings = profile.FlightButtons ?? new Dictionary<string, FlightAxisBinding>();
            // Slots are numbered by ascending distinct device index. Example: bindings on devices
            // 2, 0 and 2 give the order [0, 2], so device 0 takes slot 0 and device 2 takes slot
            // 1. Axis devices are always included here.
            int[] deviceOrder = assigned.Values.Concat(buttonBindings.Values).Select(b => b.DeviceIndex).Distinct().OrderBy(i => i).ToArray();
            var slots = new Dictionary<int, int>();
            for (int i = 0; i < deviceOrder.Length; i++) slots.Add(deviceOrder[i], i);
            string result = HotasTable(File.ReadAllText(table), profile, slots);
            report.AppendLine("table ok, " + result.Length + " chars");
            report.AppendLine("dropped: " + string.Join(", ", HotasDroppedActions(File.ReadAllText(table), profile).ToArray()));
            report.AppendLine("map: " + HotasMapJson(profile));
        } catch (Exception failure) { report.AppendLine(failure.ToString()); }
        File.WriteAllText(args[start + 3], report.ToString());
        return 0;
    }

    void ApplyHotas(HardwareProfile profile, string[] guids) {
        EnsureClosed();
        string pilot = PilotPath();
        var doc = Read(pilot);
        if (Convert.ToInt32(doc["version"]) != 4) throw new InvalidOperationException("HOTAS apply requires an FSO version 4 pilot.");
        string settings = SettingsPath(), table = ControlTablePath(GameInstall.MyModCore(root.Text));
        if (!File.Exists(settings) || !File.Exists(table)) throw new InvalidOperationException("Install Flight Control for FotG 2 before applying HOTAS bindings.");
        var assigned = profile.FlightAxes ?? new Dictionary<string, FlightAxisBinding>();
        var buttonBindings = profile.FlightButtons ?? new Dictionary<string, FlightAxisBinding>();
        var virtualBindings = profile.Virtual ?? new Dictionary<string, FlightAxisBinding>();
        // Axes, buttons and Flight Control (virtual) bindings all count, so a profile with only
        // virtual bindings passes.
        if (assigned.Count + buttonBindings.Count + virtualBindings.Count == 0) throw new InvalidOperationException("Assign at least one control before applying.");
        // Precision profiles keep flight axes out of the native slots: only
        // their buttons take a joystick slot.
        bool precision = profile.AxisMode == "Precision" && assigned.Count > 0;
        // && binds tighter than ||, so the axis limit applies only outside precision, while both
        // button limits always apply. Plain buttons must be below 128, and axis-driven buttons
        // below 8.
        if (!precision && assigned.Values.Any(binding => binding.InputIndex >= 8)
            || buttonBindings.Values.Any(binding => HotasModel.KindOf(HotasModel.Group.NativeAction, binding) == "Button" && binding.InputIndex >= 128)
            || buttonBindings.Values.Any(binding => HotasModel.KindOf(HotasModel.Group.NativeAction, binding) == "AxisButton" && binding.InputIndex >= 8))
            throw new InvalidOperationException("FotG supports native axes 0–7 and buttons 0–127.");
        var conflicts = HotasModel.Conflicts(profile);
        if (conflicts.Count > 0) throw new InvalidOperationException("Give each physical input one action before applying:\r\n" + string.Join("\r\n", conflicts.ToArray()));
        // Devices get slots in ascending index order, as in the dry run, except that in precision
        // mode only button devices take a slot.
        int[] deviceOrder = (precision ? buttonBindings.Values : assigned.Values.Concat(buttonBindings.Values)).Select(binding => binding.DeviceIndex).Distinct().OrderBy(i => i).ToArray();
        if (deviceOrder.Length > 4) throw new InvalidOperationException("FotG provides four native joystick slots.");
        var slotByDevice = new Dictionary<int, int>();
        string baseSettingsText = File.ReadAllText(settings);
        string settingsText = baseSettingsText;
        string baseTable = File.ReadAllText(table);
        // Precision still counts as binding a joystick even when no device gets a slot, so the
        // pilot preset is still reset below.
        bool bindJoystick = deviceOrder.Length > 0 || precision;
        HotasState state = LoadHotasState();
        HotasState edit;
        // Re-applying over an active HOTAS that the table still shows keeps the first apply's
        // PreviousPreset and PreviousJoystick. Recapturing them now would record the HOTAS values.
        // A fresh state captures them only when the table has no HOTAS block, so they stay null
        // otherwise.
        bool resumable = state != null && state.Active && baseTable.Contains(HotasStart);
        if (resumable) edit = state;
        else {
            edit = new HotasState();
            edit.Active = true;
            if (!baseTable.Contains(HotasStart)) {
                var section = Section(Section(doc, "sections"), "controls");
                object p; edit.PreviousPreset = section.TryGetValue("preset", out p) ? Convert.ToString(p) : null;
                // PreviousJoystick is what lets the return to gamepad put the
                // game's joystick slots back as they were.
                edit.PreviousJoystick = new Dictionary<string, string>();
                foreach (string key in JoystickKeys) edit.PreviousJoystick[key] = GetIni(baseSettingsText, "Input", key);
            }
        }
        edit.Active = true;
        // AppliedSlots is rebuilt on every apply, so it lists exactly the slots written this time.
        edit.AppliedSlots = new List<string>();
        for (int slot = 0; slot < deviceOrder.Length; slot++) {
            slotByDevice.Add(deviceOrder[slot], slot);
            // guids is indexed by device index, not by slot. Each slot key gets JSON holding the
            // uppercased GUID and id -1. Keys past the last used slot keep their current values.
            settingsText = SetIni(settingsText, "Input", JoystickKeys[slot], json.Serialize(new { guid = guids[deviceOrder[slot]].ToUpperInvariant(), id = -1 }));
            edit.AppliedSlots.Add(guids[deviceOrder[slot]].ToUpperInvariant());
        }
        string hotasTable = HotasTable(baseTable, profile, slotByDevice);
        // The HOTAS bindings are reached through the "default" preset, and ReturnToGamepad later
        // puts back the recorded one.
        if (bindJoystick) Section(Section(doc, "sections"), "controls")["preset"] = "default";
        string pilotJson = json.Serialize(doc);
        string stateFile = HotasStatePath();
        string stateJson = json.Serialize(edit);
        string map = Path.Combine(prefs, "data", "players", HotasMapFile.FileName);
        string mapJson = HotasMapJson(profile);
        // Dropped actions are computed against the table as currently installed, to warn before
        // they are replaced.
        var dropped = HotasDroppedActions(File.ReadAllText(table), profile);
        string warning = dropped.Count == 0 ? "" : "\r\n\r\nThis replaces the installed HOTAS bindings. These are installed but not in this profile, and will be removed:\r\n" + string.Join(", ", dropped.ToArray());
        string summary = (precision ? buttonBindings.Count : assigned.Count + buttonBindings.Count) + " game binding(s) on " + deviceOrder.Length + " joystick device(s), " + virtualBindings.Count + " Flight Control binding(s)" + (precision ? ", and " + assigned.Count + " flight axes processed by Flight Control (precision)" : "");
        if (Say(this, "Apply the HOTAS preset to " + Path.GetFileNameWithoutExtension(pilot) + ": " + summary + "?" + warning, "Apply HOTAS", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        EnsureClosed();
        string backup = Path.Combine(prefs, "ControllerSetupBackups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-hotas");
        Directory.CreateDirectory(backup);
        var files = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(table, hotasTable), new KeyValuePair<string, string>(settings, settingsText), new KeyValuePair<string, string>(pilot, pilotJson) };
        // The map file is included when there is a new map, or when an old one exists that a null
        // map should delete.
        if (mapJson != null || File.Exists(map)) files.Add(new KeyValuePair<string, string>(map, mapJson));
        // The state file is written last, after the table, settings, pilot and map writes have
        // succeeded.
        files.Add(new KeyValuePair<string, string>(stateFile, stateJson));
        foreach (var file in files) if (File.Exists(file.Key)) File.Copy(file.Key, Path.Combine(backup, Path.GetFileName(file.Key)));
        var edited = new List<string>();
        try { foreach (var file in files) { if (file.Value == null) File.Delete(file.Key); else Atomic(file.Key, file.Value); edited.Add(file.Key); } }
        catch {
            // Unlike the gamepad switch, a completed file with no backup copy was created by this
            // apply, so the rollback deletes it.
            foreach (string saved in edited) { string old = Path.Combine(backup, Path.GetFileName(saved)); if (File.Exists(old)) Atomic(saved, File.ReadAllText(old)); else if (File.Exists(saved)) File.Delete(saved); }
            throw;
        }
        Say(this, "Applied to " + Path.GetFileNameWithoutExtension(pilot) + ". Launch FotG through Flight Control MyMod and verify the controls.\r\nBackup: " + backup, "HOTAS preset", MessageBoxButtons.OK);
    }

    /// <summary>
    /// The profile sits beside the HOTAS map under data/players in the prefs folder.
    /// </summary>
    internal string HotasProfilePath() { return Path.Combine(prefs, "data", "players", "fotg-hotas-profile.hotas"); }
}
