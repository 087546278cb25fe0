/*
 * Draws a completion badge as a filled circle with a checkmark path on top, and animates it in
 * when asked. Build sizes both shapes to the smaller side of the control and works out the tick's
 * polyline and its length. It runs again on every size change. Play calls Build, then either pops
 * the circle in and draws the tick by animating its dash offset, or fades the finished badge in
 * under reduced motion or before layout. Only one storyboard runs at a time, and theme changes
 * recolour both shapes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace ValneLio.App.Theme.Controls;

/// <summary>The "accepted" finale: a filled circle that pops in with an overshoot, then a checkmark drawn along it.</summary>
/// <remarks>Carries no action semantics and sits in the raw accessibility view.</remarks>
public sealed class CheckBadge : Grid
{
    private readonly Ellipse _circle;
    private readonly ScaleTransform _circleScale;
    private readonly Path _tick;
    private double _tickLength;
    /// <summary>
    /// The storyboard from the last Play, kept so a replay can stop it before starting a new one.
    /// </summary>
    private Storyboard? _running;

    public CheckBadge()
    {
        _circle = new Ellipse { RenderTransformOrigin = new Point(0.5, 0.5) };
        _circleScale = new ScaleTransform();
        _tick = new Path { StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeDashCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };

        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        _circle.RenderTransform = _circleScale;
        Children.Add(_circle);
        Children.Add(_tick);
        SizeChanged += (_, _) => Build();
        ActualThemeChanged += (_, _) => ApplyColours();
    }

    private void Build()
    {
        // Uses the shorter side so the circle stays round; before the first layout both sizes are
        // 0, and Build leaves everything, including _tickLength, untouched.
        double s = Math.Min(ActualWidth, ActualHeight);
        if (s <= 0) return;

        _circle.Width = _circle.Height = s;

        // Tick proportions for s = 100: a 46 by 36 box with start (0, 19.8), corner (16.56, 36),
        // end (46, 0) and an 8.5 stroke.
        double tickWidth = s * 0.46, tickHeight = s * 0.36;
        Point start = new(0, tickHeight * 0.55), corner = new(tickWidth * 0.36, tickHeight), end = new(tickWidth, 0);
        PathFigure figure = new() { StartPoint = start, IsClosed = false, IsFilled = false };
        figure.Segments.Add(new LineSegment { Point = corner });
        figure.Segments.Add(new LineSegment { Point = end });

        PathGeometry geometry = new();
        geometry.Figures.Add(figure);
        _tick.Data = geometry;
        _tick.Width = tickWidth;
        _tick.Height = tickHeight;
        _tick.HorizontalAlignment = HorizontalAlignment.Center;
        _tick.VerticalAlignment = VerticalAlignment.Center;
        _tick.StrokeThickness = s * 0.085;

        // Polyline length in pixels, about 23.2 + 46.5 = 69.7 for s = 100; Play converts it into
        // dash units.
        _tickLength = Distance(start, corner) + Distance(corner, end);
        ApplyColours();
    }

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private void ApplyColours()
    {
        _circle.Fill = ThemeBrushes.Get(this, "AccentFillBrush");
        _tick.Stroke = ThemeBrushes.Get(this, "AccentOnFillBrush");
    }

    /// <summary>Replays the pop-in and tick draw. Reduced Motion cross-fades the finished badge in instead.</summary>
    public void Play()
    {
        Build();
        _running?.Stop();

        Storyboard board = _running = new Storyboard();
        // _tickLength is still 0 if the control has never been laid out, so that case also takes
        // the plain fade.
        if (ValneLioTheme.ReduceMotion || _tickLength <= 0)
        {
            _circleScale.ScaleX = _circleScale.ScaleY = 1;
            _circle.Opacity = 1;
            _tick.StrokeDashArray = null;
            _tick.Opacity = 1;
            Opacity = 0;
            board.Children.Add(Motion.Ease(this, nameof(Opacity), 1, ValneLioTheme.ReducedCrossFade, (0.42, 0, 0.58, 1)));
            board.Begin();
            return;
        }

        Opacity = 1;
        _circleScale.ScaleX = _circleScale.ScaleY = 0.6;
        _circle.Opacity = 0;

        // Dash values are measured in stroke thicknesses, so 69.7 / 8.5 gives about 8.2. A dash
        // that long, followed by a gap twice as long and shifted by its own length, keeps the tick
        // invisible until the offset animates to 0.
        double length = _tickLength / _tick.StrokeThickness;
        _tick.StrokeDashArray = [length, length * 2];
        _tick.StrokeDashOffset = length;
        _tick.Opacity = 0;

        TimeSpan pop = TimeSpan.FromMilliseconds(350), tickAt = TimeSpan.FromMilliseconds(220);
        board.Children.Add(Motion.Ease(_circleScale, nameof(ScaleTransform.ScaleX), 1, pop, WebsiteMark.House));
        board.Children.Add(Motion.Ease(_circleScale, nameof(ScaleTransform.ScaleY), 1, pop, WebsiteMark.House));
        board.Children.Add(Motion.Ease(_circle, nameof(Opacity), 1, pop, WebsiteMark.House));
        board.Children.Add(Motion.Ease(_tick, nameof(Opacity), 1, TimeSpan.FromMilliseconds(40), (0.42, 0, 0.58, 1), tickAt));
        board.Children.Add(Motion.Ease(_tick, nameof(Path.StrokeDashOffset), 0, TimeSpan.FromMilliseconds(450), (0.65, 0, 0.35, 1), tickAt, true));
        board.Begin();
    }
}
