using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using ValneLio.App.Theme;
using Windows.Foundation;
using Windows.Foundation.Collections;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

namespace ValneLio.App.Settings;

/// <summary>
/// The two file areas and the rail that joins them. Hovering a file row glides the rail's bump and
/// knob to that row and lights them; tapping the row or the knob moves the file to the other column.
/// Measure reserves the height the larger column needs; arrange puts the two columns either side of
/// the rail.
/// A card's <see cref="Slot.Order"/> is the index it takes within its own column and stays unchanged
/// while the card moves or hides. Every glide and move draws from where both were last rendered, so
/// a new target interrupts one in flight instead of snapping or restarting from its stale start.
/// </summary>
public sealed class FileAreasPanel : Panel
{
    /// <summary>How long a seam takes to glide between rows.</summary>
    public static readonly TimeSpan GlideDuration = TimeSpan.FromMilliseconds(320);

    /// <summary>How long a row takes to open, gather, or slide along the rail.</summary>
    public static readonly TimeSpan MoveDuration = TimeSpan.FromMilliseconds(650);

    /// <summary>How long the rail takes to light up or dim.</summary>
    public static readonly TimeSpan LitFade = TimeSpan.FromMilliseconds(180);

    /// <summary>The join's share of the space between them.</summary>
    public const double RailWidth = 48;

    /// <summary>Whitespace between a column's edge and its cards.</summary>
    public const double AreaPadding = 12;

    /// <summary>The space between two file rows.</summary>
    public const double ItemSpacing = 10;

    /// <summary>The knob's outer diameter.</summary>
    public const double KnobSize = 32;

    /// <summary>The icon circle within it.</summary>
    public const double KnobInner = 20;

    /// <summary>The gap between the icon circle and the knob's edge.</summary>
    public const double KnobInset = 4;

    /// <summary>How far the knob bulges toward a column; the seam follows the outline, so it bulges too.</summary>
    public const double BumpDepth = 16;

    /// <summary>How tall the seam's bulge is, about its row. It is cut short at the rail's ends.</summary>
    public const double BumpHeight = 66;

    /// <summary>The glow behind the seam's knob.</summary>
    public const double GlowSize = 90;
    private static readonly CubicBezier MoveCurve = new(0.45, 0, 0.25, 1);
    private static readonly CubicBezier GlideCurve = new(0.2, 0.7, 0.2, 1);
    private static readonly CubicBezier EaseInOut = new(0.42, 0, 0.58, 1);

    /// <summary>Fired when the user asks to move a file, by tapping its row or the knob.</summary>
    public event Action<string>? MoveRequested;

    /// <summary>Fired when the hovered file changes, for the view's explanatory caption.</summary>
    public event Action<string?>? HoverChanged;

    private readonly Dictionary<UIElement, Slot> _slots = [];
    private readonly Dictionary<UIElement, Rect> _target = [];
    private readonly Dictionary<UIElement, Rect> _shown = [];
    private readonly Dictionary<string, Rect> _rows = [];
    private readonly Dictionary<string, UIElement> _cards = [];
    private IReadOnlyList<(string Id, string Name)> _files = [];
    private readonly Path _line;
    private readonly Ellipse _glow;
    private global::Windows.UI.Color? _glowColor;
    private readonly RailKnob _knob;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _now;
    private double _targetHeight;
    private double _shownHeight;
    private double _columnWidth;
    private string? _railFileId;
    private string? _hoveredFileId;
    private bool _knobHovered;
    private (double Mid, double Side)? _railShown;
    private (double Mid, double Side) _glideFrom;

    private double _lit;
    private double _litFrom;
    /// <summary>
    /// -1 marks an idle timer; the same holds for _litStart and _moveStart.
    /// </summary>
    private double _glideStart = -1;
    private double _litStart = -1;

    private string? _movingId;
    private Dictionary<UIElement, Rect>? _moveFrom;
    private double _moveFromHeight;
    private double _moveSFrom;
    private double _moveStart = -1;

