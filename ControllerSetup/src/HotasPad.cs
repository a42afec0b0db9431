using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Turns the HOTAS map's virtual controls into a pad state the bridge merges over the XInput pad,
/// and its flight axes into the flight fields.
/// </summary>
internal static class HotasPad
{
    // Used only while the wheel is open (modal).
    public static readonly string[] WheelOnlyControls = { "Wheel step clockwise", "Wheel step counter-clockwise", "Wheel select", "Wheel cancel" };
    public static readonly Dictionary<string, ushort> ButtonBits = new Dictionary<string, ushort>
    {
        { "Dpad up", 0x0001 }, { "Dpad down", 0x0002 }, { "Dpad left", 0x0004 }, { "Dpad right", 0x0008 },
        { "A", 0x1000 }, { "B", 0x2000 }, { "X", 0x4000 }, { "Y", 0x8000 }, { "LB", 0x0100 }, { "RB", 0x0200 },
        { "L3", 0x0040 }, { "R3", 0x0080 }, { "Start", 0x0010 }, { "Back", 0x0020 }
    };
    public static readonly string[] AnalogControls = { "Left trigger", "Right trigger", "Left stick X", "Left stick Y", "Right stick X", "Right stick Y" };
    // XInput leaves 0x0400 and 0x0800 unused; a wheel step is a one-tick pulse on one of them.
    const ushort StepClockwise = 0x0400, StepCounterClockwise = 0x0800;
    // The modal flag of the last tick is kept in WasDown under a name no control has.
    const string ModalKey = "";

    public static bool IsVirtualControl(string name)
    {
        return WheelOnlyControls.Contains(name) || ButtonBits.ContainsKey(name) || AnalogControls.Contains(name);
    }

    public static bool IsAnalog(string name) { return AnalogControls.Contains(name); }

    public static HotasPadState Compose(HotasMapFile map, IHotasReader reader, out bool connected)
    {
        return Compose(map, reader, false, new HotasPadMemory(), out connected);
    }

    /// <summary>
    /// Active is true when a device that Controls uses is connected. Controls held when modal
    /// flips stay released until they are let go, so one press cannot both close the wheel and fire.
    /// </summary>
    public static HotasPadState Compose(HotasMapFile map, IHotasReader reader, bool modal, HotasPadMemory memory, out bool active)
    {
        HotasPadState pad = new HotasPadState();
        active = false;
        bool wasModal;
        memory.WasDown.TryGetValue(ModalKey, out wasModal);
        memory.WasDown[ModalKey] = modal;
        foreach (KeyValuePair<string, HotasMapBinding> pair in map.Controls)
        {
            string name = pair.Key; HotasMapBinding b = pair.Value;
            if (reader.Connected(b.DeviceIndex)) active = true;
            bool analog = IsAnalog(name), trigger = name.EndsWith("trigger");
            int value = analog ? Analog(b, reader, trigger) : 0;
            bool down = analog ? value != 0 : Down(b, reader);
            bool wasDown;
            memory.WasDown.TryGetValue(name, out wasDown);
            memory.WasDown[name] = down;
            // A button counts its presses between polls; a hat or an axis counts its own edges.
            int presses = 0;
            if (name.StartsWith("Wheel step"))
                presses = b.Kind == "Button" ? reader.Presses(b.DeviceIndex, b.Index) : down && !wasDown ? 1 : 0;
            if (down && wasModal != modal) memory.Guard.Add(name);
            if (!down) memory.Guard.Remove(name);
            if (memory.Guard.Contains(name)) continue;

            if (name.StartsWith("Wheel step"))
            {
                int pending;
                memory.PendingSteps.TryGetValue(name, out pending);
                pending = modal ? pending + presses : 0;
                // A released tick follows each pulse, so two steps read as two presses.
                if (pending > 0 && !memory.StepGap.Contains(name))
                {
                    pad.Buttons |= name == "Wheel step clockwise" ? StepClockwise : StepCounterClockwise;
                    pending--;
                    memory.StepGap.Add(name);
                }
                else memory.StepGap.Remove(name);
                memory.PendingSteps[name] = pending;
            }
            else if (name == "Wheel select") { if (modal && down) pad.Buttons |= 0x1000; }
            else if (name == "Wheel cancel") { if (modal && down) pad.Buttons |= 0x2000; }
            else if (!analog) { if (down) pad.Buttons |= ButtonBits[name]; }
            else if (name == "Left trigger") pad.LeftTrigger = (byte)value;
            else if (name == "Right trigger") pad.RightTrigger = (byte)value;
            else if (name == "Left stick X") pad.LeftX = (short)value;
            else if (name == "Left stick Y") pad.LeftY = (short)value;
            else if (name == "Right stick X") pad.RightX = (short)value;
            else pad.RightY = (short)value;
        }
        return pad;
    }

