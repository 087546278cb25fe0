using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Live.Session;
using ValneLio.Windows.Overlay;
using ValneLio.Windows.Triggers;
using ValneLio.Windows.ViewModels;

namespace ValneLio.Windows.Tray;

/// <summary>
/// The tray icon's lifecycle and animation (§20): it owns the icon the way
/// <c>DiagnosticsOverlayController</c> owns the overlay, and it is the only
/// thing that moves the animation clock.
///
/// Single threaded: the owner constructs it and disposes it on the UI thread;
/// update and live notifications are marshalled through the overlay's
/// scheduler, which also supplies both timers. The blink runs only while
/// capturing, and never under reduced motion.
/// </summary>
public sealed class TrayIconController : IDisposable, ITrayCommands
{
    private readonly AppModel _model;
    private readonly IUpdateService _updates;
    private readonly ITaskbarCreatedSource _taskbar;
    private readonly ITrayIconHost _host;
    private readonly ITrayMenu _menu;
    private readonly IOverlayScheduler _scheduler;
    private readonly ILogSink _log;
    private readonly LiveSessionController? _live;
    /// <summary>
    /// Read at each check rather than cached, so a changed setting applies from the next start or
    /// frame.
    /// </summary>
    private readonly Func<bool> _reduceMotion;

    // Null: the menu-bar indicator is off and no icon exists.
    private TrayDisplayState? _displayed;
    /// <summary>
    /// Blink frame, 0..35. It returns to 0 whenever the displayed state changes or the icon is
    /// shown again.
    /// </summary>
    private int _blinkIndex;
    private IDisposable? _animation;

    // The ring's own animation — a second tick source beside the blink's
    // clock; a tick after disposal does nothing.
    private IDisposable? _ringAnimation;
    /// <summary>
    /// Ring frame, 0..53. It wraps at the same 54 that RingTrim divides by.
    /// </summary>
    private int _ringIndex;
    /// <summary>
    /// The frame and tooltip last accepted by the host. Null forces the next Apply or create to
    /// send them.
    /// </summary>
    private TrayFrame? _applied;
    private string? _appliedToolTip;
    private bool _disposed;

    /// <summary>
    /// The left click asks for the popover. The click first forces an
    /// immediate maintenance check.
    /// </summary>
    public event Action? PopoverRequested;

    public TrayIconController(AppModel model, IUpdateService updates,
        ITaskbarCreatedSource taskbar, ITrayIconHost host, ITrayMenu menu,
        IOverlayScheduler scheduler, ILogSink log,
        LiveSessionController? live = null, Func<bool>? reduceMotion = null)
    {
        // Live is optional. Without it there is no live dot and no ring, and ToggleLive does
        // nothing.
        _live = live;
        _reduceMotion = reduceMotion ?? (() => false);
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _updates = updates ?? throw new ArgumentNullException(nameof(updates));
        _taskbar = taskbar ?? throw new ArgumentNullException(nameof(taskbar));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _menu = menu ?? throw new ArgumentNullException(nameof(menu));
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _model.PropertyChanged += OnModelChanged;
        _updates.StateChanged += OnUpdatesChanged;
        _taskbar.TaskbarCreated += OnTaskbarCreated;
        _host.LeftClicked += OnLeftClicked;
        _host.RightClicked += OnRightClicked;
        if (_live is not null) _live.PropertyChanged += OnLiveChanged;
        // Runs last, after every field is set and every handler attached. The icon appears
        // immediately when the indicator is on.
        Synchronize();
    }

    /// <summary>True while the icon should exist.</summary>
    public bool Visible => _host.IsCreated;

    /// <summary>Null while the indicator is off.</summary>
    public TrayDisplayState? DisplayState => _displayed;

    /// <summary>Mirrors the update offer, like the menu (§20.3).</summary>
    public bool Badge => TrayMenu.UpdateOffered(_updates.State);

    /// <summary>Live State is Listening: the small green dot below the glyph.</summary>
    public bool LiveDot => _live?.State.Kind == LiveStateKind.Listening;