    /// <summary>
    /// NaN never compares equal, so the first arrange always builds the geometry.
    /// </summary>
    private (double X, double Top, double Bottom, double Y, double Depth) _lineDrawn = (double.NaN, 0, 0, 0, 0);
    private bool _rendering;

    private global::Windows.UI.Color _aboutTint, _roleTint, _controlBorder, _textSecondary, _control, _controlHover;

    public FileAreasPanel()
    {
        // A transparent background makes the empty space between cards hit-testable, so pointer
        // and tap events arrive there.
        Background = new SolidColorBrush(Colors.Transparent);

        _line = new Path { StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false };
        _glow = new Ellipse { Width = GlowSize, Height = GlowSize, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        _knob = new RailKnob { Visibility = Visibility.Collapsed };
        _knob.Invoked = () => { if (RailFileId is { } id) RequestMove(id); };
        foreach (var element in new UIElement[] { _line, _glow, _knob })
        {
            // Only the knob appears to assistive tools; the line and glow are decoration.
            AutomationProperties.SetAccessibilityView(element, element == _knob ? Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Content : Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
            Canvas.SetZIndex(element, 3);
            Children.Add(element);
        }

        // Registered with handledEventsToo, so pointer moves over cards whose own children handle
        // the event still drive the rail's hover.
        AddHandler(PointerMovedEvent, new PointerEventHandler(OnPointerMoved), true);
        PointerExited += OnPointerExited;
        PointerCanceled += (_, _) => SetHover(null, false);
        PointerCaptureLost += (_, _) => SetHover(null, false);
        Tapped += OnTapped;

        Loaded += (_, _) => ReadColours();
        ActualThemeChanged += (_, _) => { ReadColours(); InvalidateArrange(); };
        Unloaded += (_, _) => StopRendering();
    }

    /// <summary>The file the pointer is over, or null when it is not over one.</summary>
    public string? HoveredFileId => _hoveredFileId;

    /// <summary>The file the seam is attached to, or null before any is laid out.</summary>
    public string? RailFileId => _railFileId is { } id && _cards.ContainsKey(id) ? id : FirstFile();

    internal RailKnob Knob => _knob;

    /// <summary>
    /// Places <paramref name="element"/> in <paramref name="slot"/>. Inserted first, so the rail
    /// and its knob draw over it.
    /// </summary>
    public void Add(UIElement element, Slot slot)
    {
        _slots[element] = slot;
        // Grounds draw under cards, and Insert(0) keeps every card under the rail.
        Canvas.SetZIndex(element, slot.Ground ? 0 : 1);
        if (slot.FileId is { } fileId) _cards[fileId] = element;
        Children.Insert(0, element);
        InvalidateMeasure();
    }

    /// <summary>Records where <paramref name="element"/> belongs without adding it again.</summary>
    public void SetSlot(UIElement element, Slot slot)
    {
        // An unchanged slot causes no relayout.
        if (_slots.TryGetValue(element, out var current) && current == slot) return;
        _slots[element] = slot;
        if (slot.FileId is { } fileId) _cards[fileId] = element;
        InvalidateMeasure();
    }

    /// <summary>Takes <paramref name="element"/> out of the frame.</summary>
    public void Remove(UIElement element)
    {
        // The id mapping is dropped only if it still points at this element; a newer card for the
        // same file keeps it.
        if (_slots.Remove(element, out var slot) && slot.FileId is { } fileId && _cards.TryGetValue(fileId, out var card) && card == element)
            _cards.Remove(fileId);
        _target.Remove(element);
        _shown.Remove(element);
        Children.Remove(element);
        InvalidateMeasure();
    }

    /// <summary>Gives the frame the files the rows are labelled with.</summary>
    public void SetFiles(IReadOnlyList<(string Id, string Name)> files)
    {
        _files = files;
        // A hovered file that is no longer listed loses its hover.
        if (_hoveredFileId is { } hovered && !files.Any(f => f.Id == hovered)) SetHover(null, false);
        UpdateKnobName();
        InvalidateArrange();
    }

    /// <summary>
    /// Starts moving a file to the other column at once, then tells the page through
    /// <see cref="MoveRequested"/>.
    /// </summary>
    public void RequestMove(string fileId)
    {
        // Unknown ids are ignored and no event fires.
        if (!_cards.ContainsKey(fileId)) return;
        BeginMove(fileId);
        MoveRequested?.Invoke(fileId);
    }

    /// <summary>
    /// Attaches the rail to <paramref name="fileId"/> and animates every card from where it was last
    /// drawn to its new place, with the knob sliding across the rail. With reduced motion the card
    /// fades in at its new place instead.
    /// </summary>
    public void BeginMove(string fileId)
    {
        Tick();
        if (!_cards.TryGetValue(fileId, out var card)) return;

        // Read before the rail is reattached, so the knob slides from where it was drawn rather
        // than from the new file's row.
        _railShown = CurrentRail();
        // The move slides the knob itself, so any glide in flight is dropped.
        _glideStart = -1;
        _railFileId = fileId;
        SetHover(fileId, _knobHovered);

        // Only one card sits at z 2; the card of an interrupted move drops back to 1.
        if (_movingId is { } previous && _cards.TryGetValue(previous, out var earlier))
            Canvas.SetZIndex(earlier, 1);

        // No card glides here: with the move state cleared, every card is arranged straight at its
        // target and only the moved card fades from 0 to 1.
        if (ValneLioTheme.ReduceMotion)
        {
            _movingId = null;
            _moveFrom = null;
            card.Opacity = 0;
            var fade = new DoubleAnimation { From = 0, To = 1, Duration = new Duration(ValneLioTheme.ReducedCrossFade) };
            var storyboard = new Storyboard();
            Storyboard.SetTarget(fade, card);
            Storyboard.SetTargetProperty(fade, "Opacity");
            storyboard.Children.Add(fade);
            storyboard.Completed += (_, _) => card.Opacity = 1;
            storyboard.Begin();
            return;
        }

        _movingId = fileId;
        // A copy of where every card was last drawn, so a move that interrupts another starts each
        // card from its mid-flight place, not its old target.
        _moveFrom = new Dictionary<UIElement, Rect>(_shown);
        _moveFromHeight = _shownHeight;
        // If nothing has been drawn yet, the slide starts from the side of the card's current
        // column.
        _moveSFrom = _railShown?.Side ?? SideOf(fileId);
        _moveStart = Now();
        // Above other cards (1) and grounds (0), below the rail, glow and knob (3).
        Canvas.SetZIndex(card, 2);
        StartRendering();
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width falls back to 640.
        var width = double.IsInfinity(availableSize.Width) ? 640 : availableSize.Width;
        Layout(width, measure: true);
        foreach (var element in new UIElement[] { _line, _glow, _knob })
            element.Measure(new Size(width, _targetHeight));
        // During a move the reported height eases between the old and new heights, so the panel
        // resizes in step with the cards.
        return new Size(width, Displayed(_targetHeight, _moveFromHeight));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Layout(finalSize.Width, measure: false);

        var progress = MoveProgress();
        _shown.Clear();
        foreach (var (element, target) in _target)
        {
            var rect = target;
            // Cards absent from the snapshot, such as ones added mid-move, go straight to their
            // target.
            if (progress < 1 && _moveFrom is { } from && from.TryGetValue(element, out var start))
                rect = Lerp(start, target, MoveCurve.Ease(progress));
            element.Arrange(rect);
            _shown[element] = rect;
        }

        _shownHeight = Displayed(_targetHeight, _moveFromHeight);
        ArrangeRail(finalSize);
        return finalSize;
    }

    /// <summary>The height to report, and the one the rail is laid out by.</summary>
    private double Displayed(double target, double from)
    {
        var progress = MoveProgress();
        return progress < 1 && _moveFrom is not null ? from + (target - from) * MoveCurve.Ease(progress) : target;
    }

    /// <summary>Places each column's slots in order and records the height of the taller one.</summary>
    private void Layout(double width, bool measure)
    {
        // For example, width 548 gives columns of (548 - 48) / 2 = 250 and cards of 250 - 24 =
        // 226.
        _columnWidth = Math.Max(0, (width - RailWidth) / 2);
        var cardWidth = Math.Max(0, _columnWidth - AreaPadding * 2);
        _target.Clear();
        _rows.Clear();

        var bottoms = new double[2];
        for (var column = 0; column < 2; column++)
        {
            var originX = column == 0 ? 0 : _columnWidth + RailWidth;
            var y = AreaPadding;
            var first = true;
            foreach (var (element, slot) in _slots.Where(s => !s.Value.Ground && s.Value.Column == column).OrderBy(s => s.Value.Order))
            {
                if (measure) element.Measure(new Size(cardWidth, double.PositiveInfinity));

                // A collapsed card gets a zero-height rect, adds no spacing, and stays out of
                // _rows, so it cannot be hovered or tapped.
                if (element.Visibility == Visibility.Collapsed)
                {
                    // A hidden card keeps its place in the order; it simply takes no place now.
                    _target[element] = new Rect(originX + AreaPadding, y, cardWidth, 0);
                    continue;
                }

                var height = element.DesiredSize.Height;
                if (!first) y += ItemSpacing;
                var rect = new Rect(originX + AreaPadding, y, cardWidth, height);
                _target[element] = rect;
                if (slot.FileId is { } fileId) _rows[fileId] = rect;
                y += height;
                first = false;
            }
            // For example, cards of 40 and 60 give y = 12 + 40 + 10 + 60 = 122, so the column ends
            // at 134.
            bottoms[column] = y + AreaPadding;
        }

        _targetHeight = Math.Max(bottoms[0], bottoms[1]);
        // Grounds are placed after both columns, because each spans the full height of the taller
        // one.
        foreach (var (element, slot) in _slots.Where(s => s.Value.Ground))
        {
            var rect = new Rect(slot.Column == 0 ? 0 : _columnWidth + RailWidth, 0, _columnWidth, _targetHeight);
            if (measure) element.Measure(new Size(rect.Width, rect.Height));
            _target[element] = rect;
        }
    }

    private static Rect Lerp(Rect a, Rect b, double t) => new(
        a.X + (b.X - a.X) * t,
        a.Y + (b.Y - a.Y) * t,
        Math.Max(0, a.Width + (b.Width - a.Width) * t),
        Math.Max(0, a.Height + (b.Height - a.Height) * t));

    /// <summary>
    /// Returns the time of the last Tick, so every read within one pass agrees on the moment.
    /// </summary>
    private double Now() => _now;
    private void Tick() => _now = _clock.Elapsed.TotalSeconds;

    /// <summary>
    /// A negative start means no move, which counts as finished.
    /// </summary>
    private double MoveProgress() => _moveStart < 0 ? 1 : Math.Clamp((Now() - _moveStart) / MoveDuration.TotalSeconds, 0, 1);

    // The mid-x of the join, where the toggle's knob sits and the seam's bend belongs.
    private double RailMidX => _columnWidth + RailWidth / 2;

    /// <summary>The first file with a place, for the join before anything is hovered or moved.</summary>
    private string? FirstFile() => _files.FirstOrDefault(f => _cards.ContainsKey(f.Id)).Id;

    /// <summary>The side of the card for <paramref name="id"/>. The right column is 1, the left -1.</summary>
    private double SideOf(string id) => _slots.TryGetValue(_cards[id], out var slot) && slot.Column == 1 ? 1 : -1;

    /// <summary>
    /// Where the knob is, as the middle of its row and its side: sliding across the rail while its
    /// file moves, gliding from the previous row after the hovered row changes, or resting at its row.
    /// </summary>
    private (double Y, double Side)? CurrentRail()
    {
        if (RailFileId is not { } id || !_cards.TryGetValue(id, out var card)) return null;

        // The drawn rect is preferred so the knob tracks a sliding card; before any arrange it
        // falls back to the target.
        var rect = _shown.TryGetValue(card, out var shown) ? shown : _target.GetValueOrDefault(card);
        var now = (Y: rect.Y + rect.Height / 2, Side: SideOf(id));

        // During the move the side eases from the start side to the new one, so -1 to 1 passes 0
        // halfway through the curve.
        if (_movingId == id && MoveProgress() < 1)
            return (now.Y, _moveSFrom + (now.Side - _moveSFrom) * MoveCurve.Ease(MoveProgress()));

        if (_glideStart >= 0)
        {
            var duration = ValneLioTheme.ReduceMotion ? ValneLioTheme.ReducedCrossFade : GlideDuration;
            var progress = Math.Clamp((Now() - _glideStart) / duration.TotalSeconds, 0, 1);
            if (progress >= 1)
            {
                // A finished glide is cleared here, which lets OnRendering stop.
                _glideStart = -1;
            }
            else
            {
                var eased = (ValneLioTheme.ReduceMotion ? EaseInOut : GlideCurve).Ease(progress);
                return (_glideFrom.Mid + (now.Y - _glideFrom.Mid) * eased, _glideFrom.Side + (now.Side - _glideFrom.Side) * eased);
            }
        }

        return now;
    }

    /// <summary>
    /// How lit, 0 to 1. It follows whether the pointer is over a row or the knob, fading over
    /// <see cref="LitFade"/>, so hovering from one file's row to another's never snaps it.
    /// </summary>
    private double CurrentLit()
    {
        var to = _hoveredFileId != null || _knobHovered ? 1.0 : 0;
        // With no fade running, the value jumps straight to its target.
        if (_litStart < 0) return _lit = to;
        var progress = Math.Clamp((Now() - _litStart) / LitFade.TotalSeconds, 0, 1);
        if (progress >= 1) _litStart = -1;
        return _lit = _litFrom + (to - _litFrom) * EaseInOut.Ease(progress);
    }

    private void ArrangeRail(Size size)
    {
        var mid = RailMidX;
        // The line stops 4 px short of each end; bottom never rises above top on a very short
        // panel.
        var top = 4.0;
        var bottom = Math.Max(top, _shownHeight - top);
        var rail = CurrentRail();
        _railShown = rail;
        var lit = CurrentLit();

        var side = rail?.Side ?? -1;
        // Side -1 gives the about tint, 1 the role tint, and a half-finished slide mixes them
        // evenly.
        var tint = Mix(_aboutTint, _roleTint, (side + 1) / 2);

        // Rounded to two decimals so the geometry is rebuilt only when the shape visibly changes.
        // The bend's sign is opposite the side: a left card gives +16.
        var key = (Round(mid), Round(top), Round(bottom), Round(rail?.Y ?? (top + bottom) / 2), Round(rail is null ? 0 : -side * BumpDepth));
        if (key != _lineDrawn)
        {
            _lineDrawn = key;
            _line.Data = RailGeometry(key.Item1, key.Item2, key.Item3, key.Item4, key.Item5, BumpHeight);
        }
        SetBrush(_line, Mix(_controlBorder, WithAlpha(tint, 0.85), lit));
        // At least the displayed height, because during a move the line reaches the eased height.
        _line.Arrange(new Rect(0, 0, size.Width, Math.Max(size.Height, _shownHeight)));

        if (rail is not (var y, _))
        {
            if (_glow.Visibility != Visibility.Collapsed) _glow.Visibility = Visibility.Collapsed;
            if (_knob.Visibility != Visibility.Collapsed) _knob.Visibility = Visibility.Collapsed;
            _glow.Arrange(default);
            _knob.Arrange(default);
            return;
        }

        // The knob sits 4 px off the middle toward its file's column.
        var x = mid + side * KnobInset;
        if (_glow.Visibility != Visibility.Visible) _glow.Visibility = Visibility.Visible;
        // The glow's alpha runs from 0.16 when dim to 0.32 when fully lit.
        var tinted = WithAlpha(tint, 0.16 + 0.16 * lit);
        // The gradient brush is rebuilt only when its colour changes.
        if (_glowColor != tinted)
        {
            _glowColor = tinted;
            _glow.Fill = new RadialGradientBrush
            {
                Center = new global::Windows.Foundation.Point(0.5, 0.5),
                GradientOrigin = new global::Windows.Foundation.Point(0.5, 0.5),
                RadiusX = 0.5,
                RadiusY = 0.5,
                MappingMode = BrushMappingMode.RelativeToBoundingBox,
                GradientStops =
                {
                    new GradientStop { Offset = 0, Color = tinted },
                    new GradientStop { Offset = 1, Color = WithAlpha(tint, 0) },
                },
            };
        }
        // The glow is centred on the row and shifted a further 6 px toward the column.
        _glow.Arrange(new Rect(x + side * 6 - GlowSize / 2, y - GlowSize / 2, GlowSize, GlowSize));

        if (_knob.Visibility != Visibility.Visible) _knob.Visibility = Visibility.Visible;
        // The last value is 0 on the left, 180 on the right, and 90 halfway through a slide.
        _knob.Apply(_knobHovered ? _controlHover : _control, _controlBorder, Mix(_controlBorder, WithAlpha(tint, 0.75), lit), Mix(_textSecondary, tint, lit), (side + 1) / 2 * 180);
        // BumpDepth is half of KnobSize (16 of 32), so this centres the knob on x and y.
        _knob.Arrange(new Rect(x - BumpDepth, y - BumpDepth, KnobSize, KnobSize));
    }

    /// <summary>The centre line, bending toward the column the joint belongs to about it.</summary>
    internal static Geometry RailGeometry(double x, double top, double bottom, double bumpY, double depth, double height)
    {
        var figure = new PathFigure { StartPoint = new global::Windows.Foundation.Point(x, top), IsClosed = false, IsFilled = false };
        var half = height / 2;
        // The bulge is clipped to the line's ends, so a row near the top or bottom gets a
        // shortened bump.
        var bumpTop = Math.Max(top, bumpY - half);
        var bumpBottom = Math.Min(bottom, bumpY + half);

        // A flat bend or a fully clipped bump draws a straight line.
        if (Math.Abs(depth) < .01 || bumpBottom <= bumpTop)
        {
            figure.Segments.Add(new LineSegment { Point = new global::Windows.Foundation.Point(x, bottom) });
        }
        else
        {
            // Each approach eases off a tangent that runs along the line, so the bump meets it
            // flush at both ends; the two apexes sit at 45% of the way around.
            figure.Segments.Add(new LineSegment { Point = new global::Windows.Foundation.Point(x, bumpTop) });
            // With height 66, half is 33, and each control point lies 0.45 × 33 = 14.85 along the
            // line from its end.
            figure.Segments.Add(new BezierSegment
            {
                Point1 = new global::Windows.Foundation.Point(x, bumpTop + half * .45),
                Point2 = new global::Windows.Foundation.Point(x + depth, bumpY - half * .45),
                Point3 = new global::Windows.Foundation.Point(x + depth, bumpY),
            });
            figure.Segments.Add(new BezierSegment
            {
                Point1 = new global::Windows.Foundation.Point(x + depth, bumpY + half * .45),
                Point2 = new global::Windows.Foundation.Point(x, bumpBottom - half * .45),
                Point3 = new global::Windows.Foundation.Point(x, bumpBottom),
            });
            figure.Segments.Add(new LineSegment { Point = new global::Windows.Foundation.Point(x, bottom) });
        }

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// The file whose column band holds <paramref name="point"/>. A column's band runs past its
    /// cards to just beyond the middle of the rail, so hover holds while the pointer is over the
    /// knob and its glow.
    /// </summary>
    public string? RowAt(global::Windows.Foundation.Point point)
    {
        var padding = AreaPadding;
        foreach (var (fileId, _) in _files)
        {
            if (!_rows.TryGetValue(fileId, out var cardRect) || !_cards.TryGetValue(fileId, out var card) || !_slots.TryGetValue(card, out var slot))
                continue;

            // A right card's band starts 12 px left of the rail's middle, and a left card's ends
            // 12 px right of it, so both cover the knob.
            var left = slot.Column == 1 ? RailMidX - padding : cardRect.X;
            var right = slot.Column == 1 ? cardRect.Right : RailMidX + padding;
            var band = new Rect(left, cardRect.Y, Math.Max(0, right - left), cardRect.Height);
            if (band.Contains(point)) return fileId;
        }
        return null;
    }

    private bool KnobContains(global::Windows.Foundation.Point point)
    {
        if (RailFileId is not { } id || !_rows.TryGetValue(id, out var rect)) return false;
        var cx = RailMidX + SideOf(id) * KnobInset;
        var cy = rect.Y + rect.Height / 2;
        // The knob's hit area is a circle of radius 16 at the row's target middle, not its
        // animated place.
        return Math.Sqrt((point.X - cx) * (point.X - cx) + (point.Y - cy) * (point.Y - cy)) <= KnobSize / 2;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e) => Track(e.GetCurrentPoint(this).Position);

    /// <summary>
    /// Drives the join's hover from a pointer position in the panel's own space. Public so the
    /// behaviour is testable without synthesising pointer input; the routed handler feeds it.
    /// </summary>
    public void Track(global::Windows.Foundation.Point point)
    {
        Tick();
        var overRow = RowAt(point);
        // The knob counts only while the pointer is also inside a row band.
        var overKnob = overRow is not null && KnobContains(point);
        if (overRow is not null && overRow != RailFileId)
        {
            // The glide starts from where the knob was last drawn; with nothing drawn, it starts
            // from the pointer's height on the new row's side.
            _glideFrom = _railShown ?? CurrentRail() ?? (point.Y, SideOf(overRow));
            _glideStart = Now();
            _railFileId = overRow;
            UpdateKnobName();
            StartRendering();
        }
        SetHover(overRow, overKnob);
    }

    private void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        var at = e.GetCurrentPoint(this).Position;
        // An exit reported while the point is still inside the panel's bounds keeps the hover;
        // only a point outside them clears it.
        if (at.X >= 0 && at.Y >= 0 && at.X < ActualWidth && at.Y < ActualHeight) return;
        SetHover(null, false);
    }

    private void SetHover(string? file, bool knob)
    {
        Tick();
        var wasLit = _hoveredFileId != null || _knobHovered;
        var communicationChanged = file != _hoveredFileId;
        var knobChanged = knob != _knobHovered;
        _hoveredFileId = file;
        _knobHovered = knob;

        var nowLit = file != null || knob;
        // A fade restarts from the current partial value, so reversing mid-fade never jumps.
        if (wasLit != nowLit)
        {
            _litFrom = _lit;
            _litStart = Now();
            StartRendering();
        }

        // HoverChanged fires only when the file changes, not when only the knob hover does.
        if (communicationChanged) HoverChanged?.Invoke(file);
        if (communicationChanged || knobChanged || wasLit != nowLit) InvalidateArrange();
    }

    private void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        // A tap on a button inside a column is that button's; only the open space around the rows
        // picks a file up.
        for (var source = e.OriginalSource as DependencyObject; source is not null && !ReferenceEquals(source, this); source = VisualTreeHelper.GetParent(source))
            if (source is ButtonBase) return;
        if (RowAt(e.GetPosition(this)) is { } fileId)
        {
            // Marked handled so ancestors do not act on the same tap.
            e.Handled = true;
            RequestMove(fileId);
        }
    }

    private void UpdateKnobName()
    {
        var id = RailFileId;
        // An unknown id yields a default tuple whose Name is null, so the name falls back to an
        // empty string.
        var name = _files.FirstOrDefault(f => f.Id == id).Name ?? "";
        AutomationProperties.SetName(_knob, name);
    }

    private void StartRendering()
    {
        // Guards against subscribing to Rendering twice.
        if (_rendering) return;
        _rendering = true;
        CompositionTarget.Rendering += OnRendering;
    }

    private void StopRendering()
    {
        if (!_rendering) return;
        _rendering = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, object e)
    {
        Tick();
        var moving = _moveStart >= 0;
        // During a move, measure runs each frame so the eased height is reported; otherwise
        // arrange is enough.
        if (moving) InvalidateMeasure(); else InvalidateArrange();

        // On completion the card returns to z 1, and clearing the snapshot places cards at their
        // targets from then on.
        if (moving && MoveProgress() >= 1)
        {
            if (_movingId is { } id && _cards.TryGetValue(id, out var card))
                Canvas.SetZIndex(card, 1);
            _movingId = null;
            _moveFrom = null;
            _moveStart = -1;
        }
        // Stops once no move, glide or fade is running.
        if (_moveStart < 0 && _glideStart < 0 && _litStart < 0) StopRendering();
        UpdateKnobName();
    }

    private void ReadColours()
    {
        // No colours are read without a running application.
        if (Application.Current is null) return;
        var dark = ActualTheme == ElementTheme.Dark;
        _aboutTint = ThemeBrushes.GetColor(dark, "AccentFillBrush");
        _roleTint = ThemeBrushes.GetColor(dark, "MarkStemBrush");
        _controlBorder = ThemeBrushes.GetColor(dark, "SurfaceControlBorderBrush");
        _textSecondary = ThemeBrushes.GetColor(dark, "TextSecondaryBrush");
        _control = ThemeBrushes.GetColor(dark, "SurfaceControlBrush");
        _controlHover = ThemeBrushes.GetColor(dark, "SurfaceControlHoverBrush");
        _knob.ApplyShadow();
    }

    private static double Round(double v) => Math.Round(v, 2);

    private static void SetBrush(Path path, global::Windows.UI.Color color)
    {
        // The brush is kept when its colour is unchanged.
        if (path.Stroke is SolidColorBrush { Color: var existing } && existing == color) return;
        path.Stroke = new SolidColorBrush(color);
    }

    /// <summary>
    /// Scales the colour's own alpha; for example 0.85 of 255 gives 217.
    /// </summary>
    private static global::Windows.UI.Color WithAlpha(global::Windows.UI.Color c, double alpha) =>
        global::Windows.UI.Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * c.A), c.R, c.G, c.B);

    private static global::Windows.UI.Color Mix(global::Windows.UI.Color a, global::Windows.UI.Color b, double t)
    {
        // For example, mixing 0 and 200 at t = 0.25 gives 50.
        static byte L(byte x, byte y, double t) => (byte)Math.Round(x + (y - x) * t);
        t = Math.Clamp(t, 0, 1);
        return global::Windows.UI.Color.FromArgb(L(a.A, b.A, t), L(a.R, b.R, t), L(a.G, b.G, t), L(a.B, b.B, t));
    }

    /// <summary>Where a card goes: its column, whether it is the column's ground, its order within the column, and its file.</summary>
    public readonly record struct Slot(int Column, bool Ground, double Order, string? FileId);

    /// <summary>A Bezier over the unit square, as CSS <c>cubic-bezier</c> names one, solved by bisection of the curve's x.</summary>
    internal readonly record struct CubicBezier(double X1, double Y1, double X2, double Y2)
    {
        public double Ease(double t)
        {
            if (t <= 0) return 0;
            if (t >= 1) return 1;
            double lo = 0, hi = 1, u = t;
            // Thirty halvings pin u to within 2^-30. This assumes x rises with u, as it does when
            // X1 and X2 lie in [0, 1].
            for (var i = 0; i < 30; i++)
            {
                u = (lo + hi) / 2;
                if (Bezier(u, X1, X2) < t) lo = u; else hi = u;
            }
            return Bezier(u, Y1, Y2);
        }

        private static double Bezier(double u, double p1, double p2) =>
            3 * (1 - u) * (1 - u) * u * p1 + 3 * (1 - u) * u * u * p2 + u * u * u;
    }

}
