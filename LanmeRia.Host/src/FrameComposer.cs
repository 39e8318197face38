using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LanmeRia.Core;
using PixelRect = LanmeRia.Core.StudioRect;

namespace LanmeRia.Host;

/// <summary>
/// Turns a delivered JPEG into the <b>1920x1080 NV12</b> frame the camera publishes, and decodes
/// JPEG tiles to BGRA. Decoding, scaling and pixel-format conversion go through Windows Imaging
/// Component.
/// </summary>
public sealed partial class FrameComposer : IDisposable
{
    /// <summary>The size of the published frame.</summary>
    public const int Width = FrameShareLayout.Width;
    public const int Height = FrameShareLayout.Height;
    public const int Nv12Bytes = Width * Height * 3 / 2;

    private Wic.IWICImagingFactory? factory;
    private byte[]? canvas;

    /// <summary>
    /// Composes the canvas: the image fitted into the frame with the remainder soft-filled,
    /// mirrored on request, then converted to NV12. <see langword="false"/> if the JPEG will not
    /// decode, which the pump counts rather than throws: a feed's bad frame must not stop its camera.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="nv12Out"/> is not exactly <see cref="Nv12Bytes"/> bytes.
    /// </exception>
    public bool Compose(ReadOnlySpan<byte> jpeg, string mount, bool mirror, Span<byte> nv12Out)
    {
        if (nv12Out.Length != Nv12Bytes)
            throw new ArgumentException($"an NV12 frame is {Nv12Bytes} bytes", nameof(nv12Out));
        if (jpeg.IsEmpty)
            return false;

        // One BGRA canvas, reused across frames.
        canvas ??= new byte[Width * Height * 4];
        // Fit writes only the fitted rect, so pixels outside it still hold the previous frame
        // until DrawSoftFill paints them. Width and Height are both even, as a Fit decode needs,
        // and 1920 is the multiple of 16 the NV12 conversion needs.
        if (!Decode(jpeg, TileFit.Fit, Width, Height, canvas, out var rect))
            return false;

        var pixels = MemoryMarshal.Cast<byte, uint>(canvas.AsSpan());
        // An image that fills the whole frame leaves no border to paint.
        if (rect != new PixelRect(0, 0, Width, Height))
            DrawSoftFill(pixels, Width, Height, rect);
        // Mirroring after the fill flips the border together with the image.
        if (mirror)
            Mirror(pixels, Width, Height);

        Nv12.FromBgra(canvas, Width, Height, nv12Out);
        return true;
    }

    private readonly uint[] fill = new uint[FillWidth * FillHeight];

    /// <summary>
    /// Decodes one tile into a caller's <c>width * height</c> BGRA buffer: fitted into it with the
    /// remainder soft-filled, or covering it, and mirrored on request. <see langword="false"/> if
    /// the JPEG is empty or will not decode.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="bgraOut"/> is not <c>width * height * 4</c> bytes, or a Fit tile has an odd
    /// dimension.
    /// </exception>
    public bool DecodeTile(ReadOnlySpan<byte> jpeg, int width, int height, TileFit fit, bool mirror, Span<byte> bgraOut)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        // Widened to long: a 40000x40000 tile is 6.4e9 bytes, past the range of an int.
        long bytes = (long)width * height * 4;
        if (bgraOut.Length != bytes)
            throw new ArgumentException($"a {width}x{height} tile is {bytes} bytes", nameof(bgraOut));
        // Cover tiles may have odd sizes; only Fit is held to even ones.
        if (fit == TileFit.Fit && (width % 2 != 0 || height % 2 != 0))
            throw new ArgumentException($"a Fit tile's width and height are even, not {width}x{height}", nameof(fit));
        if (jpeg.IsEmpty)
            return false;

