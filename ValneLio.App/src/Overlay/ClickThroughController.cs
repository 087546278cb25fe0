/*
 * Keeps a window's click-through style in step with whether the overlay should take mouse input,
 * and maps an element's layout bounds to physical screen pixels.
 */
using Microsoft.UI.Xaml;

using global::Windows.Foundation;
using global::Windows.Graphics;
using ValneLio.Core.Platform;
using ValneLio.Windows.Overlay;

namespace ValneLio.App.Overlay;

internal sealed class ClickThroughController(nint hwnd, Window window)
{
    /// <summary>
    /// Null until the first call, so the first SetAcceptsMouse always applies the style, even for
    /// false.
    /// </summary>
    private bool? _clickThrough;

    public bool ClickThrough => _clickThrough ?? false;

    public void SetAcceptsMouse(bool accepts)
    {
        var want = !accepts;
        if (_clickThrough == want)
        {
            return;
        }

        _clickThrough = want;
        OverlayWindowStyles.SetClickThrough(hwnd, want);
    }

    public RectI? ScreenBounds(FrameworkElement element)
    {
        if (window.Content is not { } root || element.XamlRoot is not { } xamlRoot ||
            element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            return null;
        }

        Rect rect;
        try
        {
            // A transform that throws ArgumentException counts as no bounds, the same as an
            // element that has not been laid out.
            rect = element.TransformToVisual(root).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        }
        catch (ArgumentException)
        {
            return null;
        }

        // Scale converts DIPs to pixels before the window origin is added. The origin is floored
        // and the size ceiled so the rectangle covers the element. For example, X 10.3 at scale
        // 1.5 gives 15, and width 20.1 gives 31.
        var scale = xamlRoot.RasterizationScale;
        var origin = window.AppWindow.Position;
        return new RectI(
            origin.X + (int)Math.Floor(rect.X * scale),
            origin.Y + (int)Math.Floor(rect.Y * scale),
            (int)Math.Ceiling(rect.Width * scale),
            (int)Math.Ceiling(rect.Height * scale));
    }
}