    /// <summary>The tooltip the icon last carried: the product name, a
    /// separator, and the state in plain words.</summary>
    public string ToolTip => (_displayed ?? TrayDisplayState.Resting)
        .ToolTip(_updates.State, _updates.AvailableVersion);

    /// <summary>The frame the icon currently holds — what the drawing tests read.</summary>
    public TrayFrame CurrentFrame =>
        TrayIconRenderer.Frame(_displayed ?? TrayDisplayState.Resting, _blinkIndex, Badge,
                               LiveDot, RingTrim);

    /// <summary>The trim the ring animation currently paints; null when the
    /// ring is not animating. Reduced motion resolves to the pinned frame — the
    /// renderer is a pure function and asks no question.</summary>
    private (double Start, double Span)? RingTrim =>
        _ringAnimation is null ? null
            : _reduceMotion() ? TrayIconRenderer.ReducedMotionRingTrim
            : TrayIconRenderer.LiveStartingRingTrim(_ringIndex / 54d);

    /// <summary>Whether the ring animation's clock is on — on while Live is
    /// Starting and the indicator is shown.</summary>
    public bool RingAnimating => _ringAnimation is not null;

    /// <summary>True while the blink's clock is on.</summary>
    public bool Animating => _animation is not null;

    /// <summary>The icon's current rectangle, or null — the owner-only query the
    /// popover placement reads after the left click.</summary>
    public RectI? IconRect() => _host.IsCreated ? _host.IconRect() : null;

    /// <summary>The menu's items now, from the model and the update service.</summary>
    public IReadOnlyList<TrayMenuItem> MenuItems() =>
        TrayMenu.Build(_model.Settings, _model.LastAnalysis is not null,
            _updates.State, _live?.State,
            underMaintenance: _model.ServiceUnderMaintenance,
            liveUsageLimit: _model.LiveUsageLimit);

    /// <summary>Show the menu and perform the chosen command. A failure —
    /// constructing or showing it — is logged and dropped: a menu that will not
    /// appear must not throw into the message pump.</summary>
    public void ShowMenu()
    {
        if (_disposed) return;
        TrayCommand? command;
        // The menu is rebuilt from the current state on every show, so enabled items reflect this
        // moment.
        try { command = _menu.Show(MenuItems()); }
        catch (Exception ex) { LogFailure("Tray menu", ex); return; }
        if (command is { } c) Perform(c);
    }

    /// <summary>Whether <paramref name="command"/> is enabled now.</summary>
    public bool CanPerform(TrayCommand command)
    {
        // A command missing from the current menu counts as disabled.
        var item = MenuItems().FirstOrDefault(i => i.Command == command);
        return item is not null && item.Enabled;
    }

