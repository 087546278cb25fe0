using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ValneLio.Windows.Presentation;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// The disclosure body: its child is laid out below a fixed 14px gap, and it grows or shrinks
/// vertically while clipped to its bounds (design/components-windows.md §6.1). The child is always
/// measured at its full, unclipped size -- only this panel's own size and Opacity change -- so the
/// disclosure buttons, slider and orb ring keep their natural geometry for the whole slide.
/// </summary>
internal sealed class ChoiceCardBody : Panel
{
    private readonly Stopwatch _clock = new();
    private readonly UIElement? _child;
    private ChoiceCardLogic.BodyFrame _frame = new(0, 0, 0);

    private bool _open;     // the logical state reported to the card
    private bool _opening;  // the direction of the in-flight slide
    private bool _animating;
    private TimeSpan _duration;
    private double _startT;

    public ChoiceCardBody(UIElement? child)
    {
        _child = child;
        Margin = new Thickness(28, 0, 0, 0);
        if (child is not null)
        {
            Children.Add(child);
            child.Visibility = Visibility.Collapsed;
        }
        // Unloading ends any slide, so the Rendering handler is detached and the body rests at its
        // logical state.
        Unloaded += (_, _) => Finish();
    }

    public bool IsOpen => _open;

    public void SetOpen(bool open, bool animate)
    {
        // Nothing changes logically here; the settled frame is applied again so a repeated call
        // still leaves the body fully open or fully shut.
        if (_open == open && !_animating)
        {
            Apply(open ? new ChoiceCardLogic.BodyFrame(1, 1, 0) : new ChoiceCardLogic.BodyFrame(0, 0, 0));
            return;
        }

        _open = open;
        // With no child the state is still recorded, so IsOpen reflects the request, but there is
        // nothing to size.
        if (_child is null) return;

        // Before load there are no frames to draw, so the body snaps to its end state.
        if (!animate || !IsLoaded)
        {
            Stop();
            Apply(open ? new ChoiceCardLogic.BodyFrame(1, 1, 0) : new ChoiceCardLogic.BodyFrame(0, 0, 0));
            return;
        }

        // The child must be visible before the first frame, because MeasureOverride reports zero
        // for a collapsed child.
        _child.Visibility = Visibility.Visible;
        // Reversing mid-flight continues from the current position rather than snapping.
        _startT = _animating && _opening != open ? 1 - Math.Clamp(CurrentT(), 0, 1) : 0;
        // The direction changes only after the start point is computed, because the reversal test
        // reads the old direction. Reversing at t = 0.3 resumes at 1 - 0.3 = 0.7.
        _opening = open;
        _duration = ChoiceCardLogic.AnimationDuration(ValneLioTheme.ReduceMotion);
        _clock.Restart();
        // Subscribing a second time would run OnFrame twice per frame.
        if (!_animating)
        {
            _animating = true;
            CompositionTarget.Rendering += OnFrame;
        }
        Apply(ChoiceCardLogic.Frame(_startT, _opening, ValneLioTheme.ReduceMotion));
    }

    /// <summary>
    /// A zero duration yields 1, so the first frame finishes the slide. Otherwise t can overshoot
    /// 1, and OnFrame then ends the slide.
    /// </summary>
    private double CurrentT() =>
        _duration.TotalMilliseconds <= 0 ? 1 : _startT + _clock.Elapsed.TotalMilliseconds / _duration.TotalMilliseconds;

    private void OnFrame(object? sender, object e)
    {
        var t = CurrentT();
        Apply(ChoiceCardLogic.Frame(t, _opening, ValneLioTheme.ReduceMotion));
        if (t >= 1) Finish();
    }

    private void Finish()
    {
        Stop();
        Apply(_open ? new ChoiceCardLogic.BodyFrame(1, 1, 0) : new ChoiceCardLogic.BodyFrame(0, 0, 0));
    }

    private void Stop()
    {
        if (!_animating) return;
        _animating = false;
        CompositionTarget.Rendering -= OnFrame;
        _clock.Stop();
    }

    private void Apply(ChoiceCardLogic.BodyFrame frame)
    {
        _frame = frame;
        if (_child is null) return;
        _child.Opacity = frame.Opacity;
        // The child collapses only once it has settled shut at zero height; during either slide it
        // stays visible.
        _child.Visibility = !_open && !_animating && frame.HeightFraction <= 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        // The reported height depends on _frame, so every frame needs a new measure.
        InvalidateMeasure();
    }

    protected override global::Windows.Foundation.Size MeasureOverride(global::Windows.Foundation.Size availableSize)
    {
        if (_child is null || _child.Visibility == Visibility.Collapsed) return new global::Windows.Foundation.Size(0, 0);
        var width = double.IsInfinity(availableSize.Width)
            ? (double.PositiveInfinity)
            : availableSize.Width;
        _child.Measure(new global::Windows.Foundation.Size(width, double.PositiveInfinity));
        // A 100px child that is half open gives (14 + 100) * 0.5 = 57px.
        var full = 14 + _child.DesiredSize.Height;
        return new global::Windows.Foundation.Size(
            double.IsInfinity(width) ? _child.DesiredSize.Width : width,
            full * Math.Clamp(_frame.HeightFraction, 0, 1));
    }

    protected override global::Windows.Foundation.Size ArrangeOverride(global::Windows.Foundation.Size finalSize)
    {
        // Arrange at the full height and let Clip mask it; scaling or compressing the child
        // would reflow what is next to it.
        if (_child is not null && _child.Visibility == Visibility.Visible)
            _child.Arrange(new global::Windows.Foundation.Rect(0, 14 + _frame.OffsetY, finalSize.Width, _child.DesiredSize.Height));
        // The child is arranged at full height, and the clip trims it to the panel's current
        // height.
        Clip = new RectangleGeometry { Rect = new global::Windows.Foundation.Rect(0, 0, finalSize.Width, finalSize.Height) };
        return finalSize;
    }
}
