using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ValneLio.App.Overlay.Panels;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Windows.Overlay;
using ValneLio.Windows.System;

namespace ValneLio.App.Overlay;

/// The overlay card's borderless WinUI window: its chrome, the body panel, click-through regions and keyboard focus, plus the topmost,
/// capture-exclusion and window-rect checks applied after showing. When a focusable card closes, the previous foreground window is restored.
/// One instance per card.
public sealed class OverlayWindowHost : IOverlaySurface
{
    private readonly OverlayPanelModel _model;
    private OverlayFrame _frame;
    private readonly ILogSink? _log;
    private readonly OverlayChrome _chrome;
    private readonly IOverlayPanelBody _body;
    private readonly ClickThroughController _clickThrough;
    private readonly Grid _root;
    private bool _closed;
    private nint _previousForeground;

    public OverlayWindowHost(OverlayPanelModel model, OverlayFrame frame, ILogSink? log = null)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _frame = frame;
        _log = log;
        Window = CaptureExcludedWindow.Create(model.Kind, model.Focusable);
        try
        {
            // The handle is taken first because click-through and the later capture and topmost
            // checks all need it.
            Hwnd = WinRT.Interop.WindowNative.GetWindowHandle(Window);
            _clickThrough = new ClickThroughController(Hwnd, Window);
            _chrome = new OverlayChrome();
            _chrome.Configure(model);
            _body = model.Kind switch
            {
                OverlayKind.Working or OverlayKind.WarmingUp => new WorkingPanel(),
                OverlayKind.Leetcode => new CodingCard(),
                OverlayKind.Error => new ErrorCard(),
                OverlayKind.AuthNotice or OverlayKind.EvictedNotice or OverlayKind.SignedOutNotice => new AccountNoticePanel(),
                OverlayKind.CodingConfirm => new CodingConfirmCard(),
                _ => new ResultPanel()
            };
            _body.Configure(model, _chrome.TextBrush, _chrome.SecondaryBrush, _chrome.LightControls);
            // The kinds after Working up to and including the Code Card host their body directly; every other card zooms as a whole.
            bool zoomable = model.Kind <= OverlayKind.Working || model.Kind > OverlayKind.Leetcode;
            _chrome.Body = zoomable ? new ZoomPanel { Zoom = model.Zoom, Children = { (UIElement)_body } } : (UIElement)_body;
            // A noninteractive announcement card starts with its chrome and body controls hidden.
            if (model.Interactivity == OverlayInteractivity.None)
            {
                SetControlsVisible(false);
            }
            _chrome.PlateClicked += () => PlateClicked?.Invoke();
            _chrome.CopyClicked += () => CopyClicked?.Invoke();
            _chrome.CloseClicked += () => CloseClicked?.Invoke();
            _chrome.ActionClicked += () => ActionClicked?.Invoke();
            _chrome.SecondaryClicked += () => SecondaryClicked?.Invoke();
            _chrome.ExpandClicked += () => ExpandClicked?.Invoke();
            _chrome.KeyPressed += key => KeyPressed?.Invoke(key);
            // Code Cards raise their Copy clicks per row and attach to the chrome themselves.
            if (_body is CodingCard coding)
            {
                coding.CodeCopyClicked += index => CodeCopyClicked?.Invoke(index);
                coding.Attach(_chrome);
            }

            // Coding Confirm: the card's own Code and Ignore buttons raise the action and secondary events.
            if (_body is CodingConfirmCard confirm)
            {
                confirm.CodeClicked += () => ActionClicked?.Invoke();
                confirm.IgnoreClicked += () => SecondaryClicked?.Invoke();
            }
            _root = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
            _root.Children.Add(_chrome);
            // Hidden, click-through, un-announced strip where text is measured — outside the chrome.
            MeasureHost = new Canvas { Opacity = 0, IsHitTestVisible = false, Width = 0, Height = 0, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            AutomationProperties.SetAccessibilityView(MeasureHost, AccessibilityView.Raw);
            _root.Children.Add(MeasureHost);
            // The chrome is inset by the shadow margin before the content is attached, so the
            // first layout already leaves room for the shadow.
            PlaceChromeAtRest();
            Window.Content = _root;

            // This only checks and logs capture exclusion. It does not apply it.
            if (!DisplayAffinity.IsExcluded(Hwnd))
            {
                _log?.Log(LogCategory.Overlay, LogLevel.Error, "Overlay window is not excluded from capture");
            }
            // Only an Interactive card takes the mouse at start. Every other card passes clicks
            // through.
            _clickThrough.SetAcceptsMouse(model.Interactivity == OverlayInteractivity.Plate);
            Window.AppWindow.MoveAndResize(ToRectInt32(frame.Window));
        }
        catch
        {
            // A failure after the window exists closes it before rethrowing, so no half-built
            // window is left on screen.
            Window.Close();
            throw;
        }
    }