    /// <summary>Perform a command exactly as a click would.</summary>
    public void Perform(TrayCommand command)
    {
        // Enablement is checked again against a fresh menu, so a command invoked directly obeys
        // the same rules as a click.
        var item = MenuItems().FirstOrDefault(i => i.Command == command);
        if (item is null || !item.Enabled) return;
        _log.Log(LogCategory.System, LogLevel.Information,
            $"Tray menu command; command={command}");
        switch (command)
        {
            case TrayCommand.AnalyzeCurrentDisplay:
                _model.AnalyzeCurrentDisplay();
                break;
            case TrayCommand.TogglePause:
                if (_model.Settings.Paused) _model.Resume();
                else _model.Pause();
                break;
            case TrayCommand.Settings:
                _model.OpenSettings();
                break;
            case TrayCommand.ShowTestOverlay:
                _model.ShowTestOverlay();
                break;
            case TrayCommand.CopyLastResult:
                _model.CopyLastResult();
                break;
            case TrayCommand.ShowLastResultAgain:
                _model.ShowLastResultAgain();
                break;
            case TrayCommand.RunDiagnostics:
                // Not awaited. A fault is logged on the thread pool instead of being lost or
                // thrown here.
                Observe(_model.RunDiagnosticsAsync());
                break;
            case TrayCommand.Updates:
                // One command: it installs when an update is offered, otherwise it starts a check.
                if (TrayMenu.UpdateOffered(_updates.State)) _updates.Install();
                else _updates.CheckNow();
                break;
            case TrayCommand.Quit:
                _model.Quit();
                break;
            case TrayCommand.ToggleLive:
                _live?.Toggle();
                break;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so timer ticks and posted callbacks that arrive later return early.
        _disposed = true;
        _model.PropertyChanged -= OnModelChanged;
        _updates.StateChanged -= OnUpdatesChanged;
        _taskbar.TaskbarCreated -= OnTaskbarCreated;
        _host.LeftClicked -= OnLeftClicked;
        _host.RightClicked -= OnRightClicked;
        if (_live is not null) _live.PropertyChanged -= OnLiveChanged;
        StopAnimation();
        _ringAnimation?.Dispose();
        _ringAnimation = null;
        // A failed removal is logged so the host is still disposed.
        try { _host.Remove(); }
        catch (Exception ex) { LogFailure("Tray icon removal", ex); }
        _host.Dispose();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Analyzing is also covered by State.
        if (e.PropertyName is nameof(AppModel.Settings)
            or nameof(AppModel.State) or nameof(AppModel.ServiceUnderMaintenance))
            Synchronize();
    }

    /// <summary>
    /// The update event can arrive off the UI thread, so the work is posted to the scheduler.
    /// </summary>
    private void OnUpdatesChanged() => _scheduler.Post(Synchronize);
    private void OnLiveChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The ring runs while Live is Starting; its tick then re-renders the
        // frame. Marshalled like the update notification: the event may arrive
        // off the window thread.
        if (e.PropertyName == nameof(LiveSessionController.State))
            _scheduler.Post(() => { UpdateRingAnimation(); Synchronize(); });
    }

    private void UpdateRingAnimation()
    {
        if (_disposed) return;
        // The ring also needs the indicator on, so it stops when the icon is hidden.
        var want = _live?.State.Kind == LiveStateKind.Preparing
            && _model.Settings.ShowInMenuBar;
        // Nothing changes when the wanted state matches, so repeated State notifications do not
        // restart the ring at frame 0.
        if (want == (_ringAnimation is not null)) return;
        if (want)
        {
            _ringIndex = 0;
            _ringAnimation = _scheduler.Every(TrayIconRenderer.LiveStartingFrameInterval, RingTick);
        }
        else
        {
            _ringAnimation!.Dispose();
            _ringAnimation = null;
        }
        // Repaints at once, so starting or stopping the ring does not wait for a tick.
        Apply();
    }

    private void RingTick()
    {
        // The ring timer can still fire once after being disposed, so a null handle means stopped.
        if (_disposed || _ringAnimation is null) return;
        _ringIndex = (_ringIndex + 1) % 54;
        Apply();
    }

    /// <summary>Explorer restarted: the notification area is rebuilt without
    /// the icon, so the icon is added again while the indicator is on, without
    /// restarting the process.</summary>
    private void OnTaskbarCreated() => _scheduler.Post(Recreate);

    private void OnLeftClicked()
    {
        if (_disposed) return;
        // The click's job is "show the current state", so the maintenance
        // state is checked again before the popover is requested.
        _model.RecheckMaintenance();
        PopoverRequested?.Invoke();
    }

    private void OnRightClicked() => ShowMenu();

    // --- lifecycle & animation ---

    private void Synchronize()
    {
        if (_disposed) return;
        // Indicator off: the icon is removed and all held state is reset.
        if (!_model.Settings.ShowInMenuBar)
        {
            Hide();
            return;
        }
        var target = Target();
        if (!_host.IsCreated)
        {
            // Turning the indicator on starts from the target state's first
            // frame, not whatever animation was last left behind.
            StopAnimation();
            _displayed = target;
            _blinkIndex = 0;
            TryCreate(reason: "show");
            // When creation failed, IsCreated is false and no blink timer starts.
            StartBlinkIfCapturing();
            return;
        }
        Transition(target);
    }

