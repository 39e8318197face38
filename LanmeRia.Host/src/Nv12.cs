using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LanmeRia.Host;

/// <summary>
/// BGRA to NV12 in BT.601 limited range: the Y plane, then interleaved U,V, each chroma sample
/// from a 2x2 block. Vectorised sixteen pixels at a time.
/// </summary>
internal static class Nv12
{
    /// <summary>
    /// Converts a <paramref name="width"/> x <paramref name="height"/> BGRA frame. The width must
    /// be a multiple of 16 and the height even.
    /// </summary>
    public static void FromBgra(ReadOnlySpan<byte> bgra, int width, int height, Span<byte> nv12)
    {
        // The inner loop takes 16 pixels with no tail, and rows go in pairs for chroma.
        if (width % 16 != 0 || height % 2 != 0)
            throw new ArgumentException("width must be a multiple of 16 and height even");
        // For 1920x1080 this is 8,294,400 BGRA bytes in, and 2,073,600 Y plus 1,036,800 UV =
        // 3,110,400 bytes out.
        if (bgra.Length < width * height * 4 || nv12.Length < width * height * 3 / 2)
            throw new ArgumentException("buffers too small");

        ReadOnlySpan<uint> pixels = MemoryMarshal.Cast<byte, uint>(bgra);
        Span<byte> luma = nv12[..(width * height)];
        Span<byte> chroma = nv12[(width * height)..];
        var mask = Vector128.Create(0xFFu);

        for (int y = 0; y < height; y += 2)
        {
            ReadOnlySpan<uint> top = pixels.Slice(y * width, width);
            ReadOnlySpan<uint> bottom = pixels.Slice((y + 1) * width, width);
            Span<byte> lumaTop = luma.Slice(y * width, width);
            Span<byte> lumaBottom = luma.Slice((y + 1) * width, width);
            // One UV row serves two image rows and is width bytes long: width/2 U,V pairs.
            Span<byte> uv = chroma.Slice(y / 2 * width, width);

            for (int x = 0; x < width; x += 16)
            {
                Luma16(top.Slice(x), lumaTop.Slice(x), mask);
                Luma16(bottom.Slice(x), lumaBottom.Slice(x), mask);
                Chroma16(top.Slice(x), bottom.Slice(x), uv.Slice(x), mask);
            }
        }
    }

    /// <summary>
    /// Luma is a weighted sum of one pixel's channels: no cross-lane step, so the vector is just the
    /// scalar maths four pixels wide — the loads, and the 8 bits a byte narrow to.
    /// </summary>
    private static void Luma16(ReadOnlySpan<uint> pixels, Span<byte> output, Vector128<uint> mask)
    {
        var v0 = Luma4(Vector128.Create<uint>(pixels), mask);
        var v1 = Luma4(Vector128.Create<uint>(pixels.Slice(4)), mask);
        var v2 = Luma4(Vector128.Create<uint>(pixels.Slice(8)), mask);
        var v3 = Luma4(Vector128.Create<uint>(pixels.Slice(12)), mask);
        // Narrowing truncates, but every Y lies in 16..235.
        var packed = Vector128.Narrow(Vector128.Narrow(v0, v1), Vector128.Narrow(v2, v3));
        packed.CopyTo(output);
    }

    /// <summary>Four pixels' Y.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<uint> Luma4(Vector128<uint> p, Vector128<uint> mask)
    {
        var blue = p & mask;
        var green = (p >> 8) & mask;
        var red = (p >> 16) & mask;
        // Black gives (0 + 128) >> 8 + 16 = 16, and white gives (220 * 255 + 128) >> 8 + 16 = 235.
        return ((red * 66 + green * 129 + blue * 25 + Vector128.Create(128u)) >> 8) + Vector128.Create(16u);
    }

    /// <summary>
    /// Sixteen pixels across two rows to eight interleaved U,V pairs.
    /// </summary>
    private static void Chroma16(ReadOnlySpan<uint> top, ReadOnlySpan<uint> bottom, Span<byte> output, Vector128<uint> mask)
    {
        var low = Chroma4(top, bottom, 0, mask);
        var high = Chroma4(top, bottom, 8, mask);
        // Each lane holds U | V << 8 within 16 bits, so narrowing to 16 bits keeps both bytes.
        // Little-endian order lays them out U then V: eight pairs, sixteen bytes.
        Vector128.Narrow(low.AsInt32(), high.AsInt32()).AsByte().CopyTo(output);
    }

    /// <summary>
    /// Four chroma samples from eight pixels across two rows, one per 32-bit lane: U in the low
    /// byte, V above it (NV12's interleaved order).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<int> Chroma4(ReadOnlySpan<uint> top, ReadOnlySpan<uint> bottom, int at, Vector128<uint> mask)
    {
        var (blue, green, red) = Sums(
            Vector128.Create<uint>(top.Slice(at)), Vector128.Create<uint>(bottom.Slice(at)),
            Vector128.Create<uint>(top.Slice(at + 4)), Vector128.Create<uint>(bottom.Slice(at + 4)), mask);
        // The sums are of four samples, so >> 10 divides out both the 4 and the coefficients'
        // 256; 512 rounds.
        var bias = Vector128.Create(512);
        // Example: an all-blue block sums to 1020, so U = (112 * 1020 + 512) >> 10 + 128 = 240.
        // The sums are signed, hence the arithmetic shift. U and V stay in 16..240, so V shifted
        // by 8 never overlaps U.
        var u = Vector128.ShiftRightArithmetic(red * -38 - green * 74 + blue * 112 + bias, 10) + Vector128.Create(128);
        var v = Vector128.ShiftRightArithmetic(red * 112 - green * 94 - blue * 18 + bias, 10) + Vector128.Create(128);
        return u | (v << 8);
    }

    /// <summary>
    /// Four 2x2 blocks' blue, green and red sums, one 32-bit lane each: up to 1020.
    /// </summary>
    private static (Vector128<int> Blue, Vector128<int> Green, Vector128<int> Red) Sums(
        Vector128<uint> top0, Vector128<uint> bottom0, Vector128<uint> top1, Vector128<uint> bottom1, Vector128<uint> mask)
    {
        Vector128<int> Channel(int shift)
        {
            // Each lane is one column's top plus bottom, at most 510.
            var x = (top0 >> shift & mask) + (bottom0 >> shift & mask);
            var y = (top1 >> shift & mask) + (bottom1 >> shift & mask);
            // Neighbouring columns into the lower and upper halves, so one add sums each pair.
            var a = Vector128.Shuffle(x, Vector128.Create(0u, 2, 1, 3));
            var b = Vector128.Shuffle(y, Vector128.Create(0u, 2, 1, 3));
            return Vector128.Create(
                Vector128.GetLower(a) + Vector128.GetUpper(a),
                Vector128.GetLower(b) + Vector128.GetUpper(b)).AsInt32();
        }
        return (Channel(0), Channel(8), Channel(16));
    }
}
