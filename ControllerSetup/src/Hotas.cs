/// <summary>
/// Declares plain data shapes for pad and flight readings, and a reader contract answering
/// connection, axis, button, hat and press-count queries by device and index.
/// </summary>
struct HotasPadState
{
    public ushort Buttons;
    public byte LeftTrigger, RightTrigger;
    public short LeftX, LeftY, RightX, RightY;
}

struct HotasFlightState
{
    public int Pitch, Yaw, Roll, Throttle, Mask;
}

interface IHotasReader
{
    bool Connected(int device);
    int Axis(int device, int index);
    bool Button(int device, int index);
    int Hat(int device, int index);
    int Presses(int device, int index);
}
