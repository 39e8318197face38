using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>
/// One frame for a preview, and only while asked for.
///
/// Wanted is the order: frames are copied only while it is set, at most
/// one per Every.  Live is frames in the last LiveFor, whether wanted or
/// not.</summary>
public sealed class PreviewTap
{
    private readonly Func<TimeSpan> clock;

    /// <summary>Who the preview is for; null takes frames from any
    /// device.</summary>
    public Func<string?> OnlyDevice { get; init; } = () => null;

    private readonly Lock gate = new();
    private PreviewFrame? latest;
    private TimeSpan lastFrame = TimeSpan.MinValue;

    /// <summary>When the next copy may be taken.</summary>
    private TimeSpan nextCopy = TimeSpan.MinValue;
    private long copied;
    private long taken;
    private volatile bool wanted = false;

    /// <summary>The least gap between two copied frames.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromMilliseconds(100);

    public static readonly TimeSpan LiveFor = TimeSpan.FromSeconds(1.5);

    public PreviewTap() : this(() => System.Diagnostics.Stopwatch.GetElapsedTime(0)) { }

    internal PreviewTap(Func<TimeSpan> clock)
    {
        this.clock = clock;
    }

    /// <summary>Asked for by the binding that is on now.  Turning it off
    /// clears the last frame too, so turning it on again does not show a
    /// stale one.</summary>
    public bool Wanted
    {
        get => wanted;
        set
        {
            lock (gate)
            {
                wanted = value;
                // The copy count is not reset, so frame numbers keep rising and a later frame
                // cannot look already taken.
                if (!value) latest = null;
            }
        }
    }

    /// <summary>Frames in the last LiveFor, regardless of Wanted.</summary>
    public bool Live
    {
        get
        {
            var now = clock();
            lock (gate) return lastFrame != TimeSpan.MinValue && now - lastFrame < LiveFor;
        }
    }

    public void Offer(ReceivedFrame frame)
    {
        if (frame.Jpeg.IsEmpty) return;
        var only = OnlyDevice();
        if (only is not null
            && !string.Equals(frame.Device, only, StringComparison.Ordinal)) return;
        var now = clock();
        lock (gate)
        {
            lastFrame = now;
            // lastFrame is updated before this check, so Live keeps reporting frames even while
            // none are wanted or copied.
            if (!wanted || now < nextCopy) return;
            // A late frame must not make the next one come early to
            // catch up, and must not be followed by a burst either.
            nextCopy = nextCopy == TimeSpan.MinValue || now - nextCopy >= Every
                ? now + Every
                : nextCopy + Every;
        }
        // Copied outside the lock so the lock is not held while the JPEG is duplicated; frame.Jpeg
        // may no longer be valid once Offer returns.
        var copy = frame.Jpeg.ToArray();
        // If Wanted was turned off during the copy, the cleared frame stays cleared.
        lock (gate) if (wanted) latest = new PreviewFrame(copy, frame.Mount, ++copied);
    }

    /// <summary>Whatever is held, whoever gave it; null if nothing new
    /// has come since the last frame asked for.</summary>
    public PreviewFrame? TakeNew()
    {
        lock (gate)
        {
            // Number starts at 1 and taken starts at 0, so the first frame is always new; the same
            // frame is never handed out twice.
            if (!wanted || latest is null || latest.Number == taken) return null;
            taken = latest.Number;
            return latest;
        }
    }
}
