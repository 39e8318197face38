/*
 * Checks the video helpers against exact pixels: fitting a source into a box by aspect, the
 * compositor placing decoded pictures and placeholder cards into tiles of a BGRA canvas, and the
 * BGRA to NV12 conversion.
 */
using System.Runtime.InteropServices;
using LanmeRia.Core;
using LanmeRia.Host;

namespace LanmeRia.Tests;

public class CameraTests
{
    /// <summary>
    /// Worked example: 720x1280 in 1920x1080 is bound by height, so the width is 1080*720/1280 =
    /// 607.5, which becomes 608, and x = (1920-608)/2 = 656. For 1001x999 in 956x536 the width is
    /// about 537.1, which becomes 536, and x = (956-536)/2 = 210. Each size lands on the nearest
    /// even value.
    /// </summary>
    [Theory]
    [InlineData(1280, 720, 1920, 1080, 0, 0, 1920, 1080)]
    [InlineData(720, 1280, 1920, 1080, 656, 0, 608, 1080)]
    [InlineData(1001, 999, 956, 536, 210, 0, 536, 536)]
    public void FitRect_fits_by_aspect_centred_and_even(int w, int h, int boxW, int boxH, int x, int y, int fitW, int fitH)
    {
        var fit = CompositorGeometry.FitRect(w, h, boxW, boxH);
        Assert.Equal(new StudioRect(x, y, fitW, fitH), fit);
        Assert.All(new[] { fit.X, fit.Y, fit.W, fit.H }, value => Assert.Equal(0, value % 2));
    }

    [Fact]
    public void The_compositor_places_each_tile_and_the_card_where_no_picture_is()
    {
        const int width = 64, height = 32;
        StudioTile[] tiles = [new("a", new StudioRect(0, 0, 32, 32), TileFit.Fill), new("b", new StudioRect(32, 0, 32, 32), TileFit.Fill)];
        var picture = new byte[16 * 16 * 4];
        // Read as a little-endian uint in BGRA order, 0xFF00FF00 is opaque green.
        MemoryMarshal.Cast<byte, uint>(picture.AsSpan()).Fill(0xFF00FF00);
        // Only tile a gets a decoded picture. Tile b has none, so it must show the card.
        var fresh = new Dictionary<string, DecodedTile> { ["a"] = new("a", 16, 16, picture, TimeSpan.Zero, 1) };
        var canvas = new byte[width * height * 4];

        StudioCompositor.Compose(tiles, fresh, canvas, width, height);

        var pixels = MemoryMarshal.Cast<byte, uint>(canvas.AsSpan());
        var (r, g, b) = StudioGeometry.Background;
        Assert.Equal(0xFF000000u | (uint)r << 16 | (uint)g << 8 | b, pixels[0]);          // around the centred picture
        // Pixel (16,16) is the centre of tile a.
        Assert.Equal(0xFF00FF00u, pixels[16 * width + 16]);                                 // the picture, centred in its tile
        var card = 0xFF000000u | (uint)TileCard.Background.R << 16 | (uint)TileCard.Background.G << 8 | TileCard.Background.B;
        Assert.Equal(card, pixels[16 * width + 48]);                                        // b has no picture: its card
    }

    [Fact]
    public void Nv12_of_known_colours_is_bt601_limited_range()
    {
        const int width = 16, height = 2;
        var bgra = new byte[width * height * 4];
        var pixels = MemoryMarshal.Cast<byte, uint>(bgra.AsSpan());
        pixels[..8].Fill(0xFFFFFFFF);                  // white, left half of the top row
        pixels[8..16].Fill(0xFFFF0000);                // red, right half
        pixels[16..24].Fill(0xFFFFFFFF);
        pixels[24..].Fill(0xFFFF0000);
        // NV12 is a full-size Y plane (32 bytes here) followed by interleaved U,V pairs, one pair
        // per 2x2 block. Index 32 is the first block's pair, and index 40 is the fifth block's
        // pair, covering the red columns 8 and 9.
        var nv12 = new byte[width * height * 3 / 2];

        Nv12.FromBgra(bgra, width, height, nv12);

        // In limited range, white's Y is 235. Red's Y comes out near 81.5, hence the range 81 to
        // 82.
        Assert.Equal(235, nv12[0]);
        Assert.InRange(nv12[8], 81, 82);
        Assert.Equal((128, 128), (nv12[32], nv12[33]));          // white's U, V
        Assert.InRange(nv12[40], 89, 91);                        // red's U
        Assert.InRange(nv12[41], 239, 240);                      // red's V
    }
}
