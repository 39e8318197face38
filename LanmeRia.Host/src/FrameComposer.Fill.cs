using LanmeRia.Core;
using PixelRect = LanmeRia.Core.StudioRect;

namespace LanmeRia.Host;

public sealed partial class FrameComposer
{
    /// <summary>The soft fill's small copy of the image: 64x36, the <see cref="fill"/> buffer.</summary>
    private const int FillWidth = 64, FillHeight = 36;

    /// <summary>How much of each colour the fill keeps, out of 256: a darkened copy.</summary>
    private const int FillKeep = 112;

    /// <summary>
    /// Paints the area around <paramref name="placed"/> with a blurred, darkened copy of the image in it: the image
    /// shrunk into <see cref="fill"/>, then drawn back up bilinearly over the whole frame, outside the rect.
    /// </summary>
    private void DrawSoftFill(Span<uint> pixels, int width, int height, PixelRect placed)
    {
        if (placed.W <= 0 || placed.H <= 0) return;
        for (int fy = 0; fy < FillHeight; fy++)
        {
            Sample(fy, FillHeight, placed.H, out int iy, out int wy);
            int below = Math.Min(iy + 1, placed.H - 1);
            for (int fx = 0; fx < FillWidth; fx++)
            {
                Sample(fx, FillWidth, placed.W, out int ix, out int wx);
                int right = Math.Min(ix + 1, placed.W - 1);
                int top = (placed.Y + iy) * width + placed.X, bottom = (placed.Y + below) * width + placed.X;
                fill[fy * FillWidth + fx] = Blend(pixels[top + ix], pixels[top + right], pixels[bottom + ix], pixels[bottom + right], wx, wy, 256);
            }
        }

        for (int y = 0; y < height; y++)
        {
            Sample(y, height, FillHeight, out int sy, out int wy);
            int up = sy * FillWidth, down = Math.Min(sy + 1, FillHeight - 1) * FillWidth;
            bool beside = y >= placed.Y && y < placed.Y + placed.H;
            for (int x = 0; x < width; x++)
            {
                // Rows through the image are painted only left and right of it.
                if (beside && x == placed.X) { x = placed.X + placed.W - 1; continue; }
                Sample(x, width, FillWidth, out int sx, out int wx);
                int next = Math.Min(sx + 1, FillWidth - 1);
                pixels[y * width + x] = Blend(fill[up + sx], fill[up + next], fill[down + sx], fill[down + next], wx, wy, FillKeep);
            }
        }
    }
}

/// <summary>Where a picture lands in its box.</summary>
public static class CompositorGeometry
{
    /// <summary>
    /// The image fitted into the box by its aspect, centred, with even width, height and offsets: a Fit decode and
    /// NV12 need even sizes.
    /// </summary>
    public static PixelRect FitRect(int imageWidth, int imageHeight, int boxWidth, int boxHeight)
    {
        double scale = Math.Min((double)boxWidth / imageWidth, (double)boxHeight / imageHeight);
        int w = Math.Clamp((int)Math.Round(imageWidth * scale) & ~1, 2, boxWidth & ~1);
        int h = Math.Clamp((int)Math.Round(imageHeight * scale) & ~1, 2, boxHeight & ~1);
        return new PixelRect((boxWidth - w) / 2 & ~1, (boxHeight - h) / 2 & ~1, w, h);
    }
}
