/*
 * Builds the borderless Flight Control window in code: a scrolling viewport holds a five-row shell
 * made of a header, the game folder and pilot setup, a tab strip, the page content and a footer
 * row. BuildCockpit configures fields that already exist (root, pilots, timer, advancedMode and
 * the flight controls), wires their events, then loads the pilots, shows the flight page and
 * starts the poll timer last. ShowPage is the only switch used here for which pages and tab
 * highlights show, which footer sits in the shell's last row, and when the HOTAS page is entered
 * or left. The layout helpers are shared by every builder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal partial class ControllerSetup : Form
{
    // ---- Layout helpers ----
    // Static where the nested dialogs call them without a host.
    static TableLayoutPanel Grid(int columns, int rows)
    {
        // Margins and padding are zeroed so nested grids line up edge to edge; callers add their
        // own column and row styles, because the counts alone give the cells no sizes.
        return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, Margin = Padding.Empty, Padding = Padding.Empty };
    }
    /// <summary>
    /// One row style per height: -1 fills the rest (Percent 100), any other value is absolute.
    /// </summary>
    static void Rows(TableLayoutPanel t, params int[] heights)
    {
        foreach (int height in heights) t.RowStyles.Add(height < 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, height));
    }
    static Label LabelText(string text, float size, Color color)
    {
        // The transparent background lets the parent's Surface or Night colour show through, and
        // AutoEllipsis cuts text that is too long with "…" instead of wrapping it out of its cell.
        return new Label { Text = text, Dock = DockStyle.Fill, Font = new Font("Segoe UI", size), ForeColor = color, BackColor = Color.Transparent, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    }
    Button ActionButton(string text, Action act)
    {
        // Every button starts in the inactive tab look; callers that want another look, such as
        // the apply button, override the colours afterwards.
        var b = new Button { Text = text, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10), Margin = new Padding(3), Cursor = Cursors.Hand };
        TabLook(b, false);
        // As with Button(...): the handlers throw user messages, shown here.
        b.Click += delegate { try { act(); } catch (Exception e) { MessageBox.Show(e.Message, Text); } };
        return b;
    }
    void TabLook(Button b, bool active)
    {
        // Also used for the SIMPLE and ADVANCED buttons, where "active" marks the current mode
        // rather than an open page.
        b.BackColor = active ? Color.FromArgb(82, 66, 5) : Night;
        b.ForeColor = active ? Color.White : Ink;
        b.FlatAppearance.BorderColor = active ? Accent : Color.FromArgb(103, 87, 20);
    }
    void ShowPage(bool flight, bool deck, bool buttons, bool hotas)
    {
        // Read before any visibility changes so the HOTAS transition can be detected below;
        // EnterHotas and LeaveHotas run once per change, not on every call.
        bool wasHotas = hotasPage.Visible;
        // profilePage hosts both the flight and the command wheel sub-pages, so it stays visible
        // when either of them is chosen.
        profilePage.Visible = flight || deck; flightPage.Visible = flight; macroPage.Visible = deck;
        buttonsPage.Visible = buttons; hotasPage.Visible = hotas;
        TabLook(profileTab, flight || deck); TabLook(flightTabButton, flight); TabLook(deckTabButton, deck);
        TabLook(buttonsTab, buttons); TabLook(hotasTab, hotas);
        // Mono keeps a cell for a hidden control, so only the page's own footer sits in row 4.
        Control footer = hotas ? hotasFooter : flight ? nativeFooter : null;
        // Removing detaches the footer, so its Parent becomes null; the tab test checks exactly
        // that for nativeFooter on the HOTAS page.
        foreach (Control other in new[] { nativeFooter, hotasFooter }) if (other != footer) cockpitShell.Controls.Remove(other);
        // Added again only when detached, always at column 0, row 4, the 72-pixel footer row.
        if (footer != null) { if (footer.Parent == null) cockpitShell.Controls.Add(footer, 0, 4); footer.Visible = true; }
        if (hotas && !wasHotas) EnterHotas();
        if (!hotas && wasHotas) LeaveHotas();
        // Runs last, after the footer change, and again on every viewport resize, so the shell is
        // refitted whenever rows or pages change.
        FitCockpit();
    }

    // ---- The window ----
    void BuildCockpit()
    {
        // With no border the header row supplies dragging and the window buttons.
        Text = "Flight Control"; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Night; ForeColor = Ink; Font = new Font("Segoe UI", 10);
        Size = new Size(1180, 900); MinimumSize = new Size(720, 480);
        // The icon is set only when the asset file exists; otherwise the form keeps its default
        // icon.
        string icon = ConsoleAsset.File(Path.Combine("Assets", "FlightControl.ico"));
        if (File.Exists(icon)) Icon = new Icon(icon);

        cockpitViewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Night };
        // The shell is not docked inside the AutoScroll viewport, so it can be larger than the
        // window and scroll; FitCockpit gives it its size.
        cockpitShell = Grid(1, 5); cockpitShell.Dock = DockStyle.None; cockpitShell.Padding = new Padding(14, 0, 14, 10);
        cockpitShell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Four fixed rows take 86 + 170 + 52 + 72 = 380 pixels; at a shell height of 900 with its
        // bottom padding of 10, the content row gets 900 - 10 - 380 = 510.
        Rows(cockpitShell, 86, 170, 52, -1, 72);
        cockpitViewport.Controls.Add(cockpitShell);
        Controls.Add(cockpitViewport);

        // Header: title to drag by, then the window buttons.
        var header = Grid(6, 1);
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The title column takes all the width left over after five 46-pixel window buttons.
        for (int i = 0; i < 5; i++) header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46));
        var title = new TargetingTitle { Dock = DockStyle.Fill };
        title.MouseDown += DragHeader; title.DoubleClick += delegate { ToggleMaximize(); };
        header.Controls.Add(title, 0, 0);
        header.Controls.Add(WindowButton("?", "Help", OpenHelp), 1, 0);
        header.Controls.Add(WindowButton("i", "About", OpenAbout), 2, 0);
        header.Controls.Add(WindowButton("_", "Minimize", () => WindowState = FormWindowState.Minimized), 3, 0);
        header.Controls.Add(WindowButton("□", "Maximize", ToggleMaximize), 4, 0);
        header.Controls.Add(WindowButton("X", "Close", Close), 5, 0);
        cockpitShell.Controls.Add(header, 0, 0);

        // Game folder and pilot.
        var setup = Grid(2, 3); cockpitSetup = setup;
        setup.BackColor = Surface; setup.Padding = new Padding(12); setup.Margin = new Padding(0, 0, 0, 14);
        TargetingFrame.Apply(setup);
        setup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170)); setup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Rows(setup, 40, 40, -1);
        setup.Controls.Add(LabelText("GAME FOLDER", 10, Accent), 0, 0);
        // root is created elsewhere and only styled here; its Leave handler reloads pilots and the
        // wheel mod folder when focus leaves the box, not on every keystroke.
        root.Dock = DockStyle.Fill; root.BackColor = Night; root.ForeColor = Ink; root.Font = new Font("Segoe UI", 11);
        root.Leave += delegate { LoadPilots(); RefreshWheelModFolder(); };
        setup.Controls.Add(root, 1, 0);
        setup.Controls.Add(LabelText("NATIVE PILOT", 10, Accent), 0, 1);
        pilots.Dock = DockStyle.Fill; pilots.DropDownStyle = ComboBoxStyle.DropDownList; pilots.FlatStyle = FlatStyle.Flat;
        pilots.BackColor = Night; pilots.ForeColor = Ink; pilots.Font = new Font("Segoe UI", 11);
        // Every pilot choice, including the one LoadPilots makes, reloads the pilot's settings
        // into the page.
        pilots.SelectedIndexChanged += delegate { LoadPilot(); };
        setup.Controls.Add(pilots, 1, 1);
        var setupHint = LabelText("Apply, Restore and the HOTAS tab change this pilot and the game's settings file. Close the game first.", 9, Ink);
        setup.Controls.Add(setupHint, 0, 2); setup.SetColumnSpan(setupHint, 2);
        cockpitShell.Controls.Add(setup, 0, 1);

        // Tabs, profile files and the simple / advanced mode.
        var tabs = Grid(8, 1); tabs.Padding = new Padding(0, 4, 0, 8);
        // The -1 entry is column 3, a spacer that stays empty and pushes the profile and mode
        // buttons to the right edge.
        foreach (int width in new[] { 150, 130, 110, -1, 130, 130, 100, 110 }) tabs.ColumnStyles.Add(width < 0 ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle(SizeType.Absolute, width));
        // GAMEPAD and FLIGHT RESPONSE make the same ShowPage call, so the gamepad tab always opens
        // on the flight sub-page.
        profileTab = ActionButton("GAMEPAD", () => ShowPage(true, false, false, false));
        buttonsTab = ActionButton("BUTTONS", () => ShowPage(false, false, true, false));
        hotasTab = ActionButton("HOTAS", () => ShowPage(false, false, false, true));
        // The mode buttons only set advancedMode; its CheckedChanged handler below does the rest.
        modeSimple = ActionButton("SIMPLE", () => advancedMode.Checked = false);
        modeAdvanced = ActionButton("ADVANCED", () => advancedMode.Checked = true);
        tabs.Controls.Add(profileTab, 0, 0); tabs.Controls.Add(buttonsTab, 1, 0); tabs.Controls.Add(hotasTab, 2, 0);
        tabs.Controls.Add(ActionButton("Export profile", () => ExportProfile(layoutOrders)), 4, 0);
        tabs.Controls.Add(ActionButton("Import profile", () => ImportProfile()), 5, 0);
        tabs.Controls.Add(modeSimple, 6, 0); tabs.Controls.Add(modeAdvanced, 7, 0);
        cockpitShell.Controls.Add(tabs, 0, 2);

        // Content: the gamepad profile (flight response and command wheel), buttons and HOTAS.
        var content = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        var profile = Grid(1, 2); profilePage = profile;
        profile.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); Rows(profile, 44, -1);
        var subTabs = Grid(3, 1); subTabs.Padding = new Padding(0, 0, 0, 6);
        subTabs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190)); subTabs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190)); subTabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        flightTabButton = ActionButton("FLIGHT RESPONSE", () => ShowPage(true, false, false, false));
        deckTabButton = ActionButton("COMMAND WHEEL", () => ShowPage(false, true, false, false));
        subTabs.Controls.Add(flightTabButton, 0, 0); subTabs.Controls.Add(deckTabButton, 1, 0);
        profile.Controls.Add(subTabs, 0, 0);
        contentHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        flightPage = BuildFlightPage();
        macroPage = BuildMacroDeck();
        // Both sub-pages share contentHost; ShowPage's visibility flags decide which one shows.
        contentHost.Controls.Add(flightPage); contentHost.Controls.Add(macroPage);
        profile.Controls.Add(contentHost, 0, 1);
        buttonsPage = BuildButtonEditor();
        content.Controls.Add(profilePage); content.Controls.Add(buttonsPage); content.Controls.Add(BuildHotasPage());
        cockpitShell.Controls.Add(content, 0, 3);

        // The native footer, laid out as ReflowNativeFooter's wide form.
        nativeFooter = Grid(3, 1); nativeFooter.Padding = new Padding(0, 14, 0, 0);
        nativeFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        nativeFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200)); nativeFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        nativeFooterLabel = LabelText("Both buttons keep a backup of the pilot and the settings file first.", 9, Ink);
        nativeRestore = ActionButton("RESTORE BACKUP", Restore);
        var apply = ActionButton("APPLY WITH BACKUP", Apply); nativeApply = apply;
        // The apply button keeps the gold fill and bold Consolas font set here because
        // ActionButton applied TabLook before these lines.
        apply.BackColor = Color.FromArgb(110, 88, 8); apply.FlatAppearance.BorderColor = Color.FromArgb(255, 236, 120); apply.Font = new Font("Consolas", 11, FontStyle.Bold);
        nativeFooter.Controls.Add(nativeFooterLabel, 0, 0); nativeFooter.Controls.Add(nativeRestore, 1, 0); nativeFooter.Controls.Add(nativeApply, 2, 0);

        // Simple mode puts the HOTAS tab away.
        advancedMode.CheckedChanged += delegate
        {
            // Simple mode disables the HOTAS tab; if it is open, ShowPage returns to the flight
            // page, and because HOTAS was visible that call also runs LeaveHotas.
            hotasTab.Enabled = advancedMode.Checked;
            TabLook(modeSimple, !advancedMode.Checked); TabLook(modeAdvanced, advancedMode.Checked);
            if (!advancedMode.Checked && hotasPage.Visible) ShowPage(true, false, false, false);
        };
        // Matches the unchecked advancedMode at start, since setting these directly fires no
        // CheckedChanged.
        hotasTab.Enabled = false; TabLook(modeSimple, true);

        cockpitViewport.Resize += delegate { FitCockpit(); };
        // Poll runs every 100 ms once the timer starts at the end of this method.
        timer.Interval = 100; timer.Tick += delegate { Poll(); };
        // Disposing also stops the HOTAS side, including through Exit, which skips the closing
        // events.
        Disposed += delegate { timer.Dispose(); CloseHotas(); };

        // A game folder given at start wins; FindGame is used only when StartGame is null.
        root.Text = StartGame ?? FindGame();
        // The pilots and the wheel mod folder load before ShowPage and the timer, so the first
        // page and the first Poll see a chosen pilot.
        LoadPilots();
        RefreshWheelModFolder();
        ShowPage(true, false, false, false);
        timer.Start();
    }

    TableLayoutPanel BuildFlightPage()
    {
        // Two columns, the live pad and the tuning panel, as laid out at the end of this method.
        var page = Grid(2, 1); flightBody = page;
        // The live pad with what it reports.
        var visual = Grid(1, 4); flightVisual = visual;
        visual.BackColor = Surface; visual.Padding = new Padding(12); TargetingFrame.Apply(visual);
        visual.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); Rows(visual, 30, -1, 30, 48);
        visual.Controls.Add(LabelText("01 / LIVE CONTROLLER", 10, Accent), 0, 0);
        padView.Dock = DockStyle.Fill;
        // A reported name such as "a" shows as "A  /  " followed by its description; the live
        // monitor test checks that prefix.
        padView.Selected += name => selected.Text = name.ToUpperInvariant() + "  /  " + GamepadView.Description(name);
        visual.Controls.Add(padView, 0, 1);
        foreach (Label l in new[] { status, selected }) { l.Dock = DockStyle.Fill; l.ForeColor = Ink; l.BackColor = Color.Transparent; l.TextAlign = ContentAlignment.MiddleLeft; }
        status.Font = new Font("Consolas", 11, FontStyle.Bold); selected.Font = new Font("Segoe UI", 9);
        selected.Text = "Press a button or click one on the pad to identify it.";
        visual.Controls.Add(status, 0, 2); visual.Controls.Add(selected, 0, 3);

        // Tuning: the slot, the pilot's response, and centre drift sampling.
        var tune = Grid(2, 8); flightTune = tune;
        tune.BackColor = Surface; tune.Padding = new Padding(12); TargetingFrame.Apply(tune);
        tune.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55)); tune.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        Rows(tune, 30, 40, 40, 40, 40, 46, 70, -1);
        var heading = LabelText("02 / FLIGHT RESPONSE", 10, Accent); tune.Controls.Add(heading, 0, 0); tune.SetColumnSpan(heading, 2);
        slot.DropDownStyle = ComboBoxStyle.DropDownList;
        // Four slots, 0 to 3, the range of XInput controller indices.
        for (int i = 0; i < 4; i++) slot.Items.Add("Slot " + i);
        slot.SelectedIndex = 0;
        // The ranges match the captions: sensitivity 0 to 9, dead zone 0 to 45.
        sensitivity.Minimum = 0; sensitivity.Maximum = 9;
        deadzone.Minimum = 0; deadzone.Maximum = 45;
        // The dead zone is a percentage and the pad view takes a fraction: 20 becomes 0.20.
        deadzone.ValueChanged += delegate { padView.Deadzone = (float)deadzone.Value / 100f; };
        string[] captions = { "XINPUT SLOT", "SENSITIVITY (0-9)", "DEAD ZONE (0-45)" };
        Control[] inputs = { slot, sensitivity, deadzone };
        // captions and inputs are parallel arrays; row i + 1 leaves row 0 for the heading.
        for (int i = 0; i < 3; i++)
        {
            tune.Controls.Add(LabelText(captions[i], 10, Ink), 0, i + 1);
            inputs[i].Dock = DockStyle.Fill; inputs[i].BackColor = Night; inputs[i].ForeColor = Ink; inputs[i].Font = new Font("Segoe UI", 11);
            tune.Controls.Add(inputs[i], 1, i + 1);
        }
        useMouse.Text = "Fly with the mouse"; useMouse.Dock = DockStyle.Fill; useMouse.ForeColor = Ink;
        tune.Controls.Add(useMouse, 0, 4); tune.SetColumnSpan(useMouse, 2);
        // Sampling keeps the worst drift seen until it is started again.
        var sample = ActionButton("Sample centre drift", () => { calibrating = !calibrating; if (calibrating) drift = 0; });
        tune.Controls.Add(sample, 0, 5); tune.SetColumnSpan(sample, 2);
        live.Multiline = true; live.ReadOnly = true; live.Dock = DockStyle.Fill; live.BorderStyle = BorderStyle.None;
        live.BackColor = Night; live.ForeColor = Color.FromArgb(102, 231, 82); live.Font = new Font("Consolas", 11);
        tune.Controls.Add(live, 0, 6); tune.SetColumnSpan(live, 2);

        // ReflowFlightBody's two-column form.
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62)); page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        visual.Margin = new Padding(0, 0, 14, 0); tune.Margin = Padding.Empty;
        page.Controls.Add(visual, 0, 0); page.Controls.Add(tune, 1, 0);
        return page;
    }

    // Closes the window without the closing events, for the update hand-over.
    void Exit() { Dispose(); }
    // This build holds no console mutex: Setup.exe refuses while a ControllerSetup process runs,
    // and this one ends with the Application.Exit that follows.
    static void ReleaseMutex() { }
}
