using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media;
using ValneLio.Core.Analysis;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;
using ValneLio.Windows.Overlay;
using MainThread = ValneLio.Core.Platform.IMainThread;

namespace ValneLio.App.Overlay;

/// <summary>
/// The live <see cref="IOverlayPresenter"/>: wires the presentation-layer
/// <see cref="OverlayController"/> to WinUI windows. It must be created on the
/// UI thread.
/// </summary>
public sealed class OverlayPresenter : IOverlayPresenter
{
    private readonly OverlayController _controller;

    public OverlayPresenter(
        IMonitorLocator monitors,
        IAccessibilitySettings accessibility,
        IHotKeyRegistrar hotkeys,
        IClipboard clipboard,
        MainThread main,
        ILogSink? log = null,
        IClock? clock = null,
        DispatcherQueue? queue = null,
        IOverlayStepHintStore? stepHints = null,
        IOverlayCardPositionStore? cardPositions = null)
    {
        // DispatcherQueue.GetForCurrentThread returns null on a thread without a dispatcher queue.
        // So when no queue is passed, construction must happen on the UI thread, and fails fast
        // otherwise.
        queue ??= DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("OverlayPresenter must be created on the UI thread.");

        // One measurer shared by the window factory and the controller.
        var textMeasurer = new XamlCardTextMeasurer();
        // The factory is built first because the controller takes it. It gets the same text
        // measurer the controller does.
        WindowFactory = new OverlayWindowFactory(log, textMeasurer);
        _controller = new OverlayController(
            monitors, accessibility, hotkeys, clipboard, main,
            clock ?? new MonotonicClock(),
            new DispatcherQueueScheduler(queue),
            WindowFactory,
            OverlayWindowStyles.CursorPosition,
            log,
            stepHints,
            cardPositions,
            textMeasurer);
    }

    public OverlayWindowFactory WindowFactory { get; }

    /// <summary>The presentation-layer controller this presenter hosts; not part of the <see cref="IOverlayPresenter"/> contract.</summary>
    public OverlayController Controller => _controller;

    /// <summary>
    /// The add and remove accessors forward to the controller, so the controller holds the
    /// subscriber list. Unsubscribing needs the same delegate instance that was added.
    /// </summary>
    public event Action? ResultDismissedByUser
    {
        add => _controller.ResultDismissedByUser += value;
        remove => _controller.ResultDismissedByUser -= value;
    }

    public event Action<bool>? ResultVisibilityChanged
    {
        add => _controller.ResultVisibilityChanged += value;
        remove => _controller.ResultVisibilityChanged -= value;
    }

    public event Action<long>? CopyWritten
    {
        add => _controller.CopyWritten += value;
        remove => _controller.CopyWritten -= value;
    }

    public event Action<AnalysisFailureAction>? ErrorActionInvoked
    {
        add => _controller.ErrorActionInvoked += value;
        remove => _controller.ErrorActionInvoked -= value;
    }

    public event Action? LogInRequested
    {
        add => _controller.LogInRequested += value;
        remove => _controller.LogInRequested -= value;
    }

    public void ShowWarmingUp(MonitorId monitor, AppSettings settings, DateTimeOffset startedAt)
        => _controller.ShowWarmingUp(monitor, settings, startedAt);

    public void ShowStillWorking(MonitorId monitor, AppSettings settings, DateTimeOffset? warmUpStartedAt)
        => _controller.ShowStillWorking(monitor, settings, warmUpStartedAt);

    public void UpdateWorkingWarmUp(DateTimeOffset? startedAt)
        => _controller.UpdateWorkingWarmUp(startedAt);

    public void ClearWorking() => _controller.ClearWorking();

    public void ShowResult(MonitorId monitor, AnalysisResult result, AppSettings settings, bool copied)
        => _controller.ShowResult(monitor, result, settings, copied);

    public IStreamingResult BeginStreamingResult(MonitorId monitor, AppSettings settings)
        => _controller.BeginStreamingResult(monitor, settings);

    public void ShowResult(MonitorId monitor, AnalysisResult result, AppSettings settings, bool copied, bool holdKeysUntilInteraction)
        => _controller.ShowResult(monitor, result, settings, copied, holdKeysUntilInteraction);

    public IStreamingResult BeginStreamingResult(MonitorId monitor, AppSettings settings, bool holdKeysUntilInteraction)
        => _controller.BeginStreamingResult(monitor, settings, holdKeysUntilInteraction);

    public void ShowCodingConfirm(LiveCodingConfirmation confirmation, TimeSpan lifetime, MonitorId monitor, AppSettings settings)
        => _controller.ShowCodingConfirm(confirmation, lifetime, monitor, settings);

    public void ClearCodingConfirm(LiveCodingConfirmation? only = null)
        => _controller.ClearCodingConfirm(only);

    public void ShowError(MonitorId? monitor, AnalysisFailure failure, AppSettings settings)
        => _controller.ShowError(monitor, failure, settings);

    public void ShowAuthenticationRequired(MonitorId? monitor, AppSettings settings)
        => _controller.ShowAuthenticationRequired(monitor, settings);

    public void ShowDeviceEvicted(MonitorId? monitor, AppSettings settings, EvictedOrigin origin)
        => _controller.ShowDeviceEvicted(monitor, settings, origin);

