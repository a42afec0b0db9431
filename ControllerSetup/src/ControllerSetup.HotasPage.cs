/*
 * Builds and runs the HOTAS page of the setup form. It has a filterable list of actions, a bar of
 * live devices, a preview canvas, and a footer of profile commands that sits in the cockpit shell.
 * Entering the page starts a 40 ms timer and scans for controllers if no session is open. A scan
 * opens a hardware session, loads the saved working profile if none is held, and merges the live
 * devices into it. hotasMatches lines up index for index with the profile's device list, holding
 * the live device paired with each saved one or null. Edits go to the working profile file, which
 * is backed up before an opened profile replaces it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class ControllerSetup : Form
{
    /// <summary>
    /// The controls built here are kept in fields that the other methods of the page use. The list
    /// is filled once at the end so the page shows actions before any scan.
    /// </summary>
    Control BuildHotasPage()
    {
        var page = new Panel { Dock = DockStyle.Fill, BackColor = Surface };
        hotasPage = page;
        var main = Grid(1, 2); main.Padding = new Padding(14, 14, 14, 0); Rows(main, 62, -1);
        page.Controls.Add(main);
        var top = Grid(2, 1); top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        hotasGuide = LabelText("", 11, Ink); hotasGuide.AutoEllipsis = false; top.Controls.Add(hotasGuide, 0, 0);
        top.Controls.Add(ActionButton("Scan controllers", () => HotasScan()), 1, 0);
        main.Controls.Add(top, 0, 0);

        var grid = Grid(2, 1); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        main.Controls.Add(grid, 0, 1);

        var left = Grid(1, 5);
        Rows(left, 28, 34, -1, 76, 46); left.Margin = new Padding(0, 0, 10, 0);
        left.Controls.Add(LabelText("01 / PICK AN ACTION, THEN PRESS A CONTROL", 10, Accent), 0, 0);
        hotasFilter = new TextBox { Dock = DockStyle.Fill, BackColor = Night, ForeColor = Ink, Font = new Font("Segoe UI", 11), BorderStyle = BorderStyle.FixedSingle };
        hotasFilter.TextChanged += (sender, e) => RebuildHotasList(); hotasFilter.Tag = "filter"; left.Controls.Add(hotasFilter, 0, 1);
        hotasList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
            HeaderStyle = ColumnHeaderStyle.None, BackColor = Night, ForeColor = Ink, Font = new Font("Segoe UI", 10), BorderStyle = BorderStyle.FixedSingle,
            ShowGroups = false };
        hotasList.Columns.Add("Action", 250); hotasList.Columns.Add("Input", 190);
        hotasList.SelectedIndexChanged += (sender, e) => ShowHotasSelection();
        hotasList.DoubleClick += (sender, e) => ToggleListening();
        hotasList.Resize += (sender, e) => FitHotasColumns();
        left.Controls.Add(hotasList, 0, 2);
        var detail = Grid(2, 1); detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); detail.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        hotasDetail = LabelText("", 9.5f, Ink); hotasDetail.AutoEllipsis = false; detail.Controls.Add(hotasDetail, 0, 0);
        hotasInvert = new CheckBox { Text = "Invert axis", Dock = DockStyle.Fill, ForeColor = Ink, Font = new Font("Segoe UI", 10), Enabled = false };
        hotasInvert.CheckedChanged += (sender, e) => ToggleInvert(); detail.Controls.Add(hotasInvert, 1, 0); left.Controls.Add(detail, 0, 3);
        var actions = Grid(3, 1);
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        hotasAssign = ActionButton("Assign: press a control", () => ToggleListening()); actions.Controls.Add(hotasAssign, 0, 0);
        actions.Controls.Add(ActionButton("Clear", () => ClearSelected()), 1, 0);
        actions.Controls.Add(ActionButton("Axes…", () => ShowAxisSettings()), 2, 0); left.Controls.Add(actions, 0, 4);
        grid.Controls.Add(left, 0, 0);

        var right = Grid(1, 3);
        Rows(right, 64, -1, 46);
        var devices = Grid(1, 2); Rows(devices, 28, 34);
        devices.Controls.Add(LabelText("02 / YOUR CONTROLLERS, LIVE", 10, Accent), 0, 0);
        hotasDeviceBar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = false, Margin = Padding.Empty };
        // The device bar is rebuilt only when a profile exists, the bar is wider than 50 pixels,
        // and its width has moved more than 8 pixels since the last rebuild. For example, going
        // from 400 to 405 is ignored, while 400 to 420 rebuilds and records 420.
        hotasDeviceBar.Resize += (sender, e) => { if (hotasProfile != null && hotasDeviceBar.ClientSize.Width > 50 && Math.Abs(hotasBarWidth - hotasDeviceBar.ClientSize.Width) > 8) { hotasBarWidth = hotasDeviceBar.ClientSize.Width; BuildHotasDeviceBar(); } };
        devices.Controls.Add(hotasDeviceBar, 0, 1);
        right.Controls.Add(devices, 0, 0);
        hotasCanvas = new HotasCanvas { Dock = DockStyle.Fill };
        hotasCanvas.Read = ReadHotasInput;
        hotasCanvas.InputClicked += HotasCanvasClicked;
        // Moving items on the canvas writes the working profile straight away, so layout edits
        // persist without an explicit save.
        hotasCanvas.LayoutChanged += () => SaveHotasWorkingProfile();
        right.Controls.Add(hotasCanvas, 0, 1);
        var deviceActions = Grid(4, 1);
        for (int column = 0; column < 4; column++) deviceActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        // The button flips the canvas between arranging and normal use. Its caption and look
        // follow the new state, and the canvas is repainted to show the mode change.
        hotasArrange = ActionButton("Arrange preview", () => { hotasCanvas.Arrange = !hotasCanvas.Arrange; hotasArrange.Text = hotasCanvas.Arrange ? "Done arranging" : "Arrange preview"; TabLook(hotasArrange, hotasCanvas.Arrange); hotasCanvas.Invalidate(); }); deviceActions.Controls.Add(hotasArrange, 0, 0);
        deviceActions.Controls.Add(ActionButton("Background image…", () => ChooseHotasBackground()), 1, 0);
        deviceActions.Controls.Add(ActionButton("Reset layout", () => ResetHotasLayout()), 2, 0);
        deviceActions.Controls.Add(ActionButton("Control not listed?", () => StartProbe()), 3, 0);
        right.Controls.Add(deviceActions, 0, 2);
        grid.Controls.Add(right, 1, 0);

        var footer = Grid(7, 1);
        int[] widths = { 124, 124, 140, 120, 140 };
        foreach (int width in widths) footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 176));
        footer.Padding = new Padding(0, 14, 0, 0);
        // The footer starts hidden and is only placed into the cockpit shell when that shell
        // already exists.
        footer.Visible = false;
        footer.Controls.Add(ActionButton("Open profile", () => OpenHotasProfile()), 0, 0);
        footer.Controls.Add(ActionButton("Save profile", () => SaveHotasProfileAs()), 1, 0);
        footer.Controls.Add(ActionButton("Restore backup", () => RestoreHotas()), 2, 0);
        footer.Controls.Add(ActionButton("Game / pilot", () => { hotasShowSetup = !hotasShowSetup; ShowHotasSetup(); }), 3, 0);
        // After switching back to gamepad mode, the slot note is recomputed before the status is
        // refreshed so the status uses the new note.
        footer.Controls.Add(ActionButton("Gamepad mode", () => { ReturnToGamepad(); hotasSlotNote = HotasSlotNote(); RefreshHotasStatus(); }), 4, 0);
        hotasIssues = LabelText("", 9, Color.FromArgb(239, 101, 66));
        hotasIssues.AutoEllipsis = false;
        hotasIssues.Padding = new Padding(8, 0, 8, 0);
        footer.Controls.Add(hotasIssues, 5, 0);
        var apply = ActionButton("APPLY TO PILOT", () => ApplyHotasProfile());
        apply.BackColor = Color.FromArgb(110, 88, 8);
        apply.FlatAppearance.BorderColor = Color.FromArgb(255, 236, 120);
        apply.Font = new Font("Consolas", 11, FontStyle.Bold);
        footer.Controls.Add(apply, 6, 0);
        hotasFooter = footer;
        if (cockpitShell != null) cockpitShell.Controls.Add(footer, 0, 4);
        hotasTimer = new Timer { Interval = 40 };
        // A failing tick stops the timer, so the same error does not repeat every 40 ms. Its
        // message is shown through the status line instead of escaping the event handler.
        hotasTimer.Tick += (sender, e) => { try { HotasTick(); } catch (Exception error) { hotasTimer.Stop(); hotasNotice = error.Message; RefreshHotasStatus(); } };
        RebuildHotasList();
        return page;
    }
    void FitHotasColumns()
    {
        if (hotasList == null || hotasList.Columns.Count < 2) return;
        // The usable width is never below 200. A client width of 504 gives 500, split into 210 and
        // 290. The second column takes the remainder so that truncating the first column never
        // leaves a gap.
        int width = Math.Max(200, hotasList.ClientSize.Width - 4);
        hotasList.Columns[0].Width = (int)(width * 0.42);
        hotasList.Columns[1].Width = width - hotasList.Columns[0].Width;
    }
    void ShowHotasSetup()
    {
        // Showing setup gives row 1 of the shell 170 pixels, and hiding it collapses that row to
        // 0. The cockpit is then refitted and laid out again.
        if (cockpitShell == null || cockpitSetup == null) return;
        cockpitSetup.Visible = hotasShowSetup;
        cockpitShell.RowStyles[1] = new RowStyle(SizeType.Absolute, hotasShowSetup ? 170 : 0);
        cockpitSetup.Margin = hotasShowSetup ? new Padding(0, 0, 0, 14) : Padding.Empty;
        FitCockpit();
        cockpitShell.PerformLayout();
    }
    void EnterHotas()
    {
        hotasSlotNote = HotasSlotNote();
        // The setup panel opens by itself when no root folder is entered or no pilot is selected.
        hotasShowSetup = string.IsNullOrWhiteSpace(root.Text) || pilots.SelectedItem == null;
        ShowHotasSetup();
        hotasTimer.Start();
        // A scan runs only when no session is open, so returning to the page keeps the devices
        // already found.
        if (hotasSession == null) HotasScan();
    }
    void CloseHotas()
    {
        if (hotasTimer != null) hotasTimer.Stop();
        // Unlike LeaveHotas, this leaves the setup panel and any listening state untouched.
        if (hotasSession != null) { hotasSession.Dispose(); hotasSession = null; }
    }
    void LeaveHotas()
    {
        hotasShowSetup = true; ShowHotasSetup();
        if (hotasTimer != null) hotasTimer.Stop();
        StopListening();
        if (hotasSession != null) { hotasSession.Dispose(); hotasSession = null; }
    }
    void HotasScan()
    {
        // Listening stops and the old session is disposed before a new one opens. If the
        // constructor throws, the session stays null and the message goes to hotasNotice. The
        // merge below still runs, so the saved profile is shown without live devices.
        StopListening();
        hotasNotice = null;
        if (hotasSession != null) { hotasSession.Dispose(); hotasSession = null; }
        try { hotasSession = new FlightDevices.HardwareSession(root.Text); }
        catch (Exception error) { hotasNotice = error.Message; }
        // The file is read only when no profile is held, so a rescan keeps the profile already in
        // memory.
        if (hotasProfile == null) LoadHotasWorkingProfile();
        UseHotasSession();
    }
    // Merges the live devices with the current profile instead of replacing it.
    void UseHotasSession()
    {
        // hotasLoading makes SaveHotasWorkingProfile do nothing while the profile is being merged.
        // The finally clears the flag even if the merge throws.
        hotasLoading = true;
        try
        {
            if (hotasSession != null)
            {
                if (hotasProfile == null)
                    hotasProfile = new HardwareProfile { SchemaVersion = HardwareInspector.CurrentSchema, Backend = "SDL3", Devices = new List<HardwareDevice>() };
                // Each unmatched live device adds its own Inventory object to the profile. The
                // matching is then rerun, so the new entry pairs by reference and hotasMatches
                // stays aligned with the devices.
                MatchHotasDevices();
                foreach (var fresh in hotasSession.Devices.Where(d => !hotasMatches.Contains(d)).ToList())
                {
                    hotasProfile.Devices.Add(fresh.Inventory);
                    MatchHotasDevices();
                }
                // For each paired device, inputs the hardware reports but the profile lacks are
                // added by Kind and Index only. Saved inputs that the hardware no longer reports
                // are kept.
                for (int index = 0; index < hotasMatches.Count; index++)
                    if (hotasMatches[index] != null)
                        foreach (var input in hotasMatches[index].Inventory.Inputs)
                            if (!hotasProfile.Devices[index].Inputs.Any(x => x.Kind == input.Kind && x.Index == input.Index))
                                hotasProfile.Devices[index].Inputs.Add(new HardwareInput { Kind = input.Kind, Index = input.Index });
            }
            else if (hotasProfile != null) MatchHotasDevices();
            // The viewed device falls back to 0 when its index is out of range. With no profile
            // the count is 0, so any view resets.
            if (hotasView >= (hotasProfile == null ? 0 : hotasProfile.Devices.Count)) hotasView = 0;
        }
        finally { hotasLoading = false; }
        // The UI is refreshed only after the loading flag is cleared.
        BuildHotasDeviceBar();
        ShowHotasDevice();
        RebuildHotasList();
        RefreshHotasStatus();
    }
    static bool SameHotasDevice(HardwareDevice saved, HardwareDevice live)
    {
        // GUIDs compare without regard to case. An empty saved serial accepts any live serial of
        // the same GUID, while a set serial must match exactly.
        return string.Equals(saved.Guid, live.Guid, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(saved.Serial) || saved.Serial == live.Serial);
    }
    void MatchHotasDevices()
    {
        hotasMatches.Clear();
        if (hotasProfile == null) return;
        foreach (var saved in hotasProfile.Devices)
        {
            // The first choice is the live device whose Inventory is this very saved object.
            var match = hotasSession == null ? null
                  : hotasSession.Devices.Find(live => object.ReferenceEquals(saved, live.Inventory));
            if (match == null && hotasSession != null)
            {
                // The same controller seen a second time arrives as an equal but new object, so
                // plain reference matching loses it. Two indistinguishable devices pair up in
                // order: the Nth saved copy to the Nth live one.
                var copies = hotasSession.Devices.Where(d => SameHotasDevice(saved, d.Inventory)).ToList();
                var owners = hotasProfile.Devices.Where(o => SameHotasDevice(saved, o)).ToList();
                // For example, with two saved entries and two live copies of one GUID, the second
                // saved entry takes copies[1]. If the counts differ, such as two saved and one
                // live, no fallback pair is made.
                if (copies.Count > 0 && copies.Count == owners.Count) match = copies[owners.IndexOf(saved)];
            }
            // A live device already claimed by an earlier saved entry yields null, so each live
            // device pairs with at most one entry. Every saved device adds exactly one item here,
            // keeping the list in profile order.
            hotasMatches.Add(match != null && !hotasMatches.Contains(match) ? match : null);
        }
    }
    void LoadHotasWorkingProfile()
    {
        try
        {
            string path = HotasProfilePath();
            // A missing file leaves hotasProfile as it was.
            if (!File.Exists(path)) return;
            var saved = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<HardwareProfile>(File.ReadAllText(path));
            HardwareInspector.Validate(saved);
            hotasProfile = saved;
        }
        catch (Exception error)
        {
            // A profile that fails to parse or validate is dropped, so the next scan starts a
            // fresh one.
            hotasProfile = null;
            // With no pilot behind the form there is no file to keep or to tell of.
            if (string.IsNullOrEmpty(prefs)) return;
            // The unreadable file is backed up before a new profile is saved over it.
            BackUpHotasWorkingProfile();
            hotasNotice = "Your saved HOTAS profile could not be read, so it was kept as a backup: " + error.Message;
        }
    }
    void SaveHotasWorkingProfile()
    {
        // Nothing is written during a merge, without a profile, or without a prefs location. A
        // write failure becomes a notice rather than an exception.
        if (hotasLoading || hotasProfile == null || string.IsNullOrEmpty(prefs)) return;
        try
        {
            // The current schema version is stamped on every save.
            hotasProfile.SchemaVersion = HardwareInspector.CurrentSchema;
            Directory.CreateDirectory(Path.GetDirectoryName(HotasProfilePath()));
            File.WriteAllText(HotasProfilePath(), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(hotasProfile));
        }
        catch (Exception error) { hotasNotice = "Could not save the working profile: " + error.Message; }
    }
    void OpenHotasProfile()
    {
        using (var dialog = new OpenFileDialog { Filter = "Flight Control HOTAS profile (*.fchotas)|*.fchotas|Earlier HOTAS exports (*.json)|*.json", Title = "Open a HOTAS profile" })
        {
            // Errors from loading the chosen file are not caught here.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            LoadSharedHotasProfile(dialog.FileName);
        }
    }
    internal HardwareProfile ReadHotasProfile(string file)
    {
        var info = new FileInfo(file);
        // Files over 2 MiB (2,097,152 bytes) are refused before any text is read.
        if (info.Length > 2 * 1024 * 1024)
            throw new InvalidDataException("That file is too large to be a HOTAS profile.");
        HardwareProfile incoming;
        // Parse errors are rethrown as InvalidDataException carrying the parser's message.
        try { incoming = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<HardwareProfile>(File.ReadAllText(file)); }
        catch (Exception error) { throw new InvalidDataException("That is not a valid HOTAS profile: " + error.Message); }
        // A file with no Format value is still accepted. A file whose Format is set to anything
        // else is refused.
        if (incoming != null && incoming.Format != null && incoming.Format != ProfileFormat)
            throw new InvalidDataException("That file is not a Flight Control HOTAS profile.");
        HardwareInspector.Validate(incoming);
        // The caller receives the result of ShareableCopy, not the object that was parsed.
        return ShareableCopy(incoming);
    }
    internal void LoadSharedHotasProfile(string file)
    {
        // Reading and validating come first, so a bad file throws before the current profile or
        // listening state changes. A failed backup also throws before the profile is replaced.
        HardwareProfile incoming = ReadHotasProfile(file);
        StopListening();
        BackUpHotasWorkingProfile();
        hotasProfile = incoming;
        hotasNotice = null;
        UseHotasSession();
        // This counts profile devices with no live partner. For example, three devices with one
        // connected gives "2 of its controllers are not connected".
        int absent = hotasMatches.Count(m => m == null);
        hotasNotice = "Loaded " + Path.GetFileName(file) + ". "
            + (absent == 0 ? "All its controllers are connected."
               : absent + " of its controllers are not connected: right-click a controller above to use one of yours instead.")
            + " Your previous profile was kept as a backup.";
        // Saving happens after the merge, so the written file includes inputs taken from connected
        // hardware.
        SaveHotasWorkingProfile();
        RefreshHotasStatus();
    }
    internal void WriteHotasProfile(string file)
    {
        if (hotasProfile == null) throw new InvalidOperationException("Scan your controllers first.");
        // The working profile itself gets the new schema stamp. The copy that is written also gets
        // the Format marker checked on reading, and it is encoded as UTF-8 without a byte order
        // mark.
        HardwareInspector.Validate(hotasProfile);
        hotasProfile.SchemaVersion = HardwareInspector.CurrentSchema;
        var shared = ShareableCopy(hotasProfile);
        shared.Format = ProfileFormat;
        File.WriteAllText(file, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(shared), new System.Text.UTF8Encoding(false));
    }
    void BackUpHotasWorkingProfile()
    {
        bool copied = false;
        try
        {
            if (string.IsNullOrEmpty(prefs)) return;
            string path = HotasProfilePath();
            if (!File.Exists(path)) return;
            // The suffix is the local time to the second. Overwrite is allowed, so two backups in
            // the same second replace each other.
            File.Copy(path, path + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
            copied = true;
            // The timestamp format sorts by time as plain text, so descending order puts the
            // newest first. Everything after the five newest backups is deleted.
            foreach (string old in Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path) + ".bak-*").OrderByDescending(f => f).Skip(5))
                File.Delete(old);
        }
        // Only a failed copy stops the caller, so the working profile is never replaced unbacked.
        catch (Exception error) { if (!copied) throw new IOException("The working profile could not be backed up, so it was kept as it is: " + error.Message); }
    }
    void SaveHotasProfileAs()
    {
        // This throws when no profile exists. Cancelling the dialog writes nothing.
        if (hotasProfile == null) throw new InvalidOperationException("Scan your controllers first.");
        using (var dialog = new SaveFileDialog { Filter = "Flight Control HOTAS profile (*.fchotas)|*.fchotas", FileName = "my-hotas.fchotas", DefaultExt = "fchotas", AddExtension = true })
            if (dialog.ShowDialog(this) == DialogResult.OK) WriteHotasProfile(dialog.FileName);
    }
    // Points one saved controller at a different physical controller.
    void RemapHotasDevice(int index, FlightDevices.HardwareSession.Device live)
    {
        // The saved entry takes the live controller's name, GUID and serial, and gains any inputs
        // it lacked. Its existing bindings stay on this index.
        HardwareDevice hardware = hotasProfile.Devices[index];
        hardware.Name = live.Inventory.Name;
        hardware.Guid = live.Inventory.Guid;
        hardware.Serial = live.Inventory.Serial;
        foreach (var input in live.Inventory.Inputs)
            if (!hardware.Inputs.Any(x => x.Kind == input.Kind && x.Index == input.Index))
                hardware.Inputs.Add(new HardwareInput { Kind = input.Kind, Index = input.Index });
        // Other unbound entries of the same controller are dropped after a remap.
        for (int other = hotasProfile.Devices.Count - 1; other >= 0; other--)
        {
            // The loop runs from last to first, so removing an entry never shifts an index still
            // to be visited. The remapped entry and other controllers are skipped.
            if (other == index || !SameHotasDevice(hotasProfile.Devices[other], live.Inventory)) continue;
            // An entry that any binding in any group still points at is kept.
            if (HotasModel.Groups(hotasProfile).Any(g => g.Value != null && g.Value.Values.Any(b => b.DeviceIndex == other))) continue;
            hotasProfile.Devices.RemoveAt(other);
            foreach (var group in HotasModel.Groups(hotasProfile))
                if (group.Value != null) foreach (var b in group.Value.Values) if (b.DeviceIndex > other) b.DeviceIndex--;
            if (hotasProfile.Layouts != null)
            {
                // Layouts for the removed entry are dropped, and later layouts shift down by one
                // the same way.
                hotasProfile.Layouts.RemoveAll(l => l.DeviceIndex == other);
                foreach (var layout in hotasProfile.Layouts) if (layout.DeviceIndex > other) layout.DeviceIndex--;
            }
            // For example, with index 3, removing entry 1 moves the remapped device to 2.
            if (index > other) index--;
        }
        hotasView = index;
        // Re-merging pairs the remapped entry with the new live controller before the profile is
        // saved.
        UseHotasSession();
        SaveHotasWorkingProfile();
    }
    Dictionary<string, FlightAxisBinding> HotasSet(HotasModel.Group group, bool create)
    {
        // Any group other than the two native ones uses the Virtual set. With create false, a
        // missing set comes back as null.
        if (hotasProfile == null) return null;
        switch (group)
        {
            case HotasModel.Group.NativeAxis:
                if (hotasProfile.FlightAxes == null && create) hotasProfile.FlightAxes = new Dictionary<string, FlightAxisBinding>();
                return hotasProfile.FlightAxes;
            case HotasModel.Group.NativeAction:
                if (hotasProfile.FlightButtons == null && create) hotasProfile.FlightButtons = new Dictionary<string, FlightAxisBinding>();
                return hotasProfile.FlightButtons;
            default:
                if (hotasProfile.Virtual == null && create) hotasProfile.Virtual = new Dictionary<string, FlightAxisBinding>();
                return hotasProfile.Virtual;
        }
    }
    FlightAxisBinding HotasBinding(HotasRow row)
    {
        var set = HotasSet(row.Group, false);
        FlightAxisBinding binding;
        // Null is returned when the set is missing or holds no entry under the row's name.
        return set != null && set.TryGetValue(row.Name, out binding) ? binding : null;
    }
    static string HotasRowTitle(HotasRow row)
    {
        string label;
        // Virtual rows show their VirtualLabels text when one exists, and otherwise the raw name.
        return row.Group == HotasModel.Group.Virtual && VirtualLabels.TryGetValue(row.Name, out label) ? label : row.Name;
    }
    string HotasRowKey(HotasRow row)
    {
        // The key joins the group's numeric value and the name. The same name in two groups
        // therefore gets two keys, and a null row gives a null key.
        return row == null ? null : (int)row.Group + ":" + row.Name;
    }
}
