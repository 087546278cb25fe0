using Windows.Foundation;

using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace ValneLio.App.Overlay;

/// <summary>
/// The card's line glyphs (expand/collapse, copy and the copy swap's check) as path geometry,
/// scaled from their design grids to the requested size.
/// </summary>
internal static class CardGlyphs
{
    /// <summary>
    /// Stroke width for the copy and check glyphs. Widths are passed to Stroke as given and are not
    /// scaled by k, so a smaller glyph keeps the same line weight.
    /// </summary>
    public const double BoldLineWidth = 2;

    public const double LineWidth = 1.25;

    /// <summary>The design grid of the expand glyph.</summary>
    public const double ExpandSize = 16;

    /// <summary>The rendered size of the copy glyph inside the copy button.</summary>
    public const double CopySize = 14;

    /// <summary>The design grid of the copy and check glyphs.</summary>
    public const double ButtonSize = 24;

    /// <summary>
    /// The expand/collapse glyph: an open frame, an inset square and an arrow whose direction
    /// follows <paramref name="expanded"/>.
    /// </summary>
    public static Geometry Expand(bool expanded, double size)
    {
        // Scale from the 16-unit grid. A 20 px glyph gives k = 1.25, so grid point (15, 15) lands
        // at (18.75, 18.75).
        var k = size / ExpandSize;
        var geometry = new PathGeometry();
        // Left open at the bottom-right so the frame stops short of the inset square, which spans
        // (10, 10) to (15, 15).
        geometry.Figures.Add(Lines(k, false, (6, 15), (1, 15), (1, 1), (15, 1), (15, 6)));
        geometry.Figures.Add(Lines(k, true, (10, 10), (15, 10), (15, 15), (10, 15)));
        // Expanded, the arrow's head sits at (7.5, 7.5) and points down-right toward the inset
        // square. Collapsed, it sits at (4.5, 4.5) and points up-left.
        geometry.Figures.Add(expanded
            ? Lines(k, false, (4, 4), (7.5, 7.5))
            : Lines(k, false, (7.5, 7.5), (4.5, 4.5)));
        geometry.Figures.Add(expanded
            ? Lines(k, false, (4.5, 7.5), (7.5, 7.5), (7.5, 4.5))
            : Lines(k, false, (4.5, 7.5), (4.5, 4.5), (7.5, 4.5)));
        return geometry;
    }

    /// <summary>
    /// The copy glyph: a rounded front sheet over the open outline of the sheet behind it.
    /// </summary>
    public static Geometry Copy(double size)
    {
        // Copy and check share the 24-unit grid. At CopySize 14, k = 14 / 24 ≈ 0.583.
        var k = size / ButtonSize;
        var geometry = new PathGeometry();
        var body = new PathFigure { StartPoint = P(k, 10, 8), IsClosed = true };
        body.Segments.Add(Line(k, 20, 8));
        body.Segments.Add(Arc(k, 22, 10));
        body.Segments.Add(Line(k, 22, 20));
        body.Segments.Add(Arc(k, 20, 22));
        body.Segments.Add(Line(k, 10, 22));
        body.Segments.Add(Arc(k, 8, 20));
        body.Segments.Add(Line(k, 8, 10));
        body.Segments.Add(Arc(k, 10, 8));
        geometry.Figures.Add(body);
        // Left open so the back sheet's outline ends at (4, 16) and (16, 4), before the front
        // sheet, which starts at 8.
        var clip = new PathFigure { StartPoint = P(k, 4, 16), IsClosed = false };
        clip.Segments.Add(Arc(k, 2, 14));
        clip.Segments.Add(Line(k, 2, 4));
        clip.Segments.Add(Arc(k, 4, 2));
        clip.Segments.Add(Line(k, 14, 2));
        clip.Segments.Add(Arc(k, 16, 4));
        geometry.Figures.Add(clip);
        return geometry;
    }

    /// <summary>
    /// The copy swap's check mark, scaled by <paramref name="size"/> / 24.
    /// </summary>
    public static Geometry Check(double size)
    {
        var k = size / ButtonSize;
        var geometry = new PathGeometry();
        geometry.Figures.Add(Lines(k, false, (20, 6), (9, 17), (4, 12)));
        return geometry;
    }

    /// <summary>A round-capped, click-through path that strokes <paramref name="data"/>.</summary>
    public static Path Stroke(Geometry data, Brush brush, double width) => new()
    {
        Data = data,
        Stroke = brush,
        StrokeThickness = width,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        IsHitTestVisible = false,
    };

    private static PathFigure Lines(double k, bool closed, params (double X, double Y)[] points)
    {
        // Needs at least one point; an empty array throws. IsFilled = false keeps closed figures
        // outline-only.
        var figure = new PathFigure { StartPoint = P(k, points[0].X, points[0].Y), IsClosed = closed, IsFilled = false };
        foreach (var (x, y) in points.Skip(1))
        {
            figure.Segments.Add(Line(k, x, y));
        }

        return figure;
    }

    private static Point P(double k, double x, double y) => new(x * k, y * k);

    private static LineSegment Line(double k, double x, double y) => new()
    {
        Point = P(k, x, y),
    };

    /// <summary>
    /// Every corner is a clockwise quarter circle of radius 2 grid units, so each arc's endpoint is
    /// 2 units from the previous point on both axes.
    /// </summary>
    private static ArcSegment Arc(double k, double x, double y) => new()
    {
        Point = P(k, x, y),
        Size = new Size(2 * k, 2 * k),
        SweepDirection = SweepDirection.Clockwise,
    };
}
