/*
 * Runs as a tray-only WinForms application that turns an XInput controller, and optionally HOTAS
 * joysticks, into keyboard and mouse input for the FotG engine, and it can also launch the engine
 * itself. Every 25 ms Tick polls the game's state file, reads the controller, merges any HOTAS
 * input and applies the result as key and mouse events. It then writes one pipe-separated line of
 * pad, tap and flight values for the in-game wheel script to read. The mode and modal flags that
 * ReadState sets decide which inputs HandleInput and the gestures may send, and Release lets go of
 * every held key whenever that context changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class Bridge : ApplicationContext {
	/// <summary>
	/// Bit masks for the XInput gamepad button word, used to test pad.Buttons and to name d-pad
	/// directions.
	/// </summary>
	private const int Up = 0x0001;
	private const int Down = 0x0002;
	private const int Left = 0x0004;
	private const int Right = 0x0008;
	private const int Start = 0x0010;
	private const int Back = 0x0020;
	private const int LB = 0x0100;
	private const int RB = 0x0200;
	private const int A = 0x1000;
	private const int B = 0x2000;
	private const int X = 0x4000;
	private const int Y = 0x8000;
	/// <summary>
	/// Horizontal pointer positions for main-hall menu choices, as fractions of the game window;
	/// MoveMainHall steps through them in order and clamps at both ends.
	/// </summary>
	private static readonly double[] MainHallX = {0.141, 0.283, 0.430, 0.575, 0.719, 0.815, 0.895};
	/// <summary>
	/// Ordered newest first, because GameVersion returns the first entry that is installed.
	/// </summary>
	private static readonly string[] SupportedVersions = {"1.1.3", "1.1.2", "1.1.1", "1.1.0"};
	/// <summary>
	/// Package subfolder names that GameDataFolders looks for first under a release folder.
	/// </summary>
	private static readonly string[] GamePackages = {"FG_Core", "FG_Effects", "FG_Maps1", "FG_Maps2", "FG_Maps3",
		"FG_Maps4", "FG_Maps5", "FG_Models", "FG_Music", "FG_SndVA", "FG_UI"};

	private readonly string root;
	private readonly string preferences;
	private readonly string inputPath;
	private readonly string statePath;
	private readonly string extraMod;
	private readonly bool vrMode;
	private readonly int lookHoldMs;
	private readonly bool lookEnabled;
	private readonly bool cameraHoldEnabled;
	private readonly NotifyIcon tray = new NotifyIcon();
	private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
	private readonly Stopwatch clock = Stopwatch.StartNew();
	private readonly DpadGesture dpad = new DpadGesture();
	private readonly HyperspaceGesture hyperspace = new HyperspaceGesture();
	private readonly MissionKeys missionKeys = new MissionKeys();
	private readonly DateTime startedUtc = DateTime.UtcNow;
	/// <summary>
	/// Current XInput slot (0 to 3), or -1 while no controller answers.
	/// </summary>
	private int slot = -1;
	/// <summary>
	/// A key that the state file asks for, consumed on the next tick, and the scan code of a
	/// two-part power key whose second half is still due.
	/// </summary>
	private ushort pendingMissionKey, pendingPowerScan;
	private long pendingPowerSecondAt;
	/// <summary>
	/// Index into MainHallX, or -1 when the pointer or keyboard drives the main hall instead of the
	/// list.
	/// </summary>
	private int menuSelection = -1;
	/// <summary>
	/// mode is WAIT, MENU or FLIGHT, taken from the first field of the state file; the latest*
	/// strings keep repeated reads and tray updates from redoing work.
	/// </summary>
	private string gameState = "", mode = "WAIT", latestStatus = "", latestState = "";
	private Process game;
	private long lastTick, lastStateRead;
	private readonly int preferredSlot;
	/// <summary>
	/// Virtual key of the arrow currently held for looking, or 0 when none is held.
	/// </summary>
	private int sequence, previousButtons, lookKey;
	/// <summary>
	/// Counted taps and last tap direction, published so the wheel script can see each new tap even
	/// if the direction repeats.
	/// </summary>
	private int tapSequence, tapDirection;
	/// <summary>
	/// Clock time until which the wheel is treated as open after a tap, covering the gap before the
	/// state file reports wheel=1.
	/// </summary>
	private long pendingWheelUntil;
	private bool wheelReported, startHeld, startConsumed;
	private long startPressedAt, cameraFinishAt;
	/// <summary>
	/// Which of the three camera-hold steps the next long Start press runs; it is reset to 0 on
	/// entering flight.
	/// </summary>
	private int cameraStage;
	private int menuDirection;
	private long nextMenuRepeat;
	private bool menuKeyboardFocus, menuPointerMoved;
	/// <summary>
	/// Fractional cursor movement carried between ticks, so slow stick motion still adds up to
	/// whole pixels.
	/// </summary>
	private double moveRemainderX, moveRemainderY;
	/// <summary>
	/// Which synthetic inputs are held down right now, so Release and HoldKey send only real
	/// changes.
	/// </summary>
	private bool leftMouse, shift, tab, escape, enter, backspace;
	/// <summary>
	/// modal is true while the wheel is open or about to open, which stops look, fire, boosts and
	/// mission keys.
	/// </summary>
	private bool wasFocused, modal;
	private HotasMapFile hotasMap;
	private HotasJoysticks hotas;
	/// <summary>
	/// Clock time of the next joystick re-attach; Tick re-scans every 2000 ms.
	/// </summary>
	private long nextHotasScan;
	private readonly HotasPadMemory hotasGuard = new HotasPadMemory();
	private HotasFlightState flightState;
	// Set when a dialog appears or closes; cleared only once the player has let go
	// of the controller, so one sustained press cannot both dismiss the modal and
	// fire a boundary action.
	private bool waitingForDialogRelease;
	private bool dialogReported;

	/// <summary>
	/// Field-by-field copy between the HOTAS pad type and the XInput pad type, so HOTAS input can
	/// be merged into the XInput state and published the same way.
	/// </summary>
	private static XPad ToPad(HotasPadState v) {
		return new XPad { Buttons = v.Buttons, LeftTrigger = v.LeftTrigger, RightTrigger = v.RightTrigger,
			LeftX = v.LeftX, LeftY = v.LeftY, RightX = v.RightX, RightY = v.RightY };
	}
	private static HotasPadState FromPad(XPad p) {
		return new HotasPadState { Buttons = p.Buttons, LeftTrigger = p.LeftTrigger, RightTrigger = p.RightTrigger,
			LeftX = p.LeftX, LeftY = p.LeftY, RightX = p.RightX, RightY = p.RightY };
	}

	/// <summary>
	/// Loads the HOTAS map from the player folder, and with no map HOTAS input stays off. The map
	/// needs an engine whose SDL3 flag is set, whose folder HotasJoysticks is given. Any failure
	/// clears hotasMap and appends the message to the bridge log instead of stopping startup.
	/// </summary>
	private void StartHotas(bool myMod) {
		hotasMap = HotasMapFile.Load(Path.Combine(preferences, "data", "players", HotasMapFile.FileName));
		if (hotasMap == null) return;
		try {
			EngineInfo engine = GameInstall.FindEngine(root, myMod ? null : GameVersion(root));
			if (engine == null || !engine.Sdl3) throw new InvalidOperationException("HOTAS input needs the FotG SDL3 engine.");
			hotas = new HotasJoysticks(Path.GetDirectoryName(engine.Exe));
		} catch (Exception ex) {
			hotasMap = null;
			try { File.AppendAllText(Path.Combine(root, "GamepadMods", "FotG_Gamepad_Wheel", "bridge-error.log"),
				DateTime.Now + " HOTAS: " + ex.Message + Environment.NewLine); } catch { }
		}
	}

	/// <summary>
	/// Reads the wheel config and slot setting, sets up the tray menu, optionally launches the
	/// game, and starts the 25 ms timer. Errors from Launch propagate out of the constructor.
	/// </summary>
	public Bridge(string gameRoot, bool launch, bool vrMode, string extraMod) {
		// MinValue turns off the stale-state check in ReadState when the bridge is attached to a
		// game it did not start.
		if (!launch) startedUtc = DateTime.MinValue;
		this.vrMode = vrMode;
		this.extraMod = extraMod;
		root = Path.GetFullPath(gameRoot);
		preferences = GameLayout.Prefs(root);
		inputPath = Path.Combine(preferences, "data", "players", "fotg-wheel-input.txt");
		statePath = Path.Combine(preferences, "data", "players", "fotg-wheel-state.txt");
		bool myMod = GameInstall.HasMyMod(root);
		string core = myMod ? GameInstall.MyModCore(root) : Path.Combine(root, "GamepadMods", "FotG_Gamepad_Wheel");
		string configPath = Path.Combine(core, "data", "tables", "lua", "zz_fotg_wheel_config-sct.lua");
		string config = File.Exists(configPath) ? File.ReadAllText(configPath) : "";
		// Features default to on and are turned off only by an explicit assignment to false, so an
		// empty or missing config keeps them all enabled.
		lookHoldMs = ParseLookHoldMs(config);
		lookEnabled = !Regex.IsMatch(config, @"\blook_enabled\s*=\s*false\b");
		cameraHoldEnabled = !Regex.IsMatch(config, @"\bcamera_hold_enabled\s*=\s*false\b");
		preferredSlot = ReadPreferredSlot(Path.Combine(preferences, "data",
			myMod ? "FotG_2_settings.ini" : "GamepadMods_settings.ini"));
		slot = preferredSlot;
		// The player folder must exist before Publish writes the input file there.
		Directory.CreateDirectory(Path.GetDirectoryName(inputPath));
		StartHotas(myMod);
		tray.Icon = SystemIcons.Application;
		tray.Visible = true;
		ContextMenuStrip menu = new ContextMenuStrip();
		menu.Items.Add("Open wheel help", null, delegate {
			string help = Path.Combine(root, "GamepadMods", "FotG_Gamepad_Wheel", "Help.html");
			if (File.Exists(help)) Process.Start(help);
		});
		menu.Items.Add("Exit controller bridge", null, delegate { ExitThread(); });
		tray.ContextMenuStrip = menu;
		tray.DoubleClick += delegate {
			if (File.Exists(statePath)) Process.Start("notepad.exe", statePath);
		};
		if (launch) Launch();
		timer.Interval = 25;
		timer.Tick += Tick;
		timer.Start();
	}

	/// <summary>
	/// Builds the -mod list with the wheel mod first, then any extra mission pack, then the base
	/// release folders. The engine runs from the game root with the bridge's preferences path in
	/// its environment.
	/// </summary>
	private void Launch() {
		if (GameInstall.HasMyMod(root)) { LaunchMyMod(); return; }
		string wheelFile = Path.Combine(root, "GamepadMods", "FotG_Gamepad_Wheel", "data", "tables", "lua",
			"zzz_fotg_wheel-sct.lua");
		if (!File.Exists(wheelFile))
			throw new FileNotFoundException("Command wheel mod was not found", wheelFile);
		string version = GameVersion(root);
		if (version == null)
			throw new FileNotFoundException("No supported Fate of the Galaxy release ("
				+ string.Join(", ", SupportedVersions) + ") was found in this game folder. If the game was "
				+ "updated, run Flight Control Setup again.");
		EngineInfo engine = GameInstall.FindEngine(root, version);
		if (engine == null)
			throw new FileNotFoundException("The Fate of the Galaxy engine (FSO) was not found in the game "
				+ "library's bin folder. Launch the game once from Knossos, then try again.");
		string basePath = GameLayout.Rel(root, "FotG_R\\FotG_R-" + version);
		StringBuilder mods = new StringBuilder("GamepadMods\\FotG_Gamepad_Wheel");
		if (!string.IsNullOrEmpty(extraMod)) {
			// Path validation keeps a crafted extra-mod path from escaping the active game library.
			string packagePath = Path.GetFullPath(Path.Combine(root, extraMod));
			string library = Path.GetFullPath(GameLayout.Library(root));
			if (!packagePath.StartsWith(library + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
				!File.Exists(Path.Combine(packagePath, "mod.json")))
				throw new InvalidOperationException("The selected mission pack must be an installed Knossos mod "
					+ "in this game library.");
			// Makes the pack path relative to the root by cutting the root and one separator,
			// since the -mod list is resolved from the working directory.
			string packageRelative = packagePath.Substring(root.TrimEnd('\\').Length + 1);
			foreach (string dataFolder in GameDataFolders(root, packageRelative)) mods.Append(',').Append(dataFolder);
		}
		foreach (string dataFolder in GameDataFolders(root, basePath)) mods.Append(',').Append(dataFolder);
		ProcessStartInfo start = new ProcessStartInfo(engine.Exe) { WorkingDirectory = root, UseShellExecute = false };
		start.EnvironmentVariables["FSO_PREFERENCES_PATH"] = preferences;
		start.Arguments = "-mod \"" + mods + "\"" + EngineFlags(vrMode);
		game = Process.Start(start);
	}
	/// <summary>
	/// Launches the MyMod layout. Its layers are relative to the library folder, which is also the
	/// working directory, and the core overlay comes before any mission pack and the fixed base
	/// release.
	/// </summary>
	private void LaunchMyMod() {
		string library = Path.GetFullPath(GameLayout.Library(root));
		if (!File.Exists(Path.Combine(library, "FotG_2\\MyMod-1.0.0\\core", "data\\tables\\lua\\zzz_fotg_wheel-sct.lua")))
			throw new FileNotFoundException("The command wheel overlay is missing from MyMod.");
		EngineInfo engine = GameInstall.FindEngine(root, null);
		if (engine == null) throw new FileNotFoundException("The FotG 2 SDL3 engine was not found.");
		List<string> layers = new List<string> { "FotG_2\\MyMod-1.0.0\\core" };
		if (!string.IsNullOrEmpty(extraMod)) {
			string packagePath = Path.GetFullPath(Path.Combine(root, extraMod));
			if (!packagePath.StartsWith(library + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
				!File.Exists(Path.Combine(packagePath, "mod.json")))
				throw new InvalidOperationException("Select an installed Knossos mission pack.");
			layers.AddRange(GameDataFolders(library, packagePath.Substring(library.Length + 1)));
		}
		layers.AddRange(GameDataFolders(library, @"FotG_2\FotG_2-2.0.2"));
		ProcessStartInfo start = new ProcessStartInfo(engine.Exe) { WorkingDirectory = library,
			UseShellExecute = false };
		start.EnvironmentVariables["FSO_PREFERENCES_PATH"] = preferences;
		start.Arguments = "-mod \"" + string.Join(",", layers) + "\"" + EngineFlags(vrMode);
		game = Process.Start(start);
	}
	internal static string EngineFlags(bool vr) {
		return " -aa -soft_particles -deferred_cockpit" + (vr ? " -vr -stretch_menu" : "");
	}
	private static bool HasRelease(string root, string version) {
		return File.Exists(Path.Combine(GameLayout.Library(root), "FotG_R", "FotG_R-" + version,
			"mod.json"));
	}
	// Player override first, then the newest supported release that is installed.
	internal static string GameVersion(string root) {
		try {
			string overridePath = Path.Combine(root, "GamepadMods", "FotG_Gamepad_Wheel", "version-override.txt");
			if (File.Exists(overridePath)) {
				string v = File.ReadAllText(overridePath).Trim();
				// The override must be two to four dot-separated numbers, for example 1.1.3, and
				// that release must be installed, or the built-in list is used.
				if (Regex.IsMatch(v, @"^\d+(\.\d+){1,3}$") && HasRelease(root, v)) return v;
			}
		} catch (IOException) { }
		foreach (string version in SupportedVersions) if (HasRelease(root, version)) return version;
		return null;
	}
	/// <summary>
	/// Picks the data folders to load, in three tries. It uses the known package subfolders if any
	/// exist, for example FotG_R\FotG_R-1.1.3\FG_Core and ...\FG_UI. Otherwise it uses basePath
	/// itself if it holds a data folder, and otherwise each child folder that holds one. It throws
	/// if none of these is found.
	/// </summary>
	internal static string[] GameDataFolders(string root, string basePath) {
		string[] chunks = GamePackages.Where(p => Directory.Exists(Path.Combine(root, basePath, p)))
			.Select(p => basePath + "\\" + p).ToArray();
		if (chunks.Length > 0) return chunks;
		if (Directory.Exists(Path.Combine(root, basePath, "data"))) return new[] { basePath };
		string[] leaves = Directory.GetDirectories(Path.Combine(root, basePath))
			.Where(p => Directory.Exists(Path.Combine(p, "data"))).Select(p => basePath + "\\" + Path.GetFileName(p)).ToArray();
		if (leaves.Length > 0) return leaves;
		throw new DirectoryNotFoundException("The game data for " + basePath + " was not found. Repair the game in Knossos.");
	}
	/// <summary>
	/// Maps a raw stick value to -1 to 1 with an 18% dead zone and a 1.35 power curve. For example,
	/// 16384 gives n ≈ 0.5, then (0.5 − 0.18) / 0.82 ≈ 0.39, and 0.39^1.35 ≈ 0.28. The Max clamps
	/// -32768 to exactly -1.
	/// </summary>
	private static double Axis(short value) {
		double n = Math.Max(-1.0, value / 32767.0);
		double magnitude = Math.Abs(n);
		if (magnitude < 0.18) return 0;
		return Math.Sign(n) * Math.Pow((magnitude - 0.18) / 0.82, 1.35);
	}
	private static int ParseLookHoldMs(string config) {
		Match m = Regex.Match(config, @"\blook_hold_ms\s*=\s*(\d+)");
		int v;
		// Clamped to 150 to 600 ms, so look_hold_ms = 900 becomes 600, and a missing or bad value
		// gives 250.
		return m.Success && int.TryParse(m.Groups[1].Value, out v) ? Math.Max(150, Math.Min(600, v)) : 250;
	}
	// The slot named by the optional XInputSlot= setting; -1 means none, and the
	// first slot that answers is used.
	private static int ReadPreferredSlot(string settings) {
		try {
			if (!File.Exists(settings)) return -1;
			// Multiline and case-insensitive: a line of its own reading XInputSlot=0 to 3 is
			// accepted, and any other value leaves the slot unset.
			Match m = Regex.Match(File.ReadAllText(settings), @"(?im)^XInputSlot\s*=\s*([0-3])\s*$");
			int v;
			return m.Success && int.TryParse(m.Groups[1].Value, out v) ? v : -1;
		} catch (IOException) {
			return -1;
		}
	}
	private void ReleaseLook() {
		if (lookKey != 0) WinInput.Key((ushort)lookKey, false);
		lookKey = 0;
	}
	private void ResetDpad() {
		ReleaseLook();
		dpad.Reset();
	}
	/// <summary>
	/// Lets go of everything the bridge may be holding (look key, d-pad gesture, pending power key,
	/// Start timing, mouse button and held keys) and drops carried cursor movement. It is called on
	/// every context change so no input stays stuck down.
	/// </summary>
	private void Release() {
		ResetDpad();
		pendingPowerScan = 0;
		hyperspace.Reset();
		startHeld = startConsumed = false;
		cameraFinishAt = 0;
		// 0x0004 is the left-button-up mouse flag, matching the 0x0002 down flag used when
		// pressing.
		if (leftMouse) WinInput.Mouse(0x0004u, 0, 0);
		if (shift) WinInput.Key(0x10, false);
		if (tab) WinInput.Key(0x09, false);
		if (escape) WinInput.Key(0x1B, false);
		if (enter) WinInput.Key(0x0D, false);
		if (backspace) WinInput.Key(0x08, false);
		leftMouse = shift = tab = escape = enter = backspace = false;
		moveRemainderX = moveRemainderY = 0;
	}
	/// <summary>
	/// Sends a key event only when the wanted state differs from the tracked one, so calling it
	/// every tick is cheap and never repeats a press.
	/// </summary>
	private static void HoldKey(ref bool held, bool want, ushort vk) {
		if (held == want) return;
		WinInput.Key(vk, want);
		held = want;
	}
	/// <summary>
	/// Reads the game's state file at most every 150 ms and updates mode, game state, the dialog
	/// and wheel flags, and any mission key the file asks for.
	/// </summary>
	private void ReadState(long now) {
		if (now - lastStateRead < 150) return;
		lastStateRead = now;
		try {
			if (!File.Exists(statePath)) return;
			DateTime modified = File.GetLastWriteTimeUtc(statePath);
			// A file older than one second before this bridge launched the game is left over from
			// an earlier run, so input waits until the game writes a new one.
			if (startedUtc != DateTime.MinValue && modified < startedUtc.AddSeconds(-1)) { mode = "WAIT"; modal = false; Release(); return; }
			string text = File.ReadAllText(statePath).Trim();
			pendingMissionKey = missionKeys.Read(text);
			bool dialog = Regex.IsMatch(text, @"\|dialog=[1-9][0-9]*(\||$)");
			// A dialog opening or closing releases all input and then waits for the player to let
			// go of the controller.
			if (dialog != dialogReported) { Release(); waitingForDialogRelease = true; pendingWheelUntil = 0; }
			dialogReported = dialog;
			wheelReported = text.Contains("wheel=1");
			if (wheelReported) pendingWheelUntil = 0;
			// The wheel counts as open if the game reports it or a recent tap is still inside its
			// 450 ms grace window.
			modal = wheelReported || now < pendingWheelUntil;
			if (modal) { ReleaseLook(); }
			// Everything below runs only when the text changed, so an unchanged file does not
			// reset menu state every 150 ms.
			if (text == latestState) return;
			latestState = text;
			string[] parts = text.Split(new[] { '|' });
			string newMode = parts.Length > 0 && parts[0] == "FLIGHT" ? "FLIGHT" : (parts.Length > 0 && parts[0] == "MENU" ? "MENU" : "WAIT");
			string newState = parts.Length > 1 ? parts[1] : "";
			// Any mode or screen change drops held input and menu navigation state, and the camera
			// cycle restarts when flight begins.
			if (newMode != mode || newState != gameState) { Release(); menuSelection = -1; menuDirection = 0; nextMenuRepeat = 0; menuKeyboardFocus = false; menuPointerMoved = false; if (newMode == "FLIGHT" && mode != "FLIGHT") cameraStage = 0; }
			mode = newMode; gameState = newState;
			if (newState == "GS_STATE_INITIAL_PLAYER_SELECT") menuKeyboardFocus = true;
		} catch (IOException) { }
	}

	/// <summary>
	/// Writes UTF-8 without a byte-order mark, so the first field the reader parses is the plain
	/// sequence number.
	/// </summary>
	private static void Atomic(string path, string value) {
		File.WriteAllText(path, value, new UTF8Encoding(false));
	}

	/// <summary>
	/// Writes one line of 15 pipe-separated fields: sequence, buttons, right and left stick axes,
	/// slot, Unix milliseconds, tap counter and direction, then pitch, yaw, roll, throttle and
	/// mask. While inactive every input is zeroed and the slot is -1. A HOTAS-only session reports
	/// slot 0 through Math.Max.
	/// </summary>
	private void Publish(XPad pad, bool active, long now) {
		sequence++;
		string body = string.Format(CultureInfo.InvariantCulture,
			"{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}\n",
			sequence, active ? pad.Buttons : 0, active ? pad.RightX : 0,
			active ? pad.RightY : 0, active ? pad.LeftX : 0, active ? pad.LeftY : 0,
			active ? Math.Max(slot, 0) : -1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
			tapSequence, tapDirection,
			active ? flightState.Pitch : 0, active ? flightState.Yaw : 0,
			active ? flightState.Roll : 0, active ? flightState.Throttle : 0,
			active ? flightState.Mask : 0);
		Atomic(inputPath, body);
	}
	/// <summary>
	/// Runs every 25 ms. It exits when the launched game ends, then reads state, finds the
	/// controller and HOTAS, applies dialog, mission-key and hyperspace rules, drives HandleInput,
	/// and publishes. Any exception releases input, writes a zeroed line, logs, shows the message
	/// and exits.
	/// </summary>
	private void Tick(object sender, EventArgs e) {
		try {
			if (game != null && game.HasExited) { ExitThread(); return; }
			long now = clock.ElapsedMilliseconds;
			// Seconds since the last tick, clamped to 1–50 ms, so the first tick or a stall cannot
			// make the cursor jump.
			double dt = Math.Max(0.001, Math.Min(0.05, (now - lastTick) / 1000.0)); lastTick = now;
			ReadState(now);
			uint pid; WinInput.GetWindowThreadProcessId(WinInput.GetForegroundWindow(), out pid);
			// A game this bridge launched is matched by process id, and otherwise by the engine's
			// process name.
			bool focused = game != null ? pid == game.Id : IsFotGProcess(pid);
			XState state = new XState(); bool attached = false;
			// XInputGetState returns 0 when a controller answers on that slot.
			if (slot >= 0) attached = WinInput.XInputGetState((uint)slot, out state) == 0;
			// A preferred slot (from XInputSlot=) beats the scan outright, in both
			// directions: a slot that answers is used without waiting to see whether
			// some other one answers first, and a slot that has just gone quiet is
			// not immediately replaced by whichever of the remaining three is awake —
			// the wheel should notice the controller is gone, not start reading a
			// different one. Without a preference, the first slot that answers is used.
			if (!attached && preferredSlot < 0) {
				slot = -1;
				for (uint i = 0; i < 4; i++)
					if (WinInput.XInputGetState(i, out state) == 0) { slot = (int)i; attached = true; break; }
			}
			bool haveXInput = attached;
			bool hotasActive = false;
			if (hotas != null) {
				// HOTAS input takes over from XInput only when Compose reports it active, merged
				// over the XInput pad if there is one; any nonzero flight axis mask also counts as
				// attached.
				if (now >= nextHotasScan) { hotas.Attach(hotasMap); nextHotasScan = now + 2000; }
				hotas.Poll();
				HotasPadState hp = HotasPad.Compose(hotasMap, hotas, modal, hotasGuard, out hotasActive);
				if (hotasActive) {
					HotasPadState baseHp = haveXInput ? FromPad(state.Pad) : new HotasPadState();
					state.Pad = ToPad(HotasPad.Merge(baseHp, hp));
					attached = true;
				}
				flightState = HotasPad.ComposeFlight(hotasMap, hotas);
				if (flightState.Mask != 0) attached = true;
			} else flightState = new HotasFlightState();
			bool active = focused && attached;
			if (waitingForDialogRelease) {
				// Hold off handling input until the player has physically let go —
				// otherwise a sustained press both dismisses the modal and fires the
				// boundary action in one go.
				if (active) {
					// Triggers at 48 or below count as released, the same threshold above which
					// they count as pressed elsewhere.
					if (state.Pad.Buttons == 0 && state.Pad.LeftTrigger <= 48 && state.Pad.RightTrigger <= 48)
						waitingForDialogRelease = false;
					else active = false;
				}
			}
			// On losing focus or the controller, held keys are released once and button edges
			// start fresh.
			if (!active && wasFocused) { Release(); previousButtons = 0; modal = false; pendingWheelUntil = 0; }
			wasFocused = active;
			if (pendingMissionKey != 0) {
				// Key 0x100 is sent as Alt held around a W tap. Keys 257 to 259 send a scan tap
				// now and a Shift-extended tap 140 ms later. Other values are tapped as virtual
				// keys. A key that arrives while input is blocked is dropped, not queued.
				if (active && mode != "WAIT" && !dialogReported && !modal) { if (pendingMissionKey == 0x100) { WinInput.Key(0x12, true); try { WinInput.Tap(0x57); } finally { WinInput.Key(0x12, false); } } else if (pendingMissionKey >= 257 && pendingMissionKey <= 259) { pendingPowerScan = pendingMissionKey == 257 ? (ushort)0x4F : pendingMissionKey == 258 ? (ushort)0x49 : (ushort)0x51; WinInput.ScanTap(pendingPowerScan, true); pendingPowerSecondAt = now + 140; } else WinInput.Tap(pendingMissionKey); }
				pendingMissionKey = 0;
			}
			if (pendingPowerScan != 0 && now >= pendingPowerSecondAt) { if (active && mode != "WAIT" && !dialogReported && !modal) WinInput.ShiftExtendedScanTap(pendingPowerScan); pendingPowerScan = 0; }
			if (active && mode != "WAIT") HandleInput(state.Pad, dt, now);
			XPad emitPad = state.Pad;
			// In open flight the hyperspace gesture may rewrite the published buttons and tap
			// Enter to jump; anywhere else it is reset so a half-made gesture cannot carry over.
			if (active && mode == "FLIGHT" && !modal) {
				HyperspaceGesture.Decision hd = hyperspace.Update(state.Pad.Buttons, now);
				emitPad.Buttons = (ushort)hd.Buttons; if (hd.Jump) WinInput.Tap(0x0D);
			} else hyperspace.Reset();
			try { Publish(emitPad, active, now); } catch (IOException) { }
			string status = !attached ? (preferredSlot >= 0 ? "Wheel: XInput " + preferredSlot + " disconnected" : "Wheel: controller disconnected") : (!focused ? "Wheel: waiting for FotG" : "Wheel: " + mode + " / " + (haveXInput ? "XInput " + slot : "") + (hotasActive ? (haveXInput ? " + HOTAS" : "HOTAS") : ""));
			if (status != latestStatus) { tray.Text = status; latestStatus = status; }
		} catch (Exception ex) {
			try { Release(); Publish(new XPad(), false, clock.ElapsedMilliseconds + 100); } catch { }
			timer.Stop();
			File.AppendAllText(Path.Combine(root, "GamepadMods", "FotG_Gamepad_Wheel", "bridge-error.log"), DateTime.Now + " " + ex + Environment.NewLine);
			MessageBox.Show(ex.Message, "FotG controller bridge");
			ExitThread();
		}
	}

	/// <summary>
	/// Any lookup failure, such as a process that has already ended, counts as not the game.
	/// </summary>
	private static bool IsFotGProcess(uint pid) {
		try { return Process.GetProcessById((int)pid).ProcessName.StartsWith("fs2_open_26_0_1_sdl3", StringComparison.OrdinalIgnoreCase); }
		catch { return false; }
	}
	/// <summary>
	/// Maps d-pad masks to the arrow virtual keys; any value other than Up, Down or Left gives the
	/// right arrow.
	/// </summary>
	private static ushort DirectionKey(int direction) {
		return direction == Up ? (ushort)0x26 : direction == Down ? (ushort)0x28 : direction == Left ? (ushort)0x25 : (ushort)0x27;
	}
	/// <summary>
	/// Returns the direction only when exactly one d-pad bit is set, so a diagonal such as Up|Left
	/// (0x0005) gives 0.
	/// </summary>
	private static int SingleDirection(int buttons) {
		int dpad = buttons & (Up | Down | Left | Right);
		return dpad == Up || dpad == Down || dpad == Left || dpad == Right ? dpad : 0;
	}
	/// <summary>
	/// Counts a wheel tap for the script and marks the wheel open at once, so look and fire stop
	/// before the game confirms it.
	/// </summary>
	private void EmitWheelTap(int direction, long now) {
		tapSequence++;
		tapDirection = direction;
		if (!wheelReported) pendingWheelUntil = now + 450;
		modal = true;
		ReleaseLook();
	}
	/// <summary>
	/// The gesture decides between holding an arrow key to look and tapping to open the wheel. A
	/// change of look direction releases the old arrow before pressing the new one.
	/// </summary>
	private void HandleFlightDpad(int buttons, long now) {
		int direction = SingleDirection(buttons);
		DpadGesture.Decision decision = dpad.Update(direction, now, lookHoldMs, lookEnabled, modal);
		int desired = decision.Look != 0 ? DirectionKey(decision.Look) : 0;
		if (desired != lookKey) { ReleaseLook(); if (desired != 0) { lookKey = desired; WinInput.Key((ushort)lookKey, true); } }
		if (decision.Tap != 0) EmitWheelTap(decision.Tap, now);
	}
	/// <summary>
	/// With camera hold off or the wheel open, Start simply holds Escape. Otherwise a press
	/// released before 500 ms taps Escape, and a longer hold runs the next camera step just once.
	/// The third step sends scan 13 now and scan 12 100 ms later, then the cycle goes back to the
	/// first step.
	/// </summary>
	private void HandleFlightStart(int buttons, long now) {
		if (!cameraHoldEnabled || modal) { startHeld = startConsumed = false; HoldKey(ref escape, (buttons & Start) != 0, 0x1B); return; }
		HoldKey(ref escape, false, 0x1B);
		bool held = (buttons & Start) != 0;
		if (held && !startHeld) { startPressedAt = now; startConsumed = false; }
		if (held && !startConsumed && now - startPressedAt >= 500) {
			startConsumed = true;
			if (cameraStage == 0) { WinInput.ScanTap(12, false); }
			else if (cameraStage == 1) { WinInput.ScanTap(13, false); }
			else { WinInput.ScanTap(13, false); cameraFinishAt = now + 100; }
			cameraStage = (cameraStage + 1) % 3;
		}
		if (!held && startHeld && !startConsumed) WinInput.Tap(0x1B);
		startHeld = held;
		if (cameraFinishAt != 0 && now >= cameraFinishAt) { cameraFinishAt = 0; WinInput.ScanTap(12, false); }
	}
	/// <summary>
	/// First press returns at once, then repeats start after 360 ms and come every 120 ms. For
	/// example, Down pressed at 1000 ms fires at 1000, 1360, 1480 and so on. Diagonals and release
	/// reset the repeat.
	/// </summary>
	private int RepeatingDirection(int buttons, long now) {
		int requested = buttons & (Up | Down | Left | Right);
		if (requested != Up && requested != Down && requested != Left && requested != Right) requested = 0;
		if (requested == 0) { menuDirection = 0; return 0; }
		if (requested != menuDirection) { menuDirection = requested; nextMenuRepeat = now + 360; return requested; }
		if (now >= nextMenuRepeat) { nextMenuRepeat = now + 120; return requested; }
		return 0;
	}
	private void MoveMainHall(int direction) {
		int delta = direction == Left || direction == Up ? -1 : 1;
		// The first move from no selection lands on index 0 whatever the direction; later moves
		// clamp to 0 through 6.
		menuSelection = menuSelection < 0 ? 0 : Math.Max(0, Math.Min(MainHallX.Length - 1, menuSelection + delta));
		menuPointerMoved = false;
		WinInput.MoveToGamePoint(MainHallX[menuSelection], 0.87);
	}
	/// <summary>
	/// In menus it moves a pointer from both sticks, steps through the main hall, and maps face
	/// buttons and shoulders to keys. In flight it drives look and wheel taps, fire, Tab and Start.
	/// pressed holds only buttons that went down since the last call.
	/// </summary>
	private void HandleInput(XPad pad, double dt, long now) {
		int pressed = pad.Buttons & ~previousButtons;
		if (mode == "MENU") {
			ResetDpad();
			bool mainHall = gameState == "GS_STATE_MAIN_MENU";
			int direction = RepeatingDirection(pad.Buttons, now);
			if (mainHall && direction != 0) MoveMainHall(direction);
			else if (direction != 0) { WinInput.Tap(DirectionKey(direction)); menuKeyboardFocus = true; }
			// Right stick adds fine control at 45% weight.
			double x = Axis(pad.LeftX) + Axis(pad.RightX) * 0.45;
			double y = Axis(pad.LeftY) + Axis(pad.RightY) * 0.45;
			if (Math.Abs(x) > .01 || Math.Abs(y) > .01) { menuKeyboardFocus = false; menuPointerMoved = true; if (mainHall) menuSelection = -1; }
			// Full deflection moves 1000 pixels per second, and y is negated because stick up is
			// positive while screen y grows downward. For example, x = 0.1 over 25 ms gives 2.5,
			// so 2 pixels move and 0.5 carries over.
			moveRemainderX += x * 1000.0 * dt; moveRemainderY -= y * 1000.0 * dt;
			int dx = (int)moveRemainderX, dy = (int)moveRemainderY; moveRemainderX -= dx; moveRemainderY -= dy;
			if (dx != 0 || dy != 0) WinInput.MoveMenuCursor(dx, dy);
			// Right trigger always clicks. A clicks only when the pointer is in use: a chosen or
			// pointer-driven main hall, or a non-main-hall screen not under keyboard focus.
			bool pointing = pad.RightTrigger > 48 || ((mainHall && (menuSelection >= 0 || menuPointerMoved) || (!mainHall && !menuKeyboardFocus)) && ((pad.Buttons & A) != 0));
			if (pointing != leftMouse) { WinInput.Mouse(pointing ? 0x0002u : 0x0004u, 0, 0); leftMouse = pointing; }
			// When the keyboard drives the screen, a fresh A press taps Enter instead of clicking.
			if (mainHall && menuSelection < 0 && !menuPointerMoved && (pressed & A) != 0) WinInput.Tap(0x0D);
			if (!mainHall && menuKeyboardFocus && (pressed & A) != 0) WinInput.Tap(0x0D);
			if ((pressed & RB) != 0) WinInput.Tap(0x09);
			if ((pressed & LB) != 0) WinInput.ShiftTab();
			HoldKey(ref escape, (pad.Buttons & B) != 0, 0x1B);
			HoldKey(ref enter, (pad.Buttons & (X | Start)) != 0, 0x0D);
			HoldKey(ref backspace, (pad.Buttons & Y) != 0, 0x08);
			HoldKey(ref shift, false, 0x10);
			HoldKey(ref tab, false, 0x09);
		} else {
			HandleFlightDpad(pad.Buttons, now);
			// Fire and Tab are blocked while the wheel is open so wheel navigation does not shoot.
			bool fire = !modal && pad.RightTrigger > 48;
			if (fire != leftMouse) { WinInput.Mouse(fire ? 0x0002u : 0x0004u, 0, 0); leftMouse = fire; }
			HoldKey(ref tab, !modal && pad.LeftTrigger > 48, 0x09);
			HandleFlightStart(pad.Buttons, now);
			HoldKey(ref enter, false, 0x0D);
			HoldKey(ref backspace, false, 0x08);
			HoldKey(ref shift, false, 0x10);
		}
		previousButtons = pad.Buttons;
	}
	/// <summary>
	/// Stops the timer before releasing so no tick can press keys again. It then writes a zeroed
	/// input line so the script sees the controller as inactive.
	/// </summary>
	protected override void ExitThreadCore() {
		timer.Stop();
		Release();
		if (hotas != null) { hotas.Dispose(); hotas = null; }
		try { Publish(new XPad(), false, clock.ElapsedMilliseconds + 100); } catch { }
		tray.Visible = false; tray.Dispose(); base.ExitThreadCore();
	}
}
