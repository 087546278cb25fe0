/*
 * Shows a label-plus-wording caption in a given TextBlock within a fixed line budget, and fades it
 * in or out. Show stores the caption and Fill lays it out. A LayoutUpdated handler reruns Fill
 * when the available width changes. Fill measures candidate text on a separate TextBlock, and when
 * the wording overflows it drops leading words behind an ellipsis.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace ValneLio.App.Live;

/// The answers panel's caption line: a colored label such as "You:",
/// then the wording, wrapped and fitted to its own block's width (less its
/// margins), with a fade when the block is shown or hidden.
/// One instance per block.
internal sealed class LiveCaptionText
{
    public static readonly TimeSpan FadeDuration = TimeSpan.FromSeconds(0.6);
    public static readonly TimeSpan ReducedFadeDuration = TimeSpan.FromMilliseconds(160);
    /// <summary>
    /// _measure is a scratch TextBlock used only by Fits, so the visible block isn't rewritten
    /// while candidates are tried.
    /// </summary>
    private readonly TextBlock _block, _measure = new()
    {
        TextWrapping = TextWrapping.Wrap,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
    };
    private readonly int _maxLines;
    private (string label, Brush labelBrush, string body, Brush bodyBrush)? _caption;
    private bool? _visible;
    private double _width;

    public LiveCaptionText(TextBlock block, int maxLines, double lineHeight)
    {
        _block = block;
        _maxLines = maxLines;
        block.TextWrapping = TextWrapping.Wrap;
        block.TextTrimming = TextTrimming.None;
        block.LineHeight = lineHeight;
        block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        _measure.LineHeight = lineHeight;
        // The height is fixed to the line budget (for example, 2 lines at 20 gives 40), so the
        // block doesn't resize as the wording changes.
        block.Height = maxLines * lineHeight;
        block.IsHitTestVisible = false;
        block.LayoutUpdated += (_, _) =>
        {
            double width = AvailableWidth();
            // Refilling only on a width change of at least half a pixel keeps the Inlines update
            // from looping back into another fill.
            if (Math.Abs(width - _width) < 0.5) return;
            _width = width;
            Fill();
        };
    }

    public void Show(string label, Brush labelBrush, string text, Brush textBrush)
    {
        // A missing label or label brush clears the caption, and a null body becomes empty.
        _caption = label is null || labelBrush is null
            ? null
            : (label, labelBrush, text ?? "", textBrush);
        Fill();
    }

    public void SetVisible(bool visible)
    {
        if (_visible == visible) return;
        // The first call only sets the opacity, with no fade.
        bool initial = _visible is null;
        _visible = visible;
        double target = visible ? 1 : 0;
        if (initial)
        {
            _block.Opacity = target;
            return;
        }
        var animation = new DoubleAnimation
        {
            To = target,
            Duration = ValneLio.App.Theme.ValneLioTheme.ReduceMotion ? ReducedFadeDuration : FadeDuration,
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
        };
        Storyboard.SetTarget(animation, _block);
        Storyboard.SetTargetProperty(animation, "Opacity");
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        storyboard.Completed += (_, _) =>
        {
            // Pin the final opacity only if no later call changed visibility, so a stale fade
            // finishing late can't override a newer one.
            if (_visible == visible) _block.Opacity = target;
        };
        storyboard.Begin();
    }

    private void Fill()
    {
        if (_caption is not { } caption) { _block.Inlines.Clear(); return; }
        double width = AvailableWidth();
        // A width of 0 means there is no layout slot yet, so the full text is shown and the width
        // handler refills it later.
        if (width <= 0 || Fits(caption.body, width)) { Set(_block, caption.body); return; }
        // Too long to show in full: keep the most recent words, dropping the earliest.
        string[] words = caption.body.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Finds the smallest start index whose tail fits. lo starts at 1 because the full text
        // already failed, and hi = length means an ellipsis alone. With 8 words where tails from
        // index 3 fit: mid 4 fits, mid 2 fails, mid 3 fits, giving 3.
        int lo = 1, hi = words.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (Fits("…" + string.Join(' ', words[mid..]), width)) hi = mid;
            else lo = mid + 1;
        }
        Set(_block, "…" + string.Join(' ', words[lo..]));
    }

    private double AvailableWidth() => Math.Max(0,
        LayoutInformation.GetLayoutSlot(_block).Width - _block.Margin.Left - _block.Margin.Right);

    private void Set(TextBlock target, string body)
    {
        // Writes the label run before the body, so the measurements in Fits include the label.
        // _caption must be set.
        var caption = _caption!.Value;
        target.Inlines.Clear();
        target.Inlines.Add(new Run { Text = caption.label + ": ", FontWeight = FontWeights.SemiBold, Foreground = caption.labelBrush });
        target.Inlines.Add(new Run { Text = body, Foreground = caption.bodyBrush });
    }

    private bool Fits(string body, double width)
    {
        _measure.FontSize = _block.FontSize;
        _measure.FontFamily = _block.FontFamily;
        if (_maxLines == 1)
        {
            _measure.TextWrapping = TextWrapping.NoWrap;
            Set(_measure, body);
            _measure.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            return _measure.DesiredSize.Width <= width + 0.5;
        }
        _measure.TextWrapping = TextWrapping.Wrap;
        Set(_measure, body);
        _measure.Measure(new global::Windows.Foundation.Size(width, double.PositiveInfinity));
        // Wrap at the given width and compare the height with the budget; for example, 3 lines of
        // 18 allow up to 54.5.
        return _measure.DesiredSize.Height <= _maxLines * _measure.LineHeight + 0.5;
    }
}
