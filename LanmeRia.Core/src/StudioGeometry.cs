using System.Runtime.CompilerServices;

namespace LanmeRia.Core;

/// <summary>One device's rectangle on the studio canvas.</summary>
public sealed record StudioTile(string Device, StudioRect Rect, TileFit Fit);

/// <summary>
/// The studio's arrangement, computed. One canvas, one native resolution: every tile's place is
/// worked out here from the scene.
/// </summary>
public static class StudioGeometry
{
    public const int CanvasWidth = 1920;
    public const int CanvasHeight = 1080;
    public const int Gap = 8;
    public const int PipInset = 32;
    public const int StripSlots = 3;

    public const double PipWidthFraction = 0.3;
    public const double StripWidthFraction = 0.25;

    /// <summary>
    /// The picture backdrop (dark slate, #16181F): what the canvas is filled with before any
    /// tile draws, and what shows where nothing does.
    /// </summary>
    public static readonly (byte R, byte G, byte B) Background = (22, 24, 31);

    /// <summary>
    /// Where every tile lies on the canvas. A cut camera, or a single camera, fills the whole
    /// canvas; otherwise the scene's layout places the cameras.
    /// </summary>
    /// <remarks>
    /// The main camera is the scene's <c>Main</c> when it is among the cameras, else the first
    /// camera in join order. <c>SideBySide</c> shows the first two cameras, <c>Grid</c> the
    /// first four.
    /// </remarks>
    public static IReadOnlyList<StudioTile> Tiles(StudioScene scene, int canvasWidth = CanvasWidth, int canvasHeight = CanvasHeight)
    {
        ArgumentNullException.ThrowIfNull(scene);
        IReadOnlyList<string> cameras = scene.Cameras;
        if (cameras.Count == 0)
            return Array.Empty<StudioTile>();
        string first = cameras[0];
        StudioRect whole = new(0, 0, canvasWidth, canvasHeight);
        StudioTile[] full(string device) => [new StudioTile(device, whole, TileFit.Fit)];

        string? cut = scene.Cut;
        // A cut takes effect only while its device is among the cameras; a stale cut falls through
        // to the layout.
        if (cut is not null && cameras.Contains(cut, StringComparer.Ordinal))
            return full(cut);

        string main = scene.Main is { } asked && cameras.Contains(asked, StringComparer.Ordinal)
            ? asked : first;

        // One camera fills the canvas in every layout, before the layout is looked at.
        if (cameras.Count == 1)
            return full(first);

        switch (scene.Layout)
        {
            case LayoutKind.Full:
                return full(main);

            case LayoutKind.SideBySide:
            {
                // Each half is (1920 - 8) / 2 = 956 wide; the second starts at 956 + 8 = 964, so
                // the two halves and the gap cover all 1920.
                int w = (int)Math.Floor((canvasWidth - Gap) / 2.0);
                return (IReadOnlyList<StudioTile>)cameras.Take(2)
                    .Select((device, i) => new StudioTile(device,
                        new StudioRect(i * (w + Gap), 0, w, canvasHeight), TileFit.Fill)).ToList();
            }

            case LayoutKind.Grid:
            {
                // The quadrants are 956 by 536, placed at x 0 or 964 and y 0 or 544; the last
                // pixel on each axis stays backdrop.
                int w = (int)Math.Floor((canvasWidth - Gap) / 2.0);
                int h = (int)Math.Floor((canvasHeight - Gap) / 2.0);
                return (IReadOnlyList<StudioTile>)Enumerable.Range(0, 4)
                    .Select(i => new StudioTile(i < cameras.Count ? cameras[i] : null,
                        new StudioRect(i % 2 * (w + Gap), i / 2 * (h + Gap), w, h), TileFit.Fill)).ToList();
            }

            case LayoutKind.PictureInPicture:
            {
                // The first three cameras that are not the main one.
                List<string> insets = cameras
                    .Where(c => !string.Equals(c, main, StringComparison.Ordinal))
                    .Take(3).ToList();
                int pipWidth = (int)Math.Floor(canvasWidth * PipWidthFraction);
                // The inset is 16:9: 576 wide on 1920 gives 324 high.
                int pipHeight = (int)Math.Floor(pipWidth * 9 / 16.0);
                int x = scene.Corner is Corner.TopLeft or Corner.BottomLeft
                    ? PipInset : canvasWidth - PipInset - pipWidth;
                bool fromTop = scene.Corner is Corner.TopLeft or Corner.TopRight;
                var tiles = new List<StudioTile> { new(main, whole, TileFit.Fill) };
                for (int i = 0; i < insets.Count; i++)
                {
                    int step = i * (pipHeight + Gap);
                    // Insets stack away from the chosen corner, each one inset height plus a gap
                    // further in; the main tile comes first so the insets draw over it.
                    int y = fromTop ? PipInset + step : canvasHeight - PipInset - pipHeight - step;
                    tiles.Add(new StudioTile(insets[i],
                        new StudioRect(x, y, pipWidth, pipHeight), TileFit.Fill));
                }
                return tiles;
            }

            case LayoutKind.MainStrip:
            {
                List<string> strip = cameras
                    .Where(c => !string.Equals(c, main, StringComparison.Ordinal)).ToList();
                int stripWidth = (int)Math.Floor(canvasWidth * StripWidthFraction);
                // Main gets 1920 - 480 - 8 = 1432, with the strip starting at 1440.
                int mainWidth = canvasWidth - stripWidth - Gap;
                // Three slots share the height less two gaps: (1080 - 16) / 3 = 354.
                int stripSlot = (int)Math.Floor((canvasHeight - 2.0 * Gap) / StripSlots);
                var tiles = new List<StudioTile> { new(main,
                    new StudioRect(0, 0, mainWidth, canvasHeight), TileFit.Fill) };
                for (int i = 0; i < StripSlots; i++)
                {
                    int slotY = i * (stripSlot + Gap);
                    // The last slot takes the rest of the height, so flooring leaves no strip at
                    // the bottom.
                    int slotHeight = i == StripSlots - 1 ? canvasHeight - slotY : stripSlot;
                    // The strip always has three slots; missing cameras leave null devices, and
                    // cameras past the third are not shown.
                    tiles.Add(new StudioTile(i < strip.Count ? strip[i] : null as string,
                        new StudioRect(mainWidth + Gap, slotY, stripWidth, slotHeight), TileFit.Fill));
                }
                return tiles;
            }

            default:
                // Reached only for a value outside the enum.
                throw new ArgumentOutOfRangeException(nameof(scene), scene.Layout, "not a layout");
        }
    }
}
