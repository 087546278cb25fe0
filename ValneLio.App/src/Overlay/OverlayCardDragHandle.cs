/*
 * Hosts a CardTabView in its own capture-excluded window that starts transparent and
 * click-through, and re-raises the view's drag and reset events. Place moves the window at once
 * and shows it without activation on the first call. SlideTo instead steps the position on each
 * rendered frame, easing by stopwatch time. SetVisible fades the view and toggles click-through to
 * match. Once Close runs, every mutator returns early.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using WinRT.Interop;
using global::Windows.Graphics;
using ValneLio.App.Theme;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Windows.Overlay;
using ValneLio.Windows.System;

namespace ValneLio.App.Overlay;

/// <summary>The compact, draggable tab window of a live overlay card.</summary>
public sealed class OverlayCardDragHandle : IOverlayCardTab
{
    private readonly Window _window;
    private readonly nint _hwnd;
    private readonly CardTabView _view;
    private readonly bool _reduceMotion;
    private readonly ILogSink? _log;

    /// <summary>
    /// Holds the latest requested bounds, which during a slide are already the slide's end.
    /// </summary>
    private RectI _bounds;
    private bool _visible;
    private bool _closed;
    /// <summary>
    /// Set by the first Place only. It is separate from _visible, which tracks the faded-in,
    /// mouse-accepting state.
    /// </summary>
    private bool _shown;
    private Slide? _slide;

    public OverlayCardDragHandle(bool dark, bool reduceMotion, ILogSink? log = null)
    {
        _reduceMotion = reduceMotion;
        _log = log;
        _view = new CardTabView { RequestedTheme = ValneLioTheme.ElementThemeFor(dark), Opacity = 0 };
        _window = CaptureExcludedWindow.CreateLivePanel("card handle");
        // If setup fails, the window is closed before the exception is rethrown, so no half-built
        // window stays open.
        try
        {
            _hwnd = WindowNative.GetWindowHandle(_window);
            _window.Content = _view;
            ValneLioTheme.Apply(_window, dark);
            // A failed capture exclusion is only logged, and construction continues.
            if (!DisplayAffinity.IsExcluded(_hwnd))
            {
                _log?.Log(
                    LogCategory.Startup,
                    LogLevel.Warning,
                    "Card drag tab is not excluded from capture");
            }

            // Click-through from the start matches _visible being false.
            OverlayWindowStyles.SetClickThrough(_hwnd, true);
        }
        catch
        {
            _window.Close();
            throw;
        }

        // Handlers are read when each event fires, so subscribers added after construction still
        // receive it.
        _view.Drag.Began += () => DragBegan?.Invoke();
        _view.Drag.Moved += (dx, dy) => Dragged?.Invoke(dx, dy);
        _view.Drag.Ended += () => DragEnded?.Invoke();
        _view.ResetRequested += () => ResetRequested?.Invoke();
    }

    public event Action? DragBegan;

    public event Action<int, int>? Dragged;

    public event Action? DragEnded;

    public event Action? ResetRequested;

    public RectI Bounds => _bounds;

    public bool IsDragging => _view.Drag.IsDragging;

    public bool Visible => _visible;

    public nint Hwnd => _hwnd;

    public FrameworkElement View => _view;

    public void Place(RectI bounds)
    {
        if (_closed)
        {
            return;
        }

        // Placing directly cancels a running slide, so the next frame does not pull the window
        // back.
        StopSlide();
        _bounds = bounds;
        // The window is moved and sized before its first show, so it appears at these bounds.
        _window.AppWindow.MoveAndResize(new RectInt32(bounds.X, bounds.Y, bounds.Width, bounds.Height));
        if (!_shown)
        {
            _shown = true;
            // Shown without activation so the tab does not take focus.
            _window.AppWindow.Show(false);
            OverlayWindowStyles.EnsureTopmost(_hwnd);
        }
    }

    /// <summary>Slides from the current bounds to <paramref name="bounds"/> over <paramref name="duration"/>.</summary>
    public void SlideTo(RectI bounds, TimeSpan duration)
    {
        if (_closed)
        {
            return;
        }

        StopSlide();
        // The slide starts from the last requested bounds. For an interrupted slide, that is its
        // end point rather than the window's current position.
        var from = _bounds;
        _bounds = bounds;
        _slide = new Slide(from, bounds, duration);
        // StopSlide has already detached the handler, so it is attached at most once.
        CompositionTarget.Rendering += OnRendering;
    }

    public void SetVisible(bool visible)
    {
        if (_closed || visible == _visible)
        {
            return;
        }

        _visible = visible;
        // A hidden tab lets clicks through, and a visible one takes them.
        OverlayWindowStyles.SetClickThrough(_hwnd, !visible);
        if (visible)
        {
            OverlayWindowStyles.EnsureTopmost(_hwnd);
        }

        var duration = _reduceMotion ? OverlayCardMotion.TabFadeReduced : OverlayCardMotion.TabFade;
        // With no From value, the fade starts at the current opacity, so toggling mid-fade
        // reverses smoothly.
        var animation = new DoubleAnimation { To = visible ? 1 : 0, Duration = duration };
        Storyboard.SetTarget(animation, _view);
        Storyboard.SetTargetProperty(animation, nameof(UIElement.Opacity));
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        storyboard.Begin();
    }

    public void Close()
    {
        if (_closed)
        {
            return;
        }

        _closed = true;
        StopSlide();
        // Any drag in progress is cancelled before the content is detached and the window closed.
        _view.Drag.Cancel();
        _window.Content = null;
        _window.Close();
    }

    private void OnRendering(object? sender, object e)
    {
        // The handler detaches itself if the slide is gone or the tab was closed.
        if (_slide is not { } slide || _closed)
        {
            StopSlide();
            return;
        }

        // Max(1, …) avoids dividing by zero. A 200 ms slide at 50 ms elapsed gives 0.25. A zero
        // duration gives progress of at least 1 once a millisecond has passed, jumping to the end.
        var progress = slide.Clock.Elapsed.TotalMilliseconds / Math.Max(1, slide.Duration.TotalMilliseconds);
        var eased = OverlayCardMotion.Ease(progress);
        var x = (int)Math.Round(OverlayCardMotion.Lerp(slide.From.X, slide.To.X, eased));
        var y = (int)Math.Round(OverlayCardMotion.Lerp(slide.From.Y, slide.To.Y, eased));
        // Intermediate frames only move the window and keep its current size.
        _window.AppWindow.Move(new PointInt32(x, y));
        if (progress >= 1)
        {
            // The last frame applies the exact target position and size, then stops the slide.
            _window.AppWindow.MoveAndResize(new RectInt32(slide.To.X, slide.To.Y, slide.To.Width, slide.To.Height));
            StopSlide();
        }
    }

    private void StopSlide()
    {
        if (_slide is null)
        {
            return;
        }

        _slide = null;
        CompositionTarget.Rendering -= OnRendering;
    }

    /// <summary>
    /// Captures the start, end and duration, and starts its stopwatch when created.
    /// </summary>
    private sealed class Slide
    {
        public Slide(RectI from, RectI to, TimeSpan duration)
        {
            From = from;
            To = to;
            Duration = duration;
            Clock = Stopwatch.StartNew();
        }

        public RectI From { get; }

        public RectI To { get; }

        public TimeSpan Duration { get; }

        public Stopwatch Clock { get; }
    }
}
