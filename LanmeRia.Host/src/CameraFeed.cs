using System.Threading;
using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>The LanmeRia Camera feed: received frames, composed and handed to LanmeRia Camera.</summary>
/// <remarks>
/// Frames arrive from the receiver, are composed into the device's NV12 mode, and are written to the
/// LanmeRia Camera section for the COM object to serve. Composing happens only while the section is watched.
/// </remarks>
public sealed class CameraFeed : IDeviceUse, IDisposable
{
    /// <summary>
    /// Frames are dropped unless their device matches OnlyDevice, which is read again on every
    /// frame.
    /// </summary>
    private readonly FrameReceiver frames;
    private readonly FrameComposer composer;
    private readonly FrameShareWriter writer;
    private readonly AutoResetEvent wake = new(false);
    private readonly Thread thread;
    private readonly Lock gate = new();
    /// <summary>
    /// Holds one 1920x1080 NV12 frame: a full-size luma plane plus a half-size chroma plane,
    /// 1920*1080*3/2 = 3,110,400 bytes.
    /// </summary>
    private readonly byte[] nv12 = new byte[FrameShareLayout.FrameBytes];
    /// <summary>
    /// Written only by OnFrame under the gate. Only the latest JPEG is kept, so a frame that
    /// arrives before the loop takes the last one replaces it.
    /// </summary>
    private byte[] pending = new byte[256 * 1024];
    /// <summary>
    /// Read by the loop outside the gate. This is safe because the buffers are swapped under the
    /// gate, so OnFrame never writes the array being composed.
    /// </summary>
    private byte[] working = new byte[256 * 1024];
    private int pendingLength;
    private string? pendingMount;
    private long composed;
    private volatile bool stopping;
    private volatile bool watched;
    private volatile uint readers;
    private bool started, disposed;

    // The install is answered from the registry at most this often, not on every look.
    private const long InstalledCacheMs = 30_000;
    private long installedAt;
    private bool? installed;

    /// <summary>Mirrors the composed frame; read as each frame is composed, so a change takes effect without restart.</summary>
    public Func<bool> Mirror { get; init; } = () => false;

    /// <summary>Whether the COM object is registered; answers <see cref="IDeviceUse.State"/>.</summary>
    public Func<bool> Installed { get; init; } = CameraRegistration.IsInstalled;

    /// <summary>The device whose frames this host offers, or null for any device; a frame of another device is dropped.</summary>
    public Func<string?> OnlyDevice { get; init; } = () => null;

    /// <summary>Whether the host is paused; a paused host composes nothing.</summary>
    public Func<bool> Paused { get; init; } = () => false;

    /// <summary>Where the feed says what it is doing; null says nothing.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>The guard that lets only one LanmeRia write the camera's section at a time; see <see cref="CameraSectionGuard"/>. Null writes without it.</summary>
    public CameraSectionGuard? Guard { get; init; }

    /// <summary>Whether the section was watched, as judged at the last turn.</summary>
    public bool Watched => watched;

    /// <summary>How many readers had the section open, as judged at the last turn.</summary>
    public uint Readers => readers;

    /// <summary>
    ///     What this device can do: not installed, while the COM object is not registered; in use, while the
    ///     section is watched; otherwise idle.
    /// </summary>
    public DeviceState State => IsInstalled
        ? Watched ? DeviceState.InUse : DeviceState.Idle
        : DeviceState.NotInstalled;

    /// <summary>How long to wait between looks at the section when no frame wakes the feed.</summary>
    private static readonly TimeSpan Look = TimeSpan.FromSeconds(1);

    /// <summary>Frames composed and written since start.</summary>
    internal long Composed => Interlocked.Read(ref composed);
    internal bool Running => thread.IsAlive;

    /// <summary>
    ///     Whether the COM object is registered, short of asking the registry each time. Re-read at most every
    ///     <see cref="InstalledCacheMs" />.
    /// </summary>
    private bool IsInstalled
    {
        get
        {
            // The time is taken before the registry is read, so a slow read counts toward the
            // cache age instead of extending it.
            var now = Environment.TickCount64;
            lock (gate)
                if (installed is { } known && now - installedAt < InstalledCacheMs)
                {
                    return known;
                }

            // The registry is read outside the gate so that OnFrame and Start never wait on it.
            // Two callers may both read it; the last one to finish sets the cache.
            var value = Installed();
            lock (gate)
            {
                installed = value;
                installedAt = now;
            }

            return value;
        }
    }