    public Window Window { get; }

    /// The hidden strip where card text is measured with the real fonts.
    public Canvas MeasureHost { get; }
    public nint Hwnd { get; }
    public OverlayPanelModel Model => _model;
    public OverlayFrame Frame => _frame;
    public double CountdownFraction => _chrome.BarFraction;
    /// Where the card plate is drawn — the animation's current rect while a resize runs, otherwise the frame's plate.
    public RectI PlateBounds => _animation?.Current ?? _frame.Plate;
    public event Action? PlateClicked;
    public event Action? CopyClicked;
    public event Action? CloseClicked;
    public event Action? ActionClicked;
    public event Action? SecondaryClicked;
    /// A Code Card row's Copy button, with the row's index.
    public event Action<int>? CodeCopyClicked;
    public event Action<OverlayKey>? KeyPressed;
    public event Action? ExpandClicked;

    /// The shared chrome.
    public OverlayChrome Chrome => _chrome;

    /// True while a resize animation is running.
    public bool Resizing => _animation != null;

    /// The card's body panel.
    public UIElement Body => (UIElement)_body;

    /// The action button's screen rect.
    public RectI? ActionButtonBounds() => _clickThrough.ScreenBounds(_chrome.ActionControl);

    /// Any element's screen rect.
    public RectI? ScreenBounds(FrameworkElement element) => _clickThrough.ScreenBounds(element);

    /// The Copy button's screen rect.
    public RectI? CopyButtonBounds() => _clickThrough.ScreenBounds(_chrome.CopyControl);

    public RectI? CloseButtonBounds() => _clickThrough.ScreenBounds(_chrome.CloseControl);

    public IReadOnlyList<RectI> InteractiveRegions()
    {
        var regions = new List<RectI>(4);
        foreach (FrameworkElement control in _chrome.LiveControls())
        {
            if (_clickThrough.ScreenBounds(control) is { } r)
            {
                regions.Add(r);
            }
        }
        // The scroll strip accepts the mouse so the body can be scrolled.
        if (_body.ScrollStrip is { } strip && _clickThrough.ScreenBounds(strip) is { } scrolled)
        {
            regions.Add(scrolled);
        }
        // The body's own clickable elements, clipped to their scroll strip; an element with no visible part inside the strip is skipped.
        foreach (FrameworkElement element in _body.InteractiveElements())
        {
            // An element with no screen rect adds no region.
            if (_clickThrough.ScreenBounds(element) is not { } bounds)
            {
                continue;
            }
            // When the strip has no screen rect, or the element lies wholly outside it, the
            // element adds no region.
            if (_body.RegionClip(element) is { } clip)
            {
                if (_clickThrough.ScreenBounds(clip) is not { } stripRect)
                {
                    continue;
                }
                if (OverlayRegions.Clip(bounds, stripRect) is not { } clipped)
                {
                    continue;
                }
                bounds = clipped;
            }
            regions.Add(bounds);
        }
        return regions;
    }

