using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using ValneLio.Core.Platform;
using ValneLio.Windows.Overlay;

namespace ValneLio.App.Live;

/// <summary>
/// Turns a left-button press on an element into a window drag: the pointer is captured and every
/// move reports how far the cursor went in screen pixels, so the host can move its window by as
/// much (positions inside the element would travel with the window).
/// </summary>
public sealed class LivePointerDrag
{
    private readonly UIElement _element;
    private PointI? _last;

    public LivePointerDrag(UIElement element)
    {
        _element = element;
        element.PointerPressed += OnPressed;
        element.PointerMoved += OnMoved;
        element.PointerReleased += OnReleased;
        element.PointerCaptureLost += (_, _) => End();
        element.PointerCanceled += (_, _) => End();
    }

    public event Action? Began;
    public event Action<int, int>? Moved;
    public event Action? Ended;

    public bool IsDragging => _last is not null;

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(_element);
        if (point.PointerDeviceType == PointerDeviceType.Mouse && !point.Properties.IsLeftButtonPressed) return;
        if (OverlayWindowStyles.CursorPosition() is not { } at || !_element.CapturePointer(e.Pointer)) return;
        _last = at;
        Began?.Invoke();
    }

    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_last is not { } last || OverlayWindowStyles.CursorPosition() is not { } at) return;
        var (dx, dy) = (at.X - last.X, at.Y - last.Y);
        if (dx == 0 && dy == 0) return;
        _last = at;
        Moved?.Invoke(dx, dy);
    }

    private void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        _element.ReleasePointerCapture(e.Pointer);
        End();
    }

    /// <summary>Drops a drag in progress without reporting its end (the host is going away).</summary>
    public void Cancel()
    {
        _last = null;
        _element.ReleasePointerCaptures();
    }

    private void End()
    {
        if (_last is null) return;
        _last = null;
        Ended?.Invoke();
    }
}