    // The binding carries the control's Invert; the shape is shared, so a copy is flipped.
    static HotasAxisSettings Shape(HotasMapBinding b)
    {
        HotasAxisSettings s = (b.Shape ?? new HotasAxisSettings()).Copy();
        s.Invert = b.Invert;
        return s;
    }

    /// <summary>
    /// A hat is down when every bit of Direction is set; an axis when it is past half travel on the
    /// side Direction names.
    /// </summary>
    static bool Down(HotasMapBinding b, IHotasReader reader)
    {
        if (b.Kind == "Button") return reader.Button(b.DeviceIndex, b.Index);
        if (b.Kind == "Hat") return (reader.Hat(b.DeviceIndex, b.Index) & b.Direction) == b.Direction;
        return HotasAxisMath.Bipolar(reader.Axis(b.DeviceIndex, b.Index), Shape(b)) * b.Direction > 0.5;
    }

    // A trigger runs 0..255 and a stick -32767..32767; a button or hat gives full scale.
    static int Analog(HotasMapBinding b, IHotasReader reader, bool trigger)
    {
        int full = trigger ? 255 : 32767;
        if (b.Kind != "Axis") return Down(b, reader) ? full : 0;
        int raw = reader.Axis(b.DeviceIndex, b.Index);
        return (int)Math.Round((trigger ? HotasAxisMath.Unipolar(raw, Shape(b)) : HotasAxisMath.Bipolar(raw, Shape(b))) * full);
    }

    /// <summary>
    /// Buttons are OR'd, each trigger takes the larger value and each stick axis the one of larger
    /// magnitude.
    /// </summary>
    public static HotasPadState Merge(HotasPadState pad, HotasPadState hotas)
    {
        return new HotasPadState
        {
            Buttons = (ushort)(pad.Buttons | hotas.Buttons),
            LeftTrigger = Math.Max(pad.LeftTrigger, hotas.LeftTrigger), RightTrigger = Math.Max(pad.RightTrigger, hotas.RightTrigger),
            LeftX = Larger(pad.LeftX, hotas.LeftX), LeftY = Larger(pad.LeftY, hotas.LeftY),
            RightX = Larger(pad.RightX, hotas.RightX), RightY = Larger(pad.RightY, hotas.RightY)
        };
    }

    static short Larger(short a, short b) { return Math.Abs((int)b) > Math.Abs((int)a) ? b : a; }

    /// <summary>
    /// Mask has bit i set for each connected entry, i being its index in FlightNames. Axes run
    /// -32767..32767 and the absolute throttle 0..32767; both throttles write Throttle.
    /// </summary>
    public static HotasFlightState ComposeFlight(HotasMapFile map, IHotasReader reader)
    {
        HotasFlightState f = new HotasFlightState();
        if (map.Flight == null) return f;
        foreach (KeyValuePair<string, HotasFlightAxis> pair in map.Flight)
        {
            HotasFlightAxis a = pair.Value;
            if (!reader.Connected(a.DeviceIndex)) continue;
            int raw = reader.Axis(a.DeviceIndex, a.Index);
            int i = Array.IndexOf(HotasMapFile.FlightNames, pair.Key);
            int v = (int)Math.Round((i == 3 ? HotasAxisMath.Throttle(raw, a.Shape) : HotasAxisMath.Bipolar(raw, a.Shape)) * 32767);
            if (i == 0) f.Pitch = v;
            else if (i == 1) f.Yaw = v;
            else if (i == 2) f.Roll = v;
            else f.Throttle = v;
            f.Mask |= 1 << i;
        }
        return f;
    }

