using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Theme;

namespace ValneLio.App.Live;

/// The small grip a Live panel is moved by: two columns of three dots on a
/// subtle rounded pill. Drag it to move the panel; double-click asks for the
/// panel's position to be reset.
public sealed class LiveGripView : UserControl
{
    private readonly LivePointerDrag _drag;
    private readonly Border _pill = new()
    {
        CornerRadius = new CornerRadius(8),
        BorderThickness = new Thickness(1),
    };
    private readonly List<Ellipse> _dots = [];

    public LiveGripView(bool teleprompter)
    {
        // Kept out of the tab order.
        IsTabStop = false;
        AutomationProperties.SetAutomationId(this, teleprompter ? "liveTeleprompterDragHandle" : "liveAnswersDragHandle");
        AutomationProperties.SetName(this, teleprompter ? "Move teleprompter" : "Move answers panel");
        AutomationProperties.SetHelpText(this, "Drag to move. Double-click to reset the position.");
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeAll);

        var dots = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Three stacked horizontal pairs make the two columns of three dots.
        for (int column = 0; column < 3; column++)
        {
            var pair = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            for (int row = 0; row < 2; row++)
            {
                var dot = new Ellipse { Width = 3, Height = 3 };
                _dots.Add(dot);
                pair.Children.Add(dot);
            }
            dots.Children.Add(pair);
        }
        _pill.Child = dots;
        Content = _pill;

        // The drag events are re-raised, so panels subscribe to the grip alone.
        _drag = new LivePointerDrag(this);
        _drag.Began += () => DragBegan?.Invoke();
        _drag.Moved += (dx, dy) => Dragged?.Invoke(dx, dy);
        _drag.Ended += () => DragEnded?.Invoke();
        DoubleTapped += (_, _) => ResetRequested?.Invoke();
        // Brushes come from theme resources, so they are read at load and again on every theme
        // change.
        ActualThemeChanged += (_, _) => ApplyTheme();
        Loaded += (_, _) => ApplyTheme();
    }

    /// <summary>The pointer went down on the grip and a drag began.</summary>
    public event Action? DragBegan;
    /// <summary>The drag moved the pointer by the given offsets.</summary>
    public event Action<int, int>? Dragged;
    public event Action? DragEnded;
    /// <summary>Double-clicked: the panel's position should be reset.</summary>
    public event Action? ResetRequested;

    /// <summary>A drag started on the grip is in progress.</summary>
    public bool IsDragging => _drag.IsDragging;

    private void ApplyTheme()
    {
        // A solid brush is copied before its opacity is set, which leaves the shared theme brush
        // unchanged. Any other brush is used as it is.
        _pill.Background = ThemeBrushes.Get(this, "SurfaceWindowBrush") switch
        {
            SolidColorBrush solid => new SolidColorBrush(solid.Color) { Opacity = 0.92 },
            var brush => brush,
        };
        _pill.BorderBrush = ThemeBrushes.Get(this, "OverlayPanelBorderBrush");
        var dot = ThemeBrushes.Get(this, "TextSecondaryBrush");
        foreach (var d in _dots) d.Fill = dot;
    }
}
