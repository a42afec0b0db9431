using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Runs WheelBridge.exe with Mono on the stand-ins (stubs/), each time on a fresh copy of a game.
public class WheelBridgeJobTests : IDisposable
{
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    const string Joysticks =
        "joy guid=03000000a30600000b07000000000000 serial=STK0042 player=-1 axes=0,16384,0,0 buttons=1,0,0,0 hats=0 name=Stand-in Flight Stick\n" +
        "joy guid=03000000a30600000c07000000000000 serial=THR0017 player=-1 axes=-32768,32767,0 buttons=0,0,0,0 hats=0 name=Stand-in Throttle\n";
    // Stick button 0 is A and the throttle's second axis the right trigger; stick Y is pitch.
    const string Map = "{\"Version\":1,\"Devices\":[{\"Guid\":\"03000000A30600000B07000000000000\",\"Serial\":\"STK0042\"},{\"Guid\":\"03000000A30600000C07000000000000\"}]," +
        "\"Controls\":{\"A\":{\"DeviceIndex\":0,\"Kind\":\"Button\",\"Index\":0},\"Right trigger\":{\"DeviceIndex\":1,\"Kind\":\"Axis\",\"Index\":1}}," +
        "\"Flight\":{\"Pitch\":{\"DeviceIndex\":0,\"Index\":1,\"Shape\":{}},\"Absolute throttle\":{\"DeviceIndex\":1,\"Index\":0,\"Shape\":{}}}}";

