using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static Ui;

// The wheel config on fresh copies of the stand-in games, with the wheel mod laid in from the
// package in dist/ as Setup leaves it. Run with an X display, MONO_IOMAP=all and the stand-in
// libraries (see README).
public class WheelConfigTests : IDisposable
{
    static string Game(string name)
    {
        // Game must run before Open or Config, since the wheel folder and its config only exist
        // once the mod data is copied in.
        string game = Ui.Game(name);
        // An empty file name returns the data folder itself, created if it is missing.
        string wheel = Wheel(game, "");
        // The trailing "/." copies the contents of dist's data folder into the wheel folder
        // instead of nesting another data folder inside it.
        Process.Start("cp", "-r \"" + Path.Combine(Repo, "dist", "FotG_Gamepad_Wheel", "data") + "/.\" \"" + wheel + "\"").WaitForExit();
        // Only FotG_R gets a controls table rebuilt for its own game copy, with version 1.1.3 and
        // the Sdl3Axes preset.
        if (name == "FotG_R") File.WriteAllText(Path.Combine(wheel, "tables", "Controlconfigdefaults.tbl"), Presets.Build(game, "1.1.3", Presets.Sdl3Axes));
        return game;
    }

    // The data folder of the installed wheel, or a file in it.
    static string Wheel(string game, string file)
    {
        string core = Path.Combine(game, "kn_portable", "Library", "FotG_2", "MyMod-1.0.0", "core");
        // The Knossos library layout is used when its core folder exists in the stub; otherwise
        // the GamepadMods layout is used.
        string data = Path.Combine(Directory.Exists(core) ? core : Path.Combine(game, "GamepadMods", "FotG_Gamepad_Wheel"), "data");
        Directory.CreateDirectory(data);
        return Path.Combine(data, file);
    }

    static string Config(string game) { return Wheel(game, "tables/lua/zz_fotg_wheel_config-sct.lua"); }

    static WheelConfigTests()
    {
        // The update check on Shown reads a missing local manifest instead of the published one.
        Environment.SetEnvironmentVariable("FLIGHTCONTROL_UPDATE_URL", "file:///nonexistent/update.json");
    }

    /// <summary>
    /// xUnit disposes each test's instance, so the static flag does not carry into the next test.
    /// </summary>
    public void Dispose() { ControllerSetup.AutoConfirm = null; }

    /// <summary>
    /// The flag is set before the window is built, so it is already in force while the form loads.
    /// </summary>
    static ControllerSetup Open(string game) { ControllerSetup.AutoConfirm = true; return Ui.Open(game); }

    /// <summary>
    /// Casting args to object passes the array as Main's single parameter instead of spreading it
    /// as params; the exit code comes back boxed.
    /// </summary>
    static int Run(params string[] args) { return (int)Call(null, "Main", (object)args); }

    [Fact]
    public void MacroDeckLoadsTheInstalledConfig()
    {
        string game = Game("FotG_R");
        // Each Replace changes one setting from its default, so every assertion below can only
        // pass if that field was read from the file. The first label adds an escaped quote and
        // backslash.
        string config = File.ReadAllText(Config(game)).Replace("\"SHIELDS MAX\"", "\"Say \\\"go\\\" \\\\ now\"").Replace("\"medium\"", "\"large\"").Replace("font_bold = true", "font_bold = false")
            .Replace("\"classic\"", "\"custom\"").Replace("yaw=\"right_x\"", "yaw=\"left_y\"").Replace("throttle=\"left_y\"", "throttle=\"none\"")
            .Replace("look_hold_ms = 250", "look_hold_ms = 400").Replace("look_enabled = true", "look_enabled = false").Replace("systems = { 1, 2,", "systems = { 2, 1,");
        File.WriteAllText(Config(game), config);
        using (var form = Open(game))
        {
            // The Lua escapes \" and \\ come back as a plain quote and backslash.
            Assert.Equal("Say \"go\" \\ now", F<TextBox[]>(form, "macroLabels")[0].Text);
            Assert.Equal(1, F<ComboBox>(form, "wheelFontSize").SelectedIndex);
            Assert.False(F<CheckBox>(form, "wheelFontBold").Checked);
            Assert.Equal(3, F<ComboBox>(form, "flightAxes").SelectedIndex);
            // The yaw change to left_y and the throttle change to none both show up in the custom
            // axes.
            Assert.Equal(new[] { "left_y", "right_y", "left_x", "none" }, F<string[]>(form, "customAxes"));
            // 400 ms loads as slider value 16, which is 25 ms per step. At 577, value 20 saves as
            // the 500 ms checked at 585.
            Assert.Equal(16, F<TrackBar>(form, "lookHoldSlider").Value);
            // look_enabled = false shows as the disable box checked, the opposite sense.
            Assert.True(F<CheckBox>(form, "disableLook").Checked);
            Assert.Equal(new[] { 2, 1, 3, 4, 5, 6, 7, 8 }, F<int[][]>(form, "layoutOrders")[0]);
        }
    }