    private void Hide()
    {
        StopAnimation();
        _displayed = null;
        // Cleared so the next create sends a full frame and tooltip rather than comparing against
        // a removed icon.
        _applied = null;
        _appliedToolTip = null;
        _blinkIndex = 0;
        if (!_host.IsCreated) return;
        try { _host.Remove(); }
        catch (Exception ex) { LogFailure("Tray icon removal", ex); }
    }

    private void Recreate()
    {
        if (_disposed || !_model.Settings.ShowInMenuBar) return;
        _log.Log(LogCategory.System, LogLevel.Warning,
            "Taskbar created; adding the tray icon again");
        // Keeps the state shown before the restart, computing a target only when none was held.
        var state = _displayed ?? (_displayed = Target());
        // An icon the host still holds is removed before the new one is added.
        try { if (_host.IsCreated) _host.Remove(); }
        catch (Exception ex) { LogFailure("Tray icon removal", ex); }
        // A failure is only logged. IsCreated stays false, so a later Synchronize or taskbar
        // restart tries again.
        TryCreate(reason: "recreate");
        StartBlinkIfCapturing();
    }

    private void TryCreate(string reason)
    {
        try
        {
            // Cleared before Create, so a failed create leaves nothing recorded as shown.
            _applied = null;
            _appliedToolTip = null;
            _host.Create(CurrentFrame, ToolTip);
            _applied = CurrentFrame;
            _appliedToolTip = ToolTip;
        }
        catch (Exception ex)
        {
            _log.Log(LogCategory.System, LogLevel.Error,
                $"Tray icon not added; reason={reason} errorType={ex.GetType().Name}");
        }
    }

    private TrayDisplayState Target() =>
        TrayDisplayStates.Resolve(_model.ServiceUnderMaintenance,
                                   _model.Settings.Paused, _model.State);

    private void Transition(TrayDisplayState target)
    {
        // Same state: the blink keeps its frame instead of jumping back to 0.
        if (_displayed == target)
        {
            // Same state: make sure the held frame matches the model anyway,
            // since Apply only touches the shell when the frame changed.
            Apply();
            return;
        }
        // A new state starts its own animation from frame 0.
        StopAnimation();
        _displayed = target;
        _blinkIndex = 0;
        Apply();
        StartBlinkIfCapturing();
    }

    private void StartBlinkIfCapturing()
    {
        // Guards against a second blink timer. It also skips when there is no icon or when reduced
        // motion is on.
        if (_displayed != TrayDisplayState.Capturing || _animation is not null
            || !_host.IsCreated || _reduceMotion())
            return;
        _animation = _scheduler.Every(TrayIconRenderer.BlinkFrameInterval, Tick);
    }

    /// <summary>One frame: advance, repaint. A tick after disposal does nothing.</summary>
    private void Tick()
    {
        if (_disposed || _animation is null) return;
        // The blink cycles through 36 frames.
        _blinkIndex = (_blinkIndex + 1) % 36;
        Apply();
    }

    private void Apply()
    {
        if (!_host.IsCreated) return;
        var toolTip = ToolTip;
        // Tooltip and frame are sent separately. A failed send leaves the recorded value
        // unchanged, so the next Apply tries again.
        if (_appliedToolTip != toolTip)
        {
            try { _host.SetToolTip(toolTip); _appliedToolTip = toolTip; }
            catch (Exception ex) { LogFailure("Tray tooltip update", ex); }
        }
        var frame = CurrentFrame;
        // An unchanged frame is not sent to the shell again.
        if (_applied == frame) return;
        try { _host.SetFrame(frame); _applied = frame; }
        catch (Exception ex) { LogFailure("Tray icon update", ex); }
    }

    private void StopAnimation()
    {
        _animation?.Dispose();
        _animation = null;
    }

    // --- menu commands ---

    private void Observe(Task task) => _ = task.ContinueWith(
        t => LogFailure("Tray command", t.Exception?.InnerException),
        CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted,
        TaskScheduler.Default);

    private void LogFailure(string operation, Exception? cause = null)
    {
        // A missing cause is logged as "unknown".
        var errorType = cause?.GetType().Name ?? "unknown";
        _log.Log(LogCategory.System, LogLevel.Error, $"{operation} failed; errorType={errorType}");
    }
}
