/*
 * Draws a small mock desktop that previews where and how a result overlay will appear: framed
 * screen edges, placeholder text lines, a fade, an accent glow, a sample result card with colored
 * code, a countdown bar and footer, and either a pointer with a wait pill (hot-corner mode) or key
 * caps. The constructor builds the element tree once. Show stores an OutputPreviewState, then
 * calls Redraw and RestartCountdown. Redraw derives every brush, position and text from that state
 * and the current theme, and the state's corner decides where each piece sits through InCorner.
 * Loaded and Unloaded start and stop the countdown storyboard, theme changes rerun Redraw, and
 * size changes redraw the edges.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Models;
using ValneLio.Live.Presentation;
using Windows.Foundation;
using Windows.UI;

namespace ValneLio.App.Settings;

/// <summary>
/// The grid's only child is _root, and _root has hit testing off, so the preview is purely visual
/// and never takes pointer input.
/// </summary>
internal sealed class OutputPreview : Grid
{
    private const double PreviewHeight = 200;
    private const double CardWidth = 300;
    private const double CardHeight = 124;
    /// <summary>
    /// Used as both the horizontal and the vertical offset of the card from the anchored corner.
    /// </summary>
    private const double CardInset = 46;
    /// <summary>
    /// The code font size at a text scale of 100; at a clamped scale of 120 it becomes 8.5 * 120 /
    /// 100 = 10.2.
    /// </summary>
    private const double BaseTextSize = 8.5;

    /// <summary>
    /// Fractions of a 220 px line, so 0.6 gives a 132 px bar; the first bar is drawn at a stronger
    /// opacity in Redraw.
    /// </summary>
    private static readonly double[] LineWidths = [0.6, 1.0, 0.84, 0.92, 0.7];

    private readonly ValueGrid _root;
    private readonly Path _edges;
    private readonly Microsoft.UI.Xaml.Controls.StackPanel _lines;
    private readonly Rectangle _fade;
    private readonly Rectangle _glow;
    private readonly Grid _card;
    private readonly TextBlock _cardTitle;
    private readonly TextBlock _goodComplexity;
    private readonly TextBlock _fairComplexity;
    private readonly Rectangle _divider;
    private readonly Border _code;
    private readonly TextBlock _codeText;
    private readonly Grid _bar;
    private readonly Rectangle _barTrack;
    private readonly Rectangle _barFill;
    private readonly ScaleTransform _barScale;
    private readonly TextBlock _footer;
    private readonly Path _pointerFill;
    private readonly Path _pointerStroke;
    private readonly Grid _pointer;
    private readonly Border _waitPill;
    private readonly TextBlock _waitText;
    private readonly Microsoft.UI.Xaml.Controls.StackPanel _keys;

    /// <summary>
    /// Null until Show is first called; Redraw and RestartCountdown do nothing while it is null.
    /// </summary>
    private OutputPreviewState? _state;
    private Storyboard? _countdown;
    /// <summary>
    /// -1 means no countdown is running, so RestartCountdown's duration comparison cannot match a
    /// stopped animation.
    /// </summary>
    private double _countdownSeconds = -1;

    public OutputPreview()
    {
        // ValueText on this root carries the spoken description set in Show.
        _root = new ValueGrid { Height = PreviewHeight, CornerRadius = new(10), BorderThickness = new(1) };
        _edges = new() { StrokeThickness = 2, IsHitTestVisible = false };
        _lines = new() { Spacing = 9 };
        _fade = new() { IsHitTestVisible = false };
        // 130x110 against a 300x124 card reads as proportional rather than oversized.
        _glow = new() { Width = 130, Height = 110, IsHitTestVisible = false };

        _card = new() { Width = CardWidth, Height = CardHeight, CornerRadius = new(9), BorderThickness = new(1) };
        _cardTitle = SettingsControls.Text(10, FontWeights.SemiBold);
        _goodComplexity = SettingsControls.Text(10, FontWeights.SemiBold);
        _fairComplexity = SettingsControls.Text(10, FontWeights.SemiBold);
        _divider = new() { Height = 1 };
        _code = new() { CornerRadius = new(6), Padding = new(8, 6, 8, 6), Margin = new(10, 7, 10, 0) };
        _codeText = new() { TextWrapping = TextWrapping.NoWrap, IsTextSelectionEnabled = false };
        _bar = new() { Height = 2, Margin = new(10, 6, 10, 0) };
        _barTrack = new() { RadiusX = 1, RadiusY = 1 };
        // Grows left to right regardless of corner, because it models time passing, and a
        // timer shrinking from the right would read as it filling up backwards.
        _barFill = new() { RadiusX = 1, RadiusY = 1, RenderTransformOrigin = new(0, 0.5) };
        _barScale = new() { ScaleX = 0.55 };
        _footer = SettingsControls.Text(9.5);

        _pointerFill = new() { IsHitTestVisible = false };
        _pointerStroke = new() { StrokeThickness = 1.2, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false };
        _pointer = new() { Width = 12, Height = 18, IsHitTestVisible = false };

        _waitPill = new() { Height = 18, CornerRadius = new(9), Padding = new(7, 0, 7, 0) };
        _waitText = SettingsControls.Text(10.5, FontWeights.Bold);
        _keys = new() { Orientation = Orientation.Horizontal, Spacing = 4 };

        HorizontalAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetAutomationId(_root, "outputPreviewCard");
        AutomationProperties.SetName(_root, "Preview");
        _root.IsHitTestVisible = false;

        foreach (var line in LineWidths)
            _lines.Children.Add(new Rectangle { Width = 220 * line, Height = 7, RadiusX = 3.5, RadiusY = 3.5 });
        // The 70 px side margins keep the placeholder lines clear of the drawn edges on either
        // side.
        _lines.Margin = new(70, 34, 70, 34);

        BuildCard();
        _pointer.Children.Add(_pointerFill);
        _pointer.Children.Add(_pointerStroke);

        _waitText.VerticalAlignment = VerticalAlignment.Center;
        _waitPill.Child = _waitText;

        // Children are added in paint order: the fade covers the lines, the card sits above the
        // glow, and the pointer, pill and keys paint over everything else.
        _root.Children.Add(_edges);
        _root.Children.Add(_lines);
        _root.Children.Add(_fade);
        _root.Children.Add(_glow);
        _root.Children.Add(_card);
        _root.Children.Add(_pointer);
        _root.Children.Add(_waitPill);
        _root.Children.Add(_keys);
        Children.Add(_root);

        // The edge path is computed from _root's actual size, so it must be rebuilt on every
        // resize.
        _root.SizeChanged += (_, _) => DrawEdges();
        // Forced because Unloaded stopped the storyboard and cleared _countdown, so it has to be
        // rebuilt on every load.
        Loaded += (_, _) => RestartCountdown(true);
        Unloaded += (_, _) => StopCountdown();
        ActualThemeChanged += (_, _) => Redraw();
    }

    /// <summary>Presents a new preview. The countdown only restarts while the control is loaded;
    /// <see cref="Loaded"/> picks it up when shown again.</summary>
    public void Show(OutputPreviewState state)
    {
        _state = state;
        _root.ValueText = state.Spoken;
        AutomationProperties.SetHelpText(_root, state.Spoken);
        Redraw();
        // Not forced, so a new state with the same duration leaves the running animation alone
        // instead of snapping the bar back to full.
        RestartCountdown(false);
    }

    // ---- Card --------------------------------------------------------------------------

    private void BuildCard()
    {
        // The title takes the remaining width, and the two complexity labels size to their text at
        // the right.
        var header = new Grid { Height = 24, Padding = new(10, 0, 10, 0), ColumnSpacing = 6 };
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _cardTitle.Text = "Two Sum";
        _goodComplexity.Text = "O(n)";
        // Both labels show the same text and differ only by the good and fair colors applied in
        // Redraw.
        _fairComplexity.Text = "O(n)";
        foreach (var label in new[] { _cardTitle, _goodComplexity, _fairComplexity })
            label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_goodComplexity, 1);
        Grid.SetColumn(_fairComplexity, 2);
        header.Children.Add(_cardTitle);
        header.Children.Add(_goodComplexity);
        header.Children.Add(_fairComplexity);

        _codeText.FontFamily = SettingsControls.CodeFont;
        _code.Child = _codeText;
        _code.VerticalAlignment = VerticalAlignment.Stretch;

        _barFill.RenderTransform = _barScale;
        _bar.Children.Add(_barTrack);
        _bar.Children.Add(_barFill);

        _footer.Margin = new(10, 4, 10, 6);

        // Rows hold the header (row 0 by default), divider, code, bar and footer; the star row
        // lets the code box take whatever height is left.
        _card.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _card.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _card.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        _card.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _card.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Grid.SetRow(_divider, 1);
        Grid.SetRow(_code, 2);
        Grid.SetRow(_bar, 3);
        Grid.SetRow(_footer, 4);
        _card.Children.Add(header);
        _card.Children.Add(_divider);
        _card.Children.Add(_code);
        _card.Children.Add(_bar);
        _card.Children.Add(_footer);

        // Clipped so a very long real result cannot paint over the bar or footer.
        _card.SizeChanged += (_, e) => _card.Clip = new RectangleGeometry { Rect = new(0, 0, e.NewSize.Width, e.NewSize.Height) };
    }

    /// <summary>
    /// Falls back to BottomRight before any state arrives; otherwise LivePaneLogic maps the mode
    /// and chosen corner to the corner shown.
    /// </summary>
    private ScreenCorner Corner => _state is null ? ScreenCorner.BottomRight
        : LivePaneLogic.PreviewCorner(_state.Mode, _state.Corner);

    private bool IsRight => Corner is ScreenCorner.TopRight or ScreenCorner.BottomRight;
    private bool IsBottom => Corner is ScreenCorner.BottomLeft or ScreenCorner.BottomRight;

    /// <summary>Places an element toward the panel's anchored corner, inset. <paramref name="horizontal"/>
    /// moves it away from the corner (horizontally); <paramref name="vertical"/> moves it
    /// away vertically.</summary>
    private void InCorner(FrameworkElement element, double horizontal, double vertical)
    {
        // For example, InCorner(x, 46, 46) gives a margin of (46, 46, 0, 0) at TopLeft and (0, 0,
        // 46, 46) at BottomRight.
        element.HorizontalAlignment = IsRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        element.VerticalAlignment = IsBottom ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        element.Margin = new(
            IsRight ? 0 : horizontal,
            IsBottom ? 0 : vertical,
            IsRight ? horizontal : 0,
            IsBottom ? vertical : 0);
    }

    private void Redraw()
    {
        if (_state is null) return;

        // Hot-corner mode shows the glow, pointer and wait pill; any other mode shows the key caps
        // instead.
        var modal = _state.Mode == ActivationMode.HotCorner;
        var right = IsRight;
        var bottom = IsBottom;
        var dark = ActualTheme == ElementTheme.Dark;
        var accent = ThemeBrushes.GetColor(dark, "AccentFillBrush");

        _root.Background = new LinearGradientBrush
        {
            StartPoint = new(0, 0),
            EndPoint = new(1, 1),
            GradientStops =
            {
                new() { Color = ThemeBrushes.GetColor(dark, "PreviewDesktopStartBrush"), Offset = 0 },
                new() { Color = ThemeBrushes.GetColor(dark, "PreviewDesktopEndBrush"), Offset = 1 }
            }
        };
        // The border brush comes from the element's own theme resources, while the background
        // colors are looked up by the dark flag.
        _root.BorderBrush = ThemeBrushes.Get(this, "SurfaceCardBorderBrush");

        var stroke = ThemeBrushes.GetColor(dark, "TextTertiaryBrush");
        _edges.Stroke = new SolidColorBrush(stroke);
        for (var i = 0; i < _lines.Children.Count; i++)
        {
            var line = (Rectangle)_lines.Children[i];
            line.Fill = new SolidColorBrush(stroke) { Opacity = i == 0 ? 0.45 : 0.25 };
        }
        // The lines go in the corner opposite the anchor so the card does not cover them.
        _lines.HorizontalAlignment = right ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        _lines.VerticalAlignment = bottom ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        foreach (var child in _lines.Children)
            ((FrameworkElement)child).HorizontalAlignment = HorizontalAlignment.Left;

        // The fade starts at the corner diagonally opposite the anchor, so it needs the background
        // color found at that corner of the root's gradient.
        var start = FarColor(ThemeBrushes.GetColor(dark, "PreviewDesktopStartBrush"),
                             ThemeBrushes.GetColor(dark, "PreviewDesktopEndBrush"), right, bottom);
        // The fade runs from the opaque background color at the far corner to transparent at the
        // center, so the placeholder lines appear to fade into the desktop.
        _fade.Fill = new LinearGradientBrush
        {
            StartPoint = new(right ? 0 : 1, bottom ? 0 : 1),
            EndPoint = new(0.5, 0.5),
            GradientStops =
            {
                new() { Color = start, Offset = 0 },
                new() { Color = Color.FromArgb(0, start.R, start.G, start.B), Offset = 1 }
            }
        };

        // The corner may have changed, so the edges are redrawn along with everything else.
        DrawEdges();

        _glow.Visibility = modal ? Visibility.Visible : Visibility.Collapsed;
        InCorner(_glow, 2, 2);
        // In absolute mode the center is placed at the glow rectangle's own corner that faces the
        // anchor (130x110 matches its size), so the glow spreads out from the screen corner.
        _glow.Fill = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = new(right ? 130.0 : 0, bottom ? 110.0 : 0),
            GradientOrigin = new(right ? 130.0 : 0, bottom ? 110.0 : 0),
            RadiusX = 96,
            RadiusY = 96,
            GradientStops =
            {
                new() { Color = WithAlpha(accent, 0.75), Offset = 0 },
                new() { Color = WithAlpha(accent, 0.28), Offset = 0.5 },
                new() { Color = WithAlpha(accent, 0), Offset = 1 }
            }
        };

        InCorner(_card, CardInset, CardInset);
        var plate = _state.Plate;
        var cardDark = _state.Dark;
        // The card's colors follow the state's Dark and Plate settings rather than the app theme,
        // so it matches the overlay itself.
        _card.Background = OverlayBrushes.Background(cardDark, plate);
        _card.BorderBrush = OverlayBrushes.Card(cardDark, "OverlayCardBorder");
        _cardTitle.Foreground = OverlayBrushes.Card(cardDark, "OverlayCardText");
        _goodComplexity.Foreground = OverlayBrushes.Card(cardDark, "OverlayComplexityGood");
        _fairComplexity.Foreground = OverlayBrushes.Card(cardDark, "OverlayComplexityFair");
        _divider.Fill = OverlayBrushes.Card(cardDark, "OverlayCardDivider");
        _code.Background = OverlayBrushes.Card(cardDark, "OverlayCardInset");
        FillCode(cardDark, BaseTextSize * OverlayTextScaling.Clamped(_state.TextScale) / 100.0);

        // A result that stays until dismissed has no timer, so its bar is hidden.
        _bar.Visibility = _state.KeepUntilDismissed ? Visibility.Collapsed : Visibility.Visible;
        _barTrack.Fill = OverlayBrushes.Card(cardDark, "OverlayCardPipInactive");
        _barFill.Fill = OverlayBrushes.Card(cardDark, "OverlayCardAccentFill");
        // The footer text also depends on whether the result is kept, so it is computed from both
        // values.
        _footer.Text = LivePaneLogic.PreviewFooter(_state.KeepUntilDismissed, _state.ResultSeconds);
        _footer.Foreground = OverlayBrushes.Card(cardDark, "OverlayCardMuted");

        _pointer.Visibility = modal ? Visibility.Visible : Visibility.Collapsed;
        _waitPill.Visibility = modal ? Visibility.Visible : Visibility.Collapsed;
        _keys.Visibility = modal ? Visibility.Collapsed : Visibility.Visible;

        // Insets differ slightly by side so the arrow tip lines up with the corner.
        InCorner(_pointer, right ? 4 : 6, bottom ? 4 : 6);
        var pointerPath = ArrowGeometry(12, 18);
        _pointerFill.Data = pointerPath;
        _pointerStroke.Data = ArrowGeometry(12, 18);
        _pointerFill.Fill = ThemeBrushes.Get(this, "SurfaceWindowBrush");
        _pointerStroke.Stroke = ThemeBrushes.Get(this, "TextPrimaryBrush");

        InCorner(_waitPill, right ? 22 : 24, bottom ? 5 : 17);
        _waitPill.Background = ThemeBrushes.Get(this, "AccentFillBrush");
        // The wait pill shows the label for the dwell time taken from the state.
        _waitText.Text = LivePaneLogic.DwellLabel(_state.DwellSeconds);
        _waitText.Foreground = ThemeBrushes.Get(this, "AccentOnFillBrush");

        InCorner(_keys, 50, 10);
        // The caps are cleared first because Redraw runs again on every Show and theme change.
        _keys.Children.Clear();
        // The display string is split on '+', so a combination like Ctrl+Shift+Space produces
        // three separate caps.
        foreach (var key in LivePaneLogic.HotKeyDisplay(_state.HotKey).Split('+'))
        {
            var label = SettingsControls.Text(11, FontWeights.Medium);
            label.Text = key;
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush");
            _keys.Children.Add(new Border
            {
                Height = 22,
                MinWidth = 22,
                Padding = new(5, 0, 5, 0),
                CornerRadius = new(6),
                BorderThickness = new(1),
                Background = ThemeBrushes.Get(this, "SurfaceCardBrush"),
                BorderBrush = ThemeBrushes.Get(this, "AccentFillBrush"),
                Child = label
            });
        }
    }

    /// <summary>
    /// Matches the root gradient, which runs from start at (0,0) to end at (1,1). For BottomRight,
    /// the fade origin (0,0) is the start color; for TopLeft it is the end color. The two other
    /// corners fall on the gradient's midline, so the channels are averaged in int, for example R
    /// 200 and 100 become 150.
    /// </summary>
    private static Color FarColor(Color start, Color end, bool right, bool bottom) =>
        // Top-left and bottom-right take the two diagonal ends, the other two pick the middle.
        right != bottom
            ? Color.FromArgb((byte)((start.A + end.A) / 2), (byte)((start.R + end.R) / 2),
                (byte)((start.G + end.G) / 2), (byte)((start.B + end.B) / 2))
            : (right && bottom ? start : end);

    /// <summary>
    /// Converts a 0–1 alpha to a byte, for example 0.28 becomes Math.Round(71.4) = 71.
    /// </summary>
    private static Color WithAlpha(Color color, double alpha) =>
        Color.FromArgb((byte)Math.Round(255 * alpha), color.R, color.G, color.B);

    // ---- Geometry ----------------------------------------------------------------------

    private void DrawEdges()
    {
        // The path is inset by 1 px on each side so the 2 px stroke stays inside the border;
        // before layout the size is zero and nothing is drawn until SizeChanged fires.
        var width = _root.ActualWidth - 2;
        var height = _root.ActualHeight - 2;
        if (width <= 0 || height <= 0) return;

        var right = IsRight;
        var bottom = IsBottom;
        var cornerX = right ? width : 1;
        var cornerY = bottom ? height : 1;
        var endX = right ? 1 : width;
        var endY = bottom ? 1 : height;
        var outX = right ? -16 : 16;
        var outY = bottom ? -16 : 16;

        // The path runs along the corner's horizontal edge, stops 16 px short of the corner, and
        // curves around using the corner as the control point before running along the vertical
        // edge. For a 400x200 root anchored BottomRight, it goes from (1,198) to (382,198), curves
        // to (398,182), and ends at (398,1).
        var path = new PathFigure
        {
            StartPoint = new(endX, cornerY),
            IsClosed = false,
            IsFilled = false
        };
        path.Segments.Add(new LineSegment { Point = new(cornerX + outX, cornerY) });
        path.Segments.Add(new QuadraticBezierSegment
        {
            Point1 = new(cornerX, cornerY),
            Point2 = new(cornerX, cornerY + outY)
        });
        path.Segments.Add(new LineSegment { Point = new(cornerX, endY) });

        var geometry = new PathGeometry();
        geometry.Figures.Add(path);
        _edges.Data = geometry;
    }

    /// <summary>The default selection arrow: 11.6x16.4, scaled to <paramref name="width"/> and <paramref name="height"/>.</summary>
    private static PathGeometry ArrowGeometry(double width, double height)
    {
        // The first point is the figure's StartPoint, so only the remaining six become segments,
        // and IsClosed joins the last point back to the tip.
        var points = new[] { (0.0, 0.0), (0, 14), (4, 10.4), (6.6, 16.4), (9, 15.4), (6.4, 9.4), (11.6, 9.0) };
        // Separate x and y factors stretch the shape to the requested box, for example 12 / 11.6 ≈
        // 1.034 and 18 / 16.4 ≈ 1.098.
        var sx = width / 11.6;
        var sy = height / 16.4;
        var figure = new PathFigure { StartPoint = new(0, 0), IsClosed = true, IsFilled = true };
        foreach (var (x, y) in points.Skip(1))
            figure.Segments.Add(new LineSegment { Point = new(x * sx, y * sy) });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    // ---- Code --------------------------------------------------------------------------

    private static readonly (string Segment, string Resource)[] CodeTokens =
    [
        ("def", "OverlayCodeKeyword"), (" ", "OverlayCodeDefault"), ("two_sum", "OverlayCodeBuiltin"), ("(nums, target):\n    seen = {}\n    ", "OverlayCodeDefault"), ("for", "OverlayCodeKeyword"),
        (" i, n ", "OverlayCodeDefault"), ("in", "OverlayCodeKeyword"), (" ", "OverlayCodeDefault"), ("enumerate", "OverlayCodeBuiltin"), ("(nums):\n        ", "OverlayCodeDefault"),
        ("if", "OverlayCodeKeyword"), (" target - n ", "OverlayCodeDefault"), ("in", "OverlayCodeKeyword"), (" seen:", "OverlayCodeDefault")
    ];

    /// <summary>
    /// BlockLineHeight fixes every line at 1.5 times the font size, for example 12.75 at size 8.5,
    /// and the runs are rebuilt on each call with the card's dark setting.
    /// </summary>
    private void FillCode(bool dark, double size)
    {
        _codeText.FontSize = size;
        _codeText.LineHeight = size * 1.5;
        _codeText.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        _codeText.Inlines.Clear();
        foreach (var (segment, resource) in CodeTokens)
            _codeText.Inlines.Add(new Run { Text = segment, Foreground = OverlayBrushes.Card(dark, resource) });
    }

    // ---- Countdown ---------------------------------------------------------------------

    private bool CountdownAnimates =>
        !ValneLioTheme.ReduceMotion && !ValneLioTheme.IsUiTesting;

    /// <summary>
    /// force restarts even when the duration is unchanged; without it, a running countdown of the
    /// same length is left alone.
    /// </summary>
    private void RestartCountdown(bool force)
    {
        if (_state is null || !IsLoaded) return;
        // No timer or no animation: the bar rests at the same 0.55 width it starts with.
        if (_state.KeepUntilDismissed || !CountdownAnimates)
        {
            StopCountdown();
            _barScale.ScaleX = 0.55;
            return;
        }

        // The countdown floors at one second.
        var seconds = Math.Max(1, _state.ResultSeconds);
        // Durations within 0.001 s count as unchanged.
        if (!force && _countdown is not null && Math.Abs(seconds - _countdownSeconds) < 0.001) return;
        StopCountdown();
        _countdownSeconds = seconds;
        // The bar shrinks from full to empty over the result time and then jumps back to full,
        // repeating until stopped.
        var animation = new DoubleAnimation
        {
            From = 1,
            To = 0,
            Duration = new(TimeSpan.FromSeconds(seconds)),
            RepeatBehavior = RepeatBehavior.Forever
        };
        Storyboard.SetTarget(animation, _barScale);
        Storyboard.SetTargetProperty(animation, "ScaleX");
        var board = new Storyboard();
        board.Children.Add(animation);
        _countdown = board;
        board.Begin();
    }

    /// <summary>
    /// Resetting the sentinel means the next unforced restart will not mistake a stopped animation
    /// for a running one.
    /// </summary>
    private void StopCountdown()
    {
        _countdown?.Stop();
        _countdown = null;
        _countdownSeconds = -1;
    }
}
