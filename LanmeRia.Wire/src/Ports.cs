namespace LanmeRia.Wire;

/// Fixed ports, because "just connect to here" beats asking the user to read a number
/// off one screen and type it on another.
public static class Ports
{
    /// <summary>
    /// Command, frame, USB and audio sit on four consecutive ports.
    /// </summary>
    public const ushort Command = 8793;
    public const ushort Frame   = 8794;

    /// USB plane: the phone dials in and holds the one link.
    public const ushort PhoneUsb = 8795;

    /// The phone's microphone reaching the computer, over the link the phone already
    /// holds — the computer cannot open one on its own, so the connection's direction
    /// is the whole design.
    public const ushort Audio = 8796;

    /// The one port usbmuxd dials on the device: USB between phone and computer.
    public const ushort Mux = 27015;
}

/// HTTP request-header names, spelled out exactly once.
public static class Headers
{
    public const string Token      = "X-LanmeRia-Token";
    public const string Code       = "X-LanmeRia-Code";
    public const string PhoneId    = "X-LanmeRia-Phone-Id";
    public const string PhoneName  = "X-LanmeRia-Phone-Name";
    public const string Nonce      = "X-LanmeRia-Nonce";

    /// What the phone's cable is, on a frame POST: "usb" over the link the phone holds,
    /// anything else — or no header at all, which is what 1.0 always sent — over Wi-Fi.
    public const string Cable      = "X-LanmeRia-Cable";
    public const string KeepAlive  = "X-LanmeRia-Keep-Alive";
    public const string Device     = "X-LanmeRia-Device";

    /// What the device is mounted on, so a hand-held phone is a screenshot and a
    /// tripod-mounted one is something a producer can frame from: vertical | horizontal.
    public const string Mount      = "X-Mount";

    /// How hot the phone is running, because the camera being used is the camera
    /// most likely to be one that has to stop, and a heating one most of all.
    /// nominal | fair | warm | hot.
    public const string Thermal    = "X-Thermal";

    /// Barometric pressure, in hectopascals.
    public const string Pressure   = "X-Pressure";
}

/// Why the pair page fires the QR-invite event at the page.
public enum InviteReason
{
    Update,
    ScanAgain,
    NotAnInvite,
    UnsupportedVersion,
    MalformedInvite,
}

/// Where a scanned phone QR invite is merged.
public enum InviteRoute
{
    PairComputer,
    JoinPhoneHost,
}
