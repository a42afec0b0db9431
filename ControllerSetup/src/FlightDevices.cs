/*
 * Enumerates joysticks through the SDL library that ships with the game's engine, offers live
 * input monitoring, and defines the serializable hardware profile along with its validation. List
 * works out the game version, asks GameInstall for the engine, points the DLL search path at the
 * engine folder, and runs the SDL3 or SDL2 enumeration. Choose uses the one device whose player
 * index matches a slot, or otherwise asks the user to pick one. HardwareSession opens each SDL3
 * joystick, builds an inventory of its inputs, stamps button presses in Poll, and releases
 * everything in Dispose. HardwareInspector.Validate checks a loaded profile's bounds, duplicates
 * and layout references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

static class FlightDevices {
    /// <summary>
    /// Both the S3 imports and the SDL_* imports bind to this file name. Windows loads the DLL on
    /// the first call, so the engine folder must already be set with SetDllDirectory by then.
    /// </summary>
    const string Sdl3 = "SDL3.dll";
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern bool SetDllDirectory(string path);
    /// <summary>
    /// SDL3 returns a one-byte C bool, so the return is marshalled as I1 rather than as a four-byte
    /// Win32 BOOL.
    /// </summary>
    [DllImport(Sdl3,EntryPoint="SDL_Init",CallingConvention=CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)] static extern bool S3Init(uint flags);
    /// <summary>
    /// Returns an array of 32-bit instance IDs with the entry count in count. The caller must
    /// release the array with S3Free.
    /// </summary>
    [DllImport(Sdl3,EntryPoint="SDL_GetJoysticks",CallingConvention=CallingConvention.Cdecl)] static extern IntPtr S3List(out int count);
    [DllImport(Sdl3,EntryPoint="SDL_GetJoystickGUIDForID",CallingConvention=CallingConvention.Cdecl)] static extern SdlGuid S3Guid(uint id);
    [DllImport(Sdl3,EntryPoint="SDL_GUIDToString",CallingConvention=CallingConvention.Cdecl)] static extern void S3GuidText(SdlGuid guid,StringBuilder text,int length);
    [DllImport(Sdl3,EntryPoint="SDL_GetJoystickNameForID",CallingConvention=CallingConvention.Cdecl)] static extern IntPtr S3Name(uint id);
    [DllImport(Sdl3,EntryPoint="SDL_GetJoystickPlayerIndexForID",CallingConvention=CallingConvention.Cdecl)] static extern int S3Player(uint id);
    [DllImport(Sdl3,EntryPoint="SDL_free",CallingConvention=CallingConvention.Cdecl)] static extern void S3Free(IntPtr pointer);
    [DllImport(Sdl3,EntryPoint="SDL_Quit",CallingConvention=CallingConvention.Cdecl)] static extern void S3Quit();
    /// <summary>
    /// In SDL2, SDL_Init returns 0 on success and a negative value on failure. That is why List2
    /// tests for a nonzero result, while List3 tests a bool.
    /// </summary>
    [DllImport("SDL2.dll",EntryPoint="SDL_Init",CallingConvention=CallingConvention.Cdecl)] static extern int S2Init(uint flags);
    [DllImport("SDL2.dll",EntryPoint="SDL_NumJoysticks",CallingConvention=CallingConvention.Cdecl)] static extern int S2Count();
    [DllImport("SDL2.dll",EntryPoint="SDL_JoystickGetDeviceGUID",CallingConvention=CallingConvention.Cdecl)] static extern SdlGuid S2Guid(int index);
    [DllImport("SDL2.dll",EntryPoint="SDL_JoystickGetGUIDString",CallingConvention=CallingConvention.Cdecl)] static extern void S2GuidText(SdlGuid guid,StringBuilder text,int length);
    [DllImport("SDL2.dll",EntryPoint="SDL_JoystickNameForIndex",CallingConvention=CallingConvention.Cdecl)] static extern IntPtr S2Name(int index);
    [DllImport("SDL2.dll",EntryPoint="SDL_JoystickGetDevicePlayerIndex",CallingConvention=CallingConvention.Cdecl)] static extern int S2Player(int index);
    [DllImport("SDL2.dll",EntryPoint="SDL_Quit",CallingConvention=CallingConvention.Cdecl)] static extern void S2Quit();
    [DllImport(Sdl3,CallingConvention=CallingConvention.Cdecl)] static extern IntPtr SDL_OpenJoystick(uint id);
    [DllImport(Sdl3,CallingConvention=CallingConvention.Cdecl)] static extern void SDL_CloseJoystick(IntPtr joystick);
    [DllImport(Sdl3,CallingConvention=CallingConvention.Cdecl)] static extern IntPtr SDL_GetJoystickSerial(IntPtr joystick);
    [DllImport(Sdl3,CallingConvention=CallingConvention.Cdecl)] static extern int SDL_GetNumJoystickAxes(IntPtr joystick);
    [DllImport(Sdl3,CallingConvention=CallingConvention.Cdecl)] static extern int SDL_GetNumJoystickButtons(IntPtr joystick);
    [DllImport(Sdl3,CallingConvention=CallingConvention.Cdecl)] static extern int SDL_GetNumJoystickHats(IntPtr joystick);
    [DllImport(Sdl3,CallingConvention=CallingConvention.Cdecl)] static extern short SDL_GetJoystickAxis(IntPtr joystick,int index);
    [DllImport(Sdl3,CallingConvention=CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)] static extern bool SDL_GetJoystickButton(IntPtr joystick,int index);
    [DllImport(Sdl3,CallingConvention=CallingConvention.Cdecl)] static extern byte SDL_GetJoystickHat(IntPtr joystick,int index);
    [DllImport(Sdl3,CallingConvention=CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)] static extern bool SDL_JoystickConnected(IntPtr joystick);
    [DllImport(Sdl3,CallingConvention=CallingConvention.Cdecl)] static extern void SDL_PumpEvents();
    [DllImport(Sdl3,CallingConvention=CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)] static extern bool SDL_PollEvent(IntPtr e);
    [DllImport(Sdl3,CallingConvention=CallingConvention.Cdecl)] static extern uint SDL_GetJoystickID(IntPtr joystick);

    /// <summary>
    /// Matches the 16-byte SDL_GUID that is passed by value. The two ulongs only supply the size
    /// and layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct SdlGuid { public ulong A,B; }

    /// <summary>
    /// An override version such as "1.1.3" or "1.2" is used only if it has two to four numeric
    /// groups and its FotG_R-&lt;version&gt;/mod.json exists. Otherwise the newest listed candidate
    /// with a mod.json wins. If neither applies, the result is null and FindEngine receives null.
    /// </summary>
    static string GameVersion(string root) {
        string overridePath=Path.Combine(root,"GamepadMods","FotG_Gamepad_Wheel","version-override.txt");
        if(File.Exists(overridePath)) { string value=File.ReadAllText(overridePath).Trim();
            if(Regex.IsMatch(value,@"^\d+(\.\d+){1,3}$") && File.Exists(Path.Combine(GameLayout.Library(root),"FotG_R","FotG_R-"+value,"mod.json"))) return value;
        }
        foreach(string candidate in new[]{"1.1.3","1.1.2","1.1.1","1.1.0"}) if(File.Exists(Path.Combine(GameLayout.Library(root),"FotG_R","FotG_R-"+candidate,"mod.json"))) return candidate;
        return null;
    }
    /// <summary>
    /// The search path is set before any SDL call so that the engine's own SDL copy is loaded. The
    /// finally block passes null to restore the default search order, even when enumeration throws.
    /// </summary>
    public static List<FlightDevice> List(string gameRoot) {
        EngineInfo engine=GameInstall.FindEngine(gameRoot, GameVersion(gameRoot));
        if(engine==null) throw new Exception("The FSO engine was not found. Launch the game once from Knossos, then retry.");
        string folder=Path.GetDirectoryName(engine.Exe);
        SetDllDirectory(folder);
        try { return engine.Sdl3 ? List3() : List2(); }
        finally { SetDllDirectory(null); }
    }
    static List<FlightDevice> List3() {
        // 0x200 is the SDL_INIT_JOYSTICK flag in both SDL2 and SDL3.
        if(!S3Init(0x200)) throw new Exception("SDL3 could not initialize the joystick subsystem.");
        try {
            var devices=new List<FlightDevice>();
            int count;
            IntPtr ids=S3List(out count);
            try {
                // A null array with a zero count simply yields an empty list. Only a null array
                // with a positive count is treated as a failure.
                if(ids==IntPtr.Zero && count>0) throw new Exception("SDL3 could not enumerate joysticks.");
                for(int i=0;i<count;i++) {
                    // Each ID occupies four bytes, so entry i sits at byte offset 4*i. The uint
                    // cast keeps IDs above int.MaxValue intact.
                    uint id=(uint)Marshal.ReadInt32(ids,4*i);
                    StringBuilder guid=new StringBuilder(64);
                    S3GuidText(S3Guid(id),guid,guid.Capacity);
                    // Id is the device's position in this list, not the SDL instance ID, so both
                    // the SDL3 and SDL2 paths number devices 0, 1, 2 and so on.
                    devices.Add(new FlightDevice { Id=i,Guid=guid.ToString(),Name=Marshal.PtrToStringAnsi(S3Name(id)),PlayerIndex=S3Player(id) });
                }
            } finally { if(ids!=IntPtr.Zero) S3Free(ids); }
            // The array is freed before this return completes, and S3Quit runs after that, on
            // success and failure alike.
            return devices;
        } finally { S3Quit(); }
    }
    static List<FlightDevice> List2() {
        if(S2Init(0x200)!=0) throw new Exception("SDL2 could not initialize the joystick subsystem.");
        try {
            var devices=new List<FlightDevice>();
            // In SDL2, devices are addressed by index from 0 up to S2Count()-1. The count is read
            // again on each pass.
            for(int i=0;i<S2Count();i++) {
                StringBuilder guid=new StringBuilder(64);
                S2GuidText(S2Guid(i),guid,guid.Capacity);
                devices.Add(new FlightDevice { Id=i,Guid=guid.ToString(),Name=Marshal.PtrToStringAnsi(S2Name(i)),PlayerIndex=S2Player(i) });
            }
            return devices;
        } finally { S2Quit(); }
    }

    /// <summary>
    /// A device is returned without prompting only when exactly one device reports this player
    /// index. With no match or several, a dialog lists every device. The result is null if the
    /// dialog is cancelled, or if the list is empty and nothing is selected.
    /// </summary>
    public static FlightDevice Choose(IWin32Window owner, List<FlightDevice> devices, int slot) {
        var matches=devices.FindAll(d=>d.PlayerIndex==slot);
        if(matches.Count==1) return matches[0];
        using(Form form=new Form { Text="Select FSO flight controller",Width=520,Height=225,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false }) {
        var label=new Label { Text="FSO could not uniquely match XInput slot "+slot+". Select the same physical controller for flight:",Dock=DockStyle.Top,Height=62,Padding=new Padding(15,12,15,0) };
        var combo=new ComboBox { Dock=DockStyle.Top,DropDownStyle=ComboBoxStyle.DropDownList,Margin=new Padding(15),Height=36 };
        combo.Items.AddRange(devices.ToArray());
        if(devices.Count>0) combo.SelectedIndex=0;
        Button ok=new Button { Text="USE THIS CONTROLLER",Dock=DockStyle.Bottom,Height=48,DialogResult=DialogResult.OK };
        // WinForms docks the last added control first, so adding the label last puts it above the
        // combo. Enter triggers the OK button through AcceptButton.
        form.Controls.Add(ok); form.Controls.Add(combo); form.Controls.Add(label); form.AcceptButton=ok;
        return form.ShowDialog(owner)==DialogResult.OK ? combo.SelectedItem as FlightDevice : null;
        }
    }

    internal sealed class HardwareSession : IDisposable {
        internal readonly List<Device> Devices=new List<Device>();
        /// <summary>
        /// The key is the instance ID shifted left 16 bits, OR'd with the button index, and the
        /// value is the clock time in milliseconds. For example, instance 5, button 3 gives
        /// 5&lt;&lt;16|3 = 327683.
        /// </summary>
        readonly Dictionary<long,long> pulseAt=new Dictionary<long,long>();
        readonly System.Diagnostics.Stopwatch clock=System.Diagnostics.Stopwatch.StartNew();
        IntPtr eventBuffer=IntPtr.Zero; bool initialized;
        /// <summary>
        /// Requires the mod and an SDL3 engine. A null ID array is treated as an error here. On any
        /// failure, the catch block disposes whatever was already opened and initialized before
        /// rethrowing, and the finally block restores the DLL search path.
        /// </summary>
        internal HardwareSession(string gameRoot) {
            if(!GameInstall.HasMyMod(gameRoot)) throw new InvalidOperationException("Select your FotG 2 installation in the Console first.");
            EngineInfo engine=GameInstall.FindEngine(gameRoot,null);
            if(engine==null || !engine.Sdl3) throw new InvalidOperationException("The FotG 2 SDL3 engine was not found.");
            if(!SetDllDirectory(Path.GetDirectoryName(engine.Exe))) throw new InvalidOperationException("Could not select the FotG 2 engine folder.");
            try {
                if(!S3Init(0x200)) throw new InvalidOperationException("SDL3 could not initialize joystick input.");
                // The flag is set straight after SDL_Init succeeds, so a later failure still
                // reaches S3Quit through Dispose.
                initialized=true;
                int count; IntPtr ids=S3List(out count);
                if(ids==IntPtr.Zero) throw new InvalidOperationException("SDL3 could not enumerate joysticks.");
                try { for(int i=0;i<count;i++) Open((uint)Marshal.ReadInt32(ids,4*i)); }
                finally { S3Free(ids); }
            } catch { Dispose(); throw; }
            finally { SetDllDirectory(null); }
        }
        /// <summary>
        /// The name is read before opening so that the error message can include it. The device
        /// joins Devices right after its handle opens, so Dispose closes the handle even if a later
        /// capability read throws. Inputs are listed as axes, then buttons, then hats, each
        /// numbered from zero.
        /// </summary>
        void Open(uint id) {
            string name=Marshal.PtrToStringAnsi(S3Name(id)) ?? "Unknown joystick";
            IntPtr handle=SDL_OpenJoystick(id);
            if(handle==IntPtr.Zero) throw new InvalidOperationException("Could not open "+name+". Reconnect it and scan again.");
            var device=new Device { Handle=handle,InstanceId=SDL_GetJoystickID(handle),Owner=this };
            Devices.Add(device);
            // SDL writes 32 hex digits plus a terminating NUL. Validate later requires exactly
            // those 32 hex digits.
            StringBuilder guid=new StringBuilder(33);
            S3GuidText(S3Guid(id),guid,guid.Capacity);
            device.Inventory=new HardwareDevice { Name=name,Guid=guid.ToString(),
                Serial=Marshal.PtrToStringAnsi(SDL_GetJoystickSerial(handle)),Inputs=new List<HardwareInput>() };
            AddInputs(device.Inventory,"Axis",SDL_GetNumJoystickAxes(handle));
            AddInputs(device.Inventory,"Button",SDL_GetNumJoystickButtons(handle));
            AddInputs(device.Inventory,"Hat",SDL_GetNumJoystickHats(handle));
        }
        /// <summary>
        /// A negative count is SDL's failure result and aborts the scan. A count of zero adds
        /// nothing.
        /// </summary>
        static void AddInputs(HardwareDevice device,string kind,int count) {
            if(count<0) throw new InvalidOperationException("Could not read "+kind.ToLowerInvariant()+" capabilities for "+device.Name+".");
            for(int i=0;i<count;i++) device.Inputs.Add(new HardwareInput { Kind=kind,Index=i });
        }
        internal HardwareSession(IEnumerable<Device> standIn) { Devices.AddRange(standIn); }
        /// <summary>
        /// Events are pumped and then drained into a 128-byte buffer, the size of an SDL3
        /// SDL_Event, which is allocated once and reused. Only button-down events are kept: the
        /// instance ID at offset 16 and the button at offset 20 form the pulseAt key. Poll must be
        /// called regularly for presses to register.
        /// </summary>
        internal void Poll() {
            if(!initialized) return;
            SDL_PumpEvents();
            if(eventBuffer==IntPtr.Zero) eventBuffer=Marshal.AllocHGlobal(128);
            while(SDL_PollEvent(eventBuffer)) {
                if(Marshal.ReadInt32(eventBuffer,0)==0x603) // SDL_EVENT_JOYSTICK_BUTTON_DOWN
                    pulseAt[(long)(uint)Marshal.ReadInt32(eventBuffer,16)<<16|Marshal.ReadByte(eventBuffer,20)]=clock.ElapsedMilliseconds;
            }
        }
        /// <summary>
        /// Builds the same key as Poll. For example, a press stamped at 1000 ms counts as recent
        /// when queried at 1120 ms (a gap of 120) but not at 1150 ms (a gap of 150).
        /// </summary>
        bool PulseRecent(uint instance,int button) {
            long t; return pulseAt.TryGetValue(((long)instance)<<16|(uint)button,out t) && clock.ElapsedMilliseconds-t<150;
        }
        /// <summary>
        /// Handles are closed before SDL_Quit. Repeated calls do no further work, because the list
        /// is cleared, the flag is reset and the pointer is zeroed.
        /// </summary>
        public void Dispose() {
            foreach(var device in Devices) if(device.Handle!=IntPtr.Zero) SDL_CloseJoystick(device.Handle);
            Devices.Clear();
            if(initialized) { S3Quit(); initialized=false; }
            if(eventBuffer!=IntPtr.Zero) { Marshal.FreeHGlobal(eventBuffer); eventBuffer=IntPtr.Zero; }
        }
        internal class Device {
            internal IntPtr Handle; internal HardwareDevice Inventory;
            /// <summary>
            /// Indexed by the hat bitmask, where 1 is up, 2 is right, 4 is down and 8 is left. For
            /// example, 3 (1+2) gives "Up-right" and 12 (4+8) gives "Down-left". Opposing
            /// combinations map to a dash.
            /// </summary>
            static readonly string[] Hats={"Centered","Up","Right","Up-right","Down","—","Down-right","—","Left","Up-left","—","—","Down-left","—","—","—"};
            internal HardwareSession Owner; internal uint InstanceId;
            /// <summary>
            /// Only button inputs can pulse, and a device with no Owner never reports a pulse.
            /// </summary>
            internal virtual bool RecentPulse(HardwareInput input) { return Owner!=null && input.Kind=="Button" && Owner.PulseRecent(InstanceId,input.Index); }
            internal virtual bool Connected { get { return SDL_JoystickConnected(Handle); } }
            /// <summary>
            /// Axes return SDL's signed 16-bit value and buttons return 1 or 0. Any other kind is
            /// read as a hat and masked to the low four bits, which keeps the value within the 16
            /// entries of Hats.
            /// </summary>
            internal virtual int ReadRaw(HardwareInput input) {
                switch(input.Kind) {
                    case "Axis": return SDL_GetJoystickAxis(Handle,input.Index);
                    case "Button": return SDL_GetJoystickButton(Handle,input.Index) ? 1 : 0;
                    default: return SDL_GetJoystickHat(Handle,input.Index) & 0x0f;
                }
            }
            internal string Read(HardwareInput input) {
                int raw=ReadRaw(input);
                switch(input.Kind) {
                    case "Axis": return raw.ToString();
                    case "Button": return raw==0 ? "Released" : "Pressed";
                    default: return Hats[raw];
                }
            }
        }
    }
}
/// <summary>
/// The persisted profile that HardwareInspector.Validate checks before use.
/// </summary>
sealed class HardwareProfile {
    public string Format { get; set; }
    public string AxisMode { get; set; }
    public int SchemaVersion { get; set; }
    public string Backend { get; set; }
    public List<HardwareDevice> Devices { get; set; }
    public Dictionary<string,FlightAxisBinding> FlightAxes { get; set; }
    public Dictionary<string,FlightAxisBinding> FlightButtons { get; set; }
    public Dictionary<string,FlightAxisBinding> Virtual { get; set; }
    public List<DeviceLayout> Layouts { get; set; }
}
sealed class FlightAxisBinding {
    public int DeviceIndex { get; set; }
    public int InputIndex { get; set; }
    public string Kind { get; set; }
    /// <summary>
    /// An alias of InputIndex that JavaScriptSerializer skips, so the value is serialized only
    /// once.
    /// </summary>
    [System.Web.Script.Serialization.ScriptIgnore]
    public int AxisIndex { get { return InputIndex; } set { InputIndex=value; } }
    public int Direction { get; set; }
    public bool Invert { get; set; }
    public HotasAxisSettings Shape { get; set; }
}
sealed class DeviceLayout {
    public int DeviceIndex { get; set; }
    public string BackgroundImage { get; set; }
    public List<LayoutWidget> Widgets { get; set; }
}
/// <summary>
/// X, Y, Width and Height are fractions of the preview from 0 to 1. Kind and Index must name an
/// input of the layout's device.
/// </summary>
sealed class LayoutWidget {
    public string Kind { get; set; }
    public int Index { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string Label { get; set; }
}
sealed class HardwareDevice {
    public string Name { get; set; }
    public string Guid { get; set; }
    public string Serial { get; set; }
    public List<HardwareInput> Inputs { get; set; }
}
sealed class HardwareInput {
    public string Kind { get; set; }
    public int Index { get; set; }
    public string Label { get; set; }
    public string Verification { get; set; }
}
static class HardwareInspector {
    /// <summary>
    /// Profiles with a SchemaVersion of 1 up to this value are accepted.
    /// </summary>
    internal const int CurrentSchema = 2;
    /// <summary>
    /// Throws InvalidDataException at the first failed rule, in this order: a nonempty SDL3 profile
    /// with a known schema, at most 16 devices, per-device and per-input limits, the axis mode,
    /// then bindings and layouts.
    /// </summary>
    internal static void Validate(HardwareProfile value) {
        if(value==null || value.SchemaVersion<1 || value.SchemaVersion>CurrentSchema || value.Backend!="SDL3" || value.Devices==null || value.Devices.Count==0)
            throw new InvalidDataException("Select a nonempty Flight Control SDL3 hardware profile.");
        if(value.Devices.Count>16) throw new InvalidDataException("The hardware profile lists too many devices.");
        // Null text passes. Otherwise the text must fit the length limit and contain no control
        // characters, so "Stick\n" is rejected.
        Func<string,int,bool> safe=(text,max) => text==null || (text.Length<=max && !text.Any(char.IsControl));
        foreach(HardwareDevice device in value.Devices) {
            if(device==null || string.IsNullOrWhiteSpace(device.Name) || !safe(device.Name,128) || !safe(device.Serial,128)
                || device.Guid==null || device.Guid.Length!=32 || !device.Guid.All(Uri.IsHexDigit) || device.Inputs==null || device.Inputs.Count>1024)
                throw new InvalidDataException("The hardware profile contains an invalid device.");
            // Uniqueness is checked per device on strings such as "Button3", so one device cannot
            // list the same kind and index twice.
            var seen=new HashSet<string>();
            foreach(HardwareInput input in device.Inputs) {
                if(input==null || input.Index<0 || input.Index>4095 ||
                        (input.Kind!="Axis" && input.Kind!="Button" && input.Kind!="Hat") ||
                        !safe(input.Label,64) || !safe(input.Verification,32) ||
                        !seen.Add(input.Kind+input.Index))
                    throw new InvalidDataException("The hardware profile contains an invalid or duplicate input.");
            }
        }
        // A null axis mode is allowed. Any other value must be "Game" or "Precision".
        if(value.AxisMode!=null && value.AxisMode!="Game" && value.AxisMode!="Precision")
            throw new InvalidDataException("The hardware profile has an unknown axis mode.");
        HotasModel.ValidateBindings(value);
        ValidateLayouts(value);
    }
    /// <summary>
    /// Layouts are optional. Each one must target a distinct existing device index, hold at most
    /// 1100 widgets, and place each widget on an input that device actually has.
    /// </summary>
    static void ValidateLayouts(HardwareProfile value) {
        if(value.Layouts==null) return;
        var indices=new HashSet<int>();
        foreach(DeviceLayout layout in value.Layouts) {
            if(layout==null || layout.DeviceIndex<0 || layout.DeviceIndex>=value.Devices.Count || !indices.Add(layout.DeviceIndex) ||
                    layout.Widgets==null || layout.Widgets.Count>1100) throw new InvalidDataException("The profile contains an invalid preview layout.");
            var inputs=value.Devices[layout.DeviceIndex].Inputs;
            foreach(LayoutWidget widget in layout.Widgets) {
                // The negated comparisons also reject NaN, because every comparison involving NaN
                // is false.
                if(widget==null || !inputs.Any(input => input.Kind==widget.Kind && input.Index==widget.Index) ||
                        !(widget.X>=0) || !(widget.X<=1) || !(widget.Y>=0) || !(widget.Y<=1) || !(widget.Width>0) || !(widget.Width<=1) || !(widget.Height>0) || !(widget.Height<=1))
                    throw new InvalidDataException("The profile contains an invalid preview widget.");
            }
        }
    }
}