        if (!Decode(jpeg, fit, width, height, bgraOut, out var rect))
            return false;
        var pixels = MemoryMarshal.Cast<byte, uint>(bgraOut);
        if (rect != new PixelRect(0, 0, width, height))
            DrawSoftFill(pixels, width, height, rect);
        if (mirror)
            Mirror(pixels, width, height);
        return true;
    }

    /// <summary>
    /// Decodes a JPEG into <paramref name="pixels"/>, a <c>width * height</c> BGRA buffer, either
    /// fitted into it or covering it. <paramref name="placed"/> is the rect the image landed in;
    /// <see langword="false"/> if the JPEG will not decode.
    /// </summary>
    private unsafe bool Decode(ReadOnlySpan<byte> jpeg, TileFit fit, int width, int height, Span<byte> pixels, out PixelRect placed)
    {
        // placed is zero on every false return.
        placed = PixelRect.Zero;
        int row = width * 4;
        // The factory is made once and kept until Dispose. It is made outside the try, so a
        // failure to create it propagates instead of returning false.
        Wic.IWICImagingFactory factory = this.factory ??= Wic.CreateFactory();
        Wic.IWICStream? stream = null;
        Wic.IWICBitmapDecoder? decoder = null;
        Wic.IWICBitmapFrameDecode? frame = null;
        Wic.IWICBitmapScaler? scaler = null;
        Wic.IWICFormatConverter? converter = null;
        // Both buffers stay pinned until the COM objects are released. WIC reads the JPEG through
        // the raw pointer up to CopyPixels and writes through the pixel pointer.
        fixed (byte* jpegPointer = jpeg)
        fixed (byte* pixelsPointer = pixels)
        {
            // One place for the HRESULT: a COM failure on a corrupt JPEG reads as "does not decode"
            // rather than the send pump's thread dying.
            try
            {
                stream = factory.CreateStream();
                stream.InitializeFromMemory((nint)jpegPointer, (uint)jpeg.Length);
                var format = Wic.ContainerFormatJpeg;
                decoder = factory.CreateDecoder(ref format, 0);
                decoder.Initialize(stream, Wic.DecodeMetadataCacheOnDemand);
                frame = decoder.GetFrame(0);
                frame.GetSize(out uint fw, out uint fh);
                // The 4096 cap bounds the decode whatever size the header claims; a zero-sized
                // frame has nothing to scale.
                if (fw == 0 || fh == 0 || fw > 4096 || fh > 4096)
                    return false;

                int sw, sh;
                Wic.Rect rect;
                byte* tile;
                if (fit == TileFit.Fit)
                {
                    // Fit: the whole image scaled into its aspect rect, placed inside the tile.
                    var fitted = CompositorGeometry.FitRect((int)fw, (int)fh, width, height);
                    (sw, sh) = (fitted.W, fitted.H);
                    rect = new Wic.Rect { X = 0, Y = 0, Width = fitted.W, Height = fitted.H };
                    // tile points at the fitted rect's top-left, so CopyPixels writes with the
                    // buffer's full row stride and leaves the border untouched.
                    tile = pixelsPointer + fitted.Y * row + fitted.X * 4;
                    placed = fitted;
                }
                else
                {
                    // Cover: not WIC's floor, which is one pixel less than covering — a surface the
                    // send pump's encoder then dimensioned 255x66 for a 256x67 tile.
                    double scale = Math.Max((double)width / fw, (double)height / fh);
                    // Example: a 1920x1080 JPEG into a 256x67 tile scales by max(0.1333, 0.0620) =
                    // 0.1333 to 256x144, and the crop rect is x 0, y 38, 256x67. Max keeps the
                    // scaled size at least the tile's, so the crop stays inside it.
                    sw = Math.Max(width, (int)Math.Round(fw * scale, MidpointRounding.AwayFromZero));
                    sh = Math.Max(height, (int)Math.Round(fh * scale, MidpointRounding.AwayFromZero));
                    rect = new Wic.Rect { X = (sw - width) / 2, Y = (sh - height) / 2, Width = width, Height = height };
                    tile = pixelsPointer;
                    placed = new PixelRect(0, 0, width, height);
                }

                Wic.IWICBitmapSource source = frame;
                // An image already at its target size goes to the converter unscaled.
                if (sw != fw || sh != fh)
                {
                    // Fant only where the reduction is more than 2:1.
                    scaler = factory.CreateBitmapScaler();
                    // For example, 1920 wide to 640 uses Fant, and 1920 to 1280 uses linear.
                    scaler.Initialize(frame, (uint)sw, (uint)sh, sw * 2 < fw ? Wic.InterpolationFant : Wic.InterpolationLinear);
                    source = scaler;
                }

                converter = factory.CreateFormatConverter();
                var target = Wic.PixelFormat32bppBGRA;
                converter.Initialize(source, ref target, 0, 0, 0, 0);
                // The size counts the last row as rect.Width * 4, not a full stride. With a Fit
                // rect offset to the right, a full last stride would reach past the end of the
                // buffer.
                converter.CopyPixels(ref rect, row, (uint)(row * (rect.Height - 1) + rect.Width * 4), (nint)tile);
                return true;
            }
            catch (COMException)
            {
                // The Fit branch may already have set placed before the failure.
                placed = PixelRect.Zero;
                return false;
            }
            finally
            {
                // Released in reverse order of creation; any of these is still null after an early
                // failure.
                Release(converter);
                Release(scaler);
                Release(frame);
                Release(decoder);
                Release(stream);
            }
        }
    }

    private static void Release(object? com)
    {
        if (com is not null)
            Marshal.ReleaseComObject(com);
    }

    /// <summary>One sample's source index and its weight of the higher one, 0..256.</summary>
    private static void Sample(int i, int outSize, int inSize, out int index, out int weight)
    {
        // Maps pixel centres between the two sizes. Example: i 1, inSize 8, outSize 4 gives f 2.5,
        // index 2, weight 128. Positions at or before the first centre clamp to index 0 with no
        // weight.
        double f = (i + 0.5) * inSize / outSize - 0.5;
        if (f <= 0)
        {
            (index, weight) = (0, 0);
            return;
        }
        index = Math.Min((int)f, inSize - 1);
        weight = (int)((f - index) * 256);
    }

    /// <summary>The four samples' bilinear blend, 8 bits a channel: <c>keep/256</c> scales each
    /// colour channel, and alpha stays opaque.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Blend(uint a, uint b, uint c, uint d, int wx, int wy, int keep)
    {
        // Alpha is opaque whatever the inputs; only the three colour bytes are blended.
        uint p = 0xFF000000;
        for (int shift = 0; shift < 24; shift += 8)
        {
            uint channel = a >> shift & 0xFF, right = b >> shift & 0xFF, below = c >> shift & 0xFF, diagonal = d >> shift & 0xFF;
            int top = (int)channel * (256 - wx) + (int)right * wx;
            int bottom = (int)below * (256 - wx) + (int)diagonal * wx;
            // Both weights are out of 256, so the two passes scale by 65536, and 0x8000 rounds
            // before the shift. The largest sum, 255 * 65536, fits in an int.
            int value = (top * (256 - wy) + bottom * wy + 0x8000) >> 16;
            // keep 256 leaves the channel as it is; 128 halves it.
            p |= (uint)((value * keep + 128) >> 8) << shift;
        }
        return p;
    }

    /// <summary>Horizontally, in place.</summary>
    private static void Mirror(Span<uint> pixels, int width, int height)
    {
        for (int y = 0; y < height; y++)
            pixels.Slice(y * width, width).Reverse();
    }

    public void Dispose()
    {
        // A later Decode creates a new factory, because the field is assigned with ??=.
        if (factory is not null)
            Marshal.ReleaseComObject(factory);
        factory = null;
    }
}
