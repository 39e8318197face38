using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>The Studio's program: the seated phones' tiles composed into one picture for LanmeRia Camera.</summary>
/// <remarks>
/// Frames arrive from the receiver and are copied, inside the handler, to one <see cref="TileDecoder"/> per seated
/// device, sized to its tile in the view. While the view is active with more than one seat, the feed's thread
/// composes the fresh tiles into 1920x1080, keeps a 960x540 snapshot for the Studio window, converts to NV12 and
/// writes it to the section when the guard allows and the section is watched. <see cref="CameraFeed"/> pauses
/// meanwhile.
/// </remarks>
public sealed class ProgramFeed : IDisposable
{
    private const int Width = StudioGeometry.CanvasWidth, Height = StudioGeometry.CanvasHeight, SnapshotWidth = Width / 2, SnapshotHeight = Height / 2;
    private const int ThumbWidth = 640, ThumbHeight = 360;

    /// <summary>One turn a frame at 30 frames a second; a turn that takes longer is an overrun.</summary>
    private static readonly TimeSpan Turn = TimeSpan.FromMilliseconds(1000.0 / 30);

    /// <summary>How long to wait between looks while the program is not active.</summary>
    private static readonly TimeSpan Look = TimeSpan.FromSeconds(1);

    private readonly FrameReceiver frames;
    private readonly Func<StudioView> view;
    private readonly Func<bool> mirror;
    private readonly FrameShareWriter writer;
    private readonly CameraSectionGuard guard;
    private readonly Func<bool> watched;
    private readonly Action<string>? log;
    private readonly Lock gate = new();
    private readonly AutoResetEvent wake = new(false);
    private readonly Thread thread;
    private readonly Dictionary<string, TileDecoder> tiles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TileDecoder> thumbs = new(StringComparer.Ordinal);
    private readonly StudioInputs<DecodedTile> inputs = new();
    private readonly byte[] canvas = new byte[Width * Height * 4];
    private readonly byte[] nv12 = new byte[Width * Height * 3 / 2];
    private volatile ProgramSnapshot? snapshot;
    private volatile bool active, wantThumbnails, stopping;
    private long composed, written, overruns;
    private bool started, disposed;

    public ProgramFeed(FrameReceiver frames, Func<StudioView> view, Func<bool> mirror, FrameShareWriter writer,
        CameraSectionGuard guard, Func<bool> watched, Action<string>? log)
    {
        (this.frames, this.view, this.mirror, this.writer, this.guard, this.watched, this.log) =
            (frames, view, mirror, writer, guard, watched, log);
        thread = new Thread(Run) { IsBackground = true, Name = "LanmeRia Studio program" };
    }

    /// <summary>Whether the program is what the camera shows; the single-phone feed pauses while it is.</summary>
    public bool Active => active;

    /// <summary>Programs composed, written to the section, and turns that took longer than a frame.</summary>
    public long Composed => Interlocked.Read(ref composed);
    public long Written => Interlocked.Read(ref written);
    public long Overruns => Interlocked.Read(ref overruns);

    public void Start()
    {
        lock (gate)
        {
            if (started) return;
            started = true;
        }
        frames.Frame += OnFrame;
        thread.Start();
    }

    /// <summary>The newest 960x540 program picture, or null while the program is not active.</summary>
    public ProgramSnapshot? TakeSnapshot() => active ? snapshot : null;

    /// <summary>Whether the Studio window wants every joined device's thumbnail decoded.</summary>
    public void WantThumbnails(bool want)
    {
        wantThumbnails = want;
        if (!want) lock (gate) Drop(thumbs);
    }

    /// <summary>The device's newest thumbnail, while thumbnails are wanted.</summary>
    public DecodedTile? Thumbnail(string device)
    {
        lock (gate) return thumbs.TryGetValue(device, out var decoder) ? decoder.Latest : null;
    }

    /// <summary>A new desk: what the old one held is dropped.</summary>
    public void SeatsChanged(int before, int after)
    {
        lock (gate)
        {
            Drop(tiles);
            inputs.Reset();
            snapshot = null;
        }
        wake.Set();
    }

