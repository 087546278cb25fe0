/*
 * Draws a hover glow over a button by finding a host up the visual tree when loaded, listening to
 * that host's pointer, enabled and kind-override changes, and dropping all of them when unloaded.
 * Pointer events move a radial brush's center to the pointer, unless HoverGlowLogic.Tracks rules
 * it out under reduced motion. Update decides visibility from hover state, enabled state and
 * whether the effective kind has a spec, then fades Opacity with a storyboard. ApplyColors builds
 * the fill and an optional ring from the theme tint, using a flat brush under reduced motion and
 * the radial brush otherwise.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ValneLio.Windows.Presentation;
using Windows.Foundation;
using Windows.UI;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// Pointer-follow glow that paints over the host's own content. Add as the first child of a
/// <c>Grid</c> inside the host's ControlTemplate; the host is the nearest button ancestor found
/// through <see cref="VisualTreeHelper"/>. <see cref="Variant"/> sets <see cref="Kind"/> from a
/// string, for example from Style.Tag. Tokens live in HoverGlowLogic.
/// </summary>
public sealed class HoverGlowLayer : Grid
{
    /// <summary>
    /// The value is stored as an int so that -1, the metadata default, means no override; an unset
    /// host reads as null through GetKindOverride.
    /// </summary>
    public static readonly DependencyProperty KindOverrideProperty =
        DependencyProperty.RegisterAttached("KindOverride", typeof(int), typeof(HoverGlowLayer), new PropertyMetadata(-1));

    /// <summary>Attached per-host kind override (-1 = none).</summary>
    public static void SetKindOverride(ButtonBase button, HoverGlowKind kind)
    {
        ArgumentNullException.ThrowIfNull(button);
        button.SetValue(KindOverrideProperty, (int)kind);
    }

    /// <summary>
    /// Yields null for a null element, a non-int value or any negative value; a stored 2 yields
    /// (HoverGlowKind)2, and a stored -1 yields null.
    /// </summary>
    public static HoverGlowKind? GetKindOverride(DependencyObject element)
        => element?.GetValue(KindOverrideProperty) is int k && k >= 0 ? (HoverGlowKind)k : null;

    public static HoverGlowLayer Create(HoverGlowKind kind, double cornerRadius)
        => new() { Kind = kind, CornerRadius = new CornerRadius(cornerRadius) };

    public HoverGlowLayer()
    {
        // Not hit-testable, so pointer input reaches the host and its content. Starting at Opacity
        // 0 keeps the layer invisible until the first hover.
        IsHitTestVisible = false;
        Opacity = 0;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        // Absolute mapping puts Center and the 60-pixel radii in this layer's own coordinates,
        // which matches the positions Track reads through GetCurrentPoint(this).
        _radial = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            RadiusX = 60,
            RadiusY = 60,
            SpreadMethod = GradientSpreadMethod.Pad,
        };
        _radial.GradientStops.Add(_inner);
        _radial.GradientStops.Add(_outer);
        // The handlers are kept in fields so that Detach removes the same delegate instances
        // Attach added.
        _entered = (_, e) =>
        {
            _hovering = true;
            Track(e);
            Update();
        };
        _moved = (_, e) =>
        {
            // A move can arrive without a prior enter, for example after Detach cleared _hovering,
            // so the first move also turns hovering on.
            if (!_hovering) { _hovering = true; Update(); }
            Track(e);
        };
        _exited = (_, _) => { _hovering = false; Update(); };
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        ActualThemeChanged += (_, _) => ApplyColors();
    }

    public HoverGlowKind Kind
    {
        get => _kind;
        set { _kind = value; ApplyColors(); }
    }

    /// <summary>String form of <see cref="Kind"/>; an unknown value falls back to the default kind.</summary>
    public string Variant
    {
        get => _kind.ToString();
        // Parsing ignores case. Null or unmatched text such as "bogus" falls back to
        // default(HoverGlowKind).
        set => Kind = Enum.TryParse(value, true, out HoverGlowKind k) ? k : default;
    }

    private readonly RadialGradientBrush _radial;
    private readonly GradientStop _inner = new() { Offset = 0 };
    private readonly GradientStop _outer = new() { Offset = 1 };
    private HoverGlowKind _kind;
    private FrameworkElement _host;
    private Control _control;
    private bool _hovering;
    private bool _shown;
    private Storyboard _fade;
    private long _overrideToken = -1;

    private readonly PointerEventHandler _entered;
    private readonly PointerEventHandler _moved;
    private readonly PointerEventHandler _exited;

    /// <summary>
    /// The host override is only consulted while attached; without a host, _kind alone decides.
    /// </summary>
    private HoverGlowKind EffectiveKind =>
        (_host == null ? null : GetKindOverride(_host)) ?? _kind;

    private void Attach()
    {
        // Detaching first means a repeated Loaded never leaves a second set of handlers on an
        // earlier host.
        Detach();
        // Up to the host's button; the direct parent is the fallback host.
        DependencyObject a = VisualTreeHelper.GetParent(this);
        FrameworkElement nearest = a as FrameworkElement;
        // The walk stops at the first ButtonBase. If it reaches the root, a is null and the direct
        // parent becomes the host.
        while (a != null && a is not ButtonBase)
        {
            a = VisualTreeHelper.GetParent(a);
        }
        _host = a as FrameworkElement ?? nearest;
        if (_host == null) return;
        _control = _host as Control;
        // handledEventsToo: the host may mark pointer events handled
        _host.AddHandler(PointerEnteredEvent, _entered, true);
        _host.AddHandler(PointerMovedEvent, _moved, true);
        _host.AddHandler(PointerExitedEvent, _exited, true);
        _host.AddHandler(PointerCanceledEvent, _exited, true);
        _host.AddHandler(PointerCaptureLostEvent, _exited, true);
        // Enabled changes go through Update, so disabling a hovered button hides the glow.
        if (_control != null) _control.IsEnabledChanged += OnEnabledChanged;
        // The token is kept so Detach can unregister this callback; -1 marks that none is
        // registered.
        _overrideToken = _host.RegisterPropertyChangedCallback(KindOverrideProperty, (_, _) => ApplyColors());
        ApplyColors();
    }

    private void Detach()
    {
        if (_host == null) return;
        _host.RemoveHandler(PointerEnteredEvent, _entered);
        _host.RemoveHandler(PointerMovedEvent, _moved);
        _host.RemoveHandler(PointerExitedEvent, _exited);
        _host.RemoveHandler(PointerCanceledEvent, _exited);
        _host.RemoveHandler(PointerCaptureLostEvent, _exited);
        if (_control != null) _control.IsEnabledChanged -= OnEnabledChanged;
        if (_overrideToken >= 0) _host.UnregisterPropertyChangedCallback(KindOverrideProperty, _overrideToken);
        _overrideToken = -1;
        _host = null;
        _control = null;
        // The display state resets at once, with no fade, so the next Attach starts hidden.
        _hovering = false;
        _fade?.Stop();
        _fade = null;
        _shown = false;
        Opacity = 0;
    }

    private void OnEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) => Update();

    private void Track(PointerRoutedEventArgs e)
    {
        // When tracking is off, the center stays where ApplyColors last put it.
        if (!HoverGlowLogic.Tracks(ValneLioTheme.ReduceMotion)) return;
        Point p = e.GetCurrentPoint(this).Position;
        _radial.Center = p;
        _radial.GradientOrigin = p;
    }

    private void Update()
    {
        bool enabled = _control?.IsEnabled ?? true;
        bool show = HoverGlowLogic.Spec(EffectiveKind) != null && HoverGlowLogic.Shows(_hovering, enabled);
        // Only transitions do work; repeated moves while the glow is shown return here.
        if (show == _shown) return;
        _shown = show;
        // Colors are refreshed before showing so that theme or override changes made while hidden
        // are applied.
        if (show) ApplyColors();
        _fade?.Stop();
        double from = Opacity, to = show ? 1.0 : 0.0;
        // Opacity is set to the target first, so the value is already right when no animation runs
        // (not loaded, or already at the target).
        Opacity = to;
        if (!IsLoaded || from == to) return;
        var fade = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = new Duration(HoverGlowLogic.Fade(ValneLioTheme.ReduceMotion)),
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
        };
        Storyboard.SetTarget(fade, this);
        Storyboard.SetTargetProperty(fade, "Opacity");
        var board = new Storyboard();
        board.Children.Add(fade);
        board.Completed += (_, _) =>
        {
            // A newer fade may have replaced this board; only the current one finalizes and clears
            // _fade.
            if (!ReferenceEquals(_fade, board)) return;
            board.Stop();    // hand the final opacity to Opacity, not the animation
            Opacity = to;
            _fade = null;
        };
        _fade = board;
        board.Begin();
    }

    private void ApplyColors()
    {
        // Returns before any theme color lookup when no Application exists.
        if (Application.Current == null) return;
        HoverGlowSpec? spec = HoverGlowLogic.Spec(EffectiveKind);
        // A kind with no spec clears both the fill and the ring.
        if (spec == null) { Background = null; BorderBrush = null; BorderThickness = new Thickness(0); return; }
        var key = spec.Value;
        Color c = ThemeBrushes.GetColor(ActualTheme == ElementTheme.Dark, key.TintBrushKey);
        bool flat = ValneLioTheme.ReduceMotion;
        double op = HoverGlowLogic.TintOpacity(key, flat);
        if (flat)
        {
            Background = new SolidColorBrush(WithAlpha(c, op));
        }
        else
        {
            _inner.Color = WithAlpha(c, op);
            _outer.Color = WithAlpha(c, 0);
            // The brush is assigned only when it is not already the background.
            if (!ReferenceEquals(Background, _radial)) Background = _radial;
            // Centers the glow once the layer has a size and the center is still at the origin; a
            // 120×40 layer gets (60,20).
            if (ActualWidth > 0 && _radial.Center == default)
            {
                var mid = new Point(ActualWidth / 2, ActualHeight / 2);
                _radial.Center = mid;
                _radial.GradientOrigin = mid;
            }
        }
        // The ring is a 1-pixel border in the same tint at 0.55 of the color's alpha.
        BorderBrush = key.Ring ? new SolidColorBrush(WithAlpha(c, 0.55)) : null;
        BorderThickness = new Thickness(key.Ring ? 1 : 0);
    }

    /// <summary>
    /// Scales the color's own alpha instead of replacing it, after clamping to 0..1: with c.A =
    /// 200, 0.5 gives 100 and 1.5 gives 200.
    /// </summary>
    private static Color WithAlpha(Color c, double alpha)
        => Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * c.A), c.R, c.G, c.B);
}
