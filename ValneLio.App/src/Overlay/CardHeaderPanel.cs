using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Size = global::Windows.Foundation.Size;
using Rect = global::Windows.Foundation.Rect;

namespace ValneLio.App.Overlay;

/// <summary>
/// A card header row: children left to right, <see cref="Gap"/> apart, with the last child held
/// at the right edge. The others share what is left in order, so a long title is measured
/// narrower (and trims) rather than pushing the trailing controls off the card.
/// </summary>
public sealed class CardHeaderPanel : Panel
{
    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap), typeof(double), typeof(CardHeaderPanel),
        new PropertyMetadata(0d, (d, _) => ((CardHeaderPanel)d).InvalidateMeasure()));

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    private IEnumerable<UIElement> Shown => Children.Where(c => c.Visibility == Visibility.Visible);

    protected override Size MeasureOverride(Size availableSize)
    {
        var shown = Shown.ToList();
        if (shown.Count == 0) return new Size(0, 0);
        var last = shown[^1];
        last.Measure(availableSize);
        var remaining = availableSize.Width - last.DesiredSize.Width;
        double width = last.DesiredSize.Width, height = last.DesiredSize.Height;
        foreach (var child in shown.Take(shown.Count - 1))
        {
            remaining -= Gap;
            child.Measure(new Size(Math.Max(0, remaining), availableSize.Height));
            remaining -= child.DesiredSize.Width;
            width += Gap + child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
        }
        return new Size(double.IsInfinity(availableSize.Width) ? width : Math.Min(width, availableSize.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var shown = Shown.ToList();
        if (shown.Count == 0) return finalSize;
        var last = shown[^1];
        var lastX = Math.Max(0, finalSize.Width - last.DesiredSize.Width);
        var x = 0d;
        foreach (var child in shown.Take(shown.Count - 1))
        {
            var w = Math.Max(0, Math.Min(child.DesiredSize.Width, lastX - Gap - x));
            child.Arrange(new Rect(x, 0, w, finalSize.Height));
            x += w + Gap;
        }
        last.Arrange(new Rect(lastX, 0, last.DesiredSize.Width, finalSize.Height));
        return finalSize;
    }
}