    readonly string work = Path.Combine(Path.GetTempPath(), "wheelbridge-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { try { Directory.Delete(work, true); } catch { } }

    // A copy of a stand-in game with the wheel mod where Setup puts it.
    string Game(string name)
    {
        string game = Path.Combine(work, name);
        Directory.CreateDirectory(work);
        Process.Start("cp", "-r \"" + Path.Combine(Stubs, "games", name) + "\" \"" + game + "\"").WaitForExit();
        string mod = name == "FotG2" ? Path.Combine(game, "kn_portable/Library/FotG_2/MyMod-1.0.0/core") : Path.Combine(game, "GamepadMods/FotG_Gamepad_Wheel");
        Directory.CreateDirectory(mod);
        Process.Start("cp", "-r \"" + Path.Combine(Stubs, "package/FotG_Gamepad_Wheel/data") + "\" \"" + mod + "\"").WaitForExit();
        return game;
    }

    static string Players(string game) { return Path.Combine(game, "kn_portable/HardLightProductions/FreeSpaceOpen/data/players"); }

    Process Start(string devices, params string[] args)
    {
        Directory.CreateDirectory(work);
        File.WriteAllText(Path.Combine(work, "devices.txt"), devices);
        var start = new ProcessStartInfo("mono", "\"" + typeof(Bridge).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["STUB_DEVICES"] = Path.Combine(work, "devices.txt");
        start.EnvironmentVariables["STUB_FOREGROUND"] = Path.Combine(work, "foreground");
        start.EnvironmentVariables["STUB_SENDINPUT_LOG"] = Path.Combine(work, "sendinput.log");
        return Process.Start(start);
    }

    int Run(string devices, params string[] args)
    {
        Process p = Start(devices, args);
        Assert.True(p.WaitForExit(60000));
        return p.ExitCode;
    }

    static string WaitFor(string path, string text)
    {
        for (int i = 0; i < 300; i++)
        {
            string s = File.Exists(path) ? File.ReadAllText(path) : "";
            if (s.Contains(text)) return s;
            System.Threading.Thread.Sleep(100);
        }
        throw new TimeoutException(path + " never held " + text);
    }

    [Fact]
    public void SelfTestPasses()
    {
        Assert.Equal(0, Run("", "--self-test"));
    }

    [Fact]
    public void EngineIsPrintedForEachGameAndNoneExitsTwo()
    {
        Process p = Start("", "--engine", "--game", Game("FotG_R"));
        Assert.EndsWith("/FSO-26.0.1/fs2_open_26_0_1_x64_SSE2.exe|sdl2|FSO 26.0.1 (SDL2, SSE2)", p.StandardOutput.ReadToEnd());
        p = Start("", "--engine", "--game", Game("FotG2"));
        Assert.EndsWith("/fs2_open_26_0_1_sdl3_x64_SSE2.exe|sdl3|FSO 26.0.1-1 (SDL3, SSE2)", p.StandardOutput.ReadToEnd());
        Directory.CreateDirectory(Path.Combine(work, "empty"));
        Assert.Equal(2, Run("", "--engine", "--game", Path.Combine(work, "empty")));
    }

    [Fact]
    public void HotasProbeReportsBothJoysticksAndWhatTheyCompose()
    {
        string game = Game("FotG2"), map = Path.Combine(work, "map.json"), report = Path.Combine(work, "probe.txt");
        File.WriteAllText(map, Map);
        Assert.Equal(0, Run(Joysticks, "--hotas-probe", game, map, report));
        string text = File.ReadAllText(report);
        Assert.Contains("device 1 03000000A30600000C07000000000000 connected=True", text);
        Assert.Contains("mask=9 pitch=15522 yaw=0 roll=0 throttle=32767", text);
        Assert.Contains("connected=True buttons=4096 lt=0 rt=255", text);
        // Two slots for one stick with no serials: attached again, the stick stays with one slot.
        Environment.SetEnvironmentVariable("STUB_DEVICES", Path.Combine(work, "devices.txt"));
        File.WriteAllText(map, "{\"Version\":1,\"Devices\":[{\"Guid\":\"03000000A30600000B07000000000000\"},{\"Guid\":\"03000000A30600000B07000000000000\"}],\"Controls\":{}}");
        using (var reader = new HotasJoysticks(Path.Combine(game, "kn_portable/Library/bin/FSO_2601SDL3-26.0.1-1")))
        {
            reader.Attach(HotasMapFile.Load(map)); reader.Attach(HotasMapFile.Load(map));
            Assert.True(reader.Connected(0)); Assert.False(reader.Connected(1));
        }
    }

    [Fact]
    public void HotasPulseTestCountsTheInjectedPresses()
    {
        string game = Game("FotG2"), map = Path.Combine(work, "map.json"), report = Path.Combine(work, "pulse.txt");
        File.WriteAllText(map, Map);
        Assert.Equal(0, Run(Joysticks, "--hotas-pulsetest", game, map, report));
        Assert.Equal("button 7 presses=3 button 2 presses=1 after reading=0", File.ReadAllText(report).Trim());
    }

    [Fact]
    public void RunLaunchesTheEngineTurnsThePadIntoInputAndEndsWithTheGame()
    {
        string game = Game("FotG_R"), engine = Path.Combine(game, "kn_portable/Library/bin/FSO-26.0.1");
        File.WriteAllText(Path.Combine(Players(game), "fotg-wheel-state.txt"), "MENU|GS_STATE_OPTIONS_MENU");
        // B holds Escape in a menu and the left stick moves the cursor.
        Process bridge = Start("pad 0 buttons=0x2000 lt=0 rt=0 lx=16000 ly=0 rx=0 ry=0\n", "--game", game);
        string log = WaitFor(Path.Combine(work, "sendinput.log"), "key vk=0x0 scan=0x1 flags=0x8");
        Assert.Contains("cursor x=", log);
        Assert.Matches(@"^\d+\|8192\|0\|0\|16000\|0\|0\|", WaitFor(Path.Combine(Players(game), "fotg-wheel-input.txt"), "|8192|"));
        Assert.Contains("arg=GamepadMods\\FotG_Gamepad_Wheel,kn_portable\\Library\\FotG_R\\FotG_R-1.1.3\narg=-aa\narg=-soft_particles\narg=-deferred_cockpit\n",
            File.ReadAllText(Path.Combine(engine, "engine-args.txt")));
        File.WriteAllText(Path.Combine(engine, "quit"), "");
        Assert.True(bridge.WaitForExit(20000));
        Assert.Equal(0, bridge.ExitCode);
        Assert.Contains("|0|0|0|0|0|-1|", File.ReadAllText(Path.Combine(Players(game), "fotg-wheel-input.txt")));
    }

    [Fact]
    public void VrRunOnFotG2JoinsTheHotasToThePadAndFlightFields()
    {
        string game = Game("FotG2"), engine = Path.Combine(game, "kn_portable/Library/bin/FSO_2601SDL3-26.0.1-1");
        File.WriteAllText(Path.Combine(Players(game), "fotg-hotas-virtual.map"), Map);
        File.WriteAllText(Path.Combine(Players(game), "fotg-wheel-state.txt"), "FLIGHT|GS_STATE_GAME_PLAY");
        string pack = Directory.CreateDirectory(Path.Combine(game, "kn_portable/Library/FotG_2/Pack-1.0.0/data")).Parent.FullName;
        File.WriteAllText(Path.Combine(pack, "mod.json"), "{}");
        Process bridge = Start(Joysticks, "--game", game, "--vr", "--extra-mod", "kn_portable/Library/FotG_2/Pack-1.0.0");
        // HOTAS alone counts as slot 0; the right trigger fires the primary (left mouse down).
        Assert.Matches(@"^\d+\|4096\|0\|0\|0\|0\|0\|\d+\|0\|0\|15522\|0\|0\|32767\|9$",
            WaitFor(Path.Combine(Players(game), "fotg-wheel-input.txt"), "|4096|").Trim());
        WaitFor(Path.Combine(work, "sendinput.log"), "mouse dx=0 dy=0 flags=0x2");
        Assert.Contains("arg=FotG_2\\MyMod-1.0.0\\core,FotG_2/Pack-1.0.0,FotG_2\\FotG_2-2.0.2\\FG_Core\n", WaitFor(Path.Combine(engine, "engine-args.txt"), "arg=-vr\narg=-stretch_menu"));
        File.WriteAllText(Path.Combine(engine, "quit"), "");
        Assert.True(bridge.WaitForExit(20000));
    }

    [Fact]
    public void AttachReadsThePadWhileARunningEngineIsForeground()
    {
        // The bridge knows an attached game by its SDL3 engine's process name: the FotG 2 engine.
        string game = Game("FotG2"), engine = Path.Combine(game, "kn_portable/Library/bin/FSO_2601SDL3-26.0.1-1");
        File.WriteAllText(Path.Combine(Players(game), "fotg-wheel-state.txt"), "MENU|GS_STATE_OPTIONS_MENU");
        var started = new ProcessStartInfo(Path.Combine(engine, "fs2_open_26_0_1_sdl3_x64_SSE2.exe")) { UseShellExecute = false };
        started.EnvironmentVariables["STUB_FOREGROUND"] = Path.Combine(work, "foreground");
        Process.Start(started);
        WaitFor(Path.Combine(work, "foreground"), "\n");
        Process bridge = Start("pad 0 buttons=0x2000 lt=0 rt=0 lx=0 ly=0 rx=0 ry=0\n", "--game", game, "--attach");
        try
        {
            WaitFor(Path.Combine(work, "sendinput.log"), "key vk=0x0 scan=0x1 flags=0x8");
            Assert.DoesNotContain("arg=", File.ReadAllText(Path.Combine(engine, "engine-args.txt")));
        }
        finally { bridge.Kill(); File.WriteAllText(Path.Combine(engine, "quit"), ""); }
    }

    [Fact]
    public void ExtraModOutsideTheLibraryIsRefusedWithItsMessage()
    {
        string game = Game("FotG_R"), message = null;
        var timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "FotG controller bridge");
            if (dialog == null) return;
            message = string.Join("|", dialog.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(dialog)));
            dialog.Close();
        };
        timer.Start();
        MethodInfo main = typeof(Bridge).Assembly.GetType("Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        Assert.Equal(1, main.Invoke(null, new object[] { new[] { "--game", game, "--extra-mod", "../Outside" } }));
        timer.Stop();
        Assert.Contains("The selected mission pack must be an installed Knossos mod in this game library.", message);
        Assert.False(Directory.EnumerateFiles(game, "engine-args.txt", SearchOption.AllDirectories).Any());
    }
}