    public CameraFeed(FrameReceiver frames, FrameComposer composer, FrameShareWriter writer)
    {
        this.frames = frames;
        this.composer = composer;
        this.writer = writer;
        thread = new Thread(Run) { IsBackground = true, Name = "LanmeRia Camera feed" };
    }

    public void Start()
    {
        lock (gate)
        {
            if (started)
            {
                return;
            }

            started = true;
        }

        frames.Frame += OnFrame;
        thread.Start();
    }

    private void OnFrame(ReceivedFrame frame)
    {
        var only = OnlyDevice();
        if (only is not null && !string.Equals(frame.Device, only, StringComparison.Ordinal))
        {
            return;
        }

        // A frame without a JPEG carries nothing to compose.
        if (frame.Jpeg.IsEmpty)
        {
            return;
        }

        // Nobody has the section open, so nothing would take the composed frame: skip the copy.
        if (!watched)
        {
            return;
        }

        lock (gate)
        {
            if (pending.Length < frame.Jpeg.Length)
            {
                // The buffer grows to the largest JPEG seen and never shrinks, so later frames of
                // the same size allocate nothing.
                pending = new byte[frame.Jpeg.Length];
            }

            frame.Jpeg.Span.CopyTo(pending);
            pendingLength = frame.Jpeg.Length;
            pendingMount = frame.Mount;
        }

        wake.Set();
    }

    private void Run()
    {
        var opened = false;
        var heard = false;
        string? refusal = null;
        while (!stopping)
        {
            // Wakes on a new frame, or after one second anyway so that a change in readers is
            // noticed even when no frames arrive.
            wake.WaitOne(Look);
            if (stopping)
            {
                break;
            }

            // Without the section and without the COM object there is nothing to write to; keep looking.
            if (!writer.IsOpen && !IsInstalled)
            {
                // Cleared so that State and Watched do not report stale readers while there is no
                // section.
                watched = false;
                readers = 0;
                continue;
            }

            if (!writer.TryOpen())
            {
                // Logged once per distinct refusal, not each second.
                watched = false;
                readers = 0;
                // Comparing against the previous error logs each new reason once. A recovery
                // followed by the same error is not logged again.
                if (writer.LastError != refusal)
                {
                    Log?.Invoke($"camera: no frame section yet: {writer.LastError}");
                }

                refusal = writer.LastError;
                continue;
            }

            if (!opened)
            {
                Log?.Invoke("camera: frame section open");
            }

            opened = true;

            // Whether anything is looking, read from the section as it says it now.
            var now = writer.Watched;
            var seen = writer.Readers;
            watched = now;
            readers = seen;
            if (now != heard)
            {
                Log?.Invoke(now ? $"camera: in use, {seen} stream(s)" : "camera: no longer in use");
            }

            heard = now;
            if (!now)
            {
                lock (gate)
                {
                    // A frame queued while nobody watched is dropped, so a new reader never gets
                    // an old picture.
                    pendingLength = 0;
                }

                continue;
            }

            int length;
            string? mount;
            lock (gate)
            {
                length = pendingLength;
                mount = pendingMount;
                if (length == 0)
                {
                    // Inside the lock this continue still releases the gate, because leaving the
                    // lock block exits the monitor.
                    continue;
                }

                (pending, working) = (working, pending);
                pendingLength = 0;
            }

            if (Paused())
            {
                continue;
            }

            if (Guard?.MayWrite() == false)
            {
                continue; // Another LanmeRia is writing the camera; this one waits.
            }

            try
            {
                if (!composer.Compose(working.AsSpan(0, length), mount, Mirror(), nv12))
                {
                    // A false result means the frame could not be composed; nothing is written and
                    // the count does not change.
                    continue;
                }

                writer.Write(nv12);
                Interlocked.Increment(ref composed);
            }
            catch (Exception ex)
            {
                // A failure costs one frame only; the loop keeps running.
                Log?.Invoke($"camera: a frame failed: {ex}");
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        frames.Frame -= OnFrame;
        // The event is unhooked first so that no new frame sets wake after it is disposed.
        stopping = true;
        wake.Set();
        if (thread.IsAlive)
        {
            // The thread is joined before wake is disposed, because the loop waits on wake.
            thread.Join();
        }

        wake.Dispose();
    }
}
