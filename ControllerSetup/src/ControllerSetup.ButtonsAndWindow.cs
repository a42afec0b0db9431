/*
 * Builds the button-mapping editor, runs a modal dialog for choosing custom flight axes, and
 * applies saved custom axes from the command line. It also holds self-tests of the preset, tap and
 * axis helpers, offers updates found by a background check, and handles dragging, edge resizing
 * and the help and about pages of the borderless window. The button editor's controls all report
 * to one HoldEditor, which copies edits into the form's fields; refreshButtonEditor later runs its
 * LoadFromForm to reload them. The axes dialog changes customAxes and customInvert only when
 * closed with OK. Update work runs on pool threads and returns to the window through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Linq;

internal partial class ControllerSetup : Form
{
    Control BuildButtonEditor()
    {
        // The 15 row heights passed to Rows are: guide, headers, eight button rows (2 to 9),
        // threshold (10), three option rows (11 to 13) and actions (14). TapButtons must therefore
        // fit in eight rows; a ninth entry would land on the threshold row. Summed, 50 + 30 + 8×34
        // + 38 + 3×35 + 52 = 547, plus 2×16 padding gives 579, within the fixed height of 580.
        var layout = Grid(3, 15);
        layout.Padding = new Padding(16); layout.Dock = DockStyle.Top; layout.Height = 580;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        Rows(layout, 50, 30, 34, 34, 34, 34, 34, 34, 34, 34, 38, 35, 35, 35, 52);
        var guide = LabelText("IN FLIGHT, WITH NO WHEEL OPEN. A confirms and B cancels while a wheel is open, whatever is set here. The D-pad, Menu, sticks and triggers keep their roles.", 9, Accent);
        layout.Controls.Add(guide, 0, 0); layout.SetColumnSpan(guide, 3);
        layout.Controls.Add(LabelText("BUTTON", 9, Ink), 0, 1);
        layout.Controls.Add(LabelText("QUICK PRESS", 9, Ink), 1, 1);
        layout.Controls.Add(LabelText("LONG PRESS", 9, Ink), 2, 1);
        // holds[i] stays null for any button that has no long-press combo, which is why the
        // handler loop further down skips nulls.
        var taps = new ComboBox[TapButtons.Length]; var holds = new ComboBox[TapButtons.Length];
        var useHolds = new CheckBox { Text = "Use long presses", Checked = holdEnabled, Dock = DockStyle.Fill, ForeColor = Ink, BackColor = Night };
        // HoldEditor keeps the controls and the form's fields in step.
        var editor = new HoldEditor { form = this, taps = taps, holds = holds, useHolds = useHolds };
        editor.refresh = editor.RefreshHolds; editor.capture = editor.Capture;
        for (int i = 0; i < TapButtons.Length; i++)
        {
            layout.Controls.Add(LabelText(TapButtons[i], 11, Ink), 0, i + 2);
            var combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Surface, ForeColor = Ink, MaxDropDownItems = 20 };
            foreach (var action in ButtonActions) combo.Items.Add(action);
            // FindIndex returns -1 when no action matches the default ID, and a SelectedIndex of
            // -1 leaves the combo with nothing selected. LoadFromForm replaces this starting value
            // near the end of the method.
            combo.SelectedIndex = Array.FindIndex(ButtonActions, a => a.Id == DefaultTapActions[i]);
            if (combo.SelectedIndex < 0) combo.SelectedIndex = Array.FindIndex(ButtonActions, a => a.Id == DefaultTapActions[i]);
            taps[i] = combo; layout.Controls.Add(combo, 1, i + 2);
            // A button missing from HoldButtons gets a text label in the long-press column instead
            // of a combo.
            int held = Array.IndexOf(HoldButtons, TapButtons[i]);
            if (held < 0) layout.Controls.Add(LabelText("No long press on Y", 9, Ink), 2, i + 2);
            else
            {
                var hold = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Surface, ForeColor = Ink, MaxDropDownItems = 20 };
                // Actions flagged Held are left out, so an index in this combo does not match the
                // same index in ButtonActions. Any mapping must go through the ButtonAction item
                // itself.
                foreach (var action in ButtonActions.Where(a => !a.Held)) hold.Items.Add(action);
                var items = hold.Items.Cast<ButtonAction>().ToList(); int noneIndex = items.FindIndex(a => a.Id == "none");
                // Starts on the "none" action, or on the first listed action if "none" was
                // filtered out or is absent.
                hold.SelectedIndex = noneIndex < 0 ? 0 : noneIndex;
                // OnTapChanged is attached only to quick-press combos that have a long-press
                // partner. These combos also get OnTapSelected later, and it runs second.
                holds[i] = hold; layout.Controls.Add(hold, 2, i + 2); combo.SelectedIndexChanged += editor.OnTapChanged;
            }
        }
        var thresholdPanel = Grid(3, 1);
        thresholdPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
        thresholdPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        thresholdPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66));
        thresholdPanel.Controls.Add(useHolds, 0, 0);
        // NumericUpDown throws ArgumentOutOfRangeException if holdLayerMs is outside 250–1000. The
        // stored value must therefore already be in that range, though it need not be a multiple
        // of 50.
        var duration = new NumericUpDown { Dock = DockStyle.Fill, Minimum = 250, Maximum = 1000, Increment = 50, Value = holdLayerMs, BackColor = Surface, ForeColor = Ink };
        thresholdPanel.Controls.Add(duration, 1, 0);
        thresholdPanel.Controls.Add(LabelText("ms to count as a long press. A button with a long press runs its quick action on release.", 9, Ink), 2, 0);
        layout.Controls.Add(thresholdPanel, 0, 10); layout.SetColumnSpan(thresholdPanel, 3);
        // useHolds ends up with three CheckedChanged handlers that run in subscription order:
        // OnUseHoldsChanged, then OnHoldsToggled, then capture.
        useHolds.CheckedChanged += editor.OnUseHoldsChanged;
        var r3Default = new CheckBox { Text = "Hold R3 for mouse movement (N); tap R3 for next subsystem. Custom R3 long press overrides this.", Checked = r3MouseHoldEnabled, Dock = DockStyle.Fill, ForeColor = Ink, BackColor = Night };
        layout.Controls.Add(r3Default, 0, 11); layout.SetColumnSpan(r3Default, 3);
        var rbDefault = new CheckBox { Text = "Tap RB to cycle primary bank; hold RB to change ship mode. Custom RB long press overrides this.", Checked = rbModeHoldEnabled, Dock = DockStyle.Fill, ForeColor = Ink, BackColor = Night };
        layout.Controls.Add(rbDefault, 0, 12); layout.SetColumnSpan(rbDefault, 3);
        var l3Default = new CheckBox { Text = "Hold L3: link guns (E)", Checked = l3GunHoldEnabled, Dock = DockStyle.Fill, ForeColor = Ink, BackColor = Night };
        var lbDefault = new CheckBox { Text = "Hold LB: link torpedoes (Q)", Checked = lbTorpedoHoldEnabled, Dock = DockStyle.Fill, ForeColor = Ink, BackColor = Night };
        layout.Controls.Add(l3Default, 1, 13); layout.Controls.Add(lbDefault, 2, 13);
        // The editor must hold every control before RefreshDuration first runs below.
        editor.r3Default = r3Default; editor.rbDefault = rbDefault; editor.l3Default = l3Default; editor.lbDefault = lbDefault; editor.duration = duration;
        editor.refreshDuration = editor.RefreshDuration;
        r3Default.CheckedChanged += editor.OnR3Toggled; rbDefault.CheckedChanged += editor.OnRbToggled;
        l3Default.CheckedChanged += editor.OnL3Toggled; lbDefault.CheckedChanged += editor.OnLbToggled;
        useHolds.CheckedChanged += editor.OnHoldsToggled; editor.RefreshDuration();
        var actions = Grid(3, 1);
        for (int i = 0; i < 3; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        // Only the reset goes through the editor. Reserving and saving call the form's own methods
        // and do not capture the controls first.
        actions.Controls.Add(ActionButton("Reset to defaults", editor.ResetDefaults), 0, 0);
        actions.Controls.Add(ActionButton("Reserve wheel buttons", () => { ReserveWheelButtons(); }), 1, 0);
        actions.Controls.Add(ActionButton("Save button actions", () => { SaveMacroConfig(); }), 2, 0);
        layout.Controls.Add(actions, 0, 14); layout.SetColumnSpan(actions, 3);
        // Any edit to a combo, checkbox or the threshold is captured into the form's fields.
        foreach (var changed in taps) changed.SelectedIndexChanged += editor.OnTapSelected;
        foreach (var changed in holds.Where(c => c != null)) changed.SelectedIndexChanged += editor.OnHoldSelected;
        foreach (var changed in new[] { useHolds, r3Default, rbDefault, l3Default, lbDefault }) changed.CheckedChanged += (s, e) => editor.capture();
        duration.ValueChanged += editor.OnDurationChanged;
        // Other code can call refreshButtonEditor to redraw the editor from the fields. It runs
        // here after every handler is attached, so any selection it changes raises those handlers
        // too.
        refreshButtonEditor = editor.LoadFromForm;
        refreshButtonEditor();
        // The layout has a fixed height and is docked to the top, so the auto-scroll panel shows a
        // scrollbar once the page is shorter than 580.
        return new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Surface, Controls = { layout } };
    }

    /// <summary>
    /// Opens a modal dialog that edits local combos and checkboxes. customAxes and customInvert
    /// change only if the dialog closes with OK; nothing is written to disk here.
    /// </summary>
    void EditCustomAxes()
    {
        using (var dialog = new Form { Text = "Custom flight axes", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ClientSize = new Size(640, 360), AutoScaleMode = AutoScaleMode.Dpi, BackColor = Night, ForeColor = Ink, Font = new Font("Segoe UI", 10) })
        {
            var layout = Grid(3, 8);
            layout.Padding = new Padding(16);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            Rows(layout, 68, 28, 36, 36, 36, 36, 44, 52);
            var notice = LabelText("Experimental. Axis behavior depends on the game and controller. Configure your gamepad in Flight Control. Either stick selects wheel choices.", 9, Accent);
            layout.Controls.Add(notice, 0, 0); layout.SetColumnSpan(notice, 3);
            layout.Controls.Add(LabelText("FLIGHT AXIS", 9, Ink), 0, 1);
            layout.Controls.Add(LabelText("STICK AXIS", 9, Ink), 1, 1);
            layout.Controls.Add(LabelText("INVERT", 9, Ink), 2, 1);
            var sources = new ComboBox[4]; var inverts = new CheckBox[4];
            for (int i = 0; i < 4; i++)
            {
                layout.Controls.Add(LabelText(AxisFunctionCaptions[i], 10, Ink), 0, i + 2);
                var combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Surface, ForeColor = Ink };
                // The combo lists AxisSourceCaptions, but the selected index is read back through
                // AxisSources. The two arrays must be parallel and in the same order.
                combo.Items.AddRange(AxisSourceCaptions);
                // A saved source missing from AxisSources makes IndexOf return -1, and Math.Max
                // turns that into the first source.
                combo.SelectedIndex = Math.Max(0, Array.IndexOf(AxisSources, customAxes[i]));
                sources[i] = combo; layout.Controls.Add(combo, 1, i + 2);
                var invert = new CheckBox { Checked = customInvert[i], Dock = DockStyle.Fill, BackColor = Night };
                inverts[i] = invert; layout.Controls.Add(invert, 2, i + 2);
            }
            layout.Controls.Add(LabelText("Unchecked: stick right turns and rolls right, and stick up raises throttle. Pitch follows Classic direct. Each stick axis can drive one flight axis.", 9, Ink), 0, 6);
            // Fetches the label just added at column 0, row 6, so it can span all three columns.
            layout.SetColumnSpan(layout.GetControlFromPosition(0, 6), 3);
            var actions = Grid(3, 1);
            for (int i = 0; i < 3; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            actions.Controls.Add(ActionButton("Classic layout", () =>
            {
                // Sets each row back to its DefaultCustomAxes source and clears every invert box,
                // without closing the dialog.
                for (int i = 0; i < 4; i++) { sources[i].SelectedIndex = Array.IndexOf(AxisSources, DefaultCustomAxes[i]); inverts[i].Checked = false; }
            }), 0, 0);
            // Setting DialogResult on a modal form closes it, so ShowDialog below returns Cancel.
            actions.Controls.Add(ActionButton("Cancel", () => { dialog.DialogResult = DialogResult.Cancel; }), 1, 0);
            var usePreset = ActionButton("Use these axes", () =>
            {
                // If ValidateAxes throws, for example when two flight axes use the same stick
                // axis, its message is shown and DialogResult stays unset, so the dialog remains
                // open for correction.
                string[] sourceValues = sources.Select(s => AxisSources[s.SelectedIndex]).ToArray(); bool[] invertValues = inverts.Select(c => c.Checked).ToArray();
                try { ValidateAxes(sourceValues, invertValues); }
                catch (Exception ex) { MessageBox.Show(dialog, ex.Message, dialog.Text); return; }
                dialog.DialogResult = DialogResult.OK;
            });
            usePreset.BackColor = Color.FromArgb(82, 66, 5); actions.Controls.Add(usePreset, 2, 0);
            layout.Controls.Add(actions, 0, 7); layout.SetColumnSpan(actions, 3);
            dialog.Controls.Add(layout);
            // Closing with Cancel or the title-bar close both skip the copy below.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Only the in-memory fields change; the status line tells the user that saving the
            // wheel applies them.
            for (int i = 0; i < 4; i++) { customAxes[i] = AxisSources[sources[i].SelectedIndex]; customInvert[i] = inverts[i].Checked; }
            macroStatus.Text = "CUSTOM AXES READY / Save wheel to apply.";
        }
    }

    /// <summary>
    /// Returns a process exit code. It returns 0 when there is no config or the config is not in
    /// custom mode. It returns 1, with the message on stderr, for a missing --game value, invalid
    /// saved axes or a failed write.
    /// </summary>
    static int ApplyCustomAxesCli(string[] args)
    {
        try
        {
            int at = Array.IndexOf(args, "--game");
            // The game root must directly follow --game; "--game" as the last argument fails this
            // check.
            if (at < 0 || at + 1 >= args.Length) throw new Exception("Usage: ControllerSetup.exe --apply-custom-axes --game <game-root>");
            // The root is made absolute first, so "--game ." resolves against the current
            // directory before GamepadMods and the wheel folder are appended.
            string wheel = Path.Combine(Path.GetFullPath(args[at + 1]), "GamepadMods", WheelFolderName);
            string config = Path.Combine(new[] { wheel, "data", "tables", "lua", MacroConfigName });
            if (!File.Exists(config)) return 0;
            string saved = File.ReadAllText(config);
            // Matches the flight_axes key as a whole word with any spacing around "=". For example
            // flight_axes="custom" passes, while flight_axes = "classic" returns 0 and leaves the
            // preset alone.
            if (!Regex.IsMatch(saved, @"\bflight_axes\s*=\s*""custom""")) return 0;
            // The defaults are cloned so that ParseCustomAxes fills a fresh array and never writes
            // into the shared DefaultCustomAxes.
            var axes = (string[])DefaultCustomAxes.Clone(); var invert = new bool[4];
            if (!ParseCustomAxes(saved, axes, invert))
                throw new Exception("The saved custom axes are invalid; open Configure and save them again.");
            WriteCustomPreset(wheel, axes, invert, CustomPresetName);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    // Pure self-tests: no WinForms, no file I/O, nothing clicked.
    static bool ButtonsAndAxesSelfTest()
    {
        string block = "    $Bind: JOY_HEADING_AXIS\r\n        $Primary:\r\n            $Controller: CID_JOY0\r\n            $Flags: AXIS\r\n            $Input: Z_AXIS\r\n        $Secondary:\r\n            $Controller: CID_NONE\r\n";
        string source = "#ControlConfigOverride\r\n$Name: default\r\n    $Bind: FIRE_PRIMARY\r\n        $Primary:\r\n            $Controller: CID_NONE\r\n#End\r\n\r\n#ControlConfigOverride\r\n$Name: FotG Classic Native\r\n    $Bind: FIRE_PRIMARY\r\n        $Primary:\r\n            $Controller: CID_NONE\r\n" + block + "#End\r\n\r\n#ControlConfigOverride\r\n$Name: FotG Classic Inverted\r\n" + block + "#End\r\n";
        var axes = new[] { "left_x", "right_y", "right_x", "left_y" }; var invert = new[] { false, true, false, false };
        // The preset is inserted twice; a must equal b, which shows that a second insert replaces
        // the custom section rather than adding another.
        string a = WithCustomPreset(source, axes, invert, null, CustomPresetName), b = WithCustomPreset(a, axes, invert, null, CustomPresetName), section = PresetSection(b, CustomPresetName);
        if (section == null || a != b || new Regex(@"\$Name: FotG Custom").Matches(b).Count != 1) return false;
        // Each axis action must be bound exactly once in the custom section, and the FIRE_PRIMARY
        // bind from the other sections must be carried over.
        foreach (string action in AllAxisActions)
            if (new Regex(@"\$Bind:\s*" + Regex.Escape(action) + @"\b").Matches(section).Count != 1) return false;
        if (!section.Contains("$Bind: FIRE_PRIMARY")) return false;
        // With the null map, left_x on heading becomes X_AXIS, and inverted right_y on pitch is
        // expected as RX_AXIS with INVERTED. The unchecked left_y throttle is still expected to
        // carry INVERTED.
        if (!Regex.IsMatch(section, @"JOY_HEADING_AXIS\s+\$Primary:\s+\$Controller: CID_JOY0\s+\$Flags: AXIS, RELATIVE\s+\$Input: X_AXIS")) return false;
        if (!Regex.IsMatch(section, @"JOY_PITCH_AXIS\s+\$Primary:\s+\$Controller: CID_JOY0\s+\$Flags: AXIS, RELATIVE, INVERTED\s+\$Input: RX_AXIS")) return false;
        if (!Regex.IsMatch(section, @"JOY_REL_THROTTLE_AXIS\s+\$Primary:\s+\$Controller: CID_JOY0\s+\$Flags: AXIS, RELATIVE, INVERTED\s+\$Input: Y_AXIS")) return false;
        // Inserting the custom preset must leave Classic Native byte-for-byte unchanged, and the
        // default section must stay first and appear only once.
        if (PresetSection(b, "FotG Classic Native") != PresetSection(source, "FotG Classic Native")) return false;
        if (b.IndexOf("$Name: default") < b.IndexOf("$Name: FotG Classic Native") || b.IndexOf("$Name: default") < b.IndexOf("$Name: FotG Custom") || new Regex(@"\$Name: default").Matches(b).Count != 1) return false;
        // Two flight axes on left_x must make ValidateAxes throw. Returning normally reaches
        // return false, while the catch swallows the expected exception.
        try { ValidateAxes(new[] { "left_x", "left_x", "none", "none" }, new[] { false, false, false, false }); return false; } catch { }
        var validSources = new Dictionary<string, string> { { "left_x", "X_AXIS" }, { "left_y", "Y_AXIS" }, { "right_x", "RX_AXIS" }, { "right_y", "RY_AXIS" } };
        // With an explicit source map, the default axes must put RX_AXIS on heading and RY_AXIS on
        // pitch.
        string validBlock = CustomAxisBinds(DefaultCustomAxes, new[] { false, false, false, false }, validSources);
        if (!Regex.IsMatch(validBlock, @"JOY_HEADING_AXIS\s+\$Primary:\s+\$Controller: CID_JOY0\s+\$Flags: AXIS, RELATIVE\s+\$Input: RX_AXIS") ||
            !Regex.IsMatch(validBlock, @"JOY_PITCH_AXIS\s+\$Primary:\s+\$Controller: CID_JOY0\s+\$Flags: AXIS, RELATIVE\s+\$Input: RY_AXIS")) return false;
        string noMapBlock = CustomAxisBinds(DefaultCustomAxes, new[] { false, false, false, false }, null);
        if (!noMapBlock.Contains("JOY_REL_THROTTLE_AXIS\r\n        $Primary:\r\n            $Controller: CID_JOY0\r\n            $Flags: AXIS, RELATIVE, INVERTED\r\n            $Input: Y_AXIS")) return false;
        // A corrupt tap ID reverts to its default; other entries survive.
        string[] restored = new string[8]; ParseTapBindings("  tap_bindings = { A=\"countermeasure\", Y=\"bogus\" },", restored);
        // The A entry is kept, slot 1 (paired here with the bogus Y) falls back to its default,
        // and the untouched slot 3 is expected to read "third_gun".
        if (restored[0] != "countermeasure" || restored[3] != "third_gun" || restored[1] != DefaultTapActions[1]) return false;
        var sticks = new[] { "left_x", "right_y", "right_x", "left_y" }; var flips = new[] { false, true, false, false };
        var parsedSticks = new string[4]; var parsedFlips = new bool[4];
        // Rendering axes and parsing the text back must reproduce the same four sources and invert
        // flags.
        if (!ParseCustomAxes(RenderCustomAxes(sticks, flips), parsedSticks, parsedFlips) || !parsedSticks.SequenceEqual(sticks) || !parsedFlips.SequenceEqual(flips)) return false;
        return true;
    }

    // Startup update check: on a background thread and only if the console is still open when it answers.
    void StartConsoleUpdateCheck()
    {
        if (!Updater.CheckEnabled) return;
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            UpdateInfo info = null;
            // Any failure of the check, including a timeout, ends the work item silently, and so
            // does an offer for a version the user chose to skip.
            try { info = Updater.Check(6000); } catch { return; }
            if (info == null || info.Version == Updater.SkippedVersion) return;
            try { BeginInvoke((Action)(() => OfferUpdate(info))); } catch (InvalidOperationException) { } // the console closed first
        });
    }

    void OfferUpdate(UpdateInfo info)
    {
        // Yes downloads, No does nothing until the next check, and Cancel records this version as
        // skipped.
        DialogResult result = MessageBox.Show(this,
            "Flight Control " + info.Version + " is available (you have 1.2.2).\r\n\r\nYes: download it, check its SHA-256 and show its Setup.exe in File Explorer. This window then closes; run that Setup.exe and choose Install / Repair. Your settings are kept.\r\nNo: remind me next time.\r\nCancel: skip " + info.Version + ".\r\n\r\nWindows may warn that the new Setup is from an unknown publisher; it is not code-signed yet. Release notes: " + info.Notes,
            "Update Flight Control", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
        if (result == DialogResult.Cancel) { Updater.SkippedVersion = info.Version; return; }
        if (result != DialogResult.Yes) return;
        // The title is read on the UI thread before the work item starts, because the failure
        // handler needs it. The form is disabled for the whole download and re-enabled only if it
        // fails.
        string title = Text; Enabled = false;
        System.Threading.ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                // The progress callback is empty, so the window shows no progress while this runs.
                string setupExe = Updater.DownloadAndExtract(info, delegate { });
                Action closeForSetup = delegate
                {
                    // Close first, and ReleaseMutex only after the window is gone: the Setup.exe that
                    // ShowInExplorer starts ignores a live consoleMutex. Exit, not Close, because
                    // its predicate must never stop this shutdown.
                    Exit();
                    ReleaseMutex();
                    Updater.ShowInExplorer(setupExe);
                    // Application.Exit ends the message loop once Explorer has been asked to show
                    // Setup.exe.
                    Application.Exit();
                };
                BeginInvoke(closeForSetup); return;
            }
            catch (Exception ex) { Action fail = () => { Enabled = true; MessageBox.Show(this, ex.Message, title); }; try { BeginInvoke(fail); } catch (InvalidOperationException) { } return; }
        });
    }

    /// <summary>
    /// Acts only on the left button: it releases mouse capture and sends a message to this window's
    /// own handle, so a press on the header can drag the borderless window.
    /// </summary>
    void DragHeader(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(0x2), IntPtr.Zero); } }
    void ToggleMaximize() { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }
    void OpenHelp()
    {
        string page = ConsoleAsset.File("Help.html");
        // Throws instead of returning, so callers must catch; OnHelpRequested does.
        if (!File.Exists(page)) throw new FileNotFoundException("Help.html is missing. Extract the complete download folder.");
        // Explorer opens the page in the default browser, as ShowInExplorer starts it.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + page + "\"") { UseShellExecute = true });
    }

    void OpenAbout()
    {
        string page = ConsoleAsset.File("About.html");
        if (!File.Exists(page)) throw new FileNotFoundException("About.html is missing. Extract the complete download folder.");
        // The path is quoted so that a folder containing spaces reaches Explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + page + "\"") { UseShellExecute = true });
    }

    Button WindowButton(string text, string accessible, Action action)
    {
        var button = ActionButton(text, action); button.AccessibleName = accessible;
        button.Font = new Font("Consolas", 13, FontStyle.Bold); button.FlatAppearance.BorderSize = 0;
        button.Margin = System.Windows.Forms.Padding.Empty;
        // The red hover colour depends on the accessible name being exactly "Close"; every other
        // window button uses the gold hover.
        button.FlatAppearance.MouseOverBackColor = accessible == "Close" ? Color.FromArgb(125, 30, 18) : Color.FromArgb(57, 46, 5);
        return button;
    }

    /// <summary>
    /// On success the event is marked handled. On failure the message is shown and the event stays
    /// unhandled; base runs in both cases.
    /// </summary>
    protected override void OnHelpRequested(HelpEventArgs e) { try { OpenHelp(); e.Handled = true; } catch (Exception ex) { MessageBox.Show(ex.Message, Text); } base.OnHelpRequested(e); }

    protected override void WndProc(ref Message m)
    {
        // Edge resizing is handled only in the Normal state, so a maximized window cannot be
        // resized from its border.
        if (m.Msg == 0x84 && WindowState == FormWindowState.Normal)
        {
            long position = m.LParam.ToInt64();
            // The low 16 bits hold screen x and the next 16 hold y. Casting to short keeps the
            // sign for monitors left of or above the primary, so a low word of 0xFFF6 becomes -10.
            Point screen = new Point((short)(position & 0xFFFF), (short)((position >> 16) & 0xFFFF));
            Point local = PointToClient(screen);
            // The grip band is 7 pixels scaled by DPI, with a minimum of 6. At 144 DPI the scale
            // is 1.5, and 10.5 truncates to 10.
            int frame = Math.Max(6, (int)(7 * DeviceScale()));
            bool left = local.X < frame, right = local.X >= ClientSize.Width - frame;
            bool top = local.Y < frame, bottom = local.Y >= ClientSize.Height - frame;
            // Top is tested before bottom and left before right, so corners take priority over
            // edges. A point 3 px from the top-left corner gets 13, and a point inside the band on
            // no edge gets 0, which passes the message to base.
            int hit = top ? left ? 13 : right ? 14 : 12 : bottom ? left ? 16 : right ? 17 : 15 : left ? 10 : right ? 11 : 0;
            if (hit != 0) { m.Result = new IntPtr(hit); return; }
        }
        base.WndProc(ref m);
    }

    float DeviceScale()
    {
        // A new Graphics is created and disposed on every call; 96 DPI gives a scale of 1.0.
        using (Graphics graphics = CreateGraphics()) return graphics.DpiX / 96.0f;
    }

    protected override CreateParams CreateParams
    {
        // The extra style bits are ORed into whatever base already sets, keeping its other flags.
        get { CreateParams result = base.CreateParams; result.Style |= 0x00030000; return result; }
    }
}
