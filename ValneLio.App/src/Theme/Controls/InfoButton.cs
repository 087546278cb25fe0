using System;
using System.Numerics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ValneLio.Core.Settings;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// An inline help trigger: a small accent Segoe glyph in a transparent, keyboard-reachable
/// button that either opens its text on hover or toggles a pinned light-dismiss popover.
/// </summary>
public sealed class InfoButton : Button
{
    /// <summary>
    /// Segoe glyph size in dips.
    /// </summary>
    public const double GlyphSize = 12;

    /// <summary>
    /// Hit target in dips.
    /// </summary>
    public const double HitTarget = 24;

    /// <summary>
    /// Gap between the anchor and the popover edge that faces it.
    /// </summary>
    private const double PopupGap = 4;

    /// <summary>
    /// Minimum inset kept between the popover and the content bounds.
    /// </summary>
    private const double EdgeMargin = 8;

    /// <summary>
    /// The accent Segoe glyph.
    /// </summary>
    private readonly FontIcon _glyph;

    /// <summary>
    /// Flyout text for the focus-pinned mode.
    /// </summary>
    private readonly TextBlock _text;

    /// <summary>
    /// Popup text for the hover mode.
    /// </summary>
    private readonly TextBlock _popupText;

    /// <summary>
    /// The focus-pinned Flyout, attached only while <see cref="OpensOnHover"/> is false.
    /// </summary>
    private readonly Flyout _flyout;

    /// <summary>
    /// True for the transient hover mode.
    /// </summary>
    private bool _opensOnHover;

    /// <summary>
    /// The hover popup, created on first use.
    /// </summary>
    private Popup? _popup;

    /// <summary>
    /// The popup's surface card.
    /// </summary>
    private Border? _popupCard;

    /// <summary>
    /// The close-grace timer, created on first use.
    /// </summary>
    private DispatcherQueueTimer? _closeTimer;

    /// <summary>
    /// The element carrying the centrally registered outside-dismiss handlers.
    /// </summary>
    private UIElement? _watched;

    /// <summary>
    /// The central pointer dismissal handler, kept so <see cref="Unwatch"/> can remove it.
    /// </summary>
    private readonly PointerEventHandler _rootPressed;

    /// <summary>
    /// The central keyboard dismissal handler, kept so <see cref="Unwatch"/> can remove it.
    /// </summary>
    private readonly KeyEventHandler _rootKey;

    /// <summary>
    /// The plain-text source of truth.
    /// </summary>
    private string _value = "";

    /// <summary>
    /// The popover state, driven exclusively through <see cref="Apply"/>.
    /// </summary>
    private InfoPopoverState _state = InfoPopoverState.Closed;

