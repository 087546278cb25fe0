using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Theme;
using ValneLio.Core.Overlay;
using ValneLio.Windows.Overlay;
using Windows.Foundation;
using Windows.System;

namespace ValneLio.App.Overlay;

/// <summary>
/// The overlay card's outer skin — a floating panel of header, body, footer
/// over a soft drop shadow. The body is supplied by each kind through
/// <see cref="Body"/>, keeping every overlay inside one shell.
/// </summary>
public sealed partial class OverlayChrome : Microsoft.UI.Xaml.Controls.UserControl
{
    SpriteVisual? _shadowVisual;
    DropShadow? _shadow;
    global::Windows.UI.Color _shadowColor;
    string _hint = "";
    string? _readout;
    bool _controlsVisible = true;
    bool _focusable;
    bool _reduceMotion;
    bool _hasAction;
    bool _hasSecondary;
    Brush _accent = new SolidColorBrush();

    public OverlayChrome()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateShadow();
        // Unloading detaches and disposes the shadow; because both fields are nulled, the next
        // Loaded rebuilds it from scratch.
        Unloaded += (_, _) =>
        {
            ElementCompositionPreview.SetElementChildVisual(ShadowHost, null);
            _shadowVisual?.Dispose();
            _shadowVisual = null;
            _shadow?.Dispose();
            _shadow = null;
        };
        Plate.Tapped += OnPlateTapped;
        CopyButton.Click += (_, _) => CopyClicked?.Invoke();
        ExpandButton.Click += (_, _) => ExpandClicked?.Invoke();
        CloseButton.Click += (_, _) => CloseClicked?.Invoke();
        ActionButton.Click += (_, _) => ActionClicked?.Invoke();
        SecondaryButton.Click += (_, _) => SecondaryClicked?.Invoke();
        // Every interactive control shares the same press response.
        foreach (var control in new ButtonBase[]
                     { CloseButton, CopyButton, ActionButton, SecondaryButton, ExpandButton })
            PressFeedback(control);
        ExpandButton.PointerEntered += (_, _) => SetExpandHighlighted(true);
        ExpandButton.PointerExited += (_, _) => SetExpandHighlighted(false);
        // Button marks PointerPressed handled itself, so the tint is hooked with handledEventsToo
        // or it would never light on press.
        ExpandButton.AddHandler(PointerPressedEvent,
            new PointerEventHandler((_, _) => SetExpandHighlighted(true)), handledEventsToo: true);
        // After a press releases capture, the tint stays on only if the pointer is still over the
        // button.
        ExpandButton.PointerCaptureLost += (_, _) =>
            SetExpandHighlighted(ExpandButton.IsPointerOver);
        // The fill width is derived from the track's ActualWidth, so it is recomputed whenever the
        // track resizes.
        BarTrack.SizeChanged += (_, _) => UpdateBar();
        // Escape/Enter are handled at the card, so they work wherever focus
        // sits within it, even when a child already handled the key.
        Root.AddHandler(KeyDownEvent, new KeyEventHandler(OnKeyDown), handledEventsToo: true);
    }

    /// <summary>
    /// Starts full, so a bar shown before any SetCountdown call renders at the track's whole width.
    /// </summary>
    public double BarFraction { get; private set; } = 1;
    public Brush TextBrush { get; private set; } = new SolidColorBrush();
    public Brush SecondaryBrush { get; private set; } = new SolidColorBrush();

    /// <summary>Escape or Enter pressed on a card that takes keyboard focus.</summary>
    public event Action<OverlayKey>? KeyPressed;

    /// <summary>A click on a clickable card's content area outside its interactive controls.</summary>
    public event Action? PlateClicked;
    public event Action? CopyClicked;
    public event Action? CloseClicked;
    public event Action? ActionClicked;
    public event Action? SecondaryClicked;
    public event Action? ExpandClicked;

    /// <summary>The header's expand button.
    /// Only meaningful when <see cref="ShowsExpandButton"/> is true.</summary>
    public FrameworkElement ExpandControl => ExpandButton;
    public bool ShowsExpandButton => ExpandButton.Visibility == Visibility.Visible;
    double _zoom = 1;

    public double Zoom => _zoom;

    public FrameworkElement CopyControl => CopyButton;
    public FrameworkElement ActionControl => ActionButton;
    public FrameworkElement SecondaryControl => SecondaryButton;
    public FrameworkElement CloseControl => CloseButton;
    public Border PlateElement => Plate;

    public UIElement? Body
    {
        get => BodyHost.Content as UIElement;
        set => BodyHost.Content = value;
    }

    public bool LightControls { get; private set; }

    public UIElement? HeaderAccessory
    {
        get => HeaderAccessoryHost.Content as UIElement;
        set
        {
            HeaderAccessoryHost.Content = value;
            HeaderAccessoryHost.Visibility = value is null
                ? Visibility.Collapsed : Visibility.Visible;
            Trailing.Spacing = value is null ? 6 : 2;
        }
    }

    public void SetHeader(string title, string label)
    {
        HeaderTitle.Text = title;
        HeaderLabel.Text = label;
        // An empty label takes no room in the header.
        HeaderLabel.Visibility = label.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Sets the card's automation name and help text.</summary>
    public void SetCardAutomation(string name, string helpText)
    {
        AutomationProperties.SetName(Plate, name);
        AutomationProperties.SetHelpText(Plate, helpText);
    }

    /// <summary>
    /// Resolves every themed part of the card from the model.
    /// </summary>
    public void Configure(OverlayPanelModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var dark = model.Dark;
        LightControls = !dark;
        Root.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;
        _reduceMotion = model.ReduceMotion;
        TextBrush = OverlayBrushes.Text(dark);
        SecondaryBrush = OverlayBrushes.SecondaryText(dark);
        var secondary = SecondaryBrush;
        var border = OverlayBrushes.Border(dark);
        var cardBody = OverlayBrushes.Card(dark, "OverlayCardBodyText");
        var cardInset = OverlayBrushes.Card(dark, "OverlayCardInset");

        PlateFill.Fill = OverlayBrushes.Background(dark, model.Plate);
        Plate.BorderBrush = border;

        _shadowColor = OverlayBrushes.Card(dark, "OverlayCardShadow").Color;
        // Before the card loads, only the colour is stored; the Loaded handler builds the shadow
        // and applies it then.
        if (IsLoaded) UpdateShadow();

        Divider.Background = OverlayBrushes.Card(dark, "OverlayCardDivider");

        HeaderTitle.Text = model.HeaderTitle;
        HeaderTitle.Foreground = TextBrush;
        // Here only a null label collapses; an empty string stays visible, unlike in SetHeader.
        HeaderLabel.Text = model.HeaderLabel ?? "";
        HeaderLabel.Visibility = model.HeaderLabel is null
            ? Visibility.Collapsed : Visibility.Visible;
        HeaderLabel.Foreground = OverlayBrushes.Label(dark, model.LabelTone);
        // Colour-on-light reads poorly on the dark card; the matching
        // colour-on-dark mark is its counterpart there.
        Mark.Source = new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(new Uri(dark
            ? "ms-appx:///Assets/Brand/mark-colour-on-dark.svg"
            : "ms-appx:///Assets/Brand/mark-colour-on-light.svg"));

        // Pending states spin instead of showing an icon.
        var pending = model.Kind is OverlayKind.WarmingUp or OverlayKind.Working;
        Spinner.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
        Spinner.IsActive = pending;
        Spinner.Foreground = OverlayBrushes.Card(dark, "OverlayCardAccentText");

        Paint(CloseButton, new SolidColorBrush(Microsoft.UI.Colors.Transparent), cardBody, border);
        CloseGlyph.Foreground = cardBody;
        CloseButton.Visibility = model.ShowsClose ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(CloseButton, "Close");
        if (model.Kind == OverlayKind.Leetcode)
        {
            AutomationProperties.SetAutomationId(CloseButton, "codingOverlayClose");
            AutomationProperties.SetAutomationId(Plate, "codingOverlayCard");
            // Set before ApplyZoom further down, which would otherwise rescale the 220 clamp
            // instead of keeping the title unclamped.
            _titleMaxWidth = double.PositiveInfinity;
            HeaderTitle.MaxWidth = double.PositiveInfinity;
        }
        ToolTipService.SetToolTip(CloseButton,
            OverlayCopy.CloseTooltip(model.EscapeCloses));
        if (model.Kind == OverlayKind.CodingConfirm)
        {
            AutomationProperties.SetAutomationId(Plate, "liveCodingConfirmCard");
            AutomationProperties.SetName(Plate, model.HeaderTitle);
        }

        BarTrack.Background = OverlayBrushes.Card(dark, "OverlayCardPipInactive");
        BarFill.Background = OverlayBrushes.Card(dark, "OverlayCardAccentFill");
        Bar.Visibility = model.HasCountdownBar ? Visibility.Visible : Visibility.Collapsed;

        _hint = model.DismissHint;
        _readout = model.Readout;
        Readout.Foreground = secondary;
        Hint.Foreground = secondary;
        CopiedText.Foreground = secondary;
        CopiedText.Text = "Copied to clipboard";
        UpdateFooterText();

        _accent = OverlayBrushes.Card(dark, "OverlayCardAccentText");
        // A fresh face, not a mutation of the old one, so a config change
        // never inherits a running copied state onto the wrong background.
        _copyIcon = new CardCopyIcon(cardInset, _accent, model.ReduceMotion);
        _copyIcon.TrackHighlight(CopyButton);
        CopyButton.Content = _copyIcon;
        AutomationProperties.SetName(CopyButton, "Copy the answer to the clipboard");
        ToolTipService.SetToolTip(CopyButton, "Copy the answer to the clipboard");
        Paint(ActionButton, OverlayBrushes.Card(dark, "OverlayCardAccentFill"),
            OverlayBrushes.Card(dark, "OverlayCardOnAccent"),
            new SolidColorBrush(Microsoft.UI.Colors.Transparent));
        // Ghost face: it reads as clickable but is clearly the secondary action.
        Paint(SecondaryButton, cardInset, cardBody, border);

        // A null label hides the button; an empty string keeps it visible with no text.
        _hasAction = model.ActionLabel is not null;
        ActionButton.Visibility = _hasAction ? Visibility.Visible : Visibility.Collapsed;
        ActionButton.Content = model.ActionLabel ?? "";
        AutomationProperties.SetName(ActionButton, model.ActionLabel ?? "");
        _hasSecondary = model.SecondaryActionLabel is not null;
        SecondaryButton.Visibility = _hasSecondary ? Visibility.Visible : Visibility.Collapsed;
        SecondaryButton.Content = model.SecondaryActionLabel ?? "";
        AutomationProperties.SetName(SecondaryButton, model.SecondaryActionLabel ?? "");
        // Runs after _hint, _readout, _hasAction and _hasSecondary are set, since it reads all
        // four to decide whether the footer shows.
        SetFooter(model.Footer);
        // Runs after _accent is assigned, because the glyph stroke and hover tint are built from
        // it.
        BuildExpandFace(cardInset);
        ApplyZoom(model.Zoom);
        _focusable = model.Focusable;
        if (_focusable)
        {
            foreach (var button in new[] { ActionButton, SecondaryButton })
            {
                button.IsTabStop = true;
                button.AllowFocusOnInteraction = true;
            }
            AutomationProperties.SetAutomationId(ActionButton, "accountNoticeAction");
            AutomationProperties.SetAutomationId(SecondaryButton, "accountNoticeDismiss");
        }
    }

    public void SetFooter(OverlayFooter footer)
    {
        // The footer collapses only when it has no copy state, action, secondary, hint or readout.
        CopyButton.Visibility = footer == OverlayFooter.OffersCopy ? Visibility.Visible : Visibility.Collapsed;
        CopiedText.Visibility = footer == OverlayFooter.Copied ? Visibility.Visible : Visibility.Collapsed;
        var hasContent = footer != OverlayFooter.None
            || _hasAction || _hasSecondary || _hint.Length > 0 || _readout is not null;
        Footer.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Gives keyboard focus to the card's primary action.</summary>
    public void FocusDefault()
    {
        if (!_focusable || ActionButton.Visibility != Visibility.Visible) return;
        // Focusing before the button is loaded would not take; the one-shot Loaded handler retries
        // and then unhooks itself.
        if (ActionButton.IsLoaded)
            ActionButton.Focus(FocusState.Programmatic);
        else
            ActionButton.Loaded += OnActionButtonLoaded;
    }

    void OnActionButtonLoaded(object sender, RoutedEventArgs e)
    {
        ActionButton.Loaded -= OnActionButtonLoaded;
        ActionButton.Focus(FocusState.Programmatic);
    }

    void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!_focusable) return;
        if (e.Key == VirtualKey.Escape) { e.Handled = true; KeyPressed?.Invoke(OverlayKey.Escape); return; }
        // Activation belongs to a focused button's native keyboard invoke.
        // Otherwise Enter anywhere on the card remains the card activation.
        if (e.Key == VirtualKey.Enter && e.OriginalSource is not ButtonBase)
        { e.Handled = true; KeyPressed?.Invoke(OverlayKey.Enter); }
    }

    /// <summary>Advances the countdown bar and the seconds readout together.</summary>
    public void SetCountdown(string readout, double fraction)
    {
        // A card built without a readout never gains one here, and "changed" is then always false.
        // With reduced motion, a readout going from "5s" to "5s" holds the bar; "4s" moves it in
        // one step.
        var changed = _readout is not null && readout != _readout;
        if (_readout is not null) _readout = readout;
        UpdateFooterText();
        // Reduced motion holds the bar still unless the readout changed.
        if (_reduceMotion && !changed)
            return;
        // Out-of-range fractions are pinned, for example 1.2 to 1 and -0.1 to 0.
        BarFraction = Math.Clamp(fraction, 0, 1);
        UpdateBar();
    }

    CardCopyIcon? _copyIcon;

    public void SetCopyLabel(string label)
    {
        // The copied state is keyed on the exact string "Copied"; any other label shows the copy
        // face.
        var copied = label == "Copied";
        _copyIcon?.SetCopied(copied);
        var name = copied ? "Copied to clipboard" : "Copy the answer to the clipboard";
        AutomationProperties.SetName(CopyButton, name);
        ToolTipService.SetToolTip(CopyButton, name);
    }

    public void SetControlsVisible(bool visible)
    {
        _controlsVisible = visible;
        FooterActions.Opacity = visible ? 1 : 0;
        FooterActions.IsHitTestVisible = visible;
    }

    /// <summary>The currently visible interactive controls.</summary>
    public System.Collections.Generic.IEnumerable<FrameworkElement> LiveControls()
    {
        if (CloseButton.Visibility == Visibility.Visible) yield return CloseButton;
        if (ExpandButton.Visibility == Visibility.Visible) yield return ExpandButton;
        // Close and expand are always listed when visible; only the footer actions are dropped
        // while SetControlsVisible(false) is in effect.
        if (!_controlsVisible) yield break;
        if (CopyButton.Visibility == Visibility.Visible) yield return CopyButton;
        if (ActionButton.Visibility == Visibility.Visible) yield return ActionButton;
        if (SecondaryButton.Visibility == Visibility.Visible) yield return SecondaryButton;
    }

    bool _canExpand, _expanded;
    Border? _expandFace;
    Border? _expandTint;
    bool _expandHighlighted;
    Microsoft.UI.Xaml.Shapes.Path? _expandGlyph;

    /// <summary>The header expander. Shown when expanding is available or the
    /// card is expanded; the mark takes its place otherwise.</summary>
    public void SetExpansion(bool canExpand, bool expanded)
    {
        _canExpand = canExpand;
        _expanded = expanded;
        // An expanded card keeps the button even when it can no longer expand, so it can still be
        // collapsed.
        var shows = canExpand || expanded;
        ExpandButton.Visibility = shows ? Visibility.Visible : Visibility.Collapsed;
        Mark.Visibility = shows ? Visibility.Collapsed : Visibility.Visible;
        // Before the first Configure there is no glyph yet; BuildExpandFace calls back here once
        // it exists.
        if (_expandGlyph is not null)
            _expandGlyph.Data = CardGlyphs.Expand(expanded, 16);
        var label = OverlayCardCopy.ExpandButtonName(expanded);
        AutomationProperties.SetName(ExpandButton, label);
        ToolTipService.SetToolTip(ExpandButton, label);
    }

    /// <summary>The header expander's face: an inset square with the glyph
    /// over a tint that shows on hover and press.</summary>
    void BuildExpandFace(Brush inset)
    {
        _expandGlyph = CardGlyphs.Stroke(CardGlyphs.Expand(_expanded, 16), _accent, 2);
        _expandGlyph.Width = _expandGlyph.Height = 16;
        _expandGlyph.HorizontalAlignment = HorizontalAlignment.Center;
        _expandGlyph.VerticalAlignment = VerticalAlignment.Center;
        _expandTint = new Border
        {
            CornerRadius = new CornerRadius(5),
            Background = Faded(_accent, ExpandHighlightOpacity),
            Opacity = _expandHighlighted ? 1 : 0,
        };
        var stack = new Grid();
        stack.Children.Add(_expandTint);
        stack.Children.Add(_expandGlyph);
        _expandFace = new Border
        {
            Width = 24, Height = 24,
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(0),
            Background = inset,
            Child = stack,
        };
        // The face is decoration; the button itself is the exposed control.
        AutomationProperties.SetAccessibilityView(_expandFace, AccessibilityView.Raw);
        ExpandButton.Content = _expandFace;
        SetExpansion(_canExpand, _expanded);
    }

    /// <summary>The hover tint's opacity over the accent, in both themes.</summary>
    internal const double ExpandHighlightOpacity = 0.12;

    internal bool ExpandHighlighted => _expandHighlighted;

    void SetExpandHighlighted(bool on)
    {
        _expandHighlighted = on;
        if (_expandTint is not null) _expandTint.Opacity = on ? 1 : 0;
    }

    /// <summary>A brush at a fraction of its opacity: the face's accent wash.</summary>
    static Brush Faded(Brush brush, double opacity)
    {
        // A non-solid brush is returned as is, without the fade.
        if (brush is not SolidColorBrush solid) return brush;
        // A new brush, so the shared accent is left untouched. An accent at opacity 1 gives a tint
        // at 0.12.
        return new SolidColorBrush(solid.Color) { Opacity = solid.Opacity * opacity };
    }

    double _titleMaxWidth = 220; // the coding overlay unclamps this at configure time

    /// <summary>Scales only the header and footer type, padding and gaps: the
    /// body is not this method's concern.</summary>
    public void ApplyZoom(double zoom)
    {
        // Zero, negative, NaN and infinite zooms all fall back to 1.
        _zoom = zoom > 0 && double.IsFinite(zoom) ? zoom : 1;
        // The header row scales from 36px.
        HeaderRow.Height = new GridLength(Math.Round(36 * _zoom, MidpointRounding.AwayFromZero) - 1);
        Header.Padding = new Thickness(12 * _zoom, 0, 8 * _zoom, 0);
        HeaderPanel.Gap = 8 * _zoom;
        MarkZoom.Zoom = _zoom;
        TrailingZoom.Zoom = _zoom;
        HeaderTitle.FontSize = 12 * _zoom;
        HeaderLabel.FontSize = 12 * _zoom;
        // The title's width clamp scales with its type.
        HeaderTitle.MaxWidth = double.IsFinite(_titleMaxWidth)
            ? _titleMaxWidth * _zoom : double.PositiveInfinity;
        FooterZoom.Zoom = _zoom;
        // Divided rather than multiplied, unlike the header values above: at zoom 2 the margin is
        // 4.
        Footer.Margin = new Thickness(0, 8 / _zoom, 0, 0);
    }

    /// <summary>Fades in only the card face, not the window.</summary>
    public void FadeContent(TimeSpan duration)
    {
        // Zeroed first, so the face does not show at full opacity before the animation starts.
        CardContent.Opacity = 0;
        var animation = new DoubleAnimation { From = 0, To = 1, Duration = duration };
        Storyboard.SetTarget(animation, CardContent);
        Storyboard.SetTargetProperty(animation, "Opacity");
        var sb = new Storyboard();
        sb.Children.Add(animation);
        // Leaves opacity at a plain 1 once the animation has run.
        sb.Completed += (_, _) => CardContent.Opacity = 1;
        sb.Begin();
    }

    void UpdateFooterText()
    {
        Readout.Text = _readout ?? "";
        Readout.Visibility = _readout is null ? Visibility.Collapsed : Visibility.Visible;
        // The readout's automation name is a spoken form of the text rather than the raw readout.
        AutomationProperties.SetName(Readout, _readout is null
            ? "" : OverlayCopy.RemainingName(_readout));
        Hint.Text = _hint;
    }

    /// <summary>
    /// The width is 0 before layout gives the track a size; a 200px track at fraction 0.25 gives a
    /// 50px fill.
    /// </summary>
    void UpdateBar() => BarFill.Width = Math.Max(0, BarTrack.ActualWidth * BarFraction);

    internal static void Paint(Button button, Brush background, Brush foreground, Brush border)
    {
        button.Background = background;
        button.Foreground = foreground;
        button.BorderBrush = border;
        // The default template reads its brushes from themed resources, which
        // would otherwise override the values set above.
        foreach (var state in new[] { "PointerOver", "Pressed", "Disabled" })
        {
            button.Resources["ButtonBackground" + state] = background;
            button.Resources["ButtonForeground" + state] = foreground;
            button.Resources["ButtonBorderBrush" + state] = border;
        }
    }

    /// <summary>The shared press response: a button dims while pressed and
    /// returns to full opacity on release or lost capture.</summary>
    const double PressedOpacity = 0.75;

    internal static void PressFeedback(ButtonBase button)
    {
        // Handlers are added with handledEventsToo because the button consumes its own press and
        // release; lost capture restores opacity as well as release does.
        button.AddHandler(PointerPressedEvent,
            new PointerEventHandler((_, _) => button.Opacity = PressedOpacity), handledEventsToo: true);
        button.AddHandler(PointerReleasedEvent,
            new PointerEventHandler((_, _) => button.Opacity = 1), handledEventsToo: true);
        button.AddHandler(PointerCaptureLostEvent,
            new PointerEventHandler((_, _) => button.Opacity = 1), handledEventsToo: true);
    }

    void UpdateShadow()
    {
        // The visual is built once per load; the mask and colour below are refreshed on every
        // call.
        if (_shadowVisual is null)
        {
            var host = ElementCompositionPreview.GetElementVisual(ShadowHost);
            var compositor = host.Compositor;
            _shadow = compositor.CreateDropShadow();
            _shadow.BlurRadius = 16;
            _shadow.Offset = new System.Numerics.Vector3(0, 12, 0);
            _shadowVisual = compositor.CreateSpriteVisual();
            _shadowVisual.Shadow = _shadow;
            // An expression binds the sprite's Size to the host's, so the shadow follows the
            // host's size.
            using var bind = compositor.CreateExpressionAnimation("host.Size");
            bind.SetReferenceParameter("host", host);
            _shadowVisual.StartAnimation("Size", bind);
            ElementCompositionPreview.SetElementChildVisual(ShadowHost, _shadowVisual);
        }
        // Mask the shadow with the rounded plate so it follows the card's
        // corners instead of its bounding box.
        _shadow!.Mask = PlateFill.GetAlphaMask();
        // The colour's alpha is moved into Opacity and the colour is made opaque: an alpha of 64
        // gives an opacity of about 0.25.
        var c = _shadowColor;
        _shadow.Color = global::Windows.UI.Color.FromArgb(255, c.R, c.G, c.B);
        _shadow.Opacity = c.A / 255f;
    }

    void OnPlateTapped(object sender, TappedRoutedEventArgs e)
    {
        // This walks up from the tapped element to the plate. A tap inside any button or scrollbar
        // is left to that control and raises no PlateClicked.
        for (var owner = e.OriginalSource as DependencyObject;
             owner is not null && owner != Plate;
             owner = VisualTreeHelper.GetParent(owner))
            if (owner is ButtonBase or ScrollBar) return; // real controls handle their own taps
        // On a focusable card, a plate click also moves focus to the primary action before the
        // event is raised.
        if (_focusable) FocusDefault();
        PlateClicked?.Invoke();
    }
}
