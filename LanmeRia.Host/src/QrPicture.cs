using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>
/// The pairing screen's QR code, drawn as a picture: dark modules on white, with the "quiet
/// zone" margin the spec requires (a code at the edge of its own picture can't be read).
/// </summary>
internal static class QrPicture
{
    /// <summary>How big the code is drawn on screen, in device-independent pixels.</summary>
    public const double TargetDips = 150;

    /// <summary>The colour of a dark module, in the bitmap's blue, green, red order.</summary>
    private static readonly (byte Blue, byte Green, byte Red) Ink = (31, 24, 22);

    /// <summary>The code as an image: a square 1-pixel-per-module bitmap, to be shown scaled with
    /// nearest-neighbour interpolation so every module keeps its edge however many screen pixels
    /// that edge is drawn with.</summary>
    public static BitmapSource Draw(QrMatrix qr)
    {
        // The quiet zone is part of the picture, so the bitmap spans the whole side including the
        // margin, not just the modules.
        int side = qr.SideWithQuietZone;

        byte[] pixels = new byte[side * side * 4];
        for (int y = 0; y < side; y++)
        {
            for (int x = 0; x < side; x++)
            {
                int i = (y * side + x) * 4;
                // Picture coordinates start at the outer margin; shifting by four puts the first
                // module four pixels in, so the indexer is asked about margin positions too and
                // must answer them as light.
                bool dark = qr[x - QrMatrix.QuietZone, y - QrMatrix.QuietZone];
                pixels[i + 0] = dark ? Ink.Blue : (byte)255;
                pixels[i + 1] = dark ? Ink.Green : (byte)255;
                pixels[i + 2] = dark ? Ink.Red : (byte)255;
                // Bgr32 ignores the fourth byte, but it stays filled so each pixel is four bytes
                // wide and the stride of side * 4 matches.
                pixels[i + 3] = 255;
            }
        }

        BitmapSource image = BitmapSource.Create(
            side, side, 96, 96, PixelFormats.Bgr32, null, pixels, side * 4);
        image.Freeze(); // the window draws this from its own thread
        return image;
    }

    /// <summary>How many <em>device-independent</em> pixels across the drawn code is at this
    /// screen's scale — the value to give the image rather than a module count
    /// (<see cref="QrMatrix.PixelsPerModule"/>).</summary>
    public static double Dips(QrMatrix qr, double pixelsPerDip)
    {
        // A zero or negative scale would divide by zero or flip the size, so it falls back to 1,
        // the scale at 96 dpi.
        double scale = pixelsPerDip > 0 ? pixelsPerDip : 1;
        int perModule = QrMatrix.PixelsPerModule(qr.SideWithQuietZone, TargetDips, scale);
        // The result is a whole number of physical pixels per module divided back by the scale; at
        // a scale of 1.5 with 3 pixels per module, 33 sides give 99 pixels, drawn as 66 DIPs.
        return qr.SideWithQuietZone * perModule / scale;
    }
}