    [Fact]
    public void SaveWheelWritesTheCardsAndTheCustomPreset()
    {
        string game = Game("FotG2");
        using (var form = Open(game))
        {
            F<TextBox[]>(form, "macroLabels")[1].Text = "Fire \"all\" C:\\guns";
            // Index 3 is custom, as loaded at 452. Saving it should also write the FotG Custom
            // preset into the controls table.
            F<ComboBox>(form, "flightAxes").SelectedIndex = 3;
            Call(form, "SaveMacroConfig");
        }
        // On write, each quote becomes \" and each backslash becomes \\.
        Assert.Contains("{ label = \"Fire \\\"all\\\" C:\\\\guns\", action = \"target_nearest_enemy\", argument = \"\" },", File.ReadAllText(Config(game)));
        Assert.Contains("flight_axes = \"custom\",", File.ReadAllText(Config(game)));
        Assert.Contains("$Name: FotG Custom", File.ReadAllText(Wheel(game, "tables/Controlconfigdefaults.tbl")));
        // Reopening the game shows the saved label unchanged, which checks escaping both ways.
        using (var form = Open(game)) Assert.Equal("Fire \"all\" C:\\guns", F<TextBox[]>(form, "macroLabels")[1].Text);
    }

    [Fact]
    public void SaveWheelRefusesAnEmptyOrOverlongLabel()
    {
        string game = Game("FotG_R");
        string before = File.ReadAllText(Config(game));
        using (var form = Open(game))
        {
            // Both ends are tested: an empty label and one of 33 characters, one over the 32
            // limit.
            foreach (string label in new[] { "", new string('x', 33) })
            {
                F<TextBox[]>(form, "macroLabels")[2].Text = label;
                // The zero-based index 2 is reported as slot 3. Call rethrows the inner exception,
                // and Assert.Throws<Exception> needs exactly that type.
                Assert.Equal("Slot 3 needs a HUD label of 1 to 32 characters.", Assert.Throws<Exception>(() => Call(form, "SaveMacroConfig")).Message);
            }
        }
        // A refused save leaves the config file byte for byte as it was.
        Assert.Equal(before, File.ReadAllText(Config(game)));
    }

    [Fact]
    public void EditLayoutsReordersAndSaves()
    {
        string game = Game("FotG_R");
        using (var form = Open(game))
        {
            // Selecting the first layout and moving it down swaps choices 1 and 2, which the save
            // writes as 2, 1, 3.
            Dialogs(() => Call(form, "EditLayouts"), dialog =>
            {
                All(dialog).OfType<ListBox>().First().SelectedIndex = 0;
                Click(dialog, "Move down");
                Click(dialog, "Use layout");
            });
            Call(form, "SaveMacroConfig");
        }
        Assert.Contains("systems = { 2, 1, 3, 4, 5, 6, 7, 8 },", File.ReadAllText(Config(game)));
    }

    [Fact]
    public void ButtonsPageShowsAndSavesTapAndHoldActionsAndReservesThePilot()
    {
        string game = Game("FotG_R");
        // Turning holds on makes the long-press column show X's hold action.
        File.WriteAllText(Config(game), File.ReadAllText(Config(game)).Replace("A=\"target_reticle\"", "A=\"countermeasure\"").Replace("hold_enabled = false", "hold_enabled = true").Replace("X=\"none\"", "X=\"balance_energy\""));
        using (var form = Open(game))
        {
            var page = (TableLayoutPanel)F<Control>(form, "buttonsPage").Controls[0];
            // Rows 2 to 9 are A, B, X, Y, LB, RB, L3, R3; column 1 is the quick press, 2 the long press.
            Assert.Equal("Launch countermeasure", page.GetControlFromPosition(1, 2).Text);
            Assert.Equal("Balance energy", page.GetControlFromPosition(2, 4).Text);
            // Row 3, column 1 is B's quick press.
            var b = (ComboBox)page.GetControlFromPosition(1, 3);
            b.SelectedIndex = b.Items.Cast<object>().ToList().FindIndex(a => a.ToString() == "Maximum shields");
            Call(form, "SaveMacroConfig");
            // Dialogs closes any message box the reservation opens, so the test cannot hang.
            Dialogs(() => Call(form, "ReserveWheelButtons"));
        }
        string saved = File.ReadAllText(Config(game));
        Assert.Contains("tap_bindings = { A=\"countermeasure\", B=\"shields_max\",", saved);
        Assert.Contains("X=\"balance_energy\"", saved);
        // The unchanged classic axes give the Classic Native preset.
        Assert.Contains("\"preset\":\"FotG Classic Native\"", File.ReadAllText(Path.Combine(Players(game), "Rookie.json")));
    }