    /// <summary>
    /// Initializes a new instance of the <see cref="InfoButton"/> class.
    /// </summary>
    public InfoButton()
    {
        // The bare-button template keeps the 24 dip hit target but strips the rounded base
        // outline and shows no fill, so only the accent glyph reads at rest.
        if (Application.Current?.Resources.TryGetValue("ValneLioBareButtonStyle", out var style) == true)
        {
            Style = (Style)style;
        }

        // Width and height are pinned to the 24 dip hit target, and the button's default minimums
        // are zeroed so they cannot enlarge it.
        Width = HitTarget;
        Height = HitTarget;
        MinWidth = 0;
        MinHeight = 0;
        Padding = new Thickness(0);
        // A transparent brush rather than no brush, so the whole 24 dip square still takes pointer
        // input and hover.
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;

        _glyph = new FontIcon
        {
            Glyph = "\uE946",
            FontSize = GlyphSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (Application.Current?.Resources.TryGetValue("SymbolThemeFontFamily", out var font) == true &&
            font is FontFamily symbol)
        {
            _glyph.FontFamily = symbol;
        }
        // The glyph is hidden from assistive technology; the button's help text carries the
        // explanation instead.
        AutomationProperties.SetAccessibilityView(_glyph, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        Content = _glyph;

        _text = new TextBlock { MaxWidth = 300, FontSize = GlyphSize, TextWrapping = TextWrapping.Wrap };
        if (Application.Current?.Resources.TryGetValue("ValneLioBaseTextStyle", out var textStyle) == true)
        {
            _text.Style = (Style)textStyle;
        }
        _popupText = new TextBlock { MaxWidth = 320, FontSize = GlyphSize, TextWrapping = TextWrapping.Wrap };
        // The hover text reuses the flyout's body style only when that style resource resolved;
        // otherwise both fall back to defaults.
        if (_text.Style is { } bodyStyle)
        {
            _popupText.Style = bodyStyle;
        }

        // No flyout arrow: each placement keeps its natural orientation and the popover's
        // top or bottom edge faces the anchor.
        _flyout = new Flyout { Content = _text, Placement = FlyoutPlacementMode.Bottom };

        // The theme resources resolve only inside the control's own live tree, and the
        // popover content is reparented when it opens, so its brushes are painted on attach.
        _flyout.Opening += (_, _) => _text.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush");
        // In the pinned mode the base button opens this flyout on click by itself; the
        // OpensOnHover setter detaches it for hover mode.
        Flyout = _flyout;

        _rootPressed = OnRootPointerPressed;
        _rootKey = OnRootKeyDown;
        PointerEntered += (_, _) =>
        {
            if (_opensOnHover) { Apply(InfoPopoverEvent.PointerEntered); }
        };
        PointerExited += (_, _) =>
        {
            if (_opensOnHover) { Apply(InfoPopoverEvent.PointerExited); }
        };

        // A canceled interaction counts as the pointer leaving the element, so a hovering
        // popover receives the same Exit event and its grace timer handles reentry.
        PointerCanceled += (_, _) =>
        {
            // An Exit is only sent while the state reports hovering, so a cancel that had no
            // matching Enter changes nothing.
            if (_opensOnHover && _state.Hovering)
            {
                Apply(InfoPopoverEvent.PointerExited);
            }
        };
        Click += (_, _) =>
        {
            // Only the hover mode toggles here; the other mode relies on the attached flyout.
            if (_opensOnHover)
            {
                Apply(InfoPopoverEvent.Clicked);
            }
        };
        // Unloading closes at once, so no popup, pending grace tick or root handler outlives the
        // control's place in the tree.
        Unloaded += (_, _) => ForceClose();
        Loaded += (_, _) => ApplyTheme();
        ActualThemeChanged += (_, _) => ApplyTheme();
    }

    /// <summary>
    /// Gets or sets the plain help text.
    /// </summary>
    public string Text
    {
        get => _value;
        set
        {
            // Null is stored as an empty string, so the getter never returns null.
            _value = value ?? "";
            _text.Text = _value;
            _popupText.Text = _value;

            // A native tooltip would open alongside the hover popover, and the popover already
            // carries the same text, so the tooltip is withheld while the hover mode is active.
            ToolTipService.SetToolTip(this, string.IsNullOrEmpty(_value) || _opensOnHover ? null : _value);
            // Help text is set in both modes, so the explanation is exposed even when no popover
            // is showing.
            AutomationProperties.SetHelpText(this, _value);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the text is explained on hover.
    /// </summary>
    public bool OpensOnHover
    {
        get => _opensOnHover;
        set
        {
            if (_opensOnHover == value) { return; }
            // Any popover from the old mode is closed before the switch, so it cannot be left open
            // with nothing driving it.
            ForceClose();
            _opensOnHover = value;
            // The hover mode detaches the flyout so a click toggles the hover popup and does not
            // also open the flyout.
            Flyout = value ? null : _flyout;
            // Reassigning the text recomputes the tooltip for the new mode.
            Text = _value;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the popover is showing.
    /// </summary>
    public bool IsPopoverOpen => _state.Open;

    /// <summary>
    /// Gets a value indicating whether the popover is pinned open.
    /// </summary>
    public bool IsPinned => _state.Pinned;

    /// <summary>
    /// Gets or sets the Microsoft UI Automation Id stamped on the text element of each
    /// popover, so hosts can locate the rendered text.
    /// </summary>
    public string TextAutomationId
    {
        get => AutomationProperties.GetAutomationId(_text);
        set
        {
            AutomationProperties.SetAutomationId(_text, value ?? "");
            AutomationProperties.SetAutomationId(_popupText, value ?? "");
        }
    }

    /// <summary>
    /// Gets or sets the popover placement.
    /// </summary>
    public FlyoutPlacementMode Placement
    {
        get => _flyout.Placement;
        // This one placement drives both the flyout and the hover popup's Position.
        set => _flyout.Placement = value;
    }

    /// <summary>
    /// Gets or sets the text wrap width of both popover modes.
    /// </summary>
    public double TextMaxWidth
    {
        get => _text.MaxWidth;
        set
        {
            _text.MaxWidth = value;
            _popupText.MaxWidth = value;
        }
    }

    /// <summary>
    /// Re-resolves the glyph and popup colours against the current theme.
    /// </summary>
    private void ApplyTheme()
    {
        if (Application.Current is null)
        {
            return;
        }
        _glyph.Foreground = ThemeBrushes.Get(this, "AccentFillBrush");
        if (_popupCard is not null)
        {
            ColourPopup();
        }
    }

    /// <summary>
    /// Feeds one event through <see cref="InfoPopoverLogic"/> and realizes the result.
    /// </summary>
    /// <param name="input">The event.</param>
    private void Apply(InfoPopoverEvent input)
    {
        // The old open flag is read before the state is replaced, so only real open or close
        // transitions touch the popup.
        InfoPopoverStep step = InfoPopoverLogic.Step(_state, input);
        bool wasOpen = _state.Open;
        _state = step.State;

        // Cancel runs before start, so a step that asks for both leaves a freshly restarted timer.
        if (step.CancelCloseTimer)
        {
            _closeTimer?.Stop();
        }
        if (step.StartCloseTimer)
        {
            StartCloseTimer();
        }
        if (_state.Open && !wasOpen)
        {
            OpenPopup();
        }
        else if (!_state.Open && wasOpen)
        {
            ClosePopup();
        }
    }

    /// <summary>
    /// Starts the shared grace timer.
    /// </summary>
    private void StartCloseTimer()
    {
        if (_closeTimer is null)
        {
            // Created from this control's dispatcher queue, so ticks run on the UI thread; it
            // fires once per start.
            _closeTimer = DispatcherQueue.CreateTimer();
            _closeTimer.IsRepeating = false;
            _closeTimer.Interval = InfoPopoverLogic.CloseDelay;
            _closeTimer.Tick += (_, _) => Apply(InfoPopoverEvent.CloseDelayElapsed);
        }
        // Stop then Start restarts the full delay from now instead of keeping an earlier deadline.
        _closeTimer.Stop();
        _closeTimer.Start();
    }

    /// <summary>
    /// Shows the popover in its own layer above the content.
    /// </summary>
    private void OpenPopup()
    {
        // Outside a live tree there is nowhere to show the popup, so the state falls back to
        // Closed to match what is on screen.
        if (XamlRoot is not { } root || root.Content is not { } content)
        {
            _state = InfoPopoverState.Closed;
            return;
        }
        // Built once; light dismiss stays off because outside presses and Escape are routed
        // through the state logic by Watch.
        _popup ??= new Popup
        {
            Child = _popupCard = new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Child = _popupText,
            },
            IsLightDismissEnabled = false,
        };
        // The root is set on every open, so the popup follows the anchor's current root.
        _popup.XamlRoot = root;
        // Colour and position are set before IsOpen, since positioning measures the card and the
        // popup should first appear in place.
        ColourPopup();
        Position(content);
        _popup.IsOpen = true;
        Watch(content);
    }

    /// <summary>
    /// Applies the popup surface brushes.
    /// </summary>
    private void ColourPopup()
    {
        if (_popupCard is null)
        {
            return;
        }
        _popupCard.Background = ThemeBrushes.Get(this, "SurfaceCardBrush");
        _popupCard.BorderBrush = ThemeBrushes.Get(this, "SurfaceCardBorderBrush");
        _popupText.Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush");
        // The card sits outside the control's tree, so it is given the control's actual theme
        // explicitly.
        _popupCard.RequestedTheme = ActualTheme;
    }

    /// <summary>
    /// Positions the popup against the anchor's bounds, flipped where it would clip and
    /// clamped to the content so it stays inside the window.
    /// </summary>
    /// <param name="content">The content layer the popup overlays.</param>
    private void Position(UIElement content)
    {
        if (_popup is null || _popupCard is null)
        {
            return;
        }
        // Unbounded measure gives the natural size; the text MaxWidth bounds the wrap, e.g. 320 +
        // 2×14 padding + 2×1 border = 350 dips at most.
        _popupCard.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        global::Windows.Foundation.Size size = _popupCard.DesiredSize;
        // Anchor bounds are taken in the content's coordinates, the same space as the popup
        // offsets.
        global::Windows.Foundation.Rect anchor = TransformToVisual(content)
            .TransformBounds(new global::Windows.Foundation.Rect(0, 0, ActualWidth, ActualHeight));
        Vector2 bounds = content.ActualSize;

        // Horizontal alignment follows the placement, so the edge-aligned placements line up
        // with the anchor's left or right edge while the others stay horizontally centred.
        FlyoutPlacementMode placement = _flyout.Placement;
        // Left, Right and Full placements fall to the centred case; e.g. anchor left 100, width
        // 24, card 200 wide gives x = 100 + 12 - 100 = 12.
        double x = placement switch
        {
            FlyoutPlacementMode.TopEdgeAlignedLeft or FlyoutPlacementMode.BottomEdgeAlignedLeft => anchor.Left,
            FlyoutPlacementMode.TopEdgeAlignedRight or FlyoutPlacementMode.BottomEdgeAlignedRight => anchor.Right - size.Width,
            _ => anchor.Left + (anchor.Width / 2) - (size.Width / 2),
        };
        // The upper limit is applied first and the margin last, so a card too wide to fit keeps
        // its left margin; e.g. bounds 400, card 350 keeps x within 8..42.
        x = Math.Max(EdgeMargin, Math.Min(x, bounds.X - size.Width - EdgeMargin));

        bool placeAbove = placement is FlyoutPlacementMode.Top
            or FlyoutPlacementMode.TopEdgeAlignedLeft or FlyoutPlacementMode.TopEdgeAlignedRight;
        double below = anchor.Bottom + PopupGap;
        double above = anchor.Top - PopupGap - size.Height;
        // A popover that prefers above but lacks room goes below, even if it then overflows the
        // bottom.
        if (placeAbove && above < EdgeMargin)
        {
            placeAbove = false;
        }
        else if (!placeAbove && below + size.Height > bounds.Y - EdgeMargin && above >= EdgeMargin)
        {
            placeAbove = true;
        }
        // Offsets are rounded to whole dips.
        _popup.HorizontalOffset = Math.Round(x);
        _popup.VerticalOffset = Math.Round(placeAbove ? above : below);
    }

    /// <summary>
    /// Closes a showing popup and stops watching for outside clicks.
    /// </summary>
    private void ClosePopup()
    {
        if (_popup is not null)
        {
            _popup.IsOpen = false;
        }
        Unwatch();
    }

    /// <summary>
    /// Closes immediately, bypassing the grace period.
    /// </summary>
    private void ForceClose()
    {
        // The timer is stopped first so a pending grace tick cannot feed the state after it is
        // reset; this bypasses the state logic.
        _closeTimer?.Stop();
        bool wasOpen = _state.Open;
        _state = InfoPopoverState.Closed;
        if (wasOpen)
        {
            ClosePopup();
        }
    }

    /// <summary>
    /// Registers outside-dismiss handlers once on the content layer (the window's content
    /// element), so dismissal never depends on where the window chrome is.
    /// </summary>
    /// <param name="content">The content layer.</param>
    private void Watch(UIElement content)
    {
        // Unwatching first means a reopen never registers the handlers twice or leaves them on an
        // earlier content element.
        Unwatch();
        _watched = content;
        // Passing true also delivers events already marked handled, so a press or Escape that
        // another control consumed still dismisses.
        content.AddHandler(PointerPressedEvent, _rootPressed, true);
        content.AddHandler(KeyDownEvent, _rootKey, true);
    }

    /// <summary>
    /// Removes the centrally registered dismissal handlers.
    /// </summary>
    private void Unwatch()
    {
        if (_watched is null)
        {
            return;
        }
        _watched.RemoveHandler(PointerPressedEvent, _rootPressed);
        _watched.RemoveHandler(KeyDownEvent, _rootKey);
        _watched = null;
    }

    /// <summary>
    /// Dismisses the open popover on any press outside its own element tree. The handler
    /// also sees presses that other elements already handled.
    /// </summary>
    private void OnRootPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Presses on the button itself are left to its Click toggle, so a single click never both
        // dismisses and reopens.
        if (!_state.Open || IsInsideThis(e.OriginalSource as DependencyObject))
        {
            return;
        }
        Apply(InfoPopoverEvent.ClickedElsewhere);
    }

    /// <summary>
    /// Escape closes the open popover.
    /// </summary>
    private void OnRootKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (!_state.Open || e.Key != global::Windows.System.VirtualKey.Escape)
        {
            return;
        }
        // Marked handled so later handlers on the route treat this Escape as consumed.
        e.Handled = true;
        Apply(InfoPopoverEvent.Escape);
    }

    /// <summary>
    /// Whether a node is this control or one of its descendants.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <returns>True when inside this subtree.</returns>
    private bool IsInsideThis(DependencyObject? node)
    {
        // Walks the visual parents up to the root; a null source counts as outside.
        while (node is not null)
        {
            if (node == this)
            {
                return true;
            }
            node = VisualTreeHelper.GetParent(node);
        }
        return false;
    }
}
