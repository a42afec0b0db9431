/*
 * Reads joysticks through SDL3 loaded from a given engine folder and serves them by slot. Each
 * slot of an attached map is matched to a device by GUID text and, when the map gives one, by
 * serial. The constructor starts SDL, Attach opens or keeps a handle per slot, and Connected,
 * Axis, Button and Hat read live state from those handles. Poll drains SDL's event queue into
 * per-slot button press counts, which Presses reads and clears, so counts only grow while Poll
 * keeps running between reads. Dispose closes handles, shuts SDL down and frees the event buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

sealed class HotasJoysticks : IHotasReader, IDisposable
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool SetDllDirectory(string path);

    [DllImport("SDL3.dll", EntryPoint = "SDL_Init", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool Init(uint flags);
    [DllImport("SDL3.dll", EntryPoint = "SDL_Quit", CallingConvention = CallingConvention.Cdecl)]
    static extern void Quit();
    [DllImport("SDL3.dll", EntryPoint = "SDL_free", CallingConvention = CallingConvention.Cdecl)]
    static extern void Free(IntPtr p);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetJoysticks", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr List(out int count);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetJoystickGUIDForID", CallingConvention = CallingConvention.Cdecl)]
    static extern Guid16 GuidFor(uint id);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GUIDToString", CallingConvention = CallingConvention.Cdecl)]
    static extern void GuidText(Guid16 guid, StringBuilder text, int length);
    [DllImport("SDL3.dll", EntryPoint = "SDL_OpenJoystick", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr Open(uint id);
    [DllImport("SDL3.dll", EntryPoint = "SDL_CloseJoystick", CallingConvention = CallingConvention.Cdecl)]
    static extern void Close(IntPtr joystick);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetJoystickSerial", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr Serial(IntPtr joystick);
    [DllImport("SDL3.dll", EntryPoint = "SDL_JoystickConnected", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool IsConnected(IntPtr joystick);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetJoystickAxis", CallingConvention = CallingConvention.Cdecl)]
    static extern short GetAxis(IntPtr joystick, int index);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetJoystickButton", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool GetButton(IntPtr joystick, int index);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetJoystickHat", CallingConvention = CallingConvention.Cdecl)]
    static extern byte GetHat(IntPtr joystick, int index);
    [DllImport("SDL3.dll", EntryPoint = "SDL_PumpEvents", CallingConvention = CallingConvention.Cdecl)]
    static extern void Pump();
    [DllImport("SDL3.dll", EntryPoint = "SDL_PollEvent", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool PollEvent(IntPtr e);
    [DllImport("SDL3.dll", EntryPoint = "SDL_PushEvent", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool PushEvent(IntPtr e);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetJoystickID", CallingConvention = CallingConvention.Cdecl)]
    static extern uint GetId(IntPtr joystick);

    /// <summary>
    /// Sixteen bytes passed by value, holding the GUID that GuidFor returns and GuidText formats.
    /// </summary>
    struct Guid16 { public ulong A, B; }

    HotasMapFile map;
    /// <summary>
    /// Parallel to deviceIds and to the map's device list: slot i holds the open handle for map
    /// entry i, or IntPtr.Zero while that entry has no matched device.
    /// </summary>
    IntPtr[] handles = new IntPtr[] { };
    uint[] deviceIds = new uint[] { };
    bool started;
    /// <summary>
    /// Pending press counts keyed by slot * 4096 + button, filled by Poll and drained by Presses.
    /// </summary>
    readonly Dictionary<int, int> presses = new Dictionary<int, int>();
    /// <summary>
    /// One 128-byte event buffer reused by every Poll and freed in Dispose.
    /// </summary>
    readonly IntPtr eventBuffer = Marshal.AllocHGlobal(128);

    /// <summary>
    /// SDL3.dll is loaded on the first native call, so the engine folder is on the DLL search path
    /// only around Init and is reset in the finally whether Init succeeds or throws; on failure
    /// started stays false.
    /// </summary>
    public HotasJoysticks(string engineFolder)
    {
        if (!SetDllDirectory(engineFolder)) throw new InvalidOperationException("Could not select the FotG 2 engine folder.");
        try
        {
            if (!Init(0x200)) throw new InvalidOperationException("SDL3 could not initialize joystick input.");
            started = true;
        }
        finally { SetDllDirectory(null); }
    }

    public void Attach(HotasMapFile newMap)
    {
        map = newMap;
        // A change in slot count closes every handle and starts from zeroed arrays so every slot
        // is matched afresh; with the same count, still-connected handles are kept.
        if (handles.Length != newMap.Devices.Count)
        {
            CloseAll();
            handles = new IntPtr[newMap.Devices.Count];
            deviceIds = new uint[newMap.Devices.Count];
        }
        int count;
        IntPtr array = List(out count);
        // With no list from SDL the map is still stored, but no slot is matched in this call.
        if (array == IntPtr.Zero) return;
        try
        {
            var used = new HashSet<uint>();
            for (int i = 0; i < handles.Length; i++)
                if (handles[i] != IntPtr.Zero && !IsConnected(handles[i]))
                {
                    Close(handles[i]);
                    handles[i] = IntPtr.Zero;
                }
                // A kept handle keeps its device, so no other slot opens it again.
                else if (handles[i] != IntPtr.Zero) used.Add(deviceIds[i]);
            var ids = new List<uint>();
            // The list is read as consecutive 32-bit ids; it is freed in the finally even if
            // matching throws.
            for (int i = 0; i < count; i++) ids.Add((uint)Marshal.ReadInt32(array, i * 4));
            for (int i = 0; i < handles.Length; i++)
            {
                if (handles[i] != IntPtr.Zero) continue;
                foreach (uint id in ids)
                {
                    if (used.Contains(id)) continue;
                    var guid = new StringBuilder(64);
                    GuidText(GuidFor(id), guid, guid.Capacity);
                    // A device qualifies when its GUID text equals the slot's GUID ignoring case;
                    // the first unused match in SDL's order wins.
                    if (!string.Equals(guid.ToString(), map.Devices[i].Guid, StringComparison.OrdinalIgnoreCase)) continue;
                    IntPtr h = Open(id);
                    if (h == IntPtr.Zero) continue;
                    string serial = Marshal.PtrToStringAnsi(Serial(h));
                    // A null or empty serial in the map accepts any unit; otherwise a unit with
                    // another serial is closed again and the search moves on.
                    if (!string.IsNullOrEmpty(map.Devices[i].Serial) && serial != map.Devices[i].Serial) { Close(h); continue; }
                    handles[i] = h;
                    deviceIds[i] = GetId(h);
                    used.Add(id);
                    break;
                }
            }
        }
        finally { Free(array); }
    }

    /// <summary>
    /// Does nothing before SDL started; otherwise drains the whole queue, counting only events
    /// whose type field is 0x603, using the device id at offset 16 and the button byte at offset
    /// 20.
    /// </summary>
    public void Poll()
    {
        if (!started) return;
        Pump();
        while (PollEvent(eventBuffer))
        {
            if (Marshal.ReadInt32(eventBuffer, 0) != 0x603) continue;
            uint id = (uint)Marshal.ReadInt32(eventBuffer, 16);
            int button = Marshal.ReadByte(eventBuffer, 20);
            for (int i = 0; i < deviceIds.Length; i++)
                if (deviceIds[i] == id && handles[i] != IntPtr.Zero)
                {
                    // A button byte stays below 4096, so slots never share keys: slot 2, button 5
                    // gives 8197.
                    int key = i * 4096 + button;
                    int old; presses.TryGetValue(key, out old);
                    // Counts stop at 64 until Presses clears them.
                    presses[key] = Math.Min(old + 1, 64);
                }
        }
    }

    /// <summary>
    /// Returns the count gathered for that slot and button since the last call and clears it, so a
    /// second call before another Poll returns 0.
    /// </summary>
    public int Presses(int d, int i)
    {
        int key = d * 4096 + i, count;
        if (!presses.TryGetValue(key, out count)) return 0;
        presses.Remove(key);
        return count;
    }

    /// <summary>
    /// Builds a zeroed event in the layout Poll reads, with type 0x603, the slot's device id, the
    /// button and a 1 at offset 21, and pushes it to SDL's queue so the next Poll counts it;
    /// returns PushEvent's result.
    /// </summary>
    public bool PushTestPress(int device, int button)
    {
        IntPtr e = Marshal.AllocHGlobal(128);
        try
        {
            for (int i = 0; i < 128; i += 8) Marshal.WriteInt64(e, i, 0);
            Marshal.WriteInt32(e, 0, 0x603); Marshal.WriteInt32(e, 16, (int)deviceIds[device]);
            Marshal.WriteByte(e, 20, (byte)button); Marshal.WriteByte(e, 21, 1);
            return PushEvent(e);
        }
        finally { Marshal.FreeHGlobal(e); }
    }

    /// <summary>
    /// Out-of-range or unmatched slots read as disconnected, so Axis gives 0, Button false and Hat
    /// 0 for them.
    /// </summary>
    public bool Connected(int d) { return d >= 0 && d < handles.Length && handles[d] != IntPtr.Zero && IsConnected(handles[d]); }
    public int Axis(int d, int i) { return Connected(d) ? GetAxis(handles[d], i) : 0; }
    public bool Button(int d, int i) { return Connected(d) && GetButton(handles[d], i); }
    /// <summary>
    /// Only the low four bits of the hat value are returned.
    /// </summary>
    public int Hat(int d, int i) { return Connected(d) ? GetHat(handles[d], i) & 15 : 0; }

    /// <summary>
    /// Also empties handles, so Attach must size new arrays afterwards.
    /// </summary>
    void CloseAll()
    {
        foreach (IntPtr h in handles) if (h != IntPtr.Zero) Close(h);
        handles = new IntPtr[] { };
    }

    /// <summary>
    /// SDL is shut down only if it started; the shared event buffer is freed last.
    /// </summary>
    public void Dispose()
    {
        CloseAll();
        if (started) { Quit(); started = false; }
        Marshal.FreeHGlobal(eventBuffer);
    }
}
