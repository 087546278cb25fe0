/*
 * Draws an open rounded square with a round pupil at its centre on a 40-unit design grid scaled to
 * the smaller side, then animates it. Build lays out the geometry and starts the entrance once
 * both a size and loading are in place. Play draws the ring in, grows the pupil and fades in a
 * composition glow. When the entrance storyboard completes, it starts a loop of randomly timed
 * blinks. Pointer moves shift the pupil toward the pointer. Every animation step checks Moving and
 * _played, so reduced motion or Animated = false leaves the mark still.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using System.Numerics;
using Windows.Foundation;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// The brand mark. The C is an opening, and the opening looks at you; the
/// pupil eases toward the pointer and lids on its own. Rebuilt whenever its
/// size changes.
/// </summary>
public sealed class WebsiteMark : Grid
{
    public static readonly DependencyProperty AnimatedProperty =
        DependencyProperty.Register(nameof(Animated), typeof(bool), typeof(WebsiteMark), new PropertyMetadata(true));

    /// <summary>House easing as a single bezier segment. The site's
    /// cubic-bezier(0.32,0.72,0,1) reaches its destination well before it ends
    /// — left to the default, "slow finish" on that curve reads as a lag.</summary>
    internal static readonly (double, double, double, double) House = (0.32, 0.72, 0, 1);

    const double RingStroke = 5.5;
    const double PupilRadius = 5.0;

    // Length of the open ring in logical units: four straight runs of 16 and
    // three quarter arcs of radius 7.
    static readonly double RingLength = 96.98672286269283;

    /// <summary>
    /// Round caps on the ends and the dashes keep the ends of the stroke rounded while the dash
    /// reveal is drawing the ring in.
    /// </summary>
    readonly Path _ring = new() { StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeDashCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
    readonly Grid _glowHost = new() { IsHitTestVisible = false };
    readonly Ellipse _pupil = new() { RenderTransformOrigin = new Point(0.5, 0.5) };
    readonly ScaleTransform _appear = new();
    readonly ScaleTransform _lid = new();
    readonly TranslateTransform _gaze = new();
    DispatcherQueueTimer _blinkTimer;
    DropShadow _glow;
    SpriteVisual _glowVisual;
    double _builtSide = -1;
    bool _played;
    (double X, double Y) _gazeTarget;

    public WebsiteMark()
    {
        // A transparent background, rather than none, makes the whole square hit-testable, so
        // PointerMoved fires over its empty areas too.
        Background = new SolidColorBrush(Colors.Transparent);
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        // The order is appear, then lid, then gaze. Both scales act about the pupil's centre
        // before the translation, so the gaze shift stays the same size during a blink or the
        // entrance.
        _pupil.RenderTransform = new TransformGroup
        {
            Children = { _appear, _lid, _gaze },
        };

        Children.Add(_glowHost);
        Children.Add(_ring);
        Children.Add(_pupil);
        // Starts hidden so nothing shows before Play either fades the mark in or sets it visible
        // to begin the ring reveal.
        Opacity = 0;

        SizeChanged += (_, _) => Build();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        ActualThemeChanged += (_, _) => ApplyColours();
        PointerMoved += (_, e) => OnPointer(e.GetCurrentPoint(this).Position);
        PointerExited += (_, _) => LookAt(0, 0, TimeSpan.FromMilliseconds(600));
    }

    /// <summary>Whether the mark may animate.</summary>
    public bool Animated
    {
        get => (bool)GetValue(AnimatedProperty);
        set => SetValue(AnimatedProperty, value);
    }

    bool Moving => Animated && !ValneLioTheme.ReduceMotion;

    double Side => Math.Min(ActualWidth, ActualHeight);

    // ---- geometry --------------------------------------------------------

    void Build()
    {
        var side = Side;
        // Skips a zero size, and skips sizes within 0.01 of the built side, so repeated
        // SizeChanged events at the same size do not rebuild the path.
        if (side <= 0 || Math.Abs(side - _builtSide) < 0.01)
        {
            return;
        }

        _builtSide = side;
        // One design unit in pixels. For example, a 40-pixel side gives u = 1 and an 80-pixel side
        // gives u = 2.
        var u = side / 40.0;

        Point P(double x, double y) => new(x * u, y * u);
        var radius = new Size(7 * u, 7 * u);

        var figure = new PathFigure
        {
            StartPoint = P(28, 35),
            IsClosed = false,
            IsFilled = false,
        };
        // The path runs from (28,35) left along the bottom, then through clockwise corner arcs up
        // the left side and across the top, and ends at (35,28). With no segment back to the
        // start, the lower-right corner is left open.
        figure.Segments.Add(new LineSegment { Point = P(12, 35) });
        figure.Segments.Add(new ArcSegment { Point = P(5, 28), Size = radius, SweepDirection = SweepDirection.Clockwise });
        figure.Segments.Add(new LineSegment { Point = P(5, 12) });
        figure.Segments.Add(new ArcSegment { Point = P(12, 5), Size = radius, SweepDirection = SweepDirection.Clockwise });
        figure.Segments.Add(new LineSegment { Point = P(28, 5) });
        figure.Segments.Add(new ArcSegment { Point = P(35, 12), Size = radius, SweepDirection = SweepDirection.Clockwise });
        figure.Segments.Add(new LineSegment { Point = P(35, 28) });

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);

        _ring.Data = geometry;
        _ring.StrokeThickness = RingStroke * u;
        _ring.Width = side;
        _ring.Height = side;
        _ring.HorizontalAlignment = HorizontalAlignment.Center;
        _ring.VerticalAlignment = VerticalAlignment.Center;

        _glowHost.Width = side;
        _glowHost.Height = side;

        _pupil.Width = _pupil.Height = PupilRadius * 2 * u;
        _pupil.HorizontalAlignment = HorizontalAlignment.Center;
        _pupil.VerticalAlignment = VerticalAlignment.Center;

        // The glow objects exist only after StartGlow has run, so a rebuild after the entrance
        // resizes them here and a first build skips them.
        if (_glowVisual != null)
        {
            _glowVisual.Size = new Vector2((float)side, (float)side);
        }
        if (_glow != null)
        {
            _glow.BlurRadius = (float)(3.2 * u);
        }

        ApplyColours();

        // Covers a size that arrives after Loaded: OnLoaded could not play while _builtSide was
        // still -1.
        if (IsLoaded && !_played)
        {
            Play();
        }
    }

    void ApplyColours()
    {
        _ring.Stroke = ThemeBrushes.Get(this, "MarkStemBrush");
        _pupil.Fill = ThemeBrushes.Get(this, "MarkPupilBrush");

        // The glow follows the ring colour only when the stroke is a solid brush. Otherwise it
        // keeps its last colour.
        if (_glow != null && _ring.Stroke is SolidColorBrush b)
        {
            _glow.Color = b.Color;
        }
    }

    // ---- entrance --------------------------------------------------------

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        Build();
        // A first load plays the entrance. A reload after it has played only restarts blinking,
        // because OnUnloaded stopped and dropped the timer.
        if (!_played && _builtSide > 0)
        {
            Play();
        }
        else if (_played && Moving)
        {
            ScheduleBlink();
        }
    }

    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _blinkTimer?.Stop();
        _blinkTimer = null;
    }

    void Play()
    {
        _played = true;
        var board = new Storyboard();

        // No blink is scheduled on this branch, and the gaze methods return early while Moving is
        // false, so the mark stays still.
        if (!Moving)
        {
            // "Always animate" off: the mark appears still, in its finished
            // position. A still logo is not a violation.
            board.Children.Add(Motion.Ease(this, nameof(Opacity), 1, ValneLioTheme.ReducedCrossFade, (0.42, 0, 0.58, 1)));
            board.Begin();
            return;
        }

        Opacity = 1;

        var unit = _builtSide / 40.0;
        // StrokeDashArray and StrokeDashOffset count in multiples of the stroke thickness, so the
        // pixel length is divided by it. At side 40: 96.99 / 5.5 ≈ 17.63.
        var length = RingLength * unit / _ring.StrokeThickness;
        // One dash as long as the ring, followed by a gap twice as long. Offsetting by the full
        // length shows only the gap, and easing the offset to 0 draws the ring in from its start
        // point.
        _ring.StrokeDashArray = new DoubleCollection { length, length * 2 };
        _ring.StrokeDashOffset = length;
        // The ring is hidden until its 60 ms fade-in so the round start cap does not show as a dot
        // before the reveal.
        _ring.Opacity = 0;

        board.Children.Add(Motion.Ease(_ring, nameof(Path.StrokeDashOffset), 0,
            TimeSpan.FromMilliseconds(900), House, dependent: true));
        board.Children.Add(Motion.Ease(_ring, nameof(Opacity), 1, TimeSpan.FromMilliseconds(60), (0.42, 0, 0.58, 1)));

        _appear.ScaleX = _appear.ScaleY = 0;

        // The pupil grows from its centre, starting at 450 ms and finishing with the 900 ms ring
        // reveal.
        board.Children.Add(Motion.Ease(_appear, nameof(ScaleTransform.ScaleX), 1,
            TimeSpan.FromMilliseconds(450), House, begin: TimeSpan.FromMilliseconds(450)));
        board.Children.Add(Motion.Ease(_appear, nameof(ScaleTransform.ScaleY), 1,
            TimeSpan.FromMilliseconds(450), House, begin: TimeSpan.FromMilliseconds(450)));

        // Blinking starts only after the entrance, so the lid scale never runs while the pupil is
        // still appearing.
        board.Completed += (_, _) => ScheduleBlink();

        StartGlow(unit);
        board.Begin();
    }

    /// <summary>
    /// The glow the site draws as a CSS filter, drawn here as a composition
    /// shadow masked to the ring's own shape. Best effort: if the attempt
    /// fails for any reason, the mark goes on without a glow and the
    /// failure is quiet rather than an exception into the entrance.
    /// </summary>
    void StartGlow(double unit)
    {
        try
        {
            var compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;

            var glow = _glow = compositor.CreateDropShadow();
            // The alpha mask limits the shadow to the ring's drawn pixels, so only the stroke
            // glows.
            glow.Mask = _ring.GetAlphaMask();
            glow.BlurRadius = (float)(3.2 * unit);
            glow.Offset = Vector3.Zero;
            glow.Opacity = 0;
            ApplyColours();

            var visual = _glowVisual = compositor.CreateSpriteVisual();
            visual.Size = new Vector2((float)_builtSide, (float)_builtSide);
            visual.Shadow = glow;
            ElementCompositionPreview.SetElementChildVisual(_glowHost, visual);

            var fade = compositor.CreateScalarKeyFrameAnimation();
            // Uses the same curve as House and the same 900 ms as the ring reveal, and stops at
            // 0.35 opacity.
            fade.InsertKeyFrame(1f, 0.35f,
                compositor.CreateCubicBezierEasingFunction(new Vector2(0.32f, 0.72f), new Vector2(0f, 1f)));
            fade.Duration = TimeSpan.FromMilliseconds(900);
            glow.StartAnimation(nameof(DropShadow.Opacity), fade);
        }
        catch (Exception)
        {
            // Clearing _glow makes Build and ApplyColours skip the shadow from then on.
            _glow = null;
        }
    }

    // ---- blink -----------------------------------------------------------

    void ScheduleBlink()
    {
        if (!Moving || !IsLoaded)
        {
            return;
        }

        // The timer is created once per load and reused. OnUnloaded sets it to null, so a later
        // load gets a new one.
        _blinkTimer ??= DispatcherQueue.CreateTimer();
        _blinkTimer.IsRepeating = false;
        // Next's upper bound is exclusive, so the pause between blinks is 2800 to 6200 ms.
        _blinkTimer.Interval = TimeSpan.FromMilliseconds(Random.Shared.Next(2800, 6201));
        // Removing the handler before adding it keeps a reused timer from collecting several
        // handlers, which would fire more than one blink per tick.
        _blinkTimer.Tick -= OnBlinkTick;
        _blinkTimer.Tick += OnBlinkTick;
        _blinkTimer.Start();
    }

    void OnBlinkTick(DispatcherQueueTimer sender, object args)
    {
        if (!IsLoaded)
        {
            return;
        }

        // About one blink in five is a double blink.
        var twice = Random.Shared.Next(0, 5) == 0;
        var lid = new DoubleAnimationUsingKeyFrames();

        AddBlink(lid, TimeSpan.Zero);
        if (twice)
        {
            // A second close, offset by 440 ms, starts after the first blink has reopened at 250
            // ms.
            AddBlink(lid, TimeSpan.FromMilliseconds(440));
        }

        Storyboard.SetTarget(lid, _lid);
        Storyboard.SetTargetProperty(lid, nameof(ScaleTransform.ScaleY));

        var board = new Storyboard();
        board.Children.Add(lid);
        // Each blink schedules the next one, so the loop continues while the mark is loaded and
        // Moving holds.
        board.Completed += (_, _) => ScheduleBlink();
        board.Begin();
    }

    static void AddBlink(DoubleAnimationUsingKeyFrames lid, TimeSpan start)
    {
        // A blink snaps open, eases shut to 0.12 by 80 ms, holds until 90 ms, then eases fully
        // open by 250 ms.
        lid.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = start, Value = 1 });
        lid.KeyFrames.Add(Motion.Key(0.12, start + TimeSpan.FromMilliseconds(80), (0.42, 0, 1, 1)));
        lid.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = start + TimeSpan.FromMilliseconds(90), Value = 0.12 });
        lid.KeyFrames.Add(Motion.Key(1, start + TimeSpan.FromMilliseconds(250), (0, 0, 0.58, 1)));
    }

    // ---- gaze ------------------------------------------------------------

    void OnPointer(Point point)
    {
        if (!Moving || !_played || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        // The offset from the centre as a fraction of the size, from -0.5 to 0.5. Doubling and
        // clamping gives -1 to 1, and scaling by 2.5 gives up to 2.5 design units. For a width of
        // 80 and a pointer at x = 60: 20/80 = 0.25, doubled to 0.5, giving 1.25 units.
        var dx = (point.X - ActualWidth / 2) / ActualWidth;
        var dy = (point.Y - ActualHeight / 2) / ActualHeight;

        LookAt(
            Math.Clamp(dx * 2, -1, 1) * 2.5,
            Math.Clamp(dy * 2, -1, 1) * 2.5,
            TimeSpan.FromMilliseconds(350));
    }

    void LookAt(double x, double y, TimeSpan duration)
    {
        if (!Moving || !_played)
        {
            return;
        }

        // Most pointer moves land a fraction of a unit from where the pupil
        // already is. Easing a sub-pixel drift is work nobody sees.
        if (Math.Abs(x - _gazeTarget.X) < 0.05 && Math.Abs(y - _gazeTarget.Y) < 0.05)
        {
            return;
        }
        // The stored target is in design units, so the sub-unit check above is independent of
        // size.
        _gazeTarget = (x, y);

        // The offsets are written in the mark's own coordinate space: the
        // shift in logical units scaled by the side the geometry is built at.
        var unit = _builtSide / 40.0;

        var board = new Storyboard();
        // With the earlier example of 1.25 units and a built side of 80 (unit = 2), the pupil
        // moves 2.5 pixels right.
        board.Children.Add(Motion.Ease(_gaze, nameof(TranslateTransform.X), x * unit, duration, House));
        board.Children.Add(Motion.Ease(_gaze, nameof(TranslateTransform.Y), y * unit, duration, House));
        board.Begin();
    }
}
