/*
 * Edits a game's flight-controller settings from a Windows Forms window. It finds a game folder,
 * lists pilot JSON files under a preferences folder, polls an XInput pad in the chosen slot and
 * shows its live state. On save it writes sensitivity, dead zone, mouse use, the chosen joystick
 * and the XInput slot into both the pilot JSON and a settings INI. LoadPilots must run before any
 * pilot or INI access, because it sets prefs, which PilotPath and SettingsPath combine into their
 * paths. Apply makes every check that can abort before it writes anything, then backs up both
 * files, writes them and restores both if either write fails. The rest of the class holds static
 * tables for HOTAS, macro, button and axis mapping that other parts of the class use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class ControllerSetup : Form {
    private const string HotasStart = ";; Flight Control HOTAS BEGIN";
    private const string HotasEnd = ";; Flight Control HOTAS END";
    private const int ListenLimit = 500;
    internal const string ProfileFormat = "FlightControlHotas";
    private const string WheelFolderName = "FotG_Gamepad_Wheel";
    private const string MacroConfigName = "zz_fotg_wheel_config-sct.lua";
    private const string CustomPresetName = "FotG Custom";

    /// <summary>
    /// root holds the game folder path: LoadPilots passes it to GameLayout.Prefs, and SettingsPath
    /// and Apply read it as the game root.
    /// </summary>
    private TextBox root = new TextBox(), live = new TextBox();
    private ComboBox pilots = new ComboBox(), slot = new ComboBox();
    private NumericUpDown sensitivity = new NumericUpDown(), deadzone = new NumericUpDown();
    private Timer timer = new Timer();
    private CheckBox useMouse = new CheckBox();
    /// <summary>
    /// While calibrating is set, Poll raises drift to the largest stick deflection it sees. prefs
    /// stays null until LoadPilots runs, so PilotPath and SettingsPath cannot build a path before
    /// that.
    /// </summary>
    private bool calibrating; private double drift; private string prefs;
    /// <summary>
    /// Sets the serializer's length limit to 16 MiB (16 × 1024 × 1024 characters), above its
    /// default, so large pilot files can be read and written.
    /// </summary>
    private JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16777216 };

    /// <summary>
    /// XInputGetState returns 0 when a controller is connected in the given slot (0 to 3) and a
    /// nonzero code otherwise; callers test only for 0.
    /// </summary>
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState(uint slot, out State state);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int message, IntPtr w, IntPtr l);

    /// <summary>
    /// BuildCockpit creates the controls before any event runs. The migration notice and the update
    /// check wait until the window is first shown, so they appear over a visible form.
    /// </summary>
    public ControllerSetup() {
        BuildCockpit();
        Shown += delegate { ShowMigrationNotice(); StartConsoleUpdateCheck(); };
    }

    // ---- Embedding ----
    private bool embeddedCockpit;

    /// <summary>
    /// Repeat calls do nothing because of the embeddedCockpit flag. Dropping MinimumSize and
    /// setting the first row of cockpitShell to zero height lets the form shrink inside a host, and
    /// FitCockpit then lays it out again. cockpitShell must already be built.
    /// </summary>
    public void SetEmbedded() {
        if (embeddedCockpit) return;
        embeddedCockpit = true;
        MinimumSize = Size.Empty;
        cockpitShell.RowStyles[0] = new RowStyle(SizeType.Absolute, 0f);
        FitCockpit();
    }

    /// <summary>
    /// Walks from the application folder up through each parent until GameLayout.Valid accepts one.
    /// For example, from C:\Games\X\tools it checks tools, then X, then Games, then C:\. It returns
    /// an empty string when the drive root fails too.
    /// </summary>
    private string FindGame() {
        for (string p = AppDomain.CurrentDomain.BaseDirectory; p != null; p = Directory.GetParent(p)==null ? null : Directory.GetParent(p).FullName) if (GameLayout.Valid(p)) return p;
        return "";
    }
    /// <summary>
    /// Each label is 750 by 48 pixels and is sent to the back, so controls placed over the same
    /// area stay clickable on top of it.
    /// </summary>
    private void AddLabel(string text, int x, int y) { var l = new Label { Text = text }; l.SetBounds(x, y, 750, 48); Controls.Add(l); l.SendToBack(); }
    /// <summary>
    /// Every action runs inside a catch, so any exception becomes a message box titled with the
    /// form's text instead of escaping the click handler. This is how errors thrown by Apply,
    /// EnsureClosed and PilotPath reach the user.
    /// </summary>
    private Button Button(string text, int x, int y, Action act) {
        var b = new Button { Text = text }; b.SetBounds(x, y, 200, 35);
        b.Click += delegate { try { act(); } catch (Exception e) { MessageBox.Show(e.Message, Text); } }; Controls.Add(b); return b;
    }
    /// <summary>
    /// The selected item's text is the file name without its extension, exactly as LoadPilots added
    /// it.
    /// </summary>
    private string PilotPath() {
        if (pilots.SelectedItem == null) throw new Exception("Select a native pilot first.");
        return Path.Combine(prefs, "data", "players", pilots.SelectedItem + ".json");
    }
    /// <summary>
    /// Picks the INI in this order. If GameInstall.HasMyMod is true, it returns FotG_2_settings.ini
    /// whether or not that file exists. Otherwise it returns GamepadMods_settings.ini if present,
    /// else FotG_R_settings.ini. The result may not exist, so callers check File.Exists.
    /// </summary>
    private static string SettingsPath(string gameRoot, string prefsRoot) {
        if (GameInstall.HasMyMod(gameRoot)) return Path.Combine(prefsRoot, "data", "FotG_2_settings.ini");
        string mine = Path.Combine(prefsRoot, "data", "GamepadMods_settings.ini");
        return File.Exists(mine) ? mine : Path.Combine(prefsRoot, "data", "FotG_R_settings.ini");
    }
    /// <summary>
    /// Unlike LoadPilots, this overload trims the root text before using it.
    /// </summary>
    private string SettingsPath() { return SettingsPath(root.Text.Trim(), prefs); }
    /// <summary>
    /// Nested JSON objects deserialize as Dictionary&lt;string,object&gt;, which is the type
    /// Section casts to. A missing key throws KeyNotFoundException, and a value that is not an
    /// object throws InvalidCastException.
    /// </summary>
    private Dictionary<string,object> Read(string path) { return json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path)); }
    private Dictionary<string,object> Section(Dictionary<string,object> d, string key) { return (Dictionary<string,object>)d[key]; }
    /// <summary>
    /// Rebuilds the pilot list from every *.json file in data/players under prefs. When that folder
    /// is missing it returns before LoadControllerSlot, so the slot selection stays as it was.
    /// </summary>
    private void LoadPilots() {
        prefs = GameLayout.Prefs(root.Text); pilots.Items.Clear();
        string dir = Path.Combine(prefs, "data", "players");
        if (!Directory.Exists(dir)) return;
        foreach (string f in Directory.GetFiles(dir, "*.json")) pilots.Items.Add(Path.GetFileNameWithoutExtension(f));
        // The if covers only the SelectedIndex assignment. LoadControllerSlot runs whenever the
        // players folder exists, even if it holds no pilots.
        if (pilots.Items.Count > 0) pilots.SelectedIndex = 0; LoadControllerSlot();
    }
    private void LoadControllerSlot() {
        try {
            string settingsPath = SettingsPath();
            if (!File.Exists(settingsPath)) return;
            // The multiline, case-insensitive pattern accepts only a whole line holding a single
            // digit from 0 to 3, with optional spaces around the equals sign. It is not tied to
            // any INI section. For example, "xinputslot = 2" selects slot 2, while "XInputSlot=4"
            // or a missing line leaves the current slot.
            Match m = Regex.Match(File.ReadAllText(settingsPath), @"(?im)^XInputSlot\s*=\s*([0-3])\s*$");
            int savedSlot;
            if (m.Success && int.TryParse(m.Groups[1].Value, out savedSlot)) slot.SelectedIndex = savedSlot;
            // Absent setting: keep the current selection.
        } catch (IOException) { /* settings unreadable: keep the current slot */ }
    }
    /// <summary>
    /// Reads sections.settings from the selected pilot and copies three values into the controls.
    /// Any failure, such as no selection, an unreadable file or a missing key, shows a message and
    /// leaves the controls unchanged.
    /// </summary>
    private void LoadPilot() {
        try {
            var s = Section(Section(Read(PilotPath()), "sections"), "settings");
            // Clamps sensitivity to 0 to 9 and, on the next line, the dead zone to 0 to 45. For
            // example, a stored 12 becomes 9 and -3 becomes 0, so the assigned values stay within
            // those ranges.
            sensitivity.Value = Math.Max(0, Math.Min(9, Convert.ToInt32(s["joy_sensitivity"])));
            deadzone.Value = Math.Max(0, Math.Min(45, Convert.ToInt32(s["joy_dead_zone_size"])));
            useMouse.Checked = Convert.ToInt32(s["use_mouse_to_fly"]) != 0;
        } catch (Exception e) { MessageBox.Show(e.Message, Text); }
    }
    /// <summary>
    /// Runs once per tick for the selected slot. A failed read sends an empty Pad to the view and
    /// cancels any calibration in progress.
    /// </summary>
    private void Poll() {
        State s; bool ok = XInputGetState((uint)slot.SelectedIndex, out s) == 0;
        status.Text = ok ? "CONTROLLER ONLINE / SLOT " + slot.SelectedIndex : "CONTROLLER OFFLINE";
        padView.Connected = ok; padView.UpdatePad(ok ? s.pad : new Pad());
        if (!ok) { calibrating = false; live.Text = "Connect a controller or select another slot."; return; }
        // Takes the largest absolute value of the four stick axes and divides it by 32768. For
        // example, lx = -16384 with smaller other axes gives 0.5, shown as "50.0%". While not
        // calibrating, the text still shows the last drift value.
        Pad p = s.pad; double deflection = new int[] { p.lx, p.ly, p.rx, p.ry }.Max(v => Math.Abs(v)) / 32768.0;
        if (calibrating) drift = Math.Max(drift, deflection);
        live.Text = (calibrating ? "SAMPLING / KEEP STICKS CENTERED" : "LIVE INPUT MONITOR") + "\r\nCENTER DRIFT  " + (drift * 100).ToString("F1") + "%";
    }
    /// <summary>
    /// Skips the check when AutoConfirm holds any value, true or false. Otherwise it stops the
    /// change while a process named fs2_open is running.
    /// </summary>
    private void EnsureClosed() { if (AutoConfirm.HasValue) return; if (Installer.Running("fs2_open")) throw new Exception("Close FreeSpace Open before changing or restoring settings."); }
    /// <summary>
    /// Works on lines after turning CRLF into LF, and always joins the result with CRLF. A missing
    /// section is added at the end, followed by the key. Because text ending in a newline splits
    /// with a final empty entry, the new header then follows a blank line.
    /// </summary>
    public static string SetIni(string text, string section, string key, string value) {
        var lines = new List<string>(text.Replace("\r\n", "\n").Split('\n'));
        int start = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
        if (start < 0) { lines.Add("[" + section + "]"); lines.Add(key + "=" + value); return string.Join("\r\n", lines); }
        // The section ends at the next line that starts with "[" after leading spaces, or at the
        // end of the text.
        int end = start + 1; while (end < lines.Count && !lines[end].TrimStart().StartsWith("[")) end++;
        // Compares the trimmed text before the first "=" without regard to case, and keeps only
        // the first match. A line with no "=" is compared as a whole.
        int found = -1; for (int i = start+1; i < end; i++) if (lines[i].Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) { found = i; break; }
        // A match is rewritten as key=value, dropping any spaces and the old casing. For example,
        // "UseMouse = false" becomes "UseMouse=true". A new key is inserted just before the next
        // section header, so it lands after any blank lines at the end of the section.
        if (found >= 0) lines[found] = key + "=" + value; else lines.Insert(end, key + "=" + value);
        return string.Join("\r\n", lines);
    }
    /// <summary>
    /// Each check that can stop the save runs before anything is written, so a refusal leaves both
    /// files untouched.
    /// </summary>
    private void Apply() {
        EnsureClosed();
        HotasState hotasState = LoadHotasState();
        // The warning appears only when a saved HOTAS state is active and lists at least one
        // applied slot. Choosing Cancel returns without changes.
        if (hotasState != null && hotasState.Active && hotasState.AppliedSlots != null && hotasState.AppliedSlots.Count > 0 && MessageBox.Show(this,
            "HOTAS game bindings are applied. Saving the gamepad here points the game's first joystick at the gamepad, so those HOTAS bindings stop working until you press Apply to pilot in the HOTAS tab." + Environment.NewLine + Environment.NewLine + "To go back to the gamepad cleanly, use Gamepad mode in the HOTAS tab. Continue anyway?",
            "HOTAS is applied", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        // Rejects both no selection (index -1) and a slot whose state read does not return 0.
        State s; if (slot.SelectedIndex < 0 || XInputGetState((uint)slot.SelectedIndex, out s) != 0) throw new Exception("Select a connected XInput controller before applying settings.");
        string path = PilotPath(); var d = Read(path);
        if (Convert.ToInt32(d["version"]) != 4) throw new Exception("This preview supports FSO pilot version 4 only.");
        string iniPath = SettingsPath(); if (!File.Exists(iniPath)) throw new Exception("The active game settings INI was not found; no changes made.");
        var devices = FlightDevices.List(root.Text); if (devices.Count == 0) throw new Exception("FSO does not see a connected joystick. Check the controller connection and retry.");
        // Choose may return null, which is treated as a cancel: the method returns before any file
        // is written.
        var device = FlightDevices.Choose(FindForm(), devices, slot.SelectedIndex);
        if (device == null) return;
        var settings = Section(Section(d, "sections"), "settings");
        // These values go into the same settings dictionary that sits inside d, so serializing d
        // later carries them into the pilot file.
        settings["joy_sensitivity"]=(int)sensitivity.Value; settings["joy_dead_zone_size"]=(int)deadzone.Value; settings["use_mouse_to_fly"]=useMouse.Checked?1:0;
        string ini = File.ReadAllText(iniPath);
        ini = SetIni(ini,"Input","JoystickSensitivity",sensitivity.Value.ToString());
        ini = SetIni(ini,"Input","JoystickDeadZone",deadzone.Value.ToString()); ini = SetIni(ini,"Input","UseMouse",useMouse.Checked?"true":"false");
        // The Joystick INI value is a JSON object string holding the device's guid and id.
        string joystick=json.Serialize(new Dictionary<string,object>{{"guid",device.Guid},{"id",device.Id}}); ini=SetIni(ini,"Input","Joystick",joystick);
        ini = SetIni(ini,"FlightControl","XInputSlot",slot.SelectedIndex.ToString());
        // The folder name is the UTC time to the millisecond, so repeated saves get separate
        // folders. Only the pilot file and the INI are copied.
        string backup=Path.Combine(prefs,"ControllerSetupBackups",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")); Directory.CreateDirectory(backup); File.Copy(path,Path.Combine(backup,Path.GetFileName(path))); File.Copy(iniPath,Path.Combine(backup,Path.GetFileName(iniPath)));
        // If either write fails, both files are restored from the backup copies and the exception
        // is rethrown, so the Button wrapper reports it.
        try { Atomic(path, json.Serialize(d)); Atomic(iniPath, ini); } catch { File.Copy(Path.Combine(backup,Path.GetFileName(path)),path,true); File.Copy(Path.Combine(backup,Path.GetFileName(iniPath)),iniPath,true); throw; }
        MessageBox.Show("Flight controller saved: XInput " + slot.SelectedIndex + " / " + device.Name + " (SDL " + device.Id + ").\nRestart the game to use it. Backup: " + backup, Text);
    }

    internal static string StartGame;
    internal static readonly string[] HotasCategories = { "Flight", "Weapons", "Communication", "Sensors", "Navigation", "Support", "Shields", "Battlegroup", "Esc" };
    /// <summary>
    /// Each row holds four strings. HotasAxisNames below reads the second and third entries of each
    /// row.
    /// </summary>
    private static readonly string[][] HotasCatalog = {
        new[]{"ThrottleX","throttle_abs","throttle","X"}, new[]{"ThrottleY","pitch","bank","Pitch"}, new[]{"TwistX","bank","pitch","Bank"}, new[]{"TwistY","heading","vertical","Heading"}, new[]{"TwistYaw","heading","yaw","Yaw"}, new[]{"TwistZ","vertical","throttle_abs","Vertical"}, new[]{"TwistRz","throttle_abs","heading","Throttle"}, new[]{"STICK_Rx","pitch","bank","Pitch_X"}, new[]{"STICK_Ry","heading","vertical","Heading_Y"}, new[]{"STICK_Rz","vertical","throttle_abs","Vertical_Z"}, new[]{"STICK_Zx","bank","heading","Bank_Z"}, new[]{"STICK_Zy","pitch","throttle_abs","Pitch_Z"}, new[]{"SLIDER_Ry","throttle_abs","throttle","Throttle_Y"}, new[]{"SLIDER_Zx","throttle_abs","throttle","Throttle_X"}, new[]{"SLIDER_Zy","throttle_abs","throttle","Throttle"}, new[]{"SLIDER_Zz","throttle_abs","throttle","Throttle_Z"}, new[]{"SIDE_Rx","afterburner","throttle_abs","Afterburner"}, new[]{"SIDE_Ry","throttle_abs","throttle","Side_Y"}, new[]{"X","throttle_abs","pitch","X"}, new[]{"Y","pitch","bank","Pitch"}, new[]{"Z","bank","heading","Bank"}, new[]{"Rz","heading","vertical","Heading"}, new[]{"S1_Vert","vertical","throttle_abs","Vertical"}, new[]{"S2_Horz","heading","bank","Heading"}, new[]{"Throttle","throttle_abs","throttle","Throttle"}, new[]{"Pov_Y_Cen","pitch","heading","POV_Y"}, new[]{"POV_X_Cen","heading","bank","POV_X"},
        new[]{"JoyBtn00","button_primary","primary_fire","Trigger"}, new[]{"JoyBtn01","secondary_fire","button_primary","Trigger_2"}, new[]{"JoyBtn02","button_secondary","secondary_fire","A / Cross"}, new[]{"JoyBtn03","secondary_fire","button_secondary","B / Circle"}, new[]{"JoyBtn04","button_tertiary","none","RB / R1"}, new[]{"JoyBtn05","secondary_fire","none","RT / R2"}, new[]{"JoyBtn06","trigger_left_halfway","none","LB / L1"}, new[]{"JoyBtn07","trigger_left_fully","none","LT / L2"}, new[]{"JoyBtn08","button_secondary","none","B / Mode"}, new[]{"JoyBtn09","auto_speed_match","button_primary","Start"}, new[]{"JoyBtn10","use_warp","afterburner","Stick"}, new[]{"JoyBtn11","button_primary","match_speed","X"}, new[]{"JoyBtn12","button_tertiary","heading","Y"}, new[]{"JoyBtn13","landing_gear","nav_center","Bumper_R"}, new[]{"JoyBtn14","nav_center","powerup_shield_recharge","Bumper_L"}, new[]{"JoyBtn15","galaxy_map","powerup_ballistics","Trigger_R"},
        new[]{"JoyBtn16","button_primary","none","Select"}, new[]{"JoyBtn17","squad_wingman_menu","none","Stick_R"},
        new[]{"A","LAGEAR_05","LAGEAR_08","A / Cross"}, new[]{"B","LAGEAR_06","LAGEAR_07","B / Circle"}, new[]{"B0","LAGEAR_09","LAGEAR_12","A Key"}, new[]{"B1","LAGEAR_10","LAGEAR_09","B Key"}, new[]{"B2","LAGEAR_11","LAGEAR_10","B"}, new[]{"B3","LAGEAR_12","LAGEAR_11","Y"}, new[]{"B4","LAGEAR_07","LAGEAR_05","Bumper_R"}, new[]{"B5","LAGEAR_08","LAGEAR_06","Trigger_R"}, new[]{"B6","LAGEAR_05","LAGEAR_01","Bumper_L"}, new[]{"B7","LAGEAR_06","LAGEAR_02","Trigger_L"}, new[]{"B8","LAGEAR_03","VIEW_13","Back"}, new[]{"B9","LAGEAR_02","VIEW_21","Start"}, new[]{"P1_B0","LAGEAR_09","P2_LAGEAR_09","P1 A"}, new[]{"P1_B1","LAGEAR_10","P2_LAGEAR_10","P1 B"}, new[]{"P2_B0","P1_LAGEAR_09","LAGEAR_12","P2 A"}, new[]{"P2_B1","P1_LAGEAR_10","LAGEAR_09","P2 B"}, new[]{"B10","ESC_16","none","Stick_L"}, new[]{"B11","ESC_17","none","Stick_R"}, new[]{"B20","ESC_18","none","Button 21"},
    };
    internal static readonly Dictionary<string,string> HotasButtonActions = new Dictionary<string,string>(); // CFCTRL token -> catalog action key
    private static readonly Dictionary<string,string> HotasAxisActions = new Dictionary<string,string>();    // .cfg axis token -> catalog action key
    /// <summary>
    /// Takes the second entry of every row whose third entry is not "button". It keeps catalog
    /// order and any repeated names.
    /// </summary>
    internal static readonly string[] HotasAxisNames = HotasCatalog.Where(r => r[2]!="button").Select(r=>r[1]).ToArray();

    /// <summary>
    /// Any value here, true or false, makes EnsureClosed skip the check for a running game.
    /// </summary>
    internal static bool? AutoConfirm;
    private static readonly string[] JoystickKeys;
    private static readonly Dictionary<string,string> VirtualLabels;

    private Panel hotasPage;
    private Control hotasFooter;
    private bool hotasShowSetup;
    private string hotasSlotNote;
    private int hotasBarWidth;
    // Widgets
    private ListView hotasList;
    private TextBox hotasFilter;
    private Label hotasGuide;
    private Label hotasDetail;
    private Label hotasIssues;
    private HotasCanvas hotasCanvas;
    private FlowLayoutPanel hotasDeviceBar;
    private Button hotasAssign;
    private Button hotasArrange;
    private CheckBox hotasInvert;
    private Timer hotasTimer;
    // Hardware
    private FlightDevices.HardwareSession hotasSession;
    /// <summary>
    /// The list instance is fixed, and its contents are replaced in place rather than by assigning
    /// a new list.
    /// </summary>
    private readonly List<FlightDevices.HardwareSession.Device> hotasMatches = new List<FlightDevices.HardwareSession.Device>();
    private HardwareProfile hotasProfile;
    private int hotasView;
    private string hotasNotice;
    private bool hotasLoading;
    private HotasRow hotasListening;
    private bool hotasProbing;
    private InputCapture hotasCapture;
    private string hotasStableKey;
    private int hotasStable;
    private int hotasListenTicks;
    private int chipWidth = 240;
    internal readonly Dictionary<string,int> demoValues = new Dictionary<string,int>();
    private static readonly string[] AxisPlotOrder = { "pitch", "bank", "heading", "throttle_abs", "vertical", "yaw" };
    private static string StressShots;
    /// <summary>
    /// Poll updates this view on every tick with the connection flag and the current Pad, or an
    /// empty one when offline.
    /// </summary>
    private GamepadView padView = new GamepadView();
    /// <summary>
    /// status shows the online or offline text written by Poll.
    /// </summary>
    private Label status = new Label(), selected = new Label();
    private TableLayoutPanel cockpitShell;
    private TableLayoutPanel flightBody;
    private Panel cockpitViewport;
    private Control flightVisual;
    private Control flightTune;
    private bool stackedFlight;
    private bool fittingCockpit;
    private TableLayoutPanel macroCards;
    private Control[] macroCardControls = new Control[4];
    private TableLayoutPanel nativeFooter;
    private Control nativeFooterLabel;
    private Control nativeRestore;
    private Control nativeApply;
    private bool compactNativeFooter;
    private CheckBox advancedMode = new CheckBox();
    private Control profilePage, buttonsPage, cockpitSetup;
    private Button profileTab, buttonsTab, hotasTab;
    private static readonly Color Night = Color.FromArgb(6, 8, 11), Surface = Color.FromArgb(16, 19, 23), Ink = Color.FromArgb(224, 231, 237), Accent = Color.FromArgb(59, 214, 238);
    private Button modeSimple, modeAdvanced;
    private Panel contentHost;
    private TableLayoutPanel flightPage;
    private Control macroPage;
    private TableLayoutPanel macroDeckLayout;
    private TableLayoutPanel macroFoot;
    private TableLayoutPanel macroOptions;
    private Control[] macroFootChildren = new Control[5];
    private Control macroButtonsEditor;
    private bool compactMacroFooter, macroFooterInitialized;
    private Button flightTabButton, deckTabButton;
    private Label macroStatus, macroHeading;
    private TableLayoutPanel macroTypeRow, macroFlightRow, macroLookRow;
    private Control macroTypeLabel, macroTypeHint, macroFlightLabel, macroFlightHint, macroLookLabel;
    private bool compactMacroSettings;
    private string wheelModFolder = "";
    private readonly TextBox[] macroLabels = new TextBox[4];
    private readonly ComboBox[] macroActions = new ComboBox[4];
    private readonly ComboBox[] macroArguments = new ComboBox[4];
    private ComboBox wheelFontSize;
    private CheckBox wheelFontBold;
    private ComboBox flightAxes;
    private TrackBar lookHoldSlider;
    private Label lookHoldValue;
    private CheckBox disableLook, cameraHold;
    private Button editAxes;
    private int holdLayerMs = 450;
    private bool r3MouseHoldEnabled = true;
    private bool rbModeHoldEnabled = true;
    private bool l3GunHoldEnabled = true;
    private bool lbTorpedoHoldEnabled = true;
    private static readonly string[] HoldButtons = new[] { "Button0", "Button1", "Button2", "Button3", "Button4", "Button5", "Button6" };
    /// <summary>
    /// Holds seven entries, the same count as HoldButtons, all starting as "none".
    /// </summary>
    private readonly string[] holdActions = new[] { "none", "none", "none", "none", "none", "none", "none" };
    private static readonly MacroAction[] AvailableActions = new[] {
        new MacroAction("primary", "Primary fire"), new MacroAction("secondary", "Secondary fire"),
        new MacroAction("tertiary", "Tertiary fire"), new MacroAction("countermeasure", "Countermeasure"),
        new MacroAction("increase_weapon", "Next weapon"), new MacroAction("decrease_weapon", "Previous weapon"),
        new MacroAction("afterburner", "Afterburner"), new MacroAction("match_target", "Match target speed"),
        new MacroAction("match_speed", "Match target speed"), new MacroAction("targetting_missile", "Next missile type"),
        new MacroAction("targetting_turret", "Next turret"), new MacroAction("next_hostile", "Target: hostile"),
        new MacroAction("next_hostile_closest", "Target: closest hostile"), new MacroAction("afterburner_toggle", "Afterburner toggle"),
        new MacroAction("balanced_power", "Balanced power"), new MacroAction("speed_match", "Speed match"),
        new MacroAction("zero_throttle", "Zero throttle"), new MacroAction("afterburner_momentary", "Afterburner momentary"),
        new MacroAction("weapon_energy_toggle_momentary", "Weapon energy toggle"), new MacroAction("max_throttle_toggle_momentary", "Max throttle toggle"),
        new MacroAction("menu", "Game menu"),
    };
    private static readonly string[] SubsystemAliases = new[] { "Engines", "Main Engine", "Weapons", "Weapon Scanner", "Sensors", "Comms", "Navigation", "Shields", "Jump Drive", "Afterburnerr" };
    private static readonly MacroSpec[] DefaultMacros = {
        new MacroSpec("Flight", "Flight", "target"), new MacroSpec("Max throttle", "Engines", "throttle_100"),
        new MacroSpec("Zero throttle", "Engines", "throttle_0"), new MacroSpec("Weapons", "attack", "nearest_weapon"),
        new MacroSpec("Countermeasures", "attack", "nearest_countermeasure"), new MacroSpec("Comms", "Intel", "galaxy_map"),
    };
    private static readonly string[] LayoutNames = new[] { "Ship Control", "Utility", "Flight", "Combat" };
    private static readonly string[][] LayoutCaptions = new[] {
        new[] { "B / Circle", "RB / R1", "RT / R2", "LB / L1", "LT / L2", "LT / L2", "LT / L2", "Trigger / R2" },
        new[] { "Select", "Galaxy map", "LT / L2", "Start", "LT / L2", "", "LT / L2" }, new[] { "B / Circle", "RB / R1" },
        new[] { "", "", "", "", "LT / L2 (hold)" },
    };
    /// <summary>
    /// Each layout's order is built by Sequence with its own count (8, 7, 4, 6), one per entry in
    /// LayoutNames.
    /// </summary>
    private readonly int[][] layoutOrders = new[] { Sequence(8), Sequence(7), Sequence(4), Sequence(6) };
    private static readonly ButtonAction[] ButtonActions;
    private static readonly string[] TapButtons = new[] { "A / Cross", "B / Circle", "RB / R1", "RT / R2", "LB / L1", "LT / L2", "L3 / Left Stick" };
    private static readonly string[] DefaultTapActions = new[] { "none", "target_next", "tertiary", "primary", "trigger_left_fully", "trigger_left_halfway", "nearest_hostile" };
    /// <summary>
    /// Copying the defaults into a new array lets tap-action edits change this instance without
    /// changing DefaultTapActions. TapButtons, DefaultTapActions and this array each hold seven
    /// entries.
    /// </summary>
    private readonly string[] tapActions = (string[])DefaultTapActions.Clone();
    private bool holdEnabled;
    /// <summary>
    /// AxisFunctions and AxisFunctionCaptions both have seven entries in matching order. The empty
    /// function is shown as "---".
    /// </summary>
    private static readonly string[] AxisFunctions = new[] { "", "pitch", "bank", "heading", "throttle_abs", "vertical", "yaw" };
    private static readonly string[] AxisFunctionCaptions = new[] { "---", "Pitch", "Bank", "Heading", "Throttle", "Vertical", "Yaw" };
    /// <summary>
    /// AxisSources and AxisSourceCaptions both have eighteen entries in matching order. For
    /// example, AXIS_Z_POS is captioned "Twist right".
    /// </summary>
    private static readonly string[] AxisSources = new[] { "AXIS_X_POS", "AXIS_X_NEG", "AXIS_Y_POS", "AXIS_Y_NEG", "AXIS_Z_POS", "AXIS_Z_NEG", "AXIS_SLIDER_N", "AXIS_SLIDER_P", "AXIS_SLIDER2_N", "AXIS_SLIDER2_P", "AXIS_THROTTLE3_N", "AXIS_THROTTLE3_P", "AXIS_THROTTLE4_N", "AXIS_THROTTLE4_P", "AXIS_POV1_X_POS", "AXIS_POV1_X_NEG", "AXIS_POV2_X_POS", "AXIS_POV2_X_NEG" };
    private static readonly string[] AxisSourceCaptions = new[] { "Axis X forward", "Axis X back", "Axis Y forward", "Axis Y back", "Twist right", "Twist left", "Throttle 1 back", "Throttle 1 forward", "Throttle 2 back", "Throttle 2 forward", "Throttle 3 back", "Throttle 3 forward", "Throttle 4 back", "Throttle 4 forward", "POV 1 right", "POV 1 left", "POV 2 right", "POV 2 left" };
    /// <summary>
    /// Both directions of a source map to the same axis name. For example, AXIS_SLIDER_N and
    /// AXIS_SLIDER_P both give lefttrigger, so the twelve keys cover six axis names.
    /// </summary>
    private static readonly Dictionary<string,string> Sdl3Axes = new Dictionary<string,string>{
        {"AXIS_THROTTLE1_N","leftx"},{"AXIS_THROTTLE1_P","leftx"},{"AXIS_THROTTLE2_N","lefty"},{"AXIS_THROTTLE2_P","lefty"},
        {"AXIS_THROTTLE3_N","rightx"},{"AXIS_THROTTLE3_P","rightx"},{"AXIS_THROTTLE4_N","righty"},{"AXIS_THROTTLE4_P","righty"},
        {"AXIS_SLIDER_N","lefttrigger"},{"AXIS_SLIDER_P","lefttrigger"},{"AXIS_SLIDER2_N","righttrigger"},{"AXIS_SLIDER2_P","righttrigger"}};
    private static readonly string[] FsoAxisActions = new[] { "vertical", "heading", "throttle_abs", "pitch", "bank", "yaw" };
    private static readonly string[] DefaultCustomAxes = new[] { "pitch", "bank", "heading", "throttle_abs" };
    /// <summary>
    /// Starts as a copy of DefaultCustomAxes, so editing the custom axes leaves the defaults
    /// intact. customInvert holds one flag per custom axis, all false at start.
    /// </summary>
    private readonly string[] customAxes = (string[])DefaultCustomAxes.Clone();
    private readonly bool[] customInvert = new bool[4];
    private static readonly string[] AllAxisActions = new[] { "pitch", "bank", "heading", "throttle_abs", "vertical", "yaw" };
    private static readonly string[] AxesModes = new[] { "defaults", "spare_twist", "twist_roll", "rudder", "separate_function", "custom" };
    private Action refreshButtonEditor;
}
