// Stand-in (net10.0 only) for the Host's TileCard, whose text needs WPF: the card's background
// colour without the text, so StudioCompositor compiles and runs off Windows.
using System.Runtime.InteropServices;

namespace LanmeRia.Host;

internal static class TileCard
{
    /// <summary>The card's background colour.</summary>
    public static readonly (byte R, byte G, byte B) Background = (0x1C, 0x1E, 0x22);

    /// <summary>A <c>width * height</c> BGRA card: the background alone.</summary>
    public static byte[] Bgra(int width, int height)
    {
        var card = new byte[width * height * 4];
        MemoryMarshal.Cast<byte, uint>(card.AsSpan()).Fill(0xFF000000u | (uint)Background.R << 16 | (uint)Background.G << 8 | Background.B);
        return card;
    }
}
