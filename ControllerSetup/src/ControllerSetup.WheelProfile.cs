/*
 * Loads, edits, checks and writes the wheel profile and the custom stick-axis bindings, and
 * converts both to and from the engine's text formats. Export and import pass every profile
 * through ValidateProfile, which also upgrades profiles older than version 6 in place before the
 * form takes any values from them. The layout editor works on a copy of layoutOrders and writes it
 * back only on "Use layout". The custom axis preset is built from a baseline section of the
 * control table, and the "default" section is always moved back to the end. The Render and Parse
 * pairs are inverses that fall back to defaults for missing or unknown entries.
 */
using System;
using System.Drawing;
using System.Web.Script.Serialization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Collections.Generic;

internal partial class ControllerSetup : Form {
	/// <summary>
	/// Opens a modal editor with one tab per LayoutNames entry; each tab reorders one layout by
	/// swapping neighbouring entries.
	/// </summary>
	private void EditLayouts() {
		// Edits go to a copy, so Cancel or closing the window leaves layoutOrders unchanged.
		int[][] draft = CopyLayouts(layoutOrders);
		Form dialog = new Form { Text = "Advanced wheel layouts", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.Sizable, MinimumSize = new Size(500, 450), ClientSize = new Size(690, 530), BackColor = Night, ForeColor = Ink, Font = new Font("Consolas", 10) };
		try {
			TableLayoutPanel root = Grid(1, 3);
			root.Padding = new Padding(14);
			Rows(root, new[] { 42, -1, 52 });
			dialog.Controls.Add(root);
			root.Controls.Add(LabelText("Swap top-level choices. Targeting's eighth slot cycles subsystems; squad changes affect page one only.", 10, Ink), 0, 0);
			TabControl tabs = new TabControl { Dock = DockStyle.Fill };
			root.Controls.Add(tabs, 0, 1);
			for (int p = 0; p < LayoutNames.Length; p++) {
				int panelIndex = p;
				TabPage tab = new TabPage(LayoutNames[p].ToUpperInvariant()) { BackColor = Night, ForeColor = Ink };
				tabs.TabPages.Add(tab);
				TableLayoutPanel page = Grid(2, 1);
				page.Padding = new Padding(10);
				page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72));
				page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
				tab.Controls.Add(page);
				ListBox list = new ListBox { Dock = DockStyle.Fill, BackColor = Night, ForeColor = Ink, Font = new Font("Consolas", 11), IntegralHeight = false };
				page.Controls.Add(list, 0, 0);
				// Rebuilds the list from draft after every change and keeps the selection where it
				// can.
				Action refresh = delegate {
					int selected = list.SelectedIndex;
					list.Items.Clear();
					for (int n = 0; n < draft[panelIndex].Length; n++) {
						// The third panel numbers its rows on odd positions: n = 0, 1, 2 show as
						// 02, 04, 06.
						int position = panelIndex == 2 ? n * 2 + 1 : n;
						// Layout entries are stored 1-based, so subtract one to index the caption
						// or macro label.
						int choice = draft[panelIndex][n] - 1;
						string label = panelIndex == 2 ? macroLabels[choice].Text : LayoutCaptions[panelIndex][choice];
						list.Items.Add((position + 1).ToString("00") + "  " + label);
					}
					// Clamps the old selection to the new row count; -1, meaning no selection,
					// stays -1.
					list.SelectedIndex = Math.Min(selected, list.Items.Count - 1);
				};
				refresh();
				TableLayoutPanel tools = Grid(1, 4);
				Rows(tools, new[] { 48, 48, 48, -1 });
				page.Controls.Add(tools, 1, 0);
				tools.Controls.Add(ActionButton("Move up", delegate {
					int i = list.SelectedIndex;
					// Row 0 or no selection has nothing above it to swap with.
					if (i <= 0) return;
					int oldChoice = draft[panelIndex][i - 1];
					draft[panelIndex][i - 1] = draft[panelIndex][i];
					draft[panelIndex][i] = oldChoice;
					refresh();
					list.SelectedIndex = i - 1;
				}), 0, 0);
				tools.Controls.Add(ActionButton("Move down", delegate {
					int i = list.SelectedIndex;
					// The last row and no selection (-1) are both ignored.
					if (i < 0 || i >= draft[panelIndex].Length - 1) return;
					int oldChoice = draft[panelIndex][i + 1];
					draft[panelIndex][i + 1] = draft[panelIndex][i];
					draft[panelIndex][i] = oldChoice;
					refresh();
					list.SelectedIndex = i + 1;
				}), 0, 1);
				tools.Controls.Add(ActionButton("Reset panel", delegate {
					// Drops this panel's draft order and rebuilds it with Sequence, sized to this
					// panel's caption count.
					draft[panelIndex] = Sequence(LayoutCaptions[panelIndex].Length);
					refresh();
				}), 0, 2);
			}
			TableLayoutPanel buttons = Grid(2, 1);
			for (int col = 0; col < 2; col++) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
			root.Controls.Add(buttons, 0, 2);
			buttons.Controls.Add(ActionButton("Cancel", delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); }), 0, 0);
			buttons.Controls.Add(ActionButton("Use layout", delegate {
				// Each row is cloned, so layoutOrders does not share arrays with the draft.
				for (int p = 0; p < draft.Length; p++) layoutOrders[p] = (int[])draft[p].Clone();
				macroStatus.Text = "LAYOUT READY / Save wheel to apply.";
				dialog.DialogResult = DialogResult.OK;
				dialog.Close();
			}), 1, 0);
			dialog.ShowDialog(this);
		} finally { dialog.Dispose(); }
	}

	/// <summary>
	/// Takes a snapshot of the form as a version 6 profile. Arrays are cloned, so later edits on
	/// the form do not change the snapshot. lookHoldMs is the slider value times 25, so 10 gives
	/// 250 ms, and ImportProfile divides by 25 to undo it.
	/// </summary>
	private WheelProfile CurrentProfile(int[][] layouts) {
		return new WheelProfile { version = 6, game = "FotG", layouts = CopyLayouts(layouts), mode = advancedMode.Checked ? "advanced" : "default", sensitivity = (int)sensitivity.Value, deadzone = (int)deadzone.Value, mouseFlight = useMouse.Checked, controllerSlot = slot.SelectedIndex, macros = ReadMacroCards().Select(m => new ProfileMacro { label = m.Label, action = m.Action, argument = m.Argument }).ToArray(), fontSize = wheelFontSize.SelectedIndex == 1 ? "large" : "medium", fontBold = wheelFontBold.Checked, flightAxes = AxesMode(flightAxes.SelectedIndex), lookHoldMs = lookHoldSlider.Value * 25, lookEnabled = !disableLook.Checked, cameraEnabled = cameraHold.Checked, holdEnabled = holdEnabled, holdMs = holdLayerMs, r3MouseHoldEnabled = r3MouseHoldEnabled, rbModeHoldEnabled = rbModeHoldEnabled, l3GunHoldEnabled = l3GunHoldEnabled, lbTorpedoHoldEnabled = lbTorpedoHoldEnabled, holdBindings = (string[])holdActions.Clone(), tapBindings = (string[])tapActions.Clone(), customAxes = (string[])customAxes.Clone(), customInvert = (bool[])customInvert.Clone() };
	}

	/// <summary>
	/// Throws on the first rule broken and fixes up older versions in place, so callers must use p
	/// only after this returns.
	/// </summary>
	private static void ValidateProfile(WheelProfile p) {
		// Version 6 must carry game "FotG"; versions 1 to 5 must carry "FotG 1.1.0".
		if (p == null || p.version < 1 || p.version > 6 || p.game != (p.version == 6 ? "FotG" : "FotG 1.1.0")) throw new Exception("This is not a Flight Control profile.");
		// Mode, sensitivity (0 to 9), deadzone (0 to 45) and controller slot (0 to 3) are checked
		// only for version 6, because only version 6 import reads them.
		if (p.version == 6 && ((p.mode != "default" && p.mode != "advanced") || p.sensitivity < 0 || p.sensitivity > 9 || p.deadzone < 0 || p.deadzone > 45 || p.controllerSlot < 0 || p.controllerSlot > 3)) throw new Exception("Invalid flight response or console mode.");
		// Version 1 has no tap or custom axis data, so it gets defaults here. These must be set
		// before migration, which needs tapBindings of the right length to change RB.
		if (p.version == 1) { p.tapBindings = (string[])DefaultTapActions.Clone(); p.customAxes = (string[])DefaultCustomAxes.Clone(); p.customInvert = new bool[4]; }
		// The bool returned by the migration is not used here.
		if (p.version < 5) MigrateOlderProfile(p);
		if (p.tapBindings == null || p.tapBindings.Length != TapButtons.Length || p.tapBindings.Any(x => !IsTapAction(x))) throw new Exception("Invalid button actions.");
		ValidateAxes(p.customAxes, p.customInvert);
		if (p.layouts == null || p.layouts.Length != 4) throw new Exception("Profile layouts are incomplete.");
		for (int panel = 0; panel < 4; panel++) if (!ValidOrder(p.layouts[panel], LayoutCaptions[panel].Length)) throw new Exception("Profile has an invalid " + LayoutNames[panel] + " layout.");
		if (p.macros == null || p.macros.Length != 4) throw new Exception("Profile must contain four macros.");
		// A macro needs a non-blank label of at most 32 characters with no control characters, and
		// an action found in AvailableActions. Only target_enemy_subsystem takes an argument, and
		// it must be a SubsystemAliases entry; every other action must have a null or empty
		// argument.
		foreach (ProfileMacro m in p.macros) if (m == null || string.IsNullOrWhiteSpace(m.label) || m.label.Length > 32 || m.label.Any(char.IsControl) || Array.Find(AvailableActions, a => a.Id == m.action) == null || (m.action == "target_enemy_subsystem" ? Array.IndexOf(SubsystemAliases, m.argument) < 0 : !string.IsNullOrEmpty(m.argument))) throw new Exception("Profile contains an invalid macro.");
		if (p.fontSize != "medium" && p.fontSize != "large") throw new Exception("Invalid wheel font size.");
		if (Array.IndexOf(AxesModes, p.flightAxes) < 0) throw new Exception("Invalid flight axes mode.");
		// lookHoldMs must be 150 to 600 in steps of 25, so the slider range it maps to is 6 to 24.
		// holdMs must be 250 to 1000.
		if (p.lookHoldMs < 150 || p.lookHoldMs > 600 || p.lookHoldMs % 25 != 0 || p.holdMs < 250 || p.holdMs > 1000) throw new Exception("Invalid hold timing.");
		if (p.holdBindings == null || p.holdBindings.Length != HoldButtons.Length || p.holdBindings.Any(x => !IsHoldAction(x))) throw new Exception("Invalid hold bindings.");
	}

	/// <summary>
	/// Turns off the four button holds, sets RB to cycle_ship_mode for version 1, and resets the
	/// second layout to Sequence. Returns true only if that layout was different before the reset.
	/// </summary>
	private static bool MigrateOlderProfile(WheelProfile p) {
		p.r3MouseHoldEnabled = false; p.rbModeHoldEnabled = false; p.l3GunHoldEnabled = false; p.lbTorpedoHoldEnabled = false;
		if (p.version == 1 && p.tapBindings != null && p.tapBindings.Length == TapButtons.Length) p.tapBindings[Array.IndexOf(TapButtons, "RB")] = "cycle_ship_mode";
		bool changed = false;
		// A missing or wrong-length layouts array is left for ValidateProfile to reject.
		if (p.layouts != null && p.layouts.Length == 4 && p.layouts[1] != null && !p.layouts[1].SequenceEqual(Sequence(LayoutCaptions[1].Length))) { p.layouts[1] = Sequence(LayoutCaptions[1].Length); changed = true; }
		return changed;
	}
	
	/// <summary>
	/// Returns true only if every check passes. The ValidateProfile calls that are expected to
	/// succeed are not wrapped, so a failure there throws instead of returning false.
	/// </summary>
	private static bool LayoutSelfTest() {
		int[][] layouts = new[] { new[] { 2, 1, 3, 4, 5, 6, 7, 8 }, Sequence(7), new[] { 4, 2, 3, 1 }, Sequence(6) };
		string config = RenderMacroConfig(DefaultMacros, "medium", true, "classic", 250, true, true, false, 450, null, layouts, null, null, null, true, true, true, true);
		// Checks that the rendered config contains the first and third layout rows exactly as
		// given.
		if (!config.Contains("systems = { 2, 1, 3, 4, 5, 6, 7, 8 }") || !config.Contains("macros = { 4, 2, 3, 1 }")) return false;
		WheelProfile current = new WheelProfile { version = 1, game = "FotG 1.1.0", layouts = layouts, macros = DefaultMacros.Select(x => new ProfileMacro { label = x.Label, action = x.Action, argument = x.Argument }).ToArray(), fontSize = "medium", fontBold = true, flightAxes = "classic", lookHoldMs = 250, lookEnabled = true, cameraEnabled = true, holdEnabled = false, holdMs = 450, holdBindings = new[] { "none", "none", "none", "none", "none", "none", "none" } };
		// A JSON round trip gives the test its own arrays and the field defaults that a real
		// version 1 file would bring.
		WheelProfile imported = new JavaScriptSerializer().Deserialize<WheelProfile>(new JavaScriptSerializer().Serialize(current));
		ValidateProfile(imported);
		string[] legacyTap = (string[])DefaultTapActions.Clone(); legacyTap[Array.IndexOf(TapButtons, "RB")] = "cycle_ship_mode";
		// After migration, the version 1 profile must have the default taps with RB set to
		// cycle_ship_mode, and the default custom axes.
		if (!imported.tapBindings.SequenceEqual(legacyTap) || !imported.customAxes.SequenceEqual(DefaultCustomAxes)) return false;
		if (imported.r3MouseHoldEnabled || imported.rbModeHoldEnabled || imported.l3GunHoldEnabled || imported.lbTorpedoHoldEnabled) return false;
		WheelProfile altered = new JavaScriptSerializer().Deserialize<WheelProfile>(new JavaScriptSerializer().Serialize(current));
		// Only the second layout should be reset by migration; the changed first layout must
		// survive it.
		altered.layouts[0] = new[] { 2, 1, 3, 4, 5, 6, 7, 8 }; altered.layouts[1] = new[] { 7, 2, 3, 4, 5, 6, 1 };
		ValidateProfile(altered);
		if (!altered.layouts[1].SequenceEqual(Sequence(7)) || !altered.layouts[0].SequenceEqual(new[] { 2, 1, 3, 4, 5, 6, 7, 8 })) return false;
		WheelProfile advanced = new JavaScriptSerializer().Deserialize<WheelProfile>(new JavaScriptSerializer().Serialize(current));
		advanced.version = 2;
		advanced.tapBindings = new[] {
			"countermeasure", "none", "target_next", "afterburner", "cycle_secondary", "cycle_ship_mode", "match_speed", "target_next_subsystem"
		};
		advanced.customAxes = new[] { "left_x", "left_y", "right_x", "right_y" };
		advanced.customInvert = new[] { false, false, true, false }; advanced.flightAxes = "custom";
		ValidateProfile(advanced);
		// Two flight axes on left_x must be rejected; the repeated "none" entries are allowed.
		advanced.customAxes = new[] { "left_x", "left_x", "none", "none" };
		try { ValidateProfile(advanced); return false; } catch (Exception) { }
		// Makes the first layout {2, 2, 3, ...}, a duplicate that ValidOrder must reject. The test
		// passes only if validation throws.
		imported.layouts[0][1] = 2;
		try { ValidateProfile(imported); return false; } catch (Exception) { return true; }
	}

	/// <summary>
	/// Validates before writing, so a form state that fails the rules is never saved; the exception
	/// reaches the caller. The file is written as UTF-8 without a byte order mark.
	/// </summary>
	private void ExportProfile(int[][] layouts) {
		SaveFileDialog dialog = new SaveFileDialog { Filter = "Flight Control profile (*.json)|*.json", FileName = "Flight-Control-Profile.json" };
		try {
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			WheelProfile profile = CurrentProfile(layouts);
			ValidateProfile(profile);
			File.WriteAllText(dialog.FileName, new JavaScriptSerializer().Serialize(profile), new UTF8Encoding(false));
		} finally { dialog.Dispose(); }
	}

	/// <summary>
	/// Returns false if the user cancels and true once loaded; errors are thrown. Nothing on the
	/// form changes until size, JSON and validation have all passed.
	/// </summary>
	private bool ImportProfile() {
		OpenFileDialog dialog = new OpenFileDialog { Filter = "Flight Control profile (*.json)|*.json" };
		try {
			if (dialog.ShowDialog(this) != DialogResult.OK) return false;
			FileInfo info = new FileInfo(dialog.FileName);
			// The size is checked before the file is read. 65536 bytes is the 64 KB in the
			// message.
			if (info.Length > 65536) throw new Exception("Profile exceeds 64 KB.");
			WheelProfile p;
			// Parse errors are rethrown with a prefix, so the user sees them as a profile problem.
			try { p = new JavaScriptSerializer().Deserialize<WheelProfile>(File.ReadAllText(dialog.FileName)); } catch (Exception ex) { throw new Exception("Invalid profile JSON: " + ex.Message); }
			ValidateProfile(p);
			// Profiles older than version 6 have no mode field and always open in advanced mode.
			advancedMode.Checked = p.version < 6 || p.mode == "advanced";
			if (p.version == 6) { sensitivity.Value = p.sensitivity; deadzone.Value = p.deadzone; useMouse.Checked = p.mouseFlight; slot.SelectedIndex = p.controllerSlot; }
			// Loading all four layouts and macros relies on ValidateProfile having checked that
			// there are exactly four of each.
			for (int i = 0; i < 4; i++) { layoutOrders[i] = (int[])p.layouts[i].Clone(); SetMacro(i, new MacroSpec(p.macros[i].label, p.macros[i].action, p.macros[i].argument)); }
			wheelFontSize.SelectedIndex = p.fontSize == "large" ? 1 : 0;
			wheelFontBold.Checked = p.fontBold;
			flightAxes.SelectedIndex = AxesIndex(p.flightAxes);
			Array.Copy(p.tapBindings, tapActions, TapButtons.Length);
			Array.Copy(p.customAxes, customAxes, 4); Array.Copy(p.customInvert, customInvert, 4);
			// Reverses the * 25 in CurrentProfile; validation has already made sure the division
			// is exact.
			lookHoldSlider.Value = p.lookHoldMs / 25;
			disableLook.Checked = !p.lookEnabled; cameraHold.Checked = p.cameraEnabled;
			holdEnabled = p.holdEnabled; holdLayerMs = p.holdMs;
			r3MouseHoldEnabled = p.r3MouseHoldEnabled; rbModeHoldEnabled = p.rbModeHoldEnabled; l3GunHoldEnabled = p.l3GunHoldEnabled; lbTorpedoHoldEnabled = p.lbTorpedoHoldEnabled;
			Array.Copy(p.holdBindings, holdActions, HoldButtons.Length);
			if (refreshButtonEditor != null) refreshButtonEditor();
			// The settings are only loaded into the form; the message tells the user what still
			// has to be done to apply them.
			MessageBox.Show((p.version < 5 ? "This profile is from an older Flight Control: the new button holds are off and the Targeting wheel order is the default. " : "") + "Profile loaded for review. Use Save Wheel to apply wheel and binding settings. Use Apply with Backup on Flight Response to apply calibration.", Text);
			return true;
		} finally { dialog.Dispose(); }
	}

	private static ButtonAction FindAction(string id) { return Array.Find(ButtonActions, a => a.Id == id); }
	private static bool IsTapAction(string id) { return FindAction(id) != null; }
	/// <summary>
	/// A hold slot accepts any known action that is not marked Held; tap slots accept any known
	/// action.
	/// </summary>
	private static bool IsHoldAction(string id) { ButtonAction a = FindAction(id); return a != null && !a.Held; }

	/// <summary>
	/// Reads engine-axes.txt when it holds exactly one line of the form "sdl2 A,B,C,D" or "sdl3
	/// A,B,C,D". A to D are mapped to left_x, left_y, right_x and right_y.
	/// </summary>
	private static Dictionary<string, string> StickAxes(string modFolder) {
		try {
			string file = Path.Combine(modFolder, "engine-axes.txt");
			if (File.Exists(file)) {
				Match m = Regex.Match(File.ReadAllText(file).Trim(), "^(sdl2|sdl3) (?<map>[A-Z_]+,[A-Z_]+,[A-Z_]+,[A-Z_]+)$");
				if (m.Success) {
					string[] t = m.Groups["map"].Value.Split(',');
					return new Dictionary<string, string> { { "left_x", t[0] }, { "left_y", t[1] }, { "right_x", t[2] }, { "right_y", t[3] } };
				}
			}
		} catch (IOException) { }
		// A missing file, a line that does not match, or an IOException all fall back to Sdl3Axes.
		return Sdl3Axes;
	}

	/// <summary>
	/// Each entry must be a known AxisSources value. Only "none" may repeat: {left_x, none, none,
	/// none} passes, {left_x, left_x, none, none} fails.
	/// </summary>
	private static void ValidateAxes(string[] axes, bool[] invert) {
		if (axes == null || axes.Length != 4 || invert == null || invert.Length != 4) throw new Exception("Custom axes are incomplete.");
		if (axes.Any(a => Array.IndexOf(AxisSources, a) < 0)) throw new Exception("Custom axes use an unknown stick axis.");
		string[] used = axes.Where(a => a != "none").ToArray();
		if (used.Distinct().Count() != used.Length) throw new Exception("Each stick axis can drive only one flight axis.");
	}

	/// <summary>
	/// Validates first, then writes one $Bind block per flight axis in FsoAxisActions order. Each
	/// block has a primary and an empty secondary.
	/// </summary>
	private static string CustomAxisBinds(string[] axes, bool[] invert, Dictionary<string, string> stick = null) {
		stick = stick ?? Sdl3Axes;
		ValidateAxes(axes, invert);
		StringBuilder rows = new StringBuilder();
		for (int i = 0; i < 4; i++) {
			rows.Append("    $Bind: ").Append(FsoAxisActions[i]).Append("\r\n        $Primary:\r\n");
			if (axes[i] == "none") rows.Append("            $Controller: CID_NONE\r\n");
			else {
				// Throttle on a _y stick axis flips the user's invert flag. With invert false,
				// throttle on left_y is written INVERTED; with invert true it is written without
				// INVERTED.
				bool inverted = invert[i] ^ (AxisFunctions[i] == "throttle" && axes[i].EndsWith("_y"));
				rows.Append("            $Controller: CID_JOY0\r\n            $Flags: AXIS").Append(", RELATIVE").Append(inverted ? ", INVERTED" : "").Append("\r\n            $Input: ").Append(stick[axes[i]]).Append("\r\n");
			}
			rows.Append("        $Secondary:\r\n            $Controller: CID_NONE\r\n");
		}
		// The absolute throttle axis is always cleared, so only the relative binds above drive the
		// axes.
		rows.Append("    $Bind: JOY_ABS_THROTTLE_AXIS\r\n        $Primary:\r\n            $Controller: CID_NONE\r\n        $Secondary:\r\n            $Controller: CID_NONE\r\n");
		return rows.ToString();
	}

	// Match a real "$Name: <name>" line by token, not by substring: a prefix search would let a longer
	// name match the same marker.
	private static string PresetSection(string table, string name) {
		// Matches from a #ControlConfigOverride line, without crossing an #End or another header,
		// to a $Name line holding exactly this name (a trailing ; comment is allowed), and then
		// through the next #End line.
		Match block = Regex.Match(table, @"(?ms)^#ControlConfigOverride[^\r\n]*\r?\n(?:(?!^#End)(?!^#ControlConfigOverride).)*?^\$Name:[ \t]*" + Regex.Escape(name) + @"[ \t]*(?:;[^\r\n]*)?\r?\n.*?^#End[^\r\n]*\r?\n?");
		return block.Success ? block.Value : null;
	}

	private static string WithCustomPreset(string table, string[] axes, bool[] invert, Dictionary<string, string> stick = null, string presetName = CustomPresetName) {
		// Copies "FotG Classic Native" if present, otherwise "default".
		string presetSource = PresetSection(table, "FotG Classic Native") ?? PresetSection(table, "default");
		if (presetSource == null) throw new Exception("The wheel's control table has no baseline preset. Run Install / Repair in Setup first.");
		// In a Regex replacement "$$" is a literal "$", so this writes "$Name: " plus the preset
		// name.
		string preset = Regex.Replace(presetSource, @"(?m)^\$Name:[^\r\n]*", "$$Name: " + presetName);
		// Removes every existing bind for each axis action, up to the next $Bind or #End, so no
		// old binds are left next to the new ones.
		foreach (string action in AllAxisActions) preset = Regex.Replace(preset, @"(?ms)^[ \t]*\$Bind:\s*" + action + @"\b.*?(?=^\s*\$Bind:|^#End)", "");
		// The generated binds go just before #End. Their "$" characters are doubled so the
		// replacement keeps them literal.
		preset = Regex.Replace(preset, "(?m)^#End\\b", CustomAxisBinds(axes, invert, stick).Replace("$", "$$") + "#End");
		string previous = PresetSection(table, presetName);
		// Removes an earlier copy of this preset, so saving again replaces it instead of adding a
		// second one.
		if (previous != null) table = table.Replace(previous, "");
		// Re-append, not just insert: the table must reach the engine with default's section truly last.
		return DefaultSectionLast(table.TrimEnd() + "\r\n\r\n" + preset.TrimEnd() + "\r\n"); }

	/// <summary>
	/// Returns the table unchanged if there is no default section or it is already last. Otherwise
	/// removes the section, collapses runs of three or more line breaks to one blank line, and
	/// appends the section at the end.
	/// </summary>
	private static string DefaultSectionLast(string table) {
		string defaultSection = PresetSection(table, "default");
		return defaultSection == null || table.TrimEnd().EndsWith(defaultSection.TrimEnd()) ? table
			: Regex.Replace(table.Replace(defaultSection, ""), @"(\r?\n){3,}", "\r\n\r\n").Trim() + "\r\n\r\n" + defaultSection.TrimEnd() + "\r\n";
	}
	
	/// <summary>
	/// Returns the shared DefaultCustomAxes array itself, not a copy.
	/// </summary>
	private static string[] CustomAxesOrDefault(string[] axes) { return axes == null || axes.Length != 4 ? DefaultCustomAxes : axes; }
	private static bool[] InvertOrDefault(bool[] invert) { return invert == null || invert.Length != 4 ? new bool[4] : invert; }
	/// <summary>
	/// An out-of-range index becomes "classic", and AxesIndex maps an unknown mode to 0, so the two
	/// never fail.
	/// </summary>
	private static string AxesMode(int index) { return index < 0 || index >= AxesModes.Length ? "classic" : AxesModes[index]; }
	private static int AxesIndex(string mode) { int index = Array.IndexOf(AxesModes, mode); return index < 0 ? 0 : index; }
	/// <summary>
	/// Index 0 and any index not listed get the classic hint.
	/// </summary>
	private static string AxesHint(int index) {
		switch (index) {
			case 1: return "Classic, with pitch reversed.";
			case 2: return "Uses the game's own bindings: rebind axes in the game's Controls menu.";
			case 3: return "Your own stick axes. Edit axes, then Save Wheel.";
			default: return "Right stick steers; left stick rolls and changes throttle.";
		}
	}
	
	private static string ControlTablePath(string modFolder) {
		return Path.Combine(modFolder, "data", "tables", "Controlconfigdefaults.tbl");
	}
	
	/// <summary>
	/// The new table is built before the backup, so a missing baseline preset throws before
	/// anything is written. The backup folder name uses UTC time down to milliseconds, and the
	/// original is copied there before the file is replaced.
	/// </summary>
	private static void WriteCustomPreset(string modFolder, string[] axes, bool[] invert, string presetName = CustomPresetName) {
		string file = ControlTablePath(modFolder);
		if (!File.Exists(file)) throw new Exception("The wheel's control table was not found. Run Install / Repair in Setup first.");
		string table = WithCustomPreset(File.ReadAllText(file), axes, invert, StickAxes(modFolder), presetName);
		string backup = Path.Combine(modFolder, "ConfigBackups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-controls");
		Directory.CreateDirectory(backup); File.Copy(file, Path.Combine(backup, "Controlconfigdefaults.tbl")); Atomic(file, table);
	}

	/// <summary>
	/// Writes one row, `custom_axes = { &lt;function&gt;="&lt;axis&gt;", ...,
	/// invert_&lt;function&gt;=true|false },`, using the AxisFunctions names that ParseCustomAxes
	/// reads.
	/// </summary>
	private static string RenderCustomAxes(string[] axes, bool[] invert) {
		StringBuilder row = new StringBuilder("  custom_axes = { ");
		for (int i = 0; i < 4; i++) row.Append(AxisFunctions[i] + "=\"" + axes[i] + "\", ");
		for (int i = 0; i < 4; i++) { row.Append("invert_" + AxisFunctions[i] + "=" + (invert[i] ? "true" : "false")); if (i < 3) row.Append(", "); }
		return row.Append(" },").ToString();
	}

	/// <summary>
	/// A missing axis entry falls back to its default, and invert is true only if written as
	/// literal true. The targets are changed only if the whole row passes ValidateAxes; otherwise
	/// they stay as they were and false is returned.
	/// </summary>
	private static bool ParseCustomAxes(string source, string[] axes, bool[] invert) {
		Match row = Regex.Match(source, "\\bcustom_axes\\s*=\\s*\\{(?<body>[^}]*)\\}");
		if (!row.Success) return false;
		var parsed = new string[4]; var parsedInverted = new bool[4];
		for (int i = 0; i < 4; i++) {
			Match m = Regex.Match(row.Groups["body"].Value, "\\b" + AxisFunctions[i] + "\\s*=\\s*\"(?<v>[a-z_]+)\"");
			parsed[i] = m.Success ? m.Groups["v"].Value : DefaultCustomAxes[i];
			parsedInverted[i] = Regex.IsMatch(row.Groups["body"].Value, "\\binvert_" + AxisFunctions[i] + "\\s*=\\s*true\\b");
		}
		try { ValidateAxes(parsed, parsedInverted); } catch { return false; }
		Array.Copy(parsed, axes, 4); Array.Copy(parsedInverted, invert, 4); return true;
	}

	/// <summary>
	/// Missing or unknown tap actions are written as the default for that button, so the row always
	/// lists every TapButtons entry.
	/// </summary>
	private static string RenderTapBindings(string[] taps) {
		StringBuilder row = new StringBuilder("  tap_bindings = { ");
		for (int i = 0; i < TapButtons.Length; i++) { string action = taps != null && i < taps.Length && IsTapAction(taps[i]) ? taps[i] : DefaultTapActions[i]; row.Append(TapButtons[i] + "=\"" + action + "\""); if (i < TapButtons.Length - 1) row.Append(", "); }
		return row.Append(" },").ToString();
	}

	/// <summary>
	/// Fills every slot of taps. A missing row, a missing button or an unknown action all give that
	/// button's default.
	/// </summary>
	private static void ParseTapBindings(string source, string[] taps) {
		Match row = Regex.Match(source, "\\btap_bindings\\s*=\\s*\\{(?<body>[^}]*)\\}");
		for (int i = 0; i < TapButtons.Length; i++) { Match m = row.Success ? Regex.Match(row.Groups["body"].Value, "\\b" + TapButtons[i] + "\\s*=\\s*\"(?<id>[a-z_0-9]+)\"") : Match.Empty; taps[i] = m.Success && IsTapAction(m.Groups["id"].Value) ? m.Groups["id"].Value : DefaultTapActions[i]; }
	}
}
