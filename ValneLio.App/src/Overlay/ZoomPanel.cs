using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace ValneLio.App.Overlay;

/// <summary>
/// Scales its single child. It measures and arranges the child at its unscaled size
/// and applies a scale transform, rather than scaling the child's own rendering.
/// </summary>
public sealed class ZoomPanel : Panel
{
    private double _zoom = 1.0;

    public double Zoom
    {
        get => _zoom;
        set
        {
            // Zero, negative, NaN and infinite zoom fall back to 1, so the divisions in layout
            // never divide by zero.
            var zoom = value > 0 && double.IsFinite(value) ? value : 1;
            if (Math.Abs(zoom - _zoom) < 1e-9) return;
            _zoom = zoom;
            InvalidateMeasure();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Children.Count == 0) return new Size(0, 0);
        var child = Children[0];
        // The child lays out in unscaled space: 400 wide at zoom 2 gives the child 200, and its
        // desired 200 reports back as 400.
        child.Measure(new Size(availableSize.Width / _zoom, availableSize.Height / _zoom));
        var desired = child.DesiredSize;
        return new Size(desired.Width * _zoom, desired.Height * _zoom);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count == 0) return finalSize;
        var child = Children[0];
        child.Arrange(new Rect(0, 0, finalSize.Width / _zoom, finalSize.Height / _zoom));
        child.RenderTransform = Math.Abs(_zoom - 1.0) < 1e-9
            ? null
            : new ScaleTransform { ScaleX = _zoom, ScaleY = _zoom };
        return finalSize;
    }
}
