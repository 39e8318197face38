using System.Threading;
using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>One decoded picture, numbered in the order its decoder produced it.</summary>
public sealed record DecodedTile(string Device, int Width, int Height, byte[] Bgra,
    TimeSpan ReceivedAt, long Number);

/// <summary>
/// The Studio's decode: one worker per display, keeping the newest compressed
/// picture offered to it and decoding it on its own thread. The producer thread
/// only copies the picture in - it never waits on the decode, and a display
/// whose decode is slower than its rate drops the decodes it cannot finish
/// rather than queueing them behind the producer.
///
/// Two buffers take turns between the worker and the published
/// <see cref="Latest"/>; only the worker writes, and it waits for a reader
/// holding the older picture's lock before writing over it. Disposing asks the
/// worker to finish, and waits.
/// </summary>
internal sealed class TileDecoder : IDisposable
{
    /// <summary>How long disposing waits for the worker.</summary>
    private static readonly TimeSpan JoinLimit = TimeSpan.FromSeconds(2);

    private readonly string device;
    private readonly Action<string>? log;
    private readonly AutoResetEvent wake = new(false);
    private readonly Lock gate = new();
    private readonly Thread thread;

    private byte[] pending = new byte[256 * 1024];
    private int pendingLength;
    private int pendingWidth, pendingHeight;
    private TileFit pendingFit;
    private bool pendingMirror;
    private TimeSpan pendingAt;
    private bool hasPending;
    private bool stopping;

    // Owned by the worker, between them and the published picture.
    private byte[] working = new byte[256 * 1024];
    private readonly byte[][] arrays = new byte[2][];
    private readonly DecodedTile?[] users = new DecodedTile?[2];
    private int arraysWidth, arraysHeight;
    private long number;
    private bool failing;
    private volatile DecodedTile? latest;

    public TileDecoder(string device, Action<string>? log)
    {
        ArgumentNullException.ThrowIfNull(device);
        this.device = device;
        this.log = log;
        thread = new Thread(Run) { IsBackground = true, Name = "LanmeRia Studio decode " + device };
        thread.Start();
    }

    /// <summary>The newest picture decoded, or <see langword="null"/> before the first succeeds.</summary>
    public DecodedTile? Latest => latest;

    /// <summary>Offers a compressed picture for decoding; the producer thread's side - it copies and returns.</summary>
    public void Offer(ReadOnlySpan<byte> jpeg, int width, int height, TileFit fit, bool mirror, TimeSpan receivedAt)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        lock (gate)
        {
            if (stopping) return;
            // The buffer only grows, so steady picture sizes are copied without allocating.
            if (pending.Length < jpeg.Length) pending = new byte[jpeg.Length];
            jpeg.CopyTo(pending);
            pendingLength = jpeg.Length;
            (pendingWidth, pendingHeight, pendingFit, pendingMirror, pendingAt) = (width, height, fit, mirror, receivedAt);
            hasPending = true;
        }
        // Signalled after the lock is released; an AutoResetEvent folds several offers into one
        // wake, and the worker takes only the newest.
        wake.Set();
    }

    private void Run()
    {
        using var composer = new FrameComposer();
        while (true)
        {
            wake.WaitOne();
            int length, w, h;
            TileFit fit;
            bool mirror;
            TimeSpan at;
            lock (gate)
            {
                if (stopping) return;
                // A wake can arrive after the picture it signalled was already taken.
                if (!hasPending) continue;
                (pending, working) = (working, pending);
                length = pendingLength;
                w = pendingWidth;
                h = pendingHeight;
                fit = pendingFit;
                mirror = pendingMirror;
                at = pendingAt;
                hasPending = false;
            }
            Decode(composer, working.AsSpan(0, length), w, h, fit, mirror, at);
        }
    }

    private void Decode(FrameComposer composer, ReadOnlySpan<byte> jpeg, int width, int height,
        TileFit fit, bool mirror, TimeSpan receivedAt)
    {
        if (width != arraysWidth || height != arraysHeight)
        {
            // Dropping both buffers on a size change lets new ones of the right size be made; a
            // reader still holding an older picture keeps its own array.
            Array.Clear(arrays);
            Array.Clear(users);
            (arraysWidth, arraysHeight) = (width, height);
        }

        // The newest picture may be being read, so this write buffer is
        // always the other one.
        DecodedTile? shown = latest;
        // Only the array behind Latest may be read at this moment, so the other one is written.
        int write = shown is not null && ReferenceEquals(shown.Bgra, arrays[0]) ? 1 : 0;
        byte[] image = arrays[write] ??= new byte[width * height * 4];
        DecodedTile? user = users[write]; // a reader holds the picture's lock while it reads

        string? failure = null;
        bool ok;
        try
        {
            if (user is null)
            {
                ok = composer.DecodeTile(jpeg, width, height, fit, mirror, image);
            }
            else
            {
                // A reader holds a picture's lock while reading its pixels, so this waits for any
                // reader before overwriting its buffer.
                lock (user)
                {
                    ok = composer.DecodeTile(jpeg, width, height, fit, mirror, image);
                }
            }
        }
        catch (Exception e)
        {
            // Logs the first failure of a run only: a device can go garbled
            // without the log needing to hear about it more than once.
            ok = false;
            failure = ": " + e;
        }
        if (!ok)
        {
            if (!failing) log?.Invoke("studio: a picture from " + device + " did not decode" + failure);
            failing = true;
            return;
        }

        failing = false;
        // users records which picture owns each buffer, so the next write to it locks that
        // picture; number starts at 1.
        latest = users[write] = new DecodedTile(device, width, height, image, receivedAt, ++number);
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (stopping) return;
            // Offers after this are ignored and the worker returns at its next wake.
            stopping = true;
        }
        wake.Set();
        // The event is disposed only once the worker has stopped, since a worker still waiting
        // would use it.
        if (!thread.Join(JoinLimit)) log?.Invoke($"studio: the decoder for {device} did not stop within {JoinLimit.TotalSeconds:0} s");
        else wake.Dispose();
    }
}
