/*
 * Builds the command-wheel macro page of the setup form: a seven-row grid holding a heading, a
 * direction strip, four macro cards, three settings rows (wheel text, flight axes, look-hold
 * timing) and a footer of status, options and action buttons. The built controls are kept in
 * fields so the two reflow methods can detach and re-add them in a compact or a wide arrangement
 * and resize rows 3 to 6 of the outer grid. BuildMacroCard fills the per-slot arrays macroLabels,
 * macroActions and macroArguments, which SetMacro and UpdateArgumentState then read by slot index.
 * The rest finds and checks the wheel mod folder, builds the path of its macro config, and shows a
 * one-time migration notice left in that folder.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;


internal partial class ControllerSetup : Form {
        /// <summary>
        /// Rows 3 to 6 of this grid are later overwritten by ReflowMacroSettings and
        /// ReflowMacroFooter, and both reflow methods return early until the fields stored here are
        /// set, so this must run before either of them.
        /// </summary>
        private Control BuildMacroDeck() {
            TableLayoutPanel panel = Grid(1, 7);
            macroDeckLayout = panel;
            panel.BackColor = Surface;
            TargetingFrame.Apply(panel);
            panel.Padding = new Padding(12);
            // The 46s for rows 3 to 5 and the 118 for row 6 are the same unscaled heights the
            // reflow methods use for the wide layout, so change them together.
            Rows(panel, new int[] { 34, 40, -1, 46, 46, 46, 118 });
            macroHeading = LabelText("04 / COMMAND WHEEL  ·  MACROS ON CARDINALS / MISSION ON DIAGONALS", 12, Accent);
            panel.Controls.Add(macroHeading, 0, 0);
            TableLayoutPanel directionRow = Grid(4, 1);
            for(int i = 0; i < 4; i++) {
                directionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            }
            string[] directions = new string[] { "↑  SHIP SYSTEMS", "←  TARGET MODES", "↓  SQUAD COMMANDS", "→  MACRO DECK" };
            for(int i = 0; i < 4; i++) {
                // Only the fourth entry, the right-hand direction this page edits, is drawn in the
                // accent colour; the other three use the normal ink colour.
                Label direction = LabelText(directions[i], 9, i == 3 ? Accent : Ink);
                direction.TextAlign = ContentAlignment.MiddleCenter;
                direction.BackColor = Color.FromArgb(31, 26, 4);
                direction.Margin = new Padding(3, 0, 3, 5);
                directionRow.Controls.Add(direction, i, 0);
            }
            panel.Controls.Add(directionRow, 0, 1);
            TableLayoutPanel cards = Grid(4, 1);
            macroCards = cards;
            for(int i = 0; i < 4; i++) {
                cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            }
            for(int i = 0; i < 4; i++) {
                // BuildMacroCard stores each card's text box and combo boxes at index i of the
                // slot arrays; the SetMacro loop at the end of this method depends on those
                // entries.
                macroCardControls[i] = BuildMacroCard(i);
                cards.Controls.Add(macroCardControls[i], i, 0);
            }
            panel.Controls.Add(cards, 0, 2);
            TableLayoutPanel typeRow = Grid(4, 1);
            macroTypeRow = typeRow;
            typeRow.Padding = new Padding(4, 7, 4, 4);
            typeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            typeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
            typeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18));
            typeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            Label typeLabel = LabelText("WHEEL TEXT", 10, Accent);
            macroTypeLabel = typeLabel;
            typeLabel.TextAlign = ContentAlignment.MiddleLeft;
            typeRow.Controls.Add(typeLabel, 0, 0);
            wheelFontSize = new ComboBox() {
                Font = new Font("Segoe UI", 12F),
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Night,
                ForeColor = Ink
            };
            wheelFontSize.Items.AddRange(new object[] {
                "Medium (20 px)",
                "Large (30 px)"
            });
            // Index 0 is the default wheel text size; the checkbox below starts with bold switched
            // on.
            wheelFontSize.SelectedIndex = 0;
            typeRow.Controls.Add(wheelFontSize, 1, 0);
            wheelFontBold = new CheckBox() {
                Dock = DockStyle.Fill,
                Text = "Bold",
                Checked = true,
                ForeColor = Ink,
                BackColor = Surface,
                TextAlign = ContentAlignment.MiddleLeft
            };
            typeRow.Controls.Add(wheelFontBold, 2, 0);
            Label typeHint = LabelText("Dark labels and high contrast are always on. Restart game after saving.", 9, Ink);
            macroTypeHint = typeHint;
            typeHint.TextAlign = ContentAlignment.MiddleLeft;
            typeRow.Controls.Add(typeHint, 3, 0);
            panel.Controls.Add(typeRow, 0, 3);
            TableLayoutPanel flightRow = Grid(4, 1);
            macroFlightRow = flightRow;
            flightRow.Padding = new Padding(4, 3, 4, 3);
            flightRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            flightRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
            flightRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14));
            flightRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            Label axesLabel = LabelText("FLIGHT AXES", 10, Accent);
            macroFlightLabel = axesLabel;
            axesLabel.TextAlign = ContentAlignment.MiddleLeft;
            flightRow.Controls.Add(axesLabel, 0, 0);
            flightAxes = new ComboBox() {
                Font = new Font("Segoe UI", 12F),
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Night,
                ForeColor = Ink
            };
            flightAxes.Items.AddRange(new object[] {
                "Classic direct (tested)",
                "Classic inverted pitch",
                "Game's saved setup",
                "Custom axes"
            });
            // The item texts at indexes 0 and 3 are later renamed by RefreshWheelModFolder, but
            // their positions stay the same, so code that checks index 3 means the custom or
            // advanced entry in both namings.
            flightAxes.SelectedIndex = 0;
            flightRow.Controls.Add(flightAxes, 1, 0);
            // This button starts hidden; the SelectedIndexChanged handler below shows it only
            // while index 3 is selected.
            editAxes = ActionButton("Edit axes...", delegate { EditCustomAxes(); });
            editAxes.Visible = false;
            flightRow.Controls.Add(editAxes, 2, 0);
            Label flightHint = LabelText(AxesHint(0), 9, Ink);
            macroFlightHint = flightHint;
            flightHint.TextAlign = ContentAlignment.MiddleLeft;
            flightRow.Controls.Add(flightHint, 3, 0);
            // The handler opens the axes editor only when index 3 is chosen, loading is finished
            // and the list has focus. A selection made from code while the list is unfocused only
            // updates the button's visibility and the hint, without opening a dialog.
            bool axesLoading = true;
            flightAxes.SelectedIndexChanged += delegate {
                editAxes.Visible = flightAxes.SelectedIndex == 3;
                flightHint.Text = AxesHint(flightAxes.SelectedIndex);
                if(flightAxes.SelectedIndex == 3 && !axesLoading && flightAxes.Focused) {
                    EditCustomAxes();
                }
            };
            axesLoading = false;
            panel.Controls.Add(flightRow, 0, 4);
            TableLayoutPanel lookRow = Grid(4, 1);
            macroLookRow = lookRow;
            lookRow.Padding = new Padding(4, 0, 4, 0);
            lookRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            lookRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            lookRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12));
            lookRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
            Label lookLabel = LabelText("D-PAD HOLD TO LOOK", 10, Accent);
            macroLookLabel = lookLabel;
            lookLabel.TextAlign = ContentAlignment.MiddleLeft;
            lookRow.Controls.Add(lookLabel, 0, 0);
            // The slider counts in 25 ms steps (see UpdateLookTiming): 6 gives 150 ms, 24 gives
            // 600 ms, and the starting value 10 gives the 250 ms shown in the label below.
            lookHoldSlider = new TrackBar() {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Minimum = 6,
                Maximum = 24,
                TickFrequency = 3,
                SmallChange = 1,
                LargeChange = 2,
                Value = 10,
                BackColor = Surface
            };
            lookRow.Controls.Add(lookHoldSlider, 1, 0);
            lookHoldValue = LabelText("250 ms", 10, Ink);
            lookHoldValue.TextAlign = ContentAlignment.MiddleCenter;
            lookRow.Controls.Add(lookHoldValue, 2, 0);
            disableLook = new CheckBox() {
                Dock = DockStyle.Fill,
                Text = "Disable look around",
                Checked = false,
                ForeColor = Ink,
                BackColor = Surface,
                TextAlign = ContentAlignment.MiddleLeft
            };
            lookRow.Controls.Add(disableLook, 3, 0);
            // Both controls go through UpdateLookTiming, so the label text and the slider's
            // enabled state are always worked out in one place.
            lookHoldSlider.ValueChanged += delegate { UpdateLookTiming(); };
            disableLook.CheckedChanged += delegate { UpdateLookTiming(); };
            panel.Controls.Add(lookRow, 0, 5);
            // Five columns hold macroFootChildren 0 to 4: the options grid, Browse mod, a hidden
            // placeholder panel, Edit layouts and Save. ReflowMacroFooter later replaces this
            // arrangement.
            TableLayoutPanel foot = Grid(5, 1);
            macroFoot = foot;
            foot.Padding = new Padding(0, 2, 0, 0);
            foot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43));
            foot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12));
            foot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18));
            foot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 13));
            foot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14));
            TableLayoutPanel options = Grid(4, 1);
            macroOptions = options;
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12));
            macroStatus = LabelText("Find or select the installed wheel mod.", 9, Ink);
            macroStatus.TextAlign = ContentAlignment.MiddleLeft;
            options.Controls.Add(macroStatus, 0, 0);
            cameraHold = new CheckBox() {
                Text = "Hold Menu cycles camera",
                Checked = true,
                Dock = DockStyle.Fill,
                ForeColor = Ink,
                BackColor = Surface
            };
            options.Controls.Add(cameraHold, 1, 0);
            // This hidden panel is not placed in any grid here; ReflowMacroFooter puts it into the
            // footer next to the camera checkbox.
            macroButtonsEditor = new Panel {
                Visible = false
            };
            macroFootChildren[0] = options;
            macroFootChildren[1] = ActionButton("Browse mod", delegate { BrowseWheelMod(); });
            macroFootChildren[2] = new Panel {
                Visible = false
            };
            macroFootChildren[3] = ActionButton("Edit layouts", delegate { EditLayouts(); });
            Button save = ActionButton("SAVE WHEEL", delegate { SaveMacroConfig(); });
            save.BackColor = Color.FromArgb(110, 88, 8);
            save.FlatAppearance.BorderColor = Color.FromArgb(255, 236, 120);
            save.Font = new Font("Consolas", 11, FontStyle.Bold);
            macroFootChildren[4] = save;
            for(int column = 0; column < 5; column++) {
                foot.Controls.Add(macroFootChildren[column], column, 0);
            }
            panel.Controls.Add(foot, 0, 6);
            // Seeds every card from DefaultMacros after all four cards exist. Each SetMacro also
            // runs UpdateArgumentState, so subsystem boxes start enabled or cleared to match their
            // action.
            for(int i = 0; i < 4; i++) {
                SetMacro(i, DefaultMacros[i]);
            }
            return panel;
        }

        /// <summary>
        /// Switches the three settings rows between a wide form (one row, four columns) and a
        /// compact form (two rows, three columns, with the hint or the look checkbox moved to a
        /// second row spanning all three columns). It returns when the page is not built yet or is
        /// already in the requested mode, so a new scale is applied only when the mode changes.
        /// </summary>
        private void ReflowMacroSettings(bool compact, float scale) {
            if(macroTypeRow == null || compactMacroSettings == compact) {
                return;
            }
            compactMacroSettings = compact;
            // Layout is suspended on all three rows before they are cleared and rebuilt, and
            // resumed at the end, so no layout pass runs on a half-filled grid.
            macroTypeRow.SuspendLayout();
            // Clearing only detaches the children; the fields still hold them, and each branch
            // below adds the same control instances back in new cells.
            macroTypeRow.Controls.Clear();
            macroTypeRow.ColumnStyles.Clear();
            macroTypeRow.RowStyles.Clear();
            macroFlightRow.SuspendLayout();
            macroFlightRow.Controls.Clear();
            macroFlightRow.ColumnStyles.Clear();
            macroFlightRow.RowStyles.Clear();
            macroLookRow.SuspendLayout();
            macroLookRow.Controls.Clear();
            macroLookRow.ColumnStyles.Clear();
            macroLookRow.RowStyles.Clear();
            if(compact) {
                macroTypeRow.ColumnCount = 3;
                macroTypeRow.RowCount = 2;
                // Percent widths in each branch add up to 100.
                foreach(float width in new float[] { 28, 48, 24 }) {
                    macroTypeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
                }
                macroTypeRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                macroTypeRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                macroTypeRow.Controls.Add(macroTypeLabel, 0, 0);
                macroTypeRow.Controls.Add(wheelFontSize, 1, 0);
                macroTypeRow.Controls.Add(wheelFontBold, 2, 0);
                macroTypeRow.Controls.Add(macroTypeHint, 0, 1);
                // In compact mode the hint takes the whole second row; the wide branch sets the
                // span back to 1 so it occupies only its own column.
                macroTypeRow.SetColumnSpan(macroTypeHint, 3);
                macroFlightRow.ColumnCount = 3;
                macroFlightRow.RowCount = 2;
                foreach(float width in new float[] { 28, 50, 22 }) {
                    macroFlightRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
                }
                macroFlightRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                macroFlightRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                macroFlightRow.Controls.Add(macroFlightLabel, 0, 0);
                macroFlightRow.Controls.Add(flightAxes, 1, 0);
                macroFlightRow.Controls.Add(editAxes, 2, 0);
                macroFlightRow.Controls.Add(macroFlightHint, 0, 1);
                macroFlightRow.SetColumnSpan(macroFlightHint, 3);
                macroLookRow.ColumnCount = 3;
                macroLookRow.RowCount = 2;
                foreach(float width in new float[] { 28, 53, 19 }) {
                    macroLookRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
                }
                macroLookRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                macroLookRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                macroLookRow.Controls.Add(macroLookLabel, 0, 0);
                macroLookRow.Controls.Add(lookHoldSlider, 1, 0);
                macroLookRow.Controls.Add(lookHoldValue, 2, 0);
                macroLookRow.Controls.Add(disableLook, 0, 1);
                macroLookRow.SetColumnSpan(disableLook, 3);
            } else {
                macroTypeRow.ColumnCount = 4;
                macroTypeRow.RowCount = 1;
                foreach(float width in new float[] { 20, 24, 18, 38 }) {
                    macroTypeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
                }
                macroTypeRow.Controls.Add(macroTypeLabel, 0, 0);
                macroTypeRow.Controls.Add(wheelFontSize, 1, 0);
                macroTypeRow.Controls.Add(wheelFontBold, 2, 0);
                macroTypeRow.Controls.Add(macroTypeHint, 3, 0);
                macroTypeRow.SetColumnSpan(macroTypeHint, 1);
                macroFlightRow.ColumnCount = 4;
                macroFlightRow.RowCount = 1;
                foreach(float width in new float[] { 20, 24, 14, 42 }) {
                    macroFlightRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
                }
                macroFlightRow.Controls.Add(macroFlightLabel, 0, 0);
                macroFlightRow.Controls.Add(flightAxes, 1, 0);
                macroFlightRow.Controls.Add(editAxes, 2, 0);
                macroFlightRow.Controls.Add(macroFlightHint, 3, 0);
                macroFlightRow.SetColumnSpan(macroFlightHint, 1);
                macroLookRow.ColumnCount = 4;
                macroLookRow.RowCount = 1;
                foreach(float width in new float[] { 20, 40, 12, 28 }) {
                    macroLookRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
                }
                macroLookRow.Controls.Add(macroLookLabel, 0, 0);
                macroLookRow.Controls.Add(lookHoldSlider, 1, 0);
                macroLookRow.Controls.Add(lookHoldValue, 2, 0);
                macroLookRow.Controls.Add(disableLook, 3, 0);
                macroLookRow.SetColumnSpan(disableLook, 1);
            }
            // Rewrites rows 3 to 5 of the outer grid as absolute heights scaled and rounded up,
            // e.g. compact at scale 1.5 gives 135, 135 and 150; wide at scale 1.25 gives 57.5,
            // rounded to 58.
            int[] normal = new int[] { 46, 46, 46 };
            int[] compactHeights = new int[] { 90, 90, 100 };
            for(int i = 0; i < 3; i++) {
                macroDeckLayout.RowStyles[3 + i] = new RowStyle(SizeType.Absolute, (int)Math.Ceiling((compact ? compactHeights[i] : normal[i]) * scale));
            }
            macroTypeRow.ResumeLayout(true);
            macroFlightRow.ResumeLayout(true);
            macroLookRow.ResumeLayout(true);
        }

        /// <summary>
        /// Moves the status label and camera checkbox out of the options grid and straight into the
        /// footer, then lays out the four buttons in a 2×2 block (compact) or one row of four
        /// (wide). The initialized flag makes the first call always run, even if compactMacroFooter
        /// already matches, because BuildMacroDeck left the footer in a five-column form that
        /// neither branch uses.
        /// </summary>
        private void ReflowMacroFooter(bool compact, float scale) {
            if(macroFoot == null || (macroFooterInitialized && compactMacroFooter == compact)) {
                return;
            }
            macroFooterInitialized = true;
            compactMacroFooter = compact;
            macroFoot.SuspendLayout();
            macroFoot.Controls.Clear();
            macroFoot.ColumnStyles.Clear();
            macroFoot.RowStyles.Clear();
            // These three are detached from the options grid first so they can be placed directly
            // in the footer; neither branch places macroFootChildren[0] again.
            macroOptions.Controls.Remove(macroStatus);
            macroOptions.Controls.Remove(cameraHold);
            macroOptions.Controls.Remove(macroButtonsEditor);
            if(compact) {
                macroFoot.ColumnCount = 2;
                macroFoot.RowCount = 4;
                for(int column = 0; column < 2; column++) {
                    macroFoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                }
                for(int row = 0; row < 4; row++) {
                    macroFoot.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
                }
                macroFoot.Controls.Add(macroStatus, 0, 0);
                macroFoot.SetColumnSpan(macroStatus, 2);
                // A shorter caption is used so the checkbox fits its half-width compact column.
                cameraHold.Text = "MENU HOLD: CAMERA";
                macroFoot.Controls.Add(cameraHold, 0, 1);
                macroFoot.Controls.Add(macroButtonsEditor, 1, 1);
                macroFoot.SetColumnSpan(macroButtonsEditor, 1);
                // Children 1 to 4 go to (column, row) (0,2), (1,2), (0,3), (1,3): (child−1)%2
                // chooses the column and 2+(child−1)/2 the row.
                for(int child = 1; child < 5; child++) {
                    macroFoot.Controls.Add(macroFootChildren[child], (child - 1) % 2, 2 + (child - 1) / 2);
                }
            } else {
                macroFoot.ColumnCount = 4;
                macroFoot.RowCount = 2;
                for(int column = 0; column < 4; column++) {
                    macroFoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
                }
                macroFoot.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
                macroFoot.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
                macroFoot.Controls.Add(macroStatus, 0, 0);
                macroFoot.SetColumnSpan(macroStatus, 2);
                // The full caption comes back in wide mode, undoing the compact rename.
                cameraHold.Text = "Hold Menu cycles camera";
                macroFoot.Controls.Add(cameraHold, 2, 0);
                macroFoot.Controls.Add(macroButtonsEditor, 3, 0);
                macroFoot.SetColumnSpan(macroButtonsEditor, 1);
                // Children 1 to 4 fill columns 0 to 3 of the second row, under the status label,
                // the camera checkbox and the placeholder panel.
                for(int child = 1; child < 5; child++) {
                    macroFoot.Controls.Add(macroFootChildren[child], child - 1, 1);
                }
            }
            // The footer row grows from 118 to 204 unscaled pixels in compact mode to make room
            // for its four rows, e.g. at scale 1.25 it becomes 255 or, for 147.5 rounded up, 148.
            macroDeckLayout.RowStyles[6] = new RowStyle(SizeType.Absolute, (int)Math.Ceiling((compact ? 204 : 118) * scale));
            macroFoot.ResumeLayout(true);
        }

        /// <summary>
        /// Returns silently if any of the three look controls has not been created yet.
        /// </summary>
        private void UpdateLookTiming() {
            if(lookHoldSlider == null || lookHoldValue == null || disableLook == null) {
                return;
            }
            lookHoldSlider.Enabled = !disableLook.Checked;
            // Shows the slider value times 25 in milliseconds, e.g. 10 gives "250 ms". When
            // look-around is disabled, the label reads OFF and the slider is greyed out, but its
            // value is kept for when it is switched back on.
            lookHoldValue.Text = disableLook.Checked ? "OFF" : string.Format("{0} ms", lookHoldSlider.Value * 25);
        }

        /// <summary>
        /// Builds one wheel slot card: a 112 px caption column beside a filling field column, with
        /// a title row followed by label, action and subsystem rows. Its editors are stored at
        /// index i of the slot arrays.
        /// </summary>
        private Control BuildMacroCard(int i) {
            TableLayoutPanel card = Grid(2, 5);
            card.BackColor = Color.FromArgb(15, 14, 5);
            TargetingFrame.Apply(card);
            card.Margin = new Padding(4, 0, 4, 0);
            card.Padding = new Padding(4);
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Rows(card, new int[] { 28, 42, 42, 42, -1 });
            card.Controls.Add(LabelText("RIGHT / SLOT " + (i + 1), 11, Accent), 0, 0);
            // The title just added is looked up by cell so it can be made to span both columns.
            card.SetColumnSpan(card.GetControlFromPosition(0, 0), 2);
            card.Controls.Add(LabelText("HUD label", 9, Ink), 0, 1);
            macroLabels[i] = new TextBox() {
                Dock = DockStyle.Fill,
                BackColor = Night,
                ForeColor = Ink,
                MaxLength = 32,
                Font = new Font("Segoe UI", 12F)
            };
            card.Controls.Add(macroLabels[i], 1, 1);
            card.Controls.Add(LabelText("Action", 9, Ink), 0, 2);
            ComboBox action = new ComboBox() {
                Font = new Font("Segoe UI", 12F),
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Night,
                ForeColor = Ink
            };
            // The items are the MacroAction objects themselves, so UpdateArgumentState can read
            // SelectedItem back as a MacroAction and check its Id.
            foreach(MacroAction item in AvailableActions) {
                action.Items.Add(item);
            }
            macroActions[i] = action;
            card.Controls.Add(action, 1, 2);
            card.Controls.Add(LabelText("Subsystem", 9, Ink), 0, 3);
            ComboBox argument = new ComboBox() {
                Font = new Font("Segoe UI", 12F),
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Night,
                ForeColor = Ink
            };
            argument.Items.AddRange(SubsystemAliases);
            macroArguments[i] = argument;
            card.Controls.Add(argument, 1, 3);
            // The handler captures this card's index, so changing this action refreshes only this
            // card's subsystem box.
            int slotIndex = i;
            action.SelectedIndexChanged += delegate {
                UpdateArgumentState(slotIndex);
            };
            return card;
        }

        /// <summary>
        /// The subsystem box is enabled only for the "target_enemy_subsystem" action. On enabling,
        /// it picks the first alias if nothing is selected; on disabling, it clears the selection
        /// to −1, so a leftover subsystem is never shown for actions that take none.
        /// </summary>
        private void UpdateArgumentState(int i) {
            MacroAction action = macroActions[i].SelectedItem as MacroAction;
            macroArguments[i].Enabled = action != null && action.Id == "target_enemy_subsystem";
            if(macroArguments[i].Enabled && macroArguments[i].SelectedIndex < 0) {
                macroArguments[i].SelectedIndex = 0;
            }
            if(!macroArguments[i].Enabled) {
                macroArguments[i].SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Changing the action index fires the card's SelectedIndexChanged handler before the
        /// argument is set here, so the closing UpdateArgumentState call settles the final state.
        /// An unknown action Id leaves the earlier action selection as it was. An argument not
        /// found in SubsystemAliases falls back to index 0, which UpdateArgumentState then clears
        /// if the action takes no subsystem.
        /// </summary>
        private void SetMacro(int i, MacroSpec spec) {
            macroLabels[i].Text = spec.Label;
            for(int actionIndex = 0; actionIndex < AvailableActions.Length; actionIndex++) {
                if(AvailableActions[actionIndex].Id == spec.Action) {
                    macroActions[i].SelectedIndex = actionIndex;
                    break;
                }
            }
            int subsystemIndex = Array.IndexOf(SubsystemAliases, spec.Argument);
            macroArguments[i].SelectedIndex = subsystemIndex < 0 ? 0 : subsystemIndex;
            UpdateArgumentState(i);
        }
  
        /// <summary>
        /// Derives the wheel mod folder from the game root typed in the root box: the MyModCore
        /// folder when HasMyMod is true, otherwise GamepadMods/WheelFolderName under that root.
        /// wheelModFolder becomes an empty string when the candidate folder does not exist.
        /// </summary>
        private void RefreshWheelModFolder() {
            string folder = root.Text.Trim();
            string candidate = GameInstall.HasMyMod(folder) ? GameInstall.MyModCore(folder) : Path.Combine(folder, "GamepadMods", WheelFolderName);
            wheelModFolder = Directory.Exists(candidate) ? candidate : "";
            if(flightAxes != null) {
                bool nestedTools = GameInstall.HasMyMod(folder);
                // The first and last axis entries are renamed in place, keeping their positions,
                // so the selected index and the index-3 checks keep the same meaning.
                flightAxes.Items[0] = nestedTools ? "Default" : "Classic direct (tested)";
                flightAxes.Items[3] = nestedTools ? "Advanced (Experimental)" : "Custom axes";
            }
            // The config is loaded only when the macro page is built and a folder was found;
            // otherwise only the status text changes.
            if(macroStatus != null) {
                macroStatus.Text = wheelModFolder.Length > 0 ? "WHEEL MOD  " + wheelModFolder : "Wheel mod not found. Install it or choose its folder.";
                if(wheelModFolder.Length > 0) {
                    LoadMacroConfig();
                }
            }
        }

        /// <summary>
        /// The dialog opens on the current folder only if it still exists. Cancelling leaves
        /// everything unchanged. The chosen path is not checked here; MacroConfigPath checks it
        /// when the config path is needed.
        /// </summary>
        private void BrowseWheelMod() {
            using(FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.Description = "Select the FotG_Gamepad_Wheel mod folder";
                if(Directory.Exists(wheelModFolder)) {
                    dialog.SelectedPath = wheelModFolder;
                }
                if(dialog.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                wheelModFolder = dialog.SelectedPath;
                macroStatus.Text = "WHEEL MOD  " + wheelModFolder;
                LoadMacroConfig();
            }
        }

        /// <summary>
        /// Checks run in this order, each throwing with a message for the user: a folder was
        /// chosen; its name matches WheelFolderName (ignoring case) or it is the MyModCore folder
        /// of the current root; data/tables/lua exists; the wheel runtime script exists there. Only
        /// then does it return the config file path inside that lua folder.
        /// </summary>
        private string MacroConfigPath() {
            if(string.IsNullOrWhiteSpace(wheelModFolder)) {
                throw new Exception("Choose the installed FotG_Gamepad_Wheel mod folder first.");
            }
            // The trailing separator is trimmed so GetFileName returns the last folder name:
            // "D:\Mods\Wheel\" becomes "D:\Mods\Wheel" and gives "Wheel", where the untrimmed form
            // would give an empty name.
            string normalized = Path.GetFullPath(wheelModFolder).TrimEnd(Path.DirectorySeparatorChar);
            string name = Path.GetFileName(normalized);
            if(!string.Equals(name, WheelFolderName, StringComparison.OrdinalIgnoreCase) && !string.Equals(normalized, Path.GetFullPath(GameInstall.MyModCore(root.Text.Trim())).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) {
                throw new Exception("Select the FotG_Gamepad_Wheel folder, not the game or Lua subfolder.");
            }
            string tableFolder = Path.Combine(wheelModFolder, "data", "tables", "lua");
            if(!Directory.Exists(tableFolder)) {
                throw new Exception("The wheel mod's data/tables/lua folder was not found.");
            }
            string runtime = Path.Combine(tableFolder, "zzz_fotg_wheel-sct.lua");
            if(!File.Exists(runtime)) {
                throw new Exception("The wheel runtime was not found. Install the wheel mod before saving macros.");
            }
            return Path.Combine(tableFolder, MacroConfigName);
        }

        /// <summary>
        /// Shows the text of a migration notice file left in the mod folder, then deletes it so it
        /// appears only once. The file is deleted before the message box is shown; if reading or
        /// deleting fails, the exception is swallowed and nothing is shown, leaving the file for a
        /// later call.
        /// </summary>
        private void ShowMigrationNotice() {
            try {
                if(wheelModFolder.Length == 0) {
                    return;
                }
                string path = Path.Combine(wheelModFolder, "migration-notice.txt");
                if(File.Exists(path)) {
                    string notice = File.ReadAllText(path);
                    File.Delete(path);
                    MessageBox.Show(notice, "Flight Control was updated", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch(Exception) {
            }
        }
}
