using System.Windows;
using System.Windows.Media;

namespace LanmeRia.Host;

/// <summary>
/// A background of full-width bands with wavy top edges, filled with
/// gradients and some with a line along the crest. It comes in two sets of
/// bands: a tall 200-pixel one, and a 48-pixel strip for the title bar. Each
/// set has its own gradients and edges rather than one scaled from the other.
/// </summary>
public sealed class TideWaves : FrameworkElement
{
    public static readonly DependencyProperty StripProperty = DependencyProperty.Register(
        nameof(Strip), typeof(bool), typeof(TideWaves),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PeriodProperty = DependencyProperty.Register(
        nameof(Period), typeof(double), typeof(TideWaves),
        new FrameworkPropertyMetadata(380.0, FrameworkPropertyMetadataOptions.AffectsRender),
        value => value is double period && double.IsFinite(period) && period > 0);

    public bool Strip
    {
        get => (bool)GetValue(StripProperty);
        set => SetValue(StripProperty, value);
    }

    public double Period
    {
        get => (double)GetValue(PeriodProperty);
        set => SetValue(PeriodProperty, value);
    }

    /// <summary>
    /// The set's own height; the element may be taller, with the bands placed at its bottom.
    /// </summary>
    public double BoxHeight => Strip ? 48 : 200;

    protected override void OnRender(DrawingContext context)
    {
        double width = ActualWidth, height = BoxHeight;
        // The bands sit at the bottom of the element.  Pushed rather than
        // transformed per point.
        context.PushTransform(new TranslateTransform(0, ActualHeight - height));
        foreach (Layer layer in Strip ? StripLayers : TallLayers)
        {
            PathGeometry crest = Crest(layer.Edge, width, Period);
            // The ribbon is the same crest, closed along the bottom edge.
            PathGeometry ribbon = crest.Clone();
            PathFigure figure = ribbon.Figures[0];
            PathSegmentCollection segments = figure.Segments;
            // The crest's last point can lie past the width, since curves are added while x is
            // under it; closing from that point keeps the ribbon's bottom as wide as its crest.
            // With no curves, at zero width, the figure closes at x 0.
            double right = segments.Count > 0 ? ((BezierSegment)segments[^1]).Point3.X : 0;
            figure.Segments.Add(new LineSegment(new Point(right, height), false));
            figure.Segments.Add(new LineSegment(new Point(0, height), false));
            figure.IsClosed = true;

            // Absolute mapping puts the gradient at fixed heights in the band's own coordinates,
            // not stretched over each ribbon's bounds.
            var fill = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, layer.From), EndPoint = new Point(0, layer.To) };
            foreach (var (rgb, alpha, offset) in layer.Fill)
                fill.GradientStops.Add(new GradientStop(Colour(rgb, alpha), offset));
            fill.Freeze();
            context.DrawGeometry(fill, null, ribbon);

            if (layer.Line is var (lineRgb, lineAlpha, lineWidth))
            {
                // Round ends, so a line does not stop hard-edged.
                var pen = new Pen(new SolidColorBrush(Colour(lineRgb, lineAlpha)), lineWidth) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                pen.Freeze();
                context.DrawGeometry(null, pen, crest);
            }
        }
        context.Pop();
    }

    /// <summary>
    /// Alpha 0.30 rounds to 77 of 255; the colour channels are the top, middle and low bytes of the
    /// 0xRRGGBB value.
    /// </summary>
    private static Color Colour(uint rgb, double alpha) =>
        Color.FromArgb((byte)Math.Round(alpha * 255), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Catmull-Rom through the edge's heights, repeating every period, set
    /// down as cubic curves with their control points a sixth of the
    /// neighbouring heights' difference away: one curve per height, smooth
    /// through every point.
    /// </summary>
    private static PathGeometry Crest(double[] edge, double width, double period)
    {
        int samples = edge.Length;
        // Wraps any index into the edge, including -1 and past the end, so the first and last
        // curves take their neighbours from the other end and the wave repeats seamlessly every
        // period.
        double Y(int i) => edge[((i % samples) + samples) % samples];
        // Each height covers period / samples pixels: 380 over 13 heights gives about 29.2 pixels
        // per curve.
        double step = period / samples;

        var figure = new PathFigure { StartPoint = new Point(0, Y(0)), IsFilled = true };
        int i = 0;
        // Draws whole curves until x reaches the width, so the right edge is never short; i keeps
        // counting past the samples and wraps through Y.
        for (double x = 0; x < width; x += step, i++)
        {
            // The control points lie a third of the step in, raised or lowered by a sixth of the
            // height difference between the neighbours on either side, so adjacent curves share a
            // tangent at each point.
            figure.Segments.Add(new BezierSegment(
                new Point(x + step / 3, Y(i) + (Y(i + 1) - Y(i - 1)) / 6),
                new Point(x + step * 2 / 3, Y(i + 1) - (Y(i + 2) - Y(i)) / 6),
                new Point(x + step, Y(i + 1)), true));
        }

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    // Colour, opacity, and where in the gradient it sits.
    private static readonly (uint, double, double)[] LimeStops = [(0xC6F06A, 1.0, 0.00), (0xB2E478, 1.0, 0.16), (0x97D983, 1.0, 0.55), (0x7AC88B, 1.0, 1.00)];
    private static readonly (uint, double, double)[] JadeStops = [(0x6CBF8E, 1.0, 0.00), (0x57A884, 1.0, 1.00)];
    private static readonly (uint, double, double)[] LilacStops = [(0xBBA8F7, 0.62, 0.00), (0xBBA8F7, 0.36, 1.00)];

    // The tall set's bands, top to bottom.
    private static readonly Layer[] TallLayers =
    [
        new(
            [28.8, 27.8, 26.9, 27.9, 29.8, 29.9, 26.3, 20.0, 14.5, 13.2, 16.7, 22.7, 27.4],
            [(0xBBA8F7, 0.30, 0.00), (0xBBA8F7, 0.10, 1.00)], 13, 103),
        new(
            [46.1, 45.5, 50.2, 55.6, 56.0, 49.5, 40.2, 35.1, 38.0, 46.5, 54.2, 55.8, 51.4],
            LilacStops, 35, 107, Line: (0xD8CDFB, 0.30, 1.0)),
        new(
            [74.7, 70.8, 61.7, 59.7, 67.1, 72.5, 70.5, 70.1, 77.9, 84.7, 81.2, 73.2, 71.9],
            JadeStops, 59, 131, Line: (0xA8E3BF, 0.35, 1.0)),
        new(
            [103.2, 105.8, 102.3, 98.0, 96.0, 97.4, 103.1, 110.4, 111.5, 102.2, 89.9, 86.3, 93.8],
            LimeStops, 86, 200, Line: (0xEAFBC4, 0.70, 1.5)),
        new(
            [185.6, 182.0, 180.1, 184.3, 188.8, 186.6, 181.0, 180.1, 184.4, 186.5, 184.3, 183.0, 185.2],
            [(0x6CBF8E, 0.24, 0.00), (0x6CBF8E, 0.50, 1.00)], 180, 200)
    ];

    // The strip's bands, top to bottom.
    private static readonly Layer[] StripLayers =
    [
        new(
            [20.6, 20.2, 22.7, 25.6, 26.0, 23.0, 18.5, 16.0, 17.4, 21.6, 25.2, 25.8, 23.3], LilacStops, 16, 48),
        new(
            [31.1, 29.6, 26.1, 25.3, 28.2, 30.3, 29.4, 29.2, 32.2, 34.9, 33.5, 30.4, 29.9],
            JadeStops, 25, 48),
        new(
            [39.3, 41.0, 40.4, 38.3, 37.1, 38.2, 40.8, 42.9, 42.3, 39.3, 36.0, 34.8, 36.4],
            LimeStops, 35, 48, Line: (0xEAFBC4, 0.60, 1.0))
    ];

    private sealed record Layer(double[] Edge, (uint, double, double)[] Fill, double From, double To,
        (uint, double, double)? Line = null);
}
