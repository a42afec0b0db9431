using System.Collections.Generic;
using Xunit;

public class HotasPadTests
{
    static HotasMapFile Map(Dictionary<string, HotasMapBinding> controls, Dictionary<string, HotasFlightAxis> flight = null)
    {
        var map = new HotasMapFile { Version = 1, Controls = controls, Flight = flight,
            Devices = new List<HotasMapDevice> { new HotasMapDevice { Guid = "A" }, new HotasMapDevice { Guid = "B" } } };
        Assert.True(HotasMapFile.Check(map));
        return map;
    }

    [Fact]
    public void DigitalControlsNeedTheWholeHatMaskOrTheNamedAxisSide()
    {
        var r = new HotasPad.TestReader();
        var map = Map(new Dictionary<string, HotasMapBinding> {
            { "Dpad up", new HotasMapBinding { Kind = "Hat", Direction = 3 } },
            { "X", new HotasMapBinding { Kind = "Axis", Index = 0, Direction = -1 } },
            { "Left stick Y", new HotasMapBinding { Kind = "Button", Index = 1 } },
            { "Wheel cancel", new HotasMapBinding { Kind = "Button", Index = 2 } },
        });
        var memory = new HotasPadMemory();
        bool active;
        HotasPad.Compose(map, r, true, memory, out active);
        r.HatBits = 1; r.Axes[0] = 32767;
        Assert.Equal(0, HotasPad.Compose(map, r, true, memory, out active).Buttons);
        r.HatBits = 3; r.Axes[0] = -20000; r.Buttons[1] = r.Buttons[2] = true;
        HotasPadState p = HotasPad.Compose(map, r, true, memory, out active);
        Assert.True(active);
        Assert.Equal(0x0001 | 0x4000 | 0x2000, p.Buttons);
        Assert.Equal(32767, p.LeftY);
        // Wheel cancel is B only while the wheel is open.
        Assert.Equal(0x0001 | 0x4000, HotasPad.Compose(map, r, out active).Buttons);
        // Only the unplugged device is used: nothing is active.
        var unplugged = Map(new Dictionary<string, HotasMapBinding> { { "A", new HotasMapBinding { DeviceIndex = 1, Kind = "Button" } } });
        HotasPad.Compose(unplugged, r, out active);
        Assert.False(active);
    }

    [Fact]
    public void StepOnAHatPulsesOncePerPressWhileTheWheelIsOpen()
    {
        var r = new HotasPad.TestReader();
        var map = Map(new Dictionary<string, HotasMapBinding> {
            { "Wheel step counter-clockwise", new HotasMapBinding { Kind = "Hat", Direction = 8 } } });
        var memory = new HotasPadMemory();
        bool active;
        r.HatBits = 8;
        Assert.Equal(0, HotasPad.Compose(map, r, false, memory, out active).Buttons);
        r.HatBits = 0;
        HotasPad.Compose(map, r, true, memory, out active);
        r.HatBits = 8;
        Assert.Equal(0x0800, HotasPad.Compose(map, r, true, memory, out active).Buttons);
        Assert.Equal(0, HotasPad.Compose(map, r, true, memory, out active).Buttons);
        Assert.Equal(0, HotasPad.Compose(map, r, true, memory, out active).Buttons);
        r.HatBits = 0; HotasPad.Compose(map, r, true, memory, out active);
        r.HatBits = 8;
        Assert.Equal(0x0800, HotasPad.Compose(map, r, true, memory, out active).Buttons);
    }

    [Fact]
    public void FlightSkipsUnpluggedAxesAndRelativeThrottleKeepsItsSign()
    {
        var r = new HotasPad.TestReader();
        var map = Map(new Dictionary<string, HotasMapBinding>(), new Dictionary<string, HotasFlightAxis> {
            { "Relative throttle", new HotasFlightAxis { Index = 1, Shape = new HotasAxisSettings { Deadzone = 0 } } },
            { "Roll", new HotasFlightAxis { DeviceIndex = 1, Shape = new HotasAxisSettings() } } });
        r.Axes[1] = -32768;
        HotasFlightState f = HotasPad.ComposeFlight(map, r);
        Assert.Equal(16, f.Mask);
        Assert.Equal(-32767, f.Throttle);
    }
}