    // A reader whose one device, 0, holds whatever the self-test sets.
    internal sealed class TestReader : IHotasReader
    {
        public int[] Axes = new int[4];
        public bool[] Buttons = new bool[4];
        public int HatBits, Pressed;
        public bool Connected(int device) { return device == 0; }
        public int Axis(int device, int index) { return Axes[index]; }
        public bool Button(int device, int index) { return Buttons[index]; }
        public int Hat(int device, int index) { return HatBits; }
        public int Presses(int device, int index) { int n = Pressed; Pressed = 0; return n; }
    }

    public static bool SelfTest()
    {
        if (WheelOnlyControls.Length + ButtonBits.Count + AnalogControls.Length != 24 || !IsVirtualControl("Wheel select") ||
            !IsVirtualControl("Back") || IsVirtualControl("Pitch") || !IsAnalog("Right stick Y") || IsAnalog("A")) return false;
        TestReader r = new TestReader();
        HotasMapFile map = new HotasMapFile
        {
            Version = 1, Devices = new List<HotasMapDevice> { new HotasMapDevice { Guid = new string('A', 32) } },
            Controls = new Dictionary<string, HotasMapBinding>
            {
                { "Dpad left", new HotasMapBinding { Kind = "Hat", Index = 0, Direction = 8 } },
                { "Right stick X", new HotasMapBinding { Kind = "Axis", Index = 0, Invert = true } },
                { "Left trigger", new HotasMapBinding { Kind = "Axis", Index = 1 } },
                { "Wheel step clockwise", new HotasMapBinding { Kind = "Button", Index = 2 } },
                { "Wheel select", new HotasMapBinding { Kind = "Button", Index = 3 } },
                { "Right trigger", new HotasMapBinding { Kind = "Button", Index = 3 } }
            },
            Flight = new Dictionary<string, HotasFlightAxis> { { "Absolute throttle", new HotasFlightAxis { Index = 1, Shape = new HotasAxisSettings() } } }
        };
        if (!HotasMapFile.Check(map)) return false;
        // Hat up-left (9) holds left (8); full right on an inverted axis is full left; a trigger
        // axis at its top is 255.
        r.HatBits = 9; r.Axes[0] = 32767; r.Axes[1] = 32767;
        bool active;
        HotasPadState p = Compose(map, r, out active);
        if (!active || p.Buttons != 0x0004 || p.RightX != -32767 || p.LeftTrigger != 255) return false;
        HotasPadState m = Merge(new HotasPadState { Buttons = 0x1000, RightX = 20000, LeftTrigger = 10 }, p);
        if (m.Buttons != 0x1004 || m.RightX != -32767 || m.LeftTrigger != 255) return false;
        // Two steps while modal: pulse, gap, pulse, then nothing.
        r.HatBits = 0; r.Axes[0] = 0; r.Axes[1] = 0;
        HotasPadMemory memory = new HotasPadMemory();
        r.Pressed = 2;
        ushort[] ticks = new ushort[4];
        for (int i = 0; i < 4; i++) ticks[i] = Compose(map, r, true, memory, out active).Buttons;
        if (ticks[0] != StepClockwise || ticks[1] != 0 || ticks[2] != StepClockwise || ticks[3] != 0) return false;
        // Steps counted while not modal are dropped.
        r.Pressed = 1;
        if (Compose(map, r, false, memory, out active).Buttons != 0 || Compose(map, r, true, memory, out active).Buttons != 0) return false;
        // Button 3 is select while modal and fire otherwise: held across the flip it does neither
        // until it is let go.
        r.Buttons[3] = true;
        p = Compose(map, r, true, memory, out active);
        if (p.Buttons != 0x1000 || p.RightTrigger != 255) return false;
        if (Compose(map, r, false, memory, out active).RightTrigger != 0) return false;
        r.Buttons[3] = false; Compose(map, r, false, memory, out active); r.Buttons[3] = true;
        if (Compose(map, r, false, memory, out active).RightTrigger != 255) return false;
        // The absolute throttle is bit 3; its full-back travel is full throttle.
        r.Axes[1] = -32768;
        HotasFlightState f = ComposeFlight(map, r);
        return f.Mask == 8 && f.Throttle == 32767;
    }
}