    public void ShowSignedOutNotice(AppSettings settings) => _controller.ShowSignedOutNotice(settings);

    public void ClearAll() => _controller.ClearAll();

    public void MonitorsChanged() => _controller.MonitorsChanged();

    public void ResetCardPosition() => _controller.ResetCardPosition();

    public void Dispose() => _controller.Dispose();

    /// <summary>
    /// This is the default clock when none is injected. Time is the construction instant plus
    /// stopwatch elapsed time, so later changes to the system clock do not move it. For example, a
    /// start of T plus 90 s elapsed reads T+90 s even if the wall clock is set back meanwhile.
    /// </summary>
    private sealed class MonotonicClock : IClock
    {
        public DateTimeOffset UtcNow => _start + _watch.Elapsed;
        private readonly DateTimeOffset _start = DateTimeOffset.UtcNow;
        private readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();
    }
}

/// <summary>
/// Runs the overlay's timers and posted work on a <see cref="DispatcherQueue"/>.
/// </summary>
internal sealed class DispatcherQueueScheduler : IOverlayScheduler
{
    private readonly DispatcherQueue _queue;

    public DispatcherQueueScheduler(DispatcherQueue queue)
    {
        _queue = queue;
    }

    public IDisposable Every(TimeSpan interval, Action tick) => Start(interval, repeating: true, tick);

    public IDisposable After(TimeSpan delay, Action action) => Start(delay, repeating: false, action);

    public void Post(Action action)
    {
        // This throws on the caller's thread, rather than failing later inside the queued
        // callback.
        ArgumentNullException.ThrowIfNull(action);
        // When the queue is shutting down, TryEnqueue returns false and the action never runs.
        // Post reports nothing in that case.
        _queue.TryEnqueue(() => action());
    }

    /// <summary>
    /// Each call creates its own DispatcherQueueTimer, so ticks run on the queue's thread. The
    /// returned handle is the only way to stop it.
    /// </summary>
    private Timer Start(TimeSpan interval, bool repeating, Action action)
    {
        var timer = _queue.CreateTimer();
        timer.Interval = interval;
        timer.IsRepeating = repeating;
        // The handle exists before the Tick subscription so the handler can capture it.
        var handle = new Timer(timer);
        timer.Tick += (_, _) =>
        {
            // A tick can still arrive after Dispose has stopped the timer. The flag makes that
            // late tick a no-op.
            if (handle.Stopped)
            {
                return;
            }

            // A one-shot timer is marked stopped before its action runs. A later Dispose by the
            // owner then does nothing, and the action is not repeated even if it throws.
            if (!repeating)
            {
                handle.Dispose();
            }

            action();
        };
        timer.Start();
        return handle;
    }

    private sealed class Timer : IDisposable
    {
        private readonly DispatcherQueueTimer _timer;

        public Timer(DispatcherQueueTimer timer)
        {
            _timer = timer;
        }

        public bool Stopped { get; private set; }

        /// <summary>
        /// Dispose is idempotent. Both the one-shot path and the owner may call it.
        /// </summary>
        public void Dispose()
        {
            if (Stopped)
            {
                return;
            }

            Stopped = true;
            _timer.Stop();
        }
    }
}

/// <summary>
/// The content of an overlay panel. The defaults make every optional member
/// inert for a panel without that part of the contract.
/// </summary>
internal interface IOverlayPanelBody
{
    /// <summary>
    /// The element whose name is announced to assistive technology.
    /// </summary>
    FrameworkElement LiveRegion { get; }

    /// <summary>
    /// The panel's scrollable strip.
    /// </summary>
    FrameworkElement ScrollStrip { get; }

    void Configure(OverlayPanelModel model, Brush text, Brush secondary, bool lightControls);

    /// <summary>
    /// Set the view's status text.
    /// </summary>
    void SetStatusText(string text, bool announce);

    /// <summary>
    /// Announce <paramref name="text"/> to assistive technology: it becomes the
    /// live region's automation name and the live region raises its change
    /// (<see cref="OverlayAnnouncer.Raise"/>).
    /// </summary>
    void Announce(string text, bool assertive)
    {
        // Setting the name first means the raised change carries the new text. The default handles
        // assertive and non-assertive announcements the same way.
        AutomationProperties.SetName(LiveRegion, text);
        OverlayAnnouncer.Raise(LiveRegion);
    }

    /// <summary>
    /// Show or hide the panel's controls. The default body ignores it.
    /// </summary>
    void SetControlsVisible(bool visible) { }

    /// <summary>
    /// Scale the answer text to <paramref name="scale"/> the base size. The
    /// default body ignores it.
    /// </summary>
    void SetTextScale(double scale) { }

    /// <summary>
    /// Every keyboard-focusable control of the panel body. The default body
    /// has no interactive parts.
    /// </summary>
    IEnumerable<FrameworkElement> InteractiveElements() => Array.Empty<FrameworkElement>();

    /// <summary>
    /// The element whose layout region bounds the panel content. The default
    /// body returns <c>null</c>.
    /// </summary>
    FrameworkElement? RegionClip(FrameworkElement element) => null;
}
