using System.Runtime.InteropServices;

/// <summary>
/// XINPUT_GAMEPAD, 12 bytes: the button bits, the two triggers (0-255) and the four stick axes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct XPad
{
	public ushort Buttons;
	public byte LeftTrigger, RightTrigger;
	public short LeftX, LeftY, RightX, RightY;
}

/// <summary>
/// XINPUT_STATE, 16 bytes: the packet number, which changes when the pad does, then the pad.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct XState
{
	public uint Packet;
	public XPad Pad;
}
