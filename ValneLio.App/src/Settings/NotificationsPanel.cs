/*
 * Shows a top-right overlay of notice cards that follows a NotificationsViewModel. Attach
 * subscribes to the view model's PropertyChanged. A change to Now only refreshes card ages; any
 * other change runs Sync, which brings the card list in line with Notices, and then opens or
 * closes the panel to match IsOpen. Opening and closing both go through SetShown, which runs one
 * storyboard for fade, scale and shift, and collapses the panel only once a close has finished.
 * The surface is a path drawn as a rounded rectangle with an arrow, rebuilt when the size changes,
 * and a composition drop shadow masked by that path's alpha.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Notices;
using ValneLio.Windows.ViewModels;
using Windows.Foundation;

namespace ValneLio.App.Settings;

/// <summary>
/// Notifications surface, anchored top right, with one shared open/close.
/// </summary>
public sealed class NotificationsPanel : Grid
{
    /// <summary>
    /// Top offset of the panel and its backdrop below the header.
    /// </summary>
    public const double HeaderBottom = 45;

    /// <summary>
    /// Covers the panel below its top HeaderBottom pixels; a press on it is marked handled and asks
    /// the view model to close.
    /// </summary>
    readonly Rectangle _backdrop;
    /// <summary>
    /// Children go in the order shadow host, outline, content, so the content draws above the
    /// outline and the shadow.
    /// </summary>
    readonly GroupGrid _host;
    readonly Grid _shadowHost;
    readonly Path _outline;
    readonly StackPanel _content;

    readonly TextBlock _title;
    readonly TextBlock _total;
    readonly AutomationValueButton _clear;
    readonly FontIcon _clearGlyph;
    readonly TextBlock _clearText;
    readonly Rectangle _rule;
    readonly GroupStackPanel _empty;
    readonly Border _emptyTile;
    readonly FontIcon _emptyGlyph;
    readonly TextBlock _emptyTitle;
    readonly TextBlock _emptyBody;
    readonly ScrollViewer _scroll;
    readonly StackPanel _list;
    readonly TextBlock _footer;

    /// <summary>
    /// Scale then translate, grouped in the constructor as the host's render transform; SetShown
    /// animates both.
    /// </summary>
    readonly ScaleTransform _scale = new ScaleTransform();
    readonly TranslateTransform _shift = new TranslateTransform();
    /// <summary>
    /// Mirrors the cards in _list, including cards still playing their exit (Leaving true), which
    /// Sync ignores until Remove drops them.
    /// </summary>
    readonly System.Collections.Generic.List<NoticeCardView> _cards = new System.Collections.Generic.List<NoticeCardView>();

    /// <summary>
    /// Null while detached; every handler checks it or uses ?. so late events and callbacks do
    /// nothing.
    /// </summary>
    ValneLio.Windows.ViewModels.NotificationsViewModel _vm;
    /// <summary>
    /// The last storyboard started, stopped before a new one begins so an open and a close never
    /// run together.
    /// </summary>
    Storyboard _motion;
    /// <summary>
    /// The target state, set before the animation starts, not whether the panel is currently
    /// visible.
    /// </summary>
    bool _shown;
    SpriteVisual _shadowVisual;
    DropShadow _shadow;
    /// <summary>
    /// Last size the outline was built for, so Reshape skips repeated SizeChanged events with the
    /// same size.
    /// </summary>
    Size _outlineSize;

    public NotificationsPanel()
    {
        _backdrop = new Rectangle
        {
            Fill = SettingsControls.Clear,
            Margin = new Thickness(0, HeaderBottom, 0, 0),
        };

        // The width 370 is repeated in SetShown's transform origin, so the two must change
        // together.
        _host = new GroupGrid
        {
            Width = 370,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, HeaderBottom, 12, 16),
        };

        // Only holds the composition child visual for the shadow, so it takes no hit tests.
        _shadowHost = new Grid { IsHitTestVisible = false };
        _outline = new Path { StrokeThickness = 1 };
        // The top padding of 11 equals arrowHeight in Outline, so the header starts just below the
        // arrow band.
        _content = new StackPanel { Padding = new Thickness(0, 11, 0, 0) };

        _title = SettingsControls.Text(14, FontWeights.SemiBold);
        _total = SettingsControls.Text(12);

        _clear = new AutomationValueButton
        {
            Height = 28,
            Padding = new Thickness(10, 0, 10, 0),
        };
        _clearGlyph = SettingsControls.Glyph("\uE894", 11.5, bold: true);
        _clearText = SettingsControls.Text(12, FontWeights.SemiBold);

        _rule = new Rectangle { Height = 1 };

        _empty = new GroupStackPanel
        {
            Spacing = 8,
            Padding = new Thickness(0, 30, 0, 30),
        };
        _emptyTile = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(17) };
        _emptyGlyph = SettingsControls.Glyph("\uE73E", 14, bold: true);
        _emptyTitle = SettingsControls.Text(13, FontWeights.SemiBold);
        _emptyBody = SettingsControls.Text(12);

        // Height is capped at 420, and longer lists scroll vertically; horizontal scrolling is off
        // so cards keep the panel's width.
        _scroll = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsTabStop = false,
            UseSystemFocusVisuals = false,
            MaxHeight = 420,
        };
        _list = new StackPanel { Spacing = 8, Padding = new Thickness(10) };

        _footer = SettingsControls.Text(11, secondary: true);

        // Starts collapsed; only SetShown makes it visible.
        Visibility = Visibility.Collapsed;
        _backdrop.PointerPressed += (_, e) => { e.Handled = true; _vm?.Close(); };
        AutomationProperties.SetAccessibilityView(_backdrop, AccessibilityView.Raw);
        Children.Add(_backdrop);

        AutomationProperties.SetAutomationId(_host, "notificationsPanel");
        AutomationProperties.SetName(_host, "Notifications");

        var transforms = new TransformGroup();
        transforms.Children.Add(_scale);
        transforms.Children.Add(_shift);
        _host.RenderTransform = transforms;

        _host.Children.Add(_shadowHost);
        AutomationProperties.SetAccessibilityView(_outline, AccessibilityView.Raw);
        _host.Children.Add(_outline);
        _host.Children.Add(_content);

        _host.SizeChanged += (_, e) => Reshape(e.NewSize);
        // Presses inside the surface are marked handled so they do not bubble up past the panel.
        _host.PointerPressed += (_, e) => e.Handled = true;

        Children.Add(_host);

        // These calls fix the vertical order of _content: header, rule, empty state, scroll list,
        // footer.
        BuildHeader();
        _content.Children.Add(_rule);
        AutomationProperties.SetAccessibilityView(_rule, AccessibilityView.Raw);
        BuildEmpty();
        _scroll.Content = _list;
        _content.Children.Add(_scroll);

        _footer.Text = "Notices for your information clear by themselves after 7 days.";
        _footer.Padding = new Thickness(16, 2, 16, 12);
        _content.Children.Add(_footer);

        SettingsControls.FollowTheme(this, ApplyTheme);
    }

    /// <summary>
    /// Resolves a theme brush by key for this element; ApplyTheme calls it again on each theme
    /// change.
    /// </summary>
    Microsoft.UI.Xaml.Media.Brush B(string key) => ThemeBrushes.Get(this, key);

    void BuildHeader()
    {
        // The star column between the two auto columns pushes the Clear button in column 2 to the
        // right edge.
        var header = new Grid
        {
            Padding = new Thickness(16, 8, 8, 8),
            ColumnSpacing = 8,
        };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _title.Text = "Notifications";
        _title.VerticalAlignment = VerticalAlignment.Center;
        _total.VerticalAlignment = VerticalAlignment.Center;
        _total.FontFamily = SettingsControls.CodeFont;
        // The count is kept out of the automation tree, so only the title is read.
        AutomationProperties.SetAccessibilityView(_total, AccessibilityView.Raw);

        var titleStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleStack.Children.Add(_title);
        titleStack.Children.Add(_total);
        header.Children.Add(titleStack);

        _clearText.Text = "Clear";
        var clearStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        clearStack.Children.Add(_clearGlyph);
        clearStack.Children.Add(_clearText);
        _clear.Content = clearStack;
        AutomationProperties.SetAutomationId(_clear, "notificationsClearButton");
        AutomationProperties.SetName(_clear, "Clear");
        _clear.Click += (_, _) => ClearInformation();
        Grid.SetColumn(_clear, 2);
        header.Children.Add(_clear);

        _content.Children.Add(header);
    }

    void BuildEmpty()
    {
        _emptyGlyph.HorizontalAlignment = HorizontalAlignment.Center;
        _emptyTile.Child = _emptyGlyph;
        _emptyTile.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetAccessibilityView(_emptyTile, AccessibilityView.Raw);

        _emptyTitle.Text = "You’re all set";
        _emptyBody.Text = "New notifications show here.";
        _emptyTitle.HorizontalAlignment = HorizontalAlignment.Center;
        _emptyBody.HorizontalAlignment = HorizontalAlignment.Center;

        _empty.Children.Add(_emptyTile);
        _empty.Children.Add(_emptyTitle);
        _empty.Children.Add(_emptyBody);
        AutomationProperties.SetAutomationId(_empty, "notificationsEmpty");
        AutomationProperties.SetName(_empty, "You’re all set. New notifications show here.");
        // Stays collapsed until Sync finds zero notices.
        _empty.Visibility = Visibility.Collapsed;
        _content.Children.Add(_empty);
    }

    // ---- wiring ----------------------------------------------------------

    public void Attach(ValneLio.Windows.ViewModels.NotificationsViewModel vm)
    {
        // Detaching first means re-attaching, or attaching a different view model, never leaves
        // two subscriptions.
        Detach();
        _vm = vm;
        vm.PropertyChanged += OnChanged;
        // Builds the cards without animation; the panel is then shown only if the view model is
        // already open.
        Sync(animate: false);
        if (vm.IsOpen)
        {
            SetShown(true);
        }
    }

    public void Detach()
    {
        if (_vm == null)
        {
            return;
        }
        _vm.PropertyChanged -= OnChanged;
        _vm = null;
    }

    void OnChanged(object sender, PropertyChangedEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        // Returns before Sync, so a tick never inserts, removes or reorders cards.
        if (e.PropertyName == nameof(ValneLio.Windows.ViewModels.NotificationsViewModel.Now))
        {
            // The heartbeat: refresh ages only.
            foreach (var card in _cards)
            {
                card.UpdateAge(_vm.Now);
            }
            return;
        }

        // Card arrival and exit play only if the panel was already shown; opening from closed runs
        // Sync with animate false first, then SetShown(true).
        Sync(animate: _shown);
        SetShown(_vm.IsOpen);
    }

    // ---- open / close -----------------------------------------------------

    void SetShown(bool shown)
    {
        // Repeated states are ignored, so changes other than IsOpen never restart the motion.
        if (_shown == shown)
        {
            return;
        }
        _shown = shown;
        _motion?.Stop();

        var reduce = ValneLioTheme.ReduceMotion;
        // The scale origin sits on the arrow tip at the top edge: x = 1 − ArrowFromTrailing / 370,
        // so an offset of 37 gives 0.9.
        _host.RenderTransformOrigin = new Point(
            1.0 - NotificationsPanelMetrics.ArrowFromTrailing / 370, 0);

        if (shown)
        {
            Visibility = Visibility.Visible;
            // Ages are refreshed on open, using the view model's Now, or the current UTC time when
            // none is attached.
            foreach (var card in _cards)
            {
                card.UpdateAge(_vm?.Now ?? DateTimeOffset.UtcNow);
            }
        }

        // With reduced motion both directions use ReducedFade; otherwise open and close have their
        // own durations.
        var duration = reduce
            ? NotificationsMotion.ReducedFade
            : (shown ? NotificationsMotion.PanelOpen : NotificationsMotion.PanelClose);
        // Opening eases out exponentially, moving fast at first and then settling; closing eases
        // in quadratically, speeding up as it fades.
        var ease = shown
            ? (EasingFunctionBase)new ExponentialEase { Exponent = 5, EasingMode = EasingMode.EaseOut }
            : new QuadraticEase { EasingMode = EasingMode.EaseIn };

        var sb = new Storyboard();
        // Opacity is always animated, so reduced motion still fades.
        sb.Children.Add(Animate(_host, "Opacity", shown ? 0 : 1, shown ? 1 : 0, duration, ease));

        if (!reduce)
        {
            // Opening starts from 0.92 scale and 8 up; closing ends at 0.94 and 6 up, a slightly
            // shorter travel.
            var fromScale = shown ? 0.92 : 0.94;
            var fromShift = shown ? -8d : -6d;
            sb.Children.Add(Animate(_scale, "ScaleX", shown ? fromScale : 1, shown ? 1 : fromScale, duration, ease));
            sb.Children.Add(Animate(_scale, "ScaleY", shown ? fromScale : 1, shown ? 1 : fromScale, duration, ease));
            sb.Children.Add(Animate(_shift, "Y", shown ? fromShift : 0, shown ? 0 : fromShift, duration, ease));
        }
        else
        {
            // With reduced motion the transforms are set straight to identity, so only the fade
            // plays.
            _scale.ScaleX = _scale.ScaleY = 1;
            _shift.Y = 0;
        }

        if (!shown)
        {
            // Collapse waits until the close has finished, and the check on _shown keeps a stale
            // completion from hiding a panel that has since been reopened.
            sb.Completed += (_, _) =>
            {
                if (!_shown)
                {
                    Visibility = Visibility.Collapsed;
                }
            };
        }

        _motion = sb;
        sb.Begin();
    }

    /// <summary>
    /// Builds one DoubleAnimation from a value to a value, aimed at a target object and a property
    /// named by string.
    /// </summary>
    static DoubleAnimation Animate(DependencyObject target, string property, double from, double to, TimeSpan duration,
        EasingFunctionBase ease)
    {
        var anim = new DoubleAnimation { From = from, To = to, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, property);
        return anim;
    }

    // ---- rendering --------------------------------------------------------

    void Sync(bool animate)
    {
        if (_vm == null)
        {
            return;
        }

        // The count uses invariant-culture digits.
        _total.Text = _vm.Notices.Count.ToString(CultureInfo.InvariantCulture);

        _clear.IsEnabled = _vm.CanClear;
        ToolTipService.SetToolTip(_clear, _vm.ClearHelp);
        AutomationProperties.SetHelpText(_clear, _vm.ClearHint);
        // ApplyTheme repeats this colour choice so the Clear button stays correct after a theme
        // change.
        _clearGlyph.Foreground = _clearText.Foreground = B(_vm.CanClear ? "AccentFillBrush" : "TextTertiaryBrush");

        var reduce = ValneLioTheme.ReduceMotion;
        // wanted is the ids in view-model order; staying leaves out cards already leaving, so they
        // are neither matched nor reused.
        var wanted = _vm.Notices.Select(n => n.Id).ToList();
        var staying = _cards.Where(c => !c.Leaving).ToList();

        // Each unwanted card leaves with animation only when animating is allowed and reduced
        // motion is off.
        foreach (var card in staying.Where(c => !wanted.Contains(c.Notice.Id)).ToList())
        {
            Leave(card, animate && !reduce);
        }

        // presentInOrder holds the same ids in view-model order. Cards A, B with notices B, A give
        // presentIds [A, B] against [B, A], so the test below sees a reorder.
        var present = staying.Where(c => wanted.Contains(c.Notice.Id)).ToList();
        var presentIds = present.Select(c => c.Notice.Id).ToList();
        var presentInOrder = wanted.Where(presentIds.Contains).ToList();

        if (!presentIds.SequenceEqual(presentInOrder))
        {
            // A reorder is a clear and re-add, never a shuffle.
            foreach (var card in _cards.ToList())
            {
                // Removes every card, including cards still leaving, and present is emptied so
                // every notice is built again without animation.
                Remove(card);
            }
            present.Clear();
            animate = false;
        }

        // Ordinal keys; ToDictionary throws if two kept cards share an id.
        var byId = present.ToDictionary(c => c.Notice.Id, StringComparer.Ordinal);
        // index is where the next new card goes: just after the card last handled. Reading it from
        // _list with IndexOf keeps it right while leaving cards still sit in the list. With A at
        // 0, a new notice after A is inserted at 1.
        var index = 0;
        foreach (var n in _vm.Notices)
        {
            if (byId.TryGetValue(n.Id, out var existing))
            {
                existing.Update(n, _vm.Now);
                index = _list.Children.IndexOf(existing) + 1;
                continue;
            }

            // made is declared before the lambda so the select callback can capture the card it
            // belongs to.
            NoticeCardView made = null;
            made = new NoticeCardView(n, _vm.Now, () =>
            {
                if (made != null)
                {
                    _vm?.Select(made.Notice);
                }
            });
            _cards.Add(made);
            // Math.Min keeps the insert position within the list's current count.
            _list.Children.Insert(Math.Min(index, _list.Children.Count), made);
            index = _list.Children.IndexOf(made) + 1;

            // A new card plays its arrival only when animating; reduce is passed through for the
            // card to choose its form.
            if (animate)
            {
                made.Arrive(reduce);
            }
        }

        // The empty state shows at once, but the scroll list stays visible while any card is still
        // leaving; Leave's callback collapses it after the last exit.
        var empty = _vm.Notices.Count == 0;
        _empty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        _scroll.Visibility = empty && !_cards.Any(c => c.Leaving) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Removes the card at once, or lets it play its exit and removes it in the completion
    /// callback.
    /// </summary>
    void Leave(NoticeCardView card, bool animate)
    {
        if (!animate)
        {
            Remove(card);
            return;
        }
        card.Leave(() =>
        {
            Remove(card);
            // With no view model the count is null, not 0, so the list is left as it is.
            if (_vm?.Notices?.Count == 0)
            {
                _scroll.Visibility = Visibility.Collapsed;
            }
        });
    }

    /// <summary>
    /// Keeps _cards and _list in step; both removals do nothing if the card is already gone.
    /// </summary>
    void Remove(NoticeCardView card)
    {
        _cards.Remove(card);
        _list.Children.Remove(card);
    }

    void ClearInformation() => _vm?.Clear();

    /// <summary>
    /// Re-resolves every brush, including each card's. The shadow colour changes only once the
    /// shadow exists and the brush is a SolidColorBrush.
    /// </summary>
    void ApplyTheme()
    {
        _outline.Fill = B("SurfaceCardBrush");
        _outline.Stroke = B("SurfaceCardBorderBrush");
        _title.Foreground = B("TextPrimaryBrush");
        _total.Foreground = B("TextTertiaryBrush");
        _rule.Fill = B("SurfaceCardBorderBrush");
        _emptyTile.Background = B("AccentStatusBackgroundBrush");
        _emptyGlyph.Foreground = B("AccentFillBrush");
        _emptyTitle.Foreground = B("TextPrimaryBrush");
        _emptyBody.Foreground = B("TextSecondaryBrush");
        _footer.Foreground = B("TextTertiaryBrush");

        if (_vm != null)
        {
            _clearGlyph.Foreground = _clearText.Foreground = B(_vm.CanClear ? "AccentFillBrush" : "TextTertiaryBrush");
        }

        if (_shadow != null && B("SurfaceCardShadowBrush") is SolidColorBrush shadow)
        {
            _shadow.Color = shadow.Color;
        }

        foreach (var card in _cards)
        {
            card.ApplyTheme();
        }
    }

    // ---- outline + shadow -------------------------------------------------

    void Reshape(Size size)
    {
        // Skips sizes already built and zero or negative sizes, which can occur before layout.
        if (size == _outlineSize || size.Width <= 0 || size.Height <= 0)
        {
            return;
        }
        _outlineSize = size;
        _outline.Data = Outline(size.Width, size.Height, NotificationsPanelMetrics.ArrowFromTrailing);
        EnsureShadow(size);
    }

    /// <summary>
    /// Builds one closed, filled figure: from the top-left corner along the top edge, up over the
    /// arrow, then clockwise round four arcs. Points are inset by half the stroke so the 1-pixel
    /// stroke stays inside the element.
    /// </summary>
    internal static PathGeometry Outline(double width, double height, double arrowFromTrailing)
    {
        const double arrowHeight = 11;
        const double arrowHalf = 14;
        const double stroke = 1;
        const double radius = 14;

        var left = stroke / 2;
        var top = stroke / 2;
        var right = width - stroke / 2;
        var bottom = height - stroke / 2;
        // edge is the top of the body, below the 11-pixel arrow band.
        var edge = top + arrowHeight;
        // The radius is clamped so the corners fit. At height 20, bottom is 19.5 and edge 11.5,
        // giving (19.5 − 11.5) / 2 = 4.
        var safeRadius = Math.Min(radius, Math.Min((bottom - edge) / 2, (right - left) / 2));

        // The tip is measured from the right edge, and its base spans 14 on each side of it.
        var arrowTip = right - arrowFromTrailing;
        var figure = new PathFigure { StartPoint = new Point(left + safeRadius, edge), IsClosed = true, IsFilled = true };
        figure.Segments.Add(new LineSegment { Point = new Point(arrowTip - arrowHalf, edge) });
        figure.Segments.Add(new BezierSegment
        {
            Point1 = new Point(arrowTip - arrowHalf + 7, edge),
            Point2 = new Point(arrowTip - 4.6, top + 3.4),
            Point3 = new Point(arrowTip - 2.2, top + 1.4),
        });
        // The tip curve runs from top + 1.4 to top + 1.4 with its control at top − 0.4, so its
        // peak is at top + 0.5.
        figure.Segments.Add(new QuadraticBezierSegment
        {
            Point1 = new Point(arrowTip, top - 0.4),
            Point2 = new Point(arrowTip + 2.2, top + 1.4),
        });
        figure.Segments.Add(new BezierSegment
        {
            Point1 = new Point(arrowTip + 4.6, top + 3.4),
            Point2 = new Point(arrowTip + arrowHalf - 7, edge),
            Point3 = new Point(arrowTip + arrowHalf, edge),
        });
        figure.Segments.Add(new LineSegment { Point = new Point(right - safeRadius, edge) });
        figure.Segments.Add(Arc(right, edge + safeRadius, safeRadius));
        figure.Segments.Add(new LineSegment { Point = new Point(right, bottom - safeRadius) });
        figure.Segments.Add(Arc(right - safeRadius, bottom, safeRadius));
        figure.Segments.Add(new LineSegment { Point = new Point(left + safeRadius, bottom) });
        figure.Segments.Add(Arc(left, bottom - safeRadius, safeRadius));
        figure.Segments.Add(new LineSegment { Point = new Point(left, edge + safeRadius) });
        figure.Segments.Add(Arc(left + safeRadius, edge, safeRadius));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// A clockwise arc of radius r ending at (x, y); each corner use turns 90 degrees.
    /// </summary>
    static ArcSegment Arc(double x, double y, double r) =>
        new ArcSegment { Point = new Point(x, y), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise };

    void EnsureShadow(Size size)
    {
        // The shadow is made once, on the shadow host's composition visual. Each call then resizes
        // it and takes a fresh alpha mask of the outline just drawn. InvalidOperationException or
        // COMException from this leaves the panel without a new shadow, while other exceptions
        // propagate.
        try
        {
            if (_shadowVisual == null)
            {
                var compositor = ElementCompositionPreview.GetElementVisual(_shadowHost).Compositor;
                _shadow = compositor.CreateDropShadow();
                // A blur of 22 with a 12-pixel downward offset.
                _shadow.BlurRadius = 22;
                _shadow.Offset = new Vector3(0, 12, 0);
                if (B("SurfaceCardShadowBrush") is SolidColorBrush shadow)
                {
                    _shadow.Color = shadow.Color;
                }

                _shadowVisual = compositor.CreateSpriteVisual();
                _shadowVisual.Shadow = _shadow;
                ElementCompositionPreview.SetElementChildVisual(_shadowHost, _shadowVisual);
            }
            _shadowVisual.Size = new Vector2((float)size.Width, (float)size.Height);
            // The mask is taken after Reshape has set the outline's Data, so the shadow follows
            // the current shape, arrow included.
            _shadow.Mask = _outline.GetAlphaMask();
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is COMException)
        {
        }
    }
}