    private void OnFrame(ReceivedFrame frame)
    {
        if (frame.Jpeg.IsEmpty) return;
        var now = view();
        var receivedAt = Stopwatch.GetElapsedTime(0, frame.ArrivalTicks);
        var wanted = wantThumbnails;
        var program = now.Active && now.Seats > 1 && (wanted || watched());
        lock (gate)
        {
            if (disposed) return;
            if (program && now.Tiles.FirstOrDefault(tile => tile.Device == frame.Device) is { } tile)
            {
                // A Fit decode needs even sizes; the compositor centres the picture in its tile.
                var (width, height) = tile.Fit == TileFit.Fit ? (tile.Rect.W & ~1, tile.Rect.H & ~1) : (tile.Rect.W, tile.Rect.H);
                if (width > 0 && height > 0)
                    Decoder(tiles, frame.Device).Offer(frame.Jpeg.Span, width, height, tile.Fit, mirror(), receivedAt);
            }
            if (wanted && now.Devices.Contains(frame.Device))
                Decoder(thumbs, frame.Device).Offer(frame.Jpeg.Span, ThumbWidth, ThumbHeight, TileFit.Fit, mirror(), receivedAt);
        }
        wake.Set();
    }

    private TileDecoder Decoder(Dictionary<string, TileDecoder> decoders, string device)
    {
        if (!decoders.TryGetValue(device, out var decoder))
            decoders[device] = decoder = new TileDecoder(device, log);
        return decoder;
    }

    private void Run()
    {
        while (!stopping)
        {
            wake.WaitOne(active ? Turn : Look);
            if (stopping) break;

            var now = view();
            var turn = Stopwatch.GetTimestamp();
            active = now.Active && now.Seats > 1;
            (IReadOnlyDictionary<string, DecodedTile> Fresh, TimeSpan NewestFrame)? changed;
            lock (gate)
            {
                var seated = now.Tiles.Select(tile => tile.Device).ToHashSet(StringComparer.Ordinal);
                foreach (var gone in tiles.Keys.Where(device => !active || !seated.Contains(device)).ToList())
                {
                    tiles[gone].Dispose();
                    tiles.Remove(gone);
                }
                if (!active) continue;
                foreach (var (device, decoder) in tiles)
                    if (decoder.Latest is { } picture) inputs.Store(picture, device, picture.ReceivedAt);
                inputs.Keep(seated);
                changed = inputs.TakeChanged(now.Scene, Stopwatch.GetElapsedTime(0));
            }
            if (changed is not { } fresh) continue;

            try
            {
                StudioCompositor.Compose(now.Tiles, fresh.Fresh, canvas, Width, Height);
                var number = Interlocked.Increment(ref composed);
                snapshot = new ProgramSnapshot(Half(canvas), SnapshotWidth, SnapshotHeight, number);
                if (watched() && guard.MayWrite())
                {
                    Nv12.FromBgra(canvas, Width, Height, nv12);
                    writer.Write(nv12);
                    Interlocked.Increment(ref written);
                }
            }
            catch (Exception ex)
            {
                // A failure costs one program frame only; the loop keeps running.
                log?.Invoke($"studio: a program frame failed: {ex}");
            }
            if (Stopwatch.GetElapsedTime(turn) > Turn) Interlocked.Increment(ref overruns);
        }
    }

    /// <summary>Every second pixel of every second row: the 960x540 snapshot.</summary>
    private static byte[] Half(byte[] bgra)
    {
        var half = new byte[SnapshotWidth * SnapshotHeight * 4];
        var from = MemoryMarshal.Cast<byte, uint>(bgra.AsSpan());
        var to = MemoryMarshal.Cast<byte, uint>(half.AsSpan());
        for (int y = 0; y < SnapshotHeight; y++)
            for (int x = 0; x < SnapshotWidth; x++)
                to[y * SnapshotWidth + x] = from[y * 2 * Width + x * 2];
        return half;
    }

    private static void Drop(Dictionary<string, TileDecoder> decoders)
    {
        foreach (var decoder in decoders.Values) decoder.Dispose();
        decoders.Clear();
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        frames.Frame -= OnFrame;
        stopping = true;
        wake.Set();
        // The thread is joined before the decoders and the event go, because the loop uses both.
        if (thread.IsAlive) thread.Join();
        lock (gate)
        {
            Drop(tiles);
            Drop(thumbs);
        }
        wake.Dispose();
    }
}
