using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LanmeRia.Host;

/// <summary>
/// The tile a display shows while no phone is connected: a grey line of text,
/// centred on a dark background.
///
/// Rendered on an STA thread of its own, as WPF text needs one; the caller of
/// Bgra may be on any thread.
/// </summary>
internal static class TileCard
{
    /// <summary>The card's background colour.</summary>
    public static readonly (byte R, byte G, byte B) Background = (0x1C, 0x1E, 0x22);

    public const string Text = "Phone not connected";

    /// <summary>Greyscale of the text.</summary>
    public const double Grey = 0.82;

    // 56 on a 1920-wide tile, scaled with the width and never under 20.
    private const double FullSize = 56, FullWidth = 1920;
    /// <summary>
    /// On a 960-wide tile this gives 28; under about 686 pixels of width the floor of 20 applies.
    /// </summary>
    public static double PointSize(int tileWidth) => Math.Max(20, FullSize * tileWidth / FullWidth);

    private static readonly ConcurrentDictionary<(int Width, int Height), Lazy<byte[]>> Cards = new();

    /// <summary>
    /// The card, BGRA with straight alpha, top row first. Cached per size: the
    /// answer does not change while no phone is connected. A caller of this
    /// method gets the bytes themselves, not a buffer to give back.
    /// </summary>
    public static byte[] Bgra(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        // Lazy makes one render per size even if callers race; a losing GetOrAdd factory only
        // makes a Lazy that is never run.
        Lazy<byte[]> once = Cards.GetOrAdd((width, height), size => new Lazy<byte[]>(() => RenderOnSta(size.Width, size.Height)));
        try
        {
            return once.Value;
        }
        catch
        {
            // A failed render stays failed for as long as it sits in the cache.
            // A later caller tries again.
            Cards.TryRemove(new KeyValuePair<(int, int), Lazy<byte[]>>((width, height), once));
            throw;
        }
    }

    private static byte[] RenderOnSta(int width, int height)
    {
        byte[]? pixels = null;
        ExceptionDispatchInfo? failure = null;
        var thread = new Thread(() =>
        {
            try { pixels = Render(width, height); }
            catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
            finally { Dispatcher.CurrentDispatcher.InvokeShutdown(); }
        })
        { IsBackground = true, Name = "LanmeRia Studio card" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The caller blocks until the STA thread finishes, so pixels and failure are read only
        // after they are set.
        thread.Join();
        // Rethrows on the caller's thread with the original stack trace.
        failure?.Throw();
        return pixels!;
    }

    private static byte[] Render(int width, int height)
    {
        var visual = new CardVisual();
        using (DrawingContext draw = visual.RenderOpen())
        {
            // An opaque background, so the premultiplied pixels are the
            // straight ones.
            draw.DrawRectangle(Brush(Background.R, Background.G, Background.B), null, new Rect(0, 0, width, height));

            var ink = (byte)Math.Round(Grey * 255);
            var text = new FormattedText(Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), PointSize(width), Brush(ink, ink, ink), 1);

            // Centred on the ink, not on the layout box: a FormattedText's
            // position is its line box's, which reserves room below the
            // baseline for descenders this text does not have, and an origin
            // centred on that box sits the ink a few pixels high.
            Rect ink_ = text.BuildGeometry(new Point(0, 0)).Bounds;
            draw.DrawText(text, new Point((width - ink_.Width) / 2 - ink_.X, (height - ink_.Height) / 2 - ink_.Y));
        }

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Copied without unpremultiplying, since every pixel is opaque over the background.
        var premultiplied = new byte[width * height * 4];
        bitmap.CopyPixels(premultiplied, width * 4, 0);
        return premultiplied;
    }

    private static SolidColorBrush Brush(byte r, byte g, byte bl)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, bl));
        brush.Freeze();
        return brush;
    }

    /// <summary>Greyscale text, as a bitmap has no subpixel layout.</summary>
    private sealed class CardVisual : DrawingVisual
    {
        /// <summary>
        /// Grayscale text stays correct however the pixels are later scaled or placed.
        /// </summary>
        public CardVisual() => VisualTextRenderingMode = TextRenderingMode.Grayscale;
    }
}
