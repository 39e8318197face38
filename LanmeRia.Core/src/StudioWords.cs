namespace LanmeRia.Core;

/// <summary>
/// The words in the Studio panel, and sizes for the meter.
/// <para/>
/// The sizes are here rather than in the window because they decide things —
/// how far a bar runs, what a time reads as — and decisions are what tests are
/// for. The window draws the number this gives.
/// </summary>
public static class StudioWords
{
    /// <summary>The panel's title.</summary>
    public const string Title = "LanmeRia Studio";

    /// <summary>What the program row is called.</summary>
    public const string Program = "What the call sees";

    /// <summary>The layout group.</summary>
    public const string Layout = "Layout";

    /// <summary>A device in the picture that is not actually arriving.</summary>
    public const string NotSending = "Not sending";

    /// <summary>A device whose camera is off.</summary>
    public const string CameraOff = "Camera off";

    /// <summary>A link over Wi-Fi.</summary>
    public const string WiFi = "· Wi-Fi";

    /// <summary>A link over a cable.</summary>
    public const string Cable = "· Cable";

    /// <summary>Where the directions to connect a phone begin.</summary>
    public const string OpenStudio = "Open Studio";

    /// <summary>The way a tile's mic chooses its own delay.</summary>
    public const string Auto = "Auto";

    /// <summary>What the Corner row is called, where the layout has one.</summary>
    public const string Corner = "Corner";

    /// <summary>What the panel says when there is no one on the program.</summary>
    public const string NoProgram = "Connect your phone to see the picture";

    /// <summary>What the pill says while Studio is on the program.</summary>
    public const string OnCamera = "On LanmeRia Camera";

    /// <summary>What the pill says while it is not.</summary>
    public const string TurnOnTwo = "Turn on two cameras";

    /// <summary>The caption under the pairing code.</summary>
    public const string AddDevice = "Add device";

    /// <summary>
    /// How far a bar runs, from its level in dB — as a fraction of it, at the
    /// ends: empty at -60 dB, full at zero.
    /// </summary>
    public static double LevelFraction(double db) =>
        double.IsNaN(db) ? 0 : Math.Clamp((db + 60) / 60, 0, 1);

    /// <summary>A delay, as the panel writes one.</summary>
    public static string DelayText(int ms) =>
        ms.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms";

    /// <summary>
    /// Which keys the hint names when there are this many phones to pick
    /// between.
    /// </summary>
    public static string Keys(int devices) => devices switch
    {
        <= 1 => "1",
        2 => "1 or 2",
        _ => "1 to " + devices.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// What the next click does: with one camera cut to alone, how to go back;
    /// in the layouts with a big picture, how to choose it; otherwise, how to
    /// show one camera alone.
    /// </summary>
    public static string Hint(StudioScene scene, int devices)
    {
        // A null scene throws before the cut is read, so the back hint never hides a missing
        // scene.
        ArgumentNullException.ThrowIfNull(scene);

        // The back hint is about the picture it is holding: naming the keys
        // for a screen that is not there would point at nothing.
        if (scene.Cut is not null) return "Press 0 to go back to the layout.";

        // With 3 devices this reads "1 to 3"; with 0 or 1 it still names key 1.
        var keys = Keys(devices);
        // Only the layouts with one big picture get the "make it the big one" wording; full, side
        // by side and grid get the plain one.
        return scene.Layout is LayoutKind.PictureInPicture or LayoutKind.MainStrip
            ? $"Click a camera to make it the big one. Press {keys} to show one alone, and 0 to go back."
            : $"Click a camera, or press {keys}, to show it alone. Press 0 to go back.";
    }

    /// <summary>How each layout is named. A closed set; the panel never needs the raw value.</summary>
    public static string LayoutLabel(LayoutKind layout) => layout switch
    {
        LayoutKind.Full => "Full",
        LayoutKind.SideBySide => "Side by side",
        LayoutKind.PictureInPicture => "Picture in picture",
        LayoutKind.Grid => "Grid",
        LayoutKind.MainStrip => "Main + strip",
        _ => throw new ArgumentOutOfRangeException(nameof(layout), layout, "not a layout"),
    };

    /// <summary>Where each corner is said to be. Used where one is asked for in words.</summary>
    public static string CornerLabel(Corner corner) => corner switch
    {
        LanmeRia.Core.Corner.TopLeft => "Top left",
        LanmeRia.Core.Corner.TopRight => "Top right",
        LanmeRia.Core.Corner.BottomLeft => "Bottom left",
        LanmeRia.Core.Corner.BottomRight => "Bottom right",
        _ => throw new ArgumentOutOfRangeException(nameof(corner), corner, "not a corner"),
    };
}

/// <summary>
/// Decides when the Studio window comes up on its own: once, as Studio turns
/// on, and only if the window is not already open.
/// </summary>
public sealed class StudioPopUp
{
    /// <summary>
    /// Starts false, so a Studio already on at the first call counts as just turning on.
    /// </summary>
    private bool wasActive;

    /// <summary>Whether to open the window now, given what Studio and the window are doing.</summary>
    public bool ShouldOpen(bool studioActive, bool windowOpen)
    {
        // Opens only on the change from off to on, so a user who closes the window while Studio
        // stays on is not shown it again; turning Studio off and on offers it once more.
        var open = studioActive && !wasActive && !windowOpen;
        // Recorded even when the window was open, so the same start never opens it later.
        wasActive = studioActive;
        return open;
    }
}

/// <summary>How many seats Studio fills, shared between the service and the window.</summary>
public sealed class StudioSeatCount
{
    /// <summary>The most seats there can be.</summary>
    public const int Most = StudioControl.MaxDevices;

    /// <summary>
    /// Starts at one seat, the least Set allows.
    /// </summary>
    private int current = 1;

    public StudioSeatCount()
    {
        // Reads Current every call rather than a copy, so callers holding Read see later changes.
        Read = () => Current;
    }

    /// <summary>The seat count now.</summary>
    public int Current => Volatile.Read(ref current);

    /// <summary>Reads the seat count, for whoever only needs to ask.</summary>
    public Func<int> Read { get; }

    /// <summary>Raised with the old and the new count when the count changes.</summary>
    public event Action<int, int>? Changed;

    /// <summary>Sets the seat count, kept between one and <see cref="Most"/>.</summary>
    public void Set(int seats)
    {
        // Out-of-range asks are pulled in: 0 becomes 1 and 9 becomes 4.
        var clamped = Math.Clamp(seats, 1, Most);
        // The exchange gives back the true previous count even when two callers set at once, so
        // each real change raises Changed with matching old and new values.
        var previous = Interlocked.Exchange(ref current, clamped);
        // Setting the count it already holds raises nothing.
        if (previous != clamped)
            Changed?.Invoke(previous, clamped);
    }
}

/// <summary>
/// An update the host has been told of: its version, where to get it, and the
/// SHA-256 of the download, in hex.
/// </summary>
public sealed record UpdateOffer(Version Version, Uri Url, string Sha256)
{
    /// <summary>
    /// Whether a download is the one this offer is of. Constant time: a
    /// comparison that stops at the first byte different is a guide.
    /// </summary>
    public bool Matches(Stream download)
    {
        // Reads the stream from where it stands to its end, so a stream already read part way
        // hashes only the rest.
        var actual = System.Security.Cryptography.SHA256.HashData(download);
        // Throws on text that is not hex; a hash of the wrong length makes the comparison false
        // rather than throw.
        var published = Convert.FromHexString(Sha256);
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            actual, published);
    }
}
