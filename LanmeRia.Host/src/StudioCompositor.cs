using System.Runtime.InteropServices;
using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>Composes a studio canvas into BGRA bytes.</summary>
public static class StudioCompositor
{
    /// <summary>The canvas background as one opaque pixel, in little-endian B,G,R,A order.</summary>
    private static readonly uint Backdrop = 0xFF000000u
        | ((uint)StudioGeometry.Background.R << 16)
        | ((uint)StudioGeometry.Background.G << 8)
        | StudioGeometry.Background.B;

    /// <param name="tiles">The tiles to draw. A device with no decoded picture is drawn as its card.</param>
    public static void Compose(
        IReadOnlyList<StudioTile> tiles,
        IReadOnlyDictionary<string, DecodedTile> fresh,
        Span<byte> canvasBgra,
        int canvasWidth = StudioGeometry.CanvasWidth,
        int canvasHeight = StudioGeometry.CanvasHeight)
    {
        // The buffer must be exactly width*height*4 bytes. For example, 1920x1080 needs 8294400.
        // The product is done in long so large sizes can't overflow int.
        ArgumentNullException.ThrowIfNull(tiles);
        ArgumentNullException.ThrowIfNull(fresh);
        ArgumentOutOfRangeException.ThrowIfLessThan(canvasWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(canvasHeight, 1);
        long expected = (long)canvasWidth * canvasHeight * 4;
        if (canvasBgra.Length != expected)
            throw new ArgumentException(
                $"a {canvasWidth}x{canvasHeight} canvas is {expected} bytes", nameof(canvasBgra));

        // Each uint is one BGRA pixel. Backdrop is built as 0xAARRGGBB, which lies in memory as B,G,R,A
        // on little-endian.
        var canvas = MemoryMarshal.Cast<byte, uint>(canvasBgra);
        canvas.Fill(Backdrop);

        foreach (var tile in tiles)
        {
            if (tile.Device is not { } device) continue;
            var rect = tile.Rect;
            if (fresh.TryGetValue(device, out var frame))
            {
                // Locking the frame keeps its bytes from being swapped while they are being
                // copied.
                lock (frame)
                {
                    Blit(MemoryMarshal.Cast<byte, uint>(frame.Bgra),
                         frame.Width, frame.Height, canvas, canvasWidth, canvasHeight, rect);
                }
                continue;
            }
            // No picture for this device: draw its card.
            if (rect.W <= 0 || rect.H <= 0) continue;                 // can cover no pixel
            var card = TileCard.Bgra(rect.W, rect.H);
            Blit(MemoryMarshal.Cast<byte, uint>(card),
                 rect.W, rect.H, canvas, canvasWidth, canvasHeight, rect);
        }
    }

    /// <summary>Centres an image in its tile and clips it to the tile and the canvas.</summary>
    private static void Blit(
        ReadOnlySpan<uint> image, int width, int height,
        Span<uint> canvas, int canvasWidth, int canvasHeight, StudioRect rect)
    {
        // Centring can give a negative offset when the image is larger than the tile. For example,
        // a 640-wide image in a 480-wide tile at X=0 starts at -80, and clipping crops 80 from
        // each side.
        int left = rect.X + (rect.W - width) / 2;
        int top = rect.Y + (rect.H - height) / 2;

        // Clip to both the tile and the canvas.
        int from = Math.Max(Math.Max(rect.X, 0), left);
        int to = Math.Min(Math.Min(rect.X + rect.W, canvasWidth), left + width);
        int upper = Math.Max(Math.Max(rect.Y, 0), top);
        int lower = Math.Min(Math.Min(rect.Y + rect.H, canvasHeight), top + height);
        // The image misses the tile or the canvas entirely, so nothing is copied.
        if (from >= to || upper >= lower) return;
        int run = to - from;
        // Each row is copied as one span. The source index is shifted by top and left so the
        // clipped region lines up with the canvas.
        for (int y = upper; y < lower; y++)
            image.Slice((y - top) * width + (from - left), run)
                  .CopyTo(canvas.Slice(y * canvasWidth + from, run));
    }
}