    [Fact]
    public void ReserveWheelPointsEveryPilotAtTheWheelPreset()
    {
        string game = Game("FotG2");
        File.WriteAllText(Config(game), File.ReadAllText(Config(game)).Replace("\"classic\"", "\"classic_inverted\""));
        // Exit code 0 means every pilot was rewritten.
        Assert.Equal(0, Run("--reserve-wheel", "--game", game));
        Assert.Contains("\"preset\":\"FotG Classic Inverted\"", File.ReadAllText(Path.Combine(Players(game), "Wingman.json")));
        string backups = Path.Combine(game, "kn_portable", "HardLightProductions", "FreeSpaceOpen", "ControllerSetupBackups");
        // Single() requires exactly one backup of the pilot file, and that backup must hold its
        // old "default" preset.
        Assert.Contains("\"preset\": \"default\"", File.ReadAllText(Directory.GetFiles(backups, "Wingman.json", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public void ReserveWheelFailsWhenTheGameHasNoPilots()
    {
        string game = Game("FotG_R");
        Directory.Delete(Players(game), true);
        // Without a players folder the command must report failure.
        Assert.NotEqual(0, Run("--reserve-wheel", "--game", game));
    }

    [Fact]
    public void ApplyCustomAxesRestoresOnlyACustomConfigsPreset()
    {
        string game = Game("FotG_R");
        string table = Wheel(game, "tables/Controlconfigdefaults.tbl"), classic = File.ReadAllText(table);
        // With classic axes the table is left byte for byte as it was. Only after the switch to
        // custom does the FotG Custom preset appear.
        Assert.Equal(0, Run("--apply-custom-axes", "--game", game));
        Assert.Equal(classic, File.ReadAllText(table));
        File.WriteAllText(Config(game), File.ReadAllText(Config(game)).Replace("\"classic\"", "\"custom\""));
        Assert.Equal(0, Run("--apply-custom-axes", "--game", game));
        Assert.Contains("$Name: FotG Custom", File.ReadAllText(table));
    }

    [Fact]
    public void SelfTestPassesAndWritesItsReport()
    {
        string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.txt");
        // Deleting the report first means a stale file from an earlier run cannot pass the test.
        File.Delete(report);
        Assert.Equal(0, Run("--self-test"));
        Assert.StartsWith("PASS:", File.ReadAllText(report));
    }

    [Fact]
    public void WheelBridgeHonoursTheSavedLookSettings()
    {
        string game = Game("FotG_R");
        using (var form = Open(game))
        {
            F<TrackBar>(form, "lookHoldSlider").Value = 20;
            F<CheckBox>(form, "disableLook").Checked = true;
            F<CheckBox>(form, "cameraHold").Checked = false;
            Call(form, "SaveMacroConfig");
        }
        // Loads the built bridge from dist and creates its Bridge for this game. The test reads
        // the bridge's private fields rather than running it.
        Type bridge = Assembly.LoadFrom(Path.Combine(Repo, "dist", "FotG_Gamepad_Wheel", "WheelBridge.exe")).GetType("Bridge");
        using (var run = (ApplicationContext)Activator.CreateInstance(bridge, game, false, false, null))
        {
            Assert.Equal(500, bridge.GetField("lookHoldMs", Any).GetValue(run));
            Assert.Equal(false, bridge.GetField("lookEnabled", Any).GetValue(run));
            Assert.Equal(false, bridge.GetField("cameraHoldEnabled", Any).GetValue(run));
        }
    }

    [Fact]
    public void SavedConfigLoadsBackUnchangedAndNeedsNoMigration()
    {
        string game = Game("FotG_R");
        // An old config as the Installer migrates it: the holds it adds load switched off.
        string old = "FotGWheelConfig = {\n  flight_axes = \"classic_inverted\",\n  hold_enabled = true,\n  layouts = {\n    targeting = { 7, 2, 3, 4, 5, 6, 1 },\n  },\n  macros = {\n    { label = \"Back\\\\slash \\\"q\\\"\", action = \"match_speed\", argument = \"\" },\n  }\n}\n";
        // The empty list collects any messages from the migration; this test does not check them.
        File.WriteAllText(Config(game), ConfigMigration.Migrate(old, new List<string>()));
        using (var form = Open(game)) Call(form, "SaveMacroConfig");
        string saved = File.ReadAllText(Config(game));
        Assert.Contains("r3_mouse_hold_enabled = false,", saved);
        // The migrated order 7, 2, …, 1 is saved back as 1 through 7.
        Assert.Contains("targeting = { 1, 2, 3, 4, 5, 6, 7 },", saved);
        Assert.Contains("{ label = \"Back\\\\slash \\\"q\\\"\", action = \"match_speed\", argument = \"\" },", saved);
        // Migrating an already saved config changes nothing, and a second save is identical to the
        // first, so load and save are stable.
        Assert.Equal(saved, ConfigMigration.Migrate(saved, new List<string>()));
        using (var form = Open(game)) Call(form, "SaveMacroConfig");
        Assert.Equal(saved, File.ReadAllText(Config(game)));
    }

    [Fact]
    public void LayoutOrderMustUseEachChoiceOnce()
    {
        // The cases are a valid permutation, a duplicate, a short order, and a 0 outside 1..count.
        Func<int[], int, bool> valid = (order, count) => (bool)Call(null, "ValidOrder", order, count);
        Assert.True(valid(new[] { 3, 1, 2 }, 3));
        Assert.False(valid(new[] { 1, 1, 3 }, 3));
        Assert.False(valid(new[] { 1, 2 }, 3));
        Assert.False(valid(new[] { 0, 1, 2 }, 3));
    }
}
