using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Live;
using ValneLio.App.Theme;

namespace ValneLio.App.Overlay;

/// <summary>
/// The "tab" a card shows at its edge when it is dismissed.
///
/// This is the card's drag handle: the whole tab is a rounded pill holding a
/// 2x3 grid of small dots (three stacked two-dot rows). Press and drag it to
/// move the data card; you reposition the card from here.
///
/// The dot grid is content-sized (HorizontalAlignment/VerticalAlignment =
/// Center) and does NOT stretch.
///
/// A double-click resets the card to its default spot, handled here via
/// DoubleTapped and also surfaced on CardHost.
///
/// Visual spec:
///   - rounded pill (CornerRadius 8)
///   - surface-window fill at 0.92 opacity with hairline overlay-panel-border —
///     exactly the data card's panel colors, so the tab reads as part of the card
///   - 2x3 dot grid: stacked two-dot rows; dot fill follows the secondary text
///     brush of the current theme
///   - size-all cursor over the handle
/// </summary>
internal sealed class CardTabView : UserControl
{
    private readonly Border _pill = new()
    {
        CornerRadius = new CornerRadius(8),
        BorderThickness = new Thickness(1),
    };
    /// <summary>
    /// Filled only in the constructor; ApplyTheme recolours every entry.
    /// </summary>
    private readonly List<Ellipse> _dots = new();

    /// <summary>An invisible, non-hit-testable button placed next to the pill.
    /// It exposes the reset action to UI Automation (Invoke) without taking
    /// pointer input or focus.</summary>
    internal Button ResetButton { get; }

    /// <summary>The live-plane drag surface over the dot pill. The owning
    /// CardHost wires its Move and DragEnded.</summary>
    internal LivePointerDrag Drag { get; }

    /// <summary>Fires on double-click. The owning CardHost wires this to
    /// "reposition the card to its default corner".</summary>
    public event Action? ResetRequested;

    public CardTabView()
    {
        // The handle is never reached by Tab.
        IsTabStop = false;
        AutomationProperties.SetAutomationId(this, "overlayCardDragHandle");
        AutomationProperties.SetName(this, "Move card");
        AutomationProperties.SetHelpText(this, "Drag to move the card. The next one opens in the same place. Double-click to reset.");
        ToolTipService.SetToolTip(this, "Drag to move the card. The next one opens in the same place. Double-click to reset.");
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeAll);

        // A 2x3 grid of small dots: three stacked two-dot rows.
        var dots = new StackPanel
        {
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Each pass builds one horizontal two-dot row, and `dots` stacks three of them, so `_dots`
        // ends up with six ellipses.
        for (int c = 0; c < 3; c++)
        {
            var column = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
            };
            for (int r = 0; r < 2; r++)
            {
                var dot = new Ellipse
                {
                    Width = 3,
                    Height = 3,
                };
                _dots.Add(dot);
                column.Children.Add(dot);
            }
            dots.Children.Add(column);
        }
        // The dot grid is decorative; keep it out of the automation tree.
        AutomationProperties.SetAccessibilityView(dots, AccessibilityView.Raw);

        _pill.Child = dots;

        var button = new Button();
        button.Width = 1;
        button.Height = 1;
        // Opacity 0 rather than Collapsed keeps the button in the automation tree, so Invoke stays
        // reachable.
        button.Opacity = 0;
        button.IsHitTestVisible = false;
        button.IsTabStop = false;
        button.AllowFocusOnInteraction = false;
        button.Padding = new Thickness(0);
        // Zero minimums, padding and border stop the default Button template from growing past 1x1
        // and shifting the pill.
        button.MinWidth = 0;
        button.MinHeight = 0;
        button.BorderThickness = new Thickness(0);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.VerticalAlignment = VerticalAlignment.Top;
        ResetButton = button;

        AutomationProperties.SetName(ResetButton, "Reset position");
        AutomationProperties.SetAutomationId(ResetButton, "overlayCardResetPosition");
        // Automation Invoke and double-tap raise the same ResetRequested.
        ResetButton.Click += (_, _) => ResetRequested?.Invoke();

        // The pill and the button share the single Grid cell. The button is not hit-testable, so
        // pointer input reaches the pill beneath it.
        var surface = new Grid();
        surface.Children.Add(_pill);
        surface.Children.Add(ResetButton);
        Content = surface;

        Drag = new LivePointerDrag(this);

        DoubleTapped += (_, _) => ResetRequested?.Invoke();

        ActualThemeChanged += (_, _) => ApplyTheme();
        // ActualThemeChanged fires only when the theme changes, so Loaded does the first
        // colouring. Until then the pill and dots have no brushes.
        Loaded += (_, _) => ApplyTheme();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new CardTabAutomationPeer(this);

    /// <summary>
    /// The drag handle presents as the card's drag-handle node: a Thumb control
    /// with the CardTabView class name and the specified name / AutomationId.
    /// </summary>
    private sealed class CardTabAutomationPeer : FrameworkElementAutomationPeer
    {
        public CardTabAutomationPeer(CardTabView owner) : base(owner) { }

        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Thumb;

        protected override string GetClassNameCore() => nameof(CardTabView);

        /// <summary>
        /// Reporting as both content and control element keeps the thumb visible in either UI
        /// Automation view.
        /// </summary>
        protected override bool IsContentElementCore() => true;

        protected override bool IsControlElementCore() => true;
    }

    private void ApplyTheme()
    {
        // Same panel colors as the data card (surface-window + overlay-panel-
        // border) — the tab is a grab handle at the card's edge, not a separate
        // accent element.
        var fill = ThemeBrushes.Get(this, "SurfaceWindowBrush");
        // A fresh brush carries the 0.92 opacity so the shared theme resource is left untouched.
        // Any non-solid brush is used as-is, at full opacity.
        _pill.Background = fill is SolidColorBrush solid
            ? new SolidColorBrush(solid.Color) { Opacity = 0.92 }
            : fill;
        _pill.BorderBrush = ThemeBrushes.Get(this, "OverlayPanelBorderBrush");

        var dot = ThemeBrushes.Get(this, "TextSecondaryBrush");
        foreach (var d in _dots) d.Fill = dot;
    }
}