    public void Show()
    {
        if (_model.Focusable)
        {
            // The foreground is read before showing, because an activating Show changes it. Close
            // hands it back.
            _previousForeground = OverlayWindowStyles.ForegroundWindow();
        }
        // Only focusable cards are activated. The others appear without taking focus.
        Window.AppWindow.Show(_model.Focusable);
        // The topmost and rect checks run after Show, once the window is on screen.
        EnsureTopmost();
        CorrectRect();
        // A focusable card takes the foreground if it does not already hold it; a failure is logged.
        if (_model.Focusable)
        {
            if (OverlayWindowStyles.ForegroundWindow() != Hwnd && !OverlayWindowStyles.TakeForeground(Hwnd))
            {
                _log?.Log(LogCategory.Overlay, LogLevel.Warning, "Account notice shown without keyboard focus");
            }
            _chrome.FocusDefault();
        }
        // An empty announcement raises no live-region event.
        if (_model.Announcement.Length > 0)
        {
            OverlayAnnouncer.Raise(_body.LiveRegion);
        }
    }

    public void Close()
    {
        // Close runs once. Later calls return here.
        if (_closed)
        {
            return;
        }
        _closed = true;
        // The animation stops first so no Rendering frame touches the chrome of a closing window.
        StopAnimation();
        if (_model.Focusable && OverlayWindowStyles.RestoreForeground(Hwnd, _previousForeground))
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Information, "Account notice closed; foreground restored");
        }
        Window.Close();
    }

    /// Whether this card's window currently holds the foreground.
    public bool IsForeground => !_closed && OverlayWindowStyles.ForegroundWindow() == Hwnd;
    public nint PreviousForeground => _previousForeground;

    public void SetAcceptsMouse(bool accepts)
    {
        if (!_closed)
        {
            _clickThrough.SetAcceptsMouse(accepts);
        }
    }

    public void SetControlsVisible(bool visible)
    {
        _chrome.SetControlsVisible(visible);
        _body.SetControlsVisible(visible);
    }

    public void SetCountdown(string readout, double fraction, bool paused) => _chrome.SetCountdown(readout, fraction);

    /// Moves the Coding Confirm card's own footer seconds and fuse.
    public void SetConfirmCountdown(int secondsLeft, double fraction)
    {
        if (!_closed && _body is CodingConfirmCard confirm)
        {
            confirm.SetCountdown(secondsLeft, fraction);
        }
    }

    public void SetStatusText(string text, bool announce) => _body.SetStatusText(text, announce);

    public void SetWorkingKind(OverlayKind kind, OverlayFrame frame)
    {
        if (_closed || _body is not WorkingPanel panel)
        {
            return;
        }
        panel.SetKind(kind);
        _frame = frame;
        Window.AppWindow.MoveAndResize(ToRectInt32(frame.Window));
    }

    public void SetFrame(OverlayFrame frame)
    {
        if (_closed)
        {
            return;
        }
        // A running animation would overwrite the margin on its next frame, so it is stopped
        // before the frame changes.
        StopAnimation();
        _frame = frame;
        // The HWND and the content margin move in the same turn.
        PlaceChromeAtRest();
        Window.AppWindow.MoveAndResize(ToRectInt32(frame.Window));
        // The rect is read back only once. A window that misses again after the second move is not
        // checked.
        if (OverlayWindowStyles.WindowRect(Hwnd) != frame.Window)
        {
            // A window that did not land on the frame gets a second move.
            Window.AppWindow.MoveAndResize(ToRectInt32(frame.Window));
        }
    }

    public void AnimateResize(RectI stage, RectI fromPlate, RectI toPlate, TimeSpan duration)
    {
        if (_closed)
        {
            return;
        }
        StopAnimation();
        // The window moves to the stage rect once. After that, each frame changes only the
        // chrome's margin and size.
        _animation = new(stage, fromPlate, toPlate, duration);
        // With left/top alignment the margin alone positions the plate. At rest the chrome
        // stretches instead.
        _chrome.HorizontalAlignment = HorizontalAlignment.Left;
        _chrome.VerticalAlignment = VerticalAlignment.Top;
        // The start plate is laid out before the window moves, so the first frame at the stage
        // size already shows it.
        ApplyPlate(fromPlate, stage);
        Window.AppWindow.MoveAndResize(ToRectInt32(stage));
        CompositionTarget.Rendering += OnRendering;
    }

    public void FadeContent(TimeSpan duration)
    {
        if (!_closed)
        {
            _chrome.FadeContent(duration);
        }
    }

    /// The expand/collapse affordance.
    public void SetExpansion(bool canExpand, bool expanded)
    {
        if (!_closed)
        {
            _chrome.SetExpansion(canExpand, expanded);
        }
    }

    /// Applies the user's zoom to the card via the shared chrome, and the text scale to the body.
    public void SetZoom(double zoom, double textScale)
    {
        if (_closed)
        {
            return;
        }
        _chrome.ApplyZoom(zoom);
        _body.SetTextScale(textScale);
    }

    // === Growth motion ==========================================================================
    // Eased: one Rendering handler moves the plate from its start to its target inside the stage window over the given duration.
    private sealed class ResizeAnimation
    {
        public ResizeAnimation(RectI stage, RectI from, RectI to, TimeSpan duration)
        {
            Stage = stage;
            From = from;
            To = to;
            Duration = duration;
            Clock = System.Diagnostics.Stopwatch.StartNew();
            Current = from;
        }

        public RectI Stage { get; }
        public RectI From { get; }
        public RectI To { get; }
        public TimeSpan Duration { get; }
        public System.Diagnostics.Stopwatch Clock { get; }
        public RectI Current { get; set; }
    }
    private ResizeAnimation? _animation;

    private void OnRendering(object? sender, object e)
    {
        ResizeAnimation? animation = _animation;
        if (animation == null || _closed)
        {
            StopAnimation();
            return;
        }
        // A zero duration is divided by one millisecond instead, so the first frame already
        // reaches progress 1 and ends the motion.
        double progress = animation.Clock.Elapsed.TotalMilliseconds / Math.Max(1, animation.Duration.TotalMilliseconds);
        double eased = OverlayCardMotion.Ease(progress);
        // Each edge is eased on its own and rounded to whole pixels. For example, X going from 100
        // to 200 at eased 0.5 gives 150.
        var plate = new RectI(
            (int)Math.Round(OverlayCardMotion.Lerp(animation.From.X, animation.To.X, eased)),
            (int)Math.Round(OverlayCardMotion.Lerp(animation.From.Y, animation.To.Y, eased)),
            (int)Math.Round(OverlayCardMotion.Lerp(animation.From.Width, animation.To.Width, eased)),
            (int)Math.Round(OverlayCardMotion.Lerp(animation.From.Height, animation.To.Height, eased)));
        animation.Current = plate;
        ApplyPlate(plate, animation.Stage);
        // Only the Rendering handler is removed here. _animation stays set, so PlateBounds keeps
        // reporting the final plate and Resizing stays true until StopAnimation runs from Close,
        // SetFrame or the next AnimateResize.
        if (progress >= 1)
        {
            CompositionTarget.Rendering -= OnRendering;
        }
    }

    private void StopAnimation()
    {
        if (_animation == null)
        {
            return;
        }
        _animation = null;
        CompositionTarget.Rendering -= OnRendering;
    }

    private void ApplyPlate(RectI plate, RectI window)
    {
        double scale = Scale();
        // Plate and window rects are in physical pixels but the margin is in XAML units, so
        // offsets are divided by the scale. A plate 150 px right of the stage at scale 1.5 sits
        // 100 units in.
        _chrome.Margin = new Thickness((plate.X - window.X) / scale, (plate.Y - window.Y) / scale, 0, 0);
        _chrome.Width = plate.Width / scale;
        _chrome.Height = plate.Height / scale;
    }

    private void PlaceChromeAtRest()
    {
        _chrome.HorizontalAlignment = HorizontalAlignment.Stretch;
        _chrome.VerticalAlignment = VerticalAlignment.Stretch;
        // NaN clears a fixed size left by an animation, so the chrome stretches to the window
        // minus the shadow margin.
        _chrome.Width = double.NaN;
        _chrome.Height = double.NaN;
        ShadowMarginD shadow = OverlayGeometry.ShadowMargin;
        _chrome.Margin = new Thickness(shadow.Left, shadow.Top, shadow.Right, shadow.Bottom);
    }

    /// <summary>
    /// Before the chrome is in a XamlRoot, the scale comes from the window's DPI.
    /// </summary>
    private double Scale() => _chrome.XamlRoot is { } root && root.RasterizationScale > 0 ? root.RasterizationScale : Dpi.ScaleOfWindow(Hwnd);

    public void SetWarmUpProgress(string timeLeft, double progress)
    {
        if (!_closed && _body is WorkingPanel panel)
        {
            panel.SetWarmUpProgress(timeLeft, progress);
        }
    }

    public void SetCopyLabel(string label) => _chrome.SetCopyLabel(label);

    /// One Code Card row's Copy button label.
    public void SetCodeCopyLabel(int index, string label)
    {
        if (!_closed && _body is CodingCard coding)
        {
            coding.SetCodeCopyLabel(index, label);
        }
    }

    public void Announce(string text, bool assertive)
    {
        if (!_closed && text.Length > 0)
        {
            _body.Announce(text, assertive);
        }
    }

    // === Topmost and rect fallbacks =============================================================
    private void EnsureTopmost()
    {
        // Only a window missing the topmost style goes through the presenter and then the
        // fallback. The style is read again afterwards so a window that stayed below is logged.
        if ((OverlayWindowStyles.ExStyle(Hwnd) & OverlayWindowStyles.WS_EX_TOPMOST) != 0)
        {
            return;
        }
        if (Window.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            // Toggling off and then on makes the presenter apply the topmost style again, even
            // when it already reports it as set.
            presenter.IsAlwaysOnTop = false;
            presenter.IsAlwaysOnTop = true;
        }
        if (OverlayWindowStyles.EnsureTopmost(Hwnd))
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, "Overlay window needed the HWND_TOPMOST fallback");
        }
        if ((OverlayWindowStyles.ExStyle(Hwnd) & OverlayWindowStyles.WS_EX_TOPMOST) == 0)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Error, "Overlay window is not topmost");
        }
    }

    // A window that is off its frame after showing is moved back once, and the correction is logged.
    private void CorrectRect()
    {
        if (OverlayWindowStyles.WindowRect(Hwnd) != _frame.Window)
        {
            Window.AppWindow.MoveAndResize(ToRectInt32(_frame.Window));
            _log?.Log(LogCategory.Overlay, LogLevel.Warning, "overlay_rect_corrected");
        }
    }

    private static global::Windows.Graphics.RectInt32 ToRectInt32(RectI r) => new(r.X, r.Y, r.Width, r.Height);
}

public sealed class OverlayWindowFactory : IOverlaySurfaceFactory
{
    private readonly ILogSink? _log;
    private readonly XamlCardTextMeasurer? _measurer;

    public OverlayWindowFactory(ILogSink? log = null, XamlCardTextMeasurer? measurer = null)
    {
        _log = log;
        _measurer = measurer;
    }

    /// The most recently created surface.
    public OverlayWindowHost? LastCreated { get; private set; }
    /// The last card tab created.
    public OverlayCardDragHandle? LastTab { get; private set; }

    public IOverlaySurface Create(OverlayPanelModel model, OverlayFrame frame)
    {
        var surface = LastCreated = new OverlayWindowHost(model, frame, _log);
        if (_measurer != null)
        {
            // The measurer moves onto the newest card's measure strip.
            _measurer.Host = surface.MeasureHost;
        }
        return surface;
    }

    /// The shell's drag and dock tab, themed from the caller's dark and reduced-motion settings.
    public IOverlayCardTab CreateCardTab(bool dark, bool reduceMotion) => LastTab = new OverlayCardDragHandle(dark, reduceMotion, _log);
}
