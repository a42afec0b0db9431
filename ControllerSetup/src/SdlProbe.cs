/*
 * Lists the game controllers that the engine's SDL library can see, using either SDL3 or SDL2
 * loaded from the engine's folder, and returns one SdlPad per controller. Each probe starts only
 * the joystick subsystem and reads each pad's GUID string, name and player index. It shuts SDL
 * down in a finally block, even when reading fails. The SDL2 probe also opens each pad and samples
 * its axes to guess which four are the sticks, which fills AxisMap for the preset builder; the
 * SDL3 probe keeps the default map. UpdateInfo is a separate plain data record.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Security.Cryptography;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

internal sealed class SdlPad
{
    /// <summary>
    /// The pad's position in the enumeration loop, not SDL's own instance id; both probes set it
    /// from the loop counter.
    /// </summary>
    public int Id;
    public string Guid;
    public string Name;
    /// <summary>
    /// Starts at -1 and is overwritten with the value SDL reports, which is -1 when no player slot
    /// is assigned.
    /// </summary>
    public int PlayerIndex = -1;
    /// <summary>
    /// Four comma-separated axis names in left X, left Y, right X, right Y order, the form
    /// Presets.FromTable checks for four different valid names.
    /// </summary>
    public string AxisMap = Presets.Sdl3Axes;
    // False when the axis probe could not tell which four axes are the sticks.
    public bool Detected = true;
}

internal static class SdlProbe
{
    // SDL3 and SDL2 exports, bound under their own names so both can be declared.
    [DllImport("kernel32.dll", EntryPoint = "SetDllDirectory", CharSet = CharSet.Unicode)]
    static extern bool SetDllDirectory(string path);

    /// <summary>
    /// S3_Init returns an SDL3 bool marshalled as one byte, while S2_Init below returns an int that
    /// is 0 on success.
    /// </summary>
    [DllImport("SDL3.dll", EntryPoint = "SDL_Init", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool S3_Init(uint flags);
    /// <summary>
    /// The returned native array holds count 32-bit joystick ids and must be released with S3_Free
    /// before SDL quits.
    /// </summary>
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetJoysticks", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr S3_GetJoysticks(out int count);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetJoystickGUIDForID", CallingConvention = CallingConvention.Cdecl)]
    static extern SdlGuid S3_Guid(uint id);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GUIDToString", CallingConvention = CallingConvention.Cdecl)]
    static extern void S3_GuidToString(SdlGuid guid, StringBuilder text, int length);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetJoystickNameForID", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr S3_Name(uint id);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetJoystickPlayerIndexForID", CallingConvention = CallingConvention.Cdecl)]
    static extern int S3_Player(uint id);
    [DllImport("SDL3.dll", EntryPoint = "SDL_free", CallingConvention = CallingConvention.Cdecl)]
    static extern void S3_Free(IntPtr p);
    [DllImport("SDL3.dll", EntryPoint = "SDL_Quit", CallingConvention = CallingConvention.Cdecl)]
    static extern void S3_Quit();

    [DllImport("SDL2.dll", EntryPoint = "SDL_Init", CallingConvention = CallingConvention.Cdecl)]
    static extern int S2_Init(uint flags);
    [DllImport("SDL2.dll", EntryPoint = "SDL_NumJoysticks", CallingConvention = CallingConvention.Cdecl)]
    static extern int S2_Count();
    [DllImport("SDL2.dll", EntryPoint = "SDL_JoystickGetDeviceGUID", CallingConvention = CallingConvention.Cdecl)]
    static extern SdlGuid S2_Guid(int index);
    [DllImport("SDL2.dll", EntryPoint = "SDL_JoystickGetGUIDString", CallingConvention = CallingConvention.Cdecl)]
    static extern void S2_GuidToString(SdlGuid guid, StringBuilder text, int length);
    [DllImport("SDL2.dll", EntryPoint = "SDL_JoystickNameForIndex", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr S2_Name(int index);
    [DllImport("SDL2.dll", EntryPoint = "SDL_JoystickGetDevicePlayerIndex", CallingConvention = CallingConvention.Cdecl)]
    static extern int S2_Player(int index);
    [DllImport("SDL2.dll", EntryPoint = "SDL_JoystickOpen", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr S2_Open(int index);
    [DllImport("SDL2.dll", EntryPoint = "SDL_JoystickNumAxes", CallingConvention = CallingConvention.Cdecl)]
    static extern int S2_Axes(IntPtr joystick);
    [DllImport("SDL2.dll", EntryPoint = "SDL_JoystickUpdate", CallingConvention = CallingConvention.Cdecl)]
    static extern void S2_Update();
    [DllImport("SDL2.dll", EntryPoint = "SDL_JoystickGetAxis", CallingConvention = CallingConvention.Cdecl)]
    static extern short S2_Axis(IntPtr joystick, int axis);
    [DllImport("SDL2.dll", EntryPoint = "SDL_JoystickClose", CallingConvention = CallingConvention.Cdecl)]
    static extern void S2_Close(IntPtr joystick);
    [DllImport("SDL2.dll", EntryPoint = "SDL_Quit", CallingConvention = CallingConvention.Cdecl)]
    static extern void S2_Quit();

    /// <summary>
    /// Mirrors SDL's 16-byte GUID so it can be returned and passed by value across the native
    /// calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SdlGuid { public ulong a, b; }

    /// <summary>
    /// Order matches SDL2's axis numbers, so axis a maps to AxisNames[a]; this is why at most six
    /// axes are inspected.
    /// </summary>
    static readonly string[] AxisNames = { "X_AXIS", "Y_AXIS", "Z_AXIS", "RX_AXIS", "RY_AXIS", "RZ_AXIS" };

    public static List<SdlPad> Sdl3(string dllDir)
    {
        if (!File.Exists(Path.Combine(dllDir, "SDL3.dll"))) throw new InstallException("The engine's SDL3.dll was not found.");
        // Pointing the loader at the engine folder before the first SDL call makes the DllImport
        // bind to the engine's own SDL3.dll.
        SetDllDirectory(dllDir);
        var pads = new List<SdlPad>();
        // 0x200 is SDL's joystick subsystem flag; SDL3 reports success as true.
        if (!S3_Init(0x200)) throw new InstallException("SDL joystick initialization failed.");
        try
        {
            int count;
            IntPtr list = S3_GetJoysticks(out count);
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // Each id is read as a 4-byte value at offset i*4 from the start of the native
                    // array.
                    uint id = (uint)Marshal.ReadInt32(list, i * 4);
                    var text = new StringBuilder(64);
                    S3_GuidToString(S3_Guid(id), text, text.Capacity);
                    // No axes are sampled here, so SDL3 pads keep the default AxisMap and Detected
                    // stays true.
                    pads.Add(new SdlPad
                    {
                        Id = i,
                        Guid = text.ToString(),
                        Name = Marshal.PtrToStringAnsi(S3_Name(id)),
                        PlayerIndex = S3_Player(id)
                    });
                }
            }
            finally { S3_Free(list); }
        }
        finally { S3_Quit(); }
        return pads;
    }

    public static List<SdlPad> Sdl2(string dllDir)
    {
        if (!File.Exists(Path.Combine(dllDir, "SDL2.dll"))) throw new InstallException("The engine's SDL2.dll was not found.");
        SetDllDirectory(dllDir);
        var pads = new List<SdlPad>();
        // SDL2 reports success as 0, unlike the SDL3 bool above.
        if (S2_Init(0x200) != 0) throw new InstallException("SDL2 joystick initialization failed.");
        try
        {
            // S2_Count is called again on every iteration rather than once before the loop.
            for (int i = 0; i < S2_Count(); i++)
            {
                var text = new StringBuilder(64);
                S2_GuidToString(S2_Guid(i), text, text.Capacity);
                string name = Marshal.PtrToStringAnsi(S2_Name(i));
                IntPtr joystick = S2_Open(i);
                // A pad that cannot be opened is skipped without a record, so the Id values in the
                // list can have gaps.
                if (joystick == IntPtr.Zero) continue;
                try
                {
                    // Capped at six, the number of names in AxisNames, so a pad with more axes
                    // never indexes past that table.
                    int inspected = Math.Min(6, S2_Axes(joystick));
                    var low = new HashSet<int>();
                    // Eight samples taken 40 ms apart cost about 320 ms per pad; only samples 3 to
                    // 7 count, and a single reading at or below -30000 in any of them marks that
                    // axis as low.
                    for (int s = 0; s < 8; s++)
                    {
                        // Let the axes settle; the first three samples are not counted.
                        Thread.Sleep(40);
                        S2_Update();
                        for (int a = 0; a < inspected; a++)
                            if (s >= 3 && S2_Axis(joystick, a) <= -30000) low.Add(a);
                    }
                    // Axes resting at full negative are left out of the stick map.
                    var detected = Enumerable.Range(0, inspected).Where(a => !low.Contains(a)).ToArray();
                    // Example: with six axes and 4 and 5 low, the map is
                    // X_AXIS,Y_AXIS,Z_AXIS,RX_AXIS; with 2 and 5 low, it is
                    // X_AXIS,Y_AXIS,RX_AXIS,RY_AXIS. Any other pattern falls back to
                    // Presets.Sdl3Axes with Detected false.
                    bool knownAxes = inspected >= 6 && low.Count == 2 && detected.Length == 4;
                    pads.Add(new SdlPad
                    {
                        Id = i, Guid = text.ToString(), Name = name,
                        Detected = knownAxes,
                        PlayerIndex = S2_Player(i),
                        AxisMap = knownAxes ? String.Join(",", detected.Select(a => AxisNames[a])) : Presets.Sdl3Axes
                    });
                }
                finally { S2_Close(joystick); }
            }
        }
        finally { S2_Quit(); }
        return pads;
    }
}

/// <summary>
/// Plain data holder with public fields and no logic of its own.
/// </summary>
internal sealed class UpdateInfo
{
    public string Version;
    public string Url;
    public string Sha256;
    public string Notes;
    public string Date;
    public long Size;
}
