using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Live.Config;

namespace ValneLio.Live.Session;

/// <summary>
/// Reacts to meeting calls starting in a watched app: offers or starts a session (see
/// LiveSettings.OnCallStart). Refresh/AppsChanged/SessionStateChanged are meant to be
/// nudged from the app's call-monitoring and controller events.
/// </summary>
public sealed class LiveCallCoordinator : ObservableObject
{
    public static readonly TimeSpan PromptDuration = TimeSpan.FromSeconds(20);

    /// <summary>
    /// How long a call-triggered session keeps capturing after its triggering call is gone.
    /// </summary>
    public static readonly TimeSpan AutoStopDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Display name for an app: the image name without its extension, or the name as given
    /// when that leaves nothing.
    /// </summary>
    public static string? AppName(string imageName)
    {
        // Trimming first means " zoom.exe " gives "zoom". A name that is only an extension leaves
        // nothing, so the untrimmed input is returned.
        var name = Path.GetFileNameWithoutExtension(imageName.Trim());
        return name.Length > 0 ? name : imageName;
    }

    private readonly ILiveCallSession _session;
    private readonly IMeetingCallMonitor _monitor;
    private readonly TimeProvider _time;
    private readonly Func<LiveSettings> _settings;
    private readonly Func<bool> _setupReady;
    private readonly Action<string> _notify;
    private readonly Action _openMicrophoneSettings;
    private readonly Func<string, string?> _appName;
    private readonly Action<Action> _post;

    private LiveCallPrompt? _prompt;
    private LiveCallCountdown? _countdown;
    private string? _autoStartFailure;

    // Disposable scheduler handles (one pending at a time), run on _post. The expiry timer
    // captures the prompt it was scheduled for, so it can't act on a prompt that's already
    // been replaced.
    private ITimer? _promptTimer;
    private ITimer? _tickTimer;
    private ITimer? _autoStopTimer;
    private string? _pendingAutoStart;
    // Which monitor session the `inCall =>` callback belongs to. A previous session's callback
    // may still arrive after a stop/start cycle; without this token its stale snapshot would
    // clobber the fresh one.
    private int _monitorGeneration;

    /// <summary>Apps currently known to be in a call. Replaced, never mutated, so observers can hold it safely.</summary>
    public IReadOnlySet<string> AppsInCall { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<string> _handled = new(StringComparer.OrdinalIgnoreCase);

    public LiveCallCoordinator(
        ILiveCallSession session,
        IMeetingCallMonitor monitor,
        Func<LiveSettings> settings,
        Func<bool> setupReady,
        Action<string> notify,
        Action openMicrophoneSettings,
        TimeProvider? time = null,
        Func<string, string?>? appName = null,
        Action<Action>? post = null)
    {
        _session = session;
        _monitor = monitor;
        _settings = settings;
        _setupReady = setupReady;
        _notify = notify;
        _openMicrophoneSettings = openMicrophoneSettings;
        _time = time ?? TimeProvider.System;
        _appName = appName ?? AppName;
        // Without a post action, callbacks run inline on whatever thread raised them.
        _post = post ?? (action => action());
    }

    // ── Prompt state ──

    public LiveCallPrompt? Prompt
    {
        get => _prompt;
        private set => SetProperty(ref _prompt, value);
    }

    public LiveCallCountdown? Countdown
    {
        get => _countdown;
        private set => SetProperty(ref _countdown, value);
    }

    /// <summary>
    /// A call-triggered start that failed ("Live couldn’t start"). Cleared on a new attempt
    /// and when no app is in a call any more.
    /// </summary>
    public string? AutoStartFailure
    {
        get => _autoStartFailure;
        private set => SetProperty(ref _autoStartFailure, value);
    }

    public event Action? PromptPresented;
    public event Action? PromptDismissed;

    public bool CallInProgress => AppsInCall.Count > 0;

    /// <summary>Contains every app whose current call has already been acted on (or dismissed); never reset mid-call, so one call can't fire twice.</summary>
    public IReadOnlySet<string> HandledCalls => _handled;

    // ── Monitoring ──

    /// <summary>
    /// Null while monitoring is off. Deliberately separate from <see cref="AppsInCall"/>, which
    /// legitimately empties out while monitoring stays on, so it means "configured", not
    /// "currently detected".
    /// </summary>
    public IReadOnlySet<string>? MonitoredApps { get; private set; }

    public void Refresh()
    {
        var apps = new HashSet<string>(LiveSettings.CleanedApps(_settings().MeetingApps), StringComparer.OrdinalIgnoreCase);
        // Turning off only acts if monitoring was on. Feeding an empty snapshot ends every known
        // call, so its prompt is cancelled and handled marks are cleared.
        if (apps.Count == 0 || !_setupReady())
        {
            if (MonitoredApps is not null)
            {
                _monitor.Stop();
                MonitoredApps = null;
                // Bumping the generation drops callbacks already queued by the stopped monitor.
                _monitorGeneration++;
                AppsChanged(new HashSet<string>());
            }
            return;
        }
        // An unchanged app set keeps the running monitor and its current snapshot. Any change
        // restarts it under a new generation.
        if (MonitoredApps is not null && MonitoredApps.SetEquals(apps)) return;
        MonitoredApps = apps;
        var generation = ++_monitorGeneration;
        _monitor.Start(
            apps.ToArray(),
            inCall => _post(() =>
            {
                if (generation == _monitorGeneration) AppsChanged(inCall);
            }));
    }

    public void Stop()
    {
        _monitor.Stop();
        MonitoredApps = null;
        _monitorGeneration++;
        CancelPrompt(dismiss: true);
        _autoStopTimer?.Dispose();
        _autoStopTimer = null;
    }

    /// <summary>
    /// Snapshot of every watched app currently in a call. Diffed against the last snapshot to
    /// detect apps that newly appeared; the app acted on follows the user's app list order,
    /// not the detection order.
    /// </summary>
    public void AppsChanged(IReadOnlySet<string> inCall)
    {
        var now = new HashSet<string>(inCall, StringComparer.OrdinalIgnoreCase);
        // Both diffs must be taken before AppsInCall is replaced.
        var started = now.Where(a => !AppsInCall.Contains(a)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ended = AppsInCall.Where(a => !now.Contains(a)).ToArray();
        AppsInCall = now;

        foreach (var app in ended)
        {
            // Forgetting the app lets its next call be offered again.
            _handled.Remove(app);
            if (string.Equals(Prompt?.App, app, StringComparison.OrdinalIgnoreCase))
                CancelPrompt(dismiss: true);
        }
        if (now.Count == 0) AutoStartFailure = null;
        // A call ending may be what a call-triggered session was waiting on.
        UpdateAutoStop();

        // Only apps still in the configured list count, in list order. With [Teams, Zoom] both
        // starting, Teams is acted on.
        var startedApps = LiveSettings.CleanedApps(_settings().MeetingApps)
            .Where(a => started.Contains(a) && !_handled.Contains(a)).ToArray();
        if (startedApps.Length == 0) return;

        // Every started app is marked, not only the one acted on. Otherwise the others would fire
        // on a later snapshot during the same call.
        foreach (var app in startedApps) _handled.Add(app);
        CallStarted(startedApps[0]);
    }

    private void CallStarted(string app)
    {
        var policy = _settings().OnCallStart;
        // The app is already marked handled, so a call skipped here is not offered again while it
        // lasts.
        if (policy == LiveOnCallStart.Off || Prompt is not null) return;

        // Apps already in a call when monitoring starts land here too.
        var gate = _session.CallStartGate(_session.RunningMeetingApps());

        // Under Ask, Blocked and Busy show no prompt.
        if (policy == LiveOnCallStart.Ask)
        {
            if (gate.Kind == LiveCallGateKind.Ok)
            {
                ShowPrompt(new LiveCallPrompt(app, _appName(app), LiveCallPromptKind.Start, _session.SwitchesToMeetingOnCall));
            }
            else if (gate.Kind == LiveCallGateKind.MicrophoneDenied)
            {
                ShowPrompt(new LiveCallPrompt(app, _appName(app), LiveCallPromptKind.NeedsMicrophone, false));
            }
        }
        else
        {
            switch (gate.Kind)
            {
                case LiveCallGateKind.Ok:
                    // Remembered so a later Listening or Error state is reported against this app.
                    _pendingAutoStart = app;
                    _session.Activate(new LiveSessionOrigin(app, Prompted: false));
                    break;
                case LiveCallGateKind.MicrophoneDenied:
                    AutoStartFailed(LiveErrors.Message(LiveError.MicDenied));
                    break;
                case LiveCallGateKind.Blocked:
                    AutoStartFailed(gate.Reason ?? LiveErrors.Message(LiveError.LiveUnavailable));
                    break;
                case LiveCallGateKind.Busy:
                    // Busy reports no failure.
                    break;
            }
        }
    }

    private void AutoStartFailed(string reason)
    {
        AutoStartFailure = "Live couldn’t start: " + reason;
        _notify("Live couldn’t start: " + reason);
    }

    // ── Prompt countdown ──

    /// <summary>Answers the current prompt; a non-primary answer just dismisses it.</summary>
    public void Respond(bool primary)
    {
        var prompt = Prompt;
        if (prompt is null) return;
        // Cancelling first stops the timers, so expiry can't answer again after this.
        CancelPrompt(dismiss: true);
        if (!primary) return;
        if (prompt.Kind == LiveCallPromptKind.Start)
            _session.Activate(new LiveSessionOrigin(prompt.App, Prompted: true));
        else
            _openMicrophoneSettings();
    }

    /// <summary>Called when the prompt closes by any path; clears it without raising PromptDismissed.</summary>
    public void PromptClosed()
    {
        // The UI already closed it, so no dismiss event is raised.
        if (Prompt is not null) CancelPrompt(dismiss: false);
    }

    public void SetPromptHovered(bool hovered)
    {
        var countdown = Countdown;
        if (countdown is null) return;
        if (hovered)
        {
            // The timers are dropped while hovered. Un-hovering reschedules expiry from the paused
            // remainder.
            countdown.Pause();
            _promptTimer?.Dispose();
            _tickTimer?.Dispose();
        }
        else
        {
            countdown.Resume();
            SchedulePromptExpiry();
        }
    }

    private void ShowPrompt(LiveCallPrompt prompt)
    {
        Prompt = prompt;
        Countdown = new LiveCallCountdown(
            PromptDuration.TotalSeconds,
            () => _time.GetTimestamp() / (double)_time.TimestampFrequency);
        SchedulePromptExpiry();
        PromptPresented?.Invoke();
    }

    private void SchedulePromptExpiry()
    {
        _promptTimer?.Dispose();
        _tickTimer?.Dispose();
        // A paused countdown gets no timers until it resumes.
        if (Countdown is not { IsPaused: false } countdown) return;
        var prompt = Prompt;
        _promptTimer = _time.CreateTimer(_ => _post(() =>
        {
            // Expiry counts as a non-primary answer, but only for the prompt it was scheduled for.
            if (ReferenceEquals(Prompt, prompt)) Respond(primary: false);
        }), null, TimeSpan.FromSeconds(countdown.PreciseRemaining), System.Threading.Timeout.InfiniteTimeSpan);
        _tickTimer = _time.CreateTimer(_ => _post(() =>
        {
            // Tick updates SecondsRemaining once a second.
            if (Countdown is { IsPaused: false } current) current.Tick();
        }), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private void CancelPrompt(bool dismiss)
    {
        _promptTimer?.Dispose();
        _promptTimer = null;
        _tickTimer?.Dispose();
        _tickTimer = null;
        // Captured before clearing so the dismiss event only fires if something was showing.
        var wasShowing = Prompt is not null;
        Prompt = null;
        Countdown = null;
        if (wasShowing && dismiss) PromptDismissed?.Invoke();
    }

    // ── Session state ──

    public void SessionStateChanged(LiveState state)
    {
        switch (state.Kind)
        {
            case LiveStateKind.Preparing:
                // A session is starting — never re-offer for the calls already in progress.
                foreach (var app in AppsInCall) _handled.Add(app);
                AutoStartFailure = null;
                if (Prompt is not null) CancelPrompt(dismiss: true);
                break;
            case LiveStateKind.Listening:
                if (_pendingAutoStart is { } started)
                {
                    _pendingAutoStart = null;
                    _notify($"Live started — call detected in {_appName(started)}");
                }
                break;
            case LiveStateKind.Error:
                if (_pendingAutoStart is { } errored)
                {
                    _pendingAutoStart = null;
                    // Only when the app is still in a call.
                    if (AppsInCall.Contains(errored))
                        AutoStartFailed(LiveErrors.Message(state.Error!.Value));
                }
                break;
            default:
                // A pending start survives other states only while the session is switching to the
                // meeting.
                if (!_session.IsSwitchingToMeeting) _pendingAutoStart = null;
                break;
        }
        // Every state change re-checks whether the auto-stop should run.
        UpdateAutoStop(state);
    }

    // ── Auto-stop ──

    private void UpdateAutoStop(LiveState? state = null)
    {
        state ??= _session.State;
        // Auto-stop applies only to an active call-triggered session with no app in a call.
        // Anything else cancels a pending stop.
        if (!state.IsActive || _session.SessionOrigin is not { IsCallTriggered: true } || CallInProgress)
        {
            _autoStopTimer?.Dispose();
            _autoStopTimer = null;
            return;
        }
        // A pending timer is not restarted, so the delay counts from when the last call ended.
        if (_autoStopTimer is not null) return;
        _autoStopTimer = _time.CreateTimer(_ => _post(() =>
        {
            _autoStopTimer?.Dispose();
            _autoStopTimer = null;
            // Re-check at fire time — the call may have returned, or the session may have
            // changed, in the meantime.
            if (!CallInProgress && _session.State.IsActive)
            {
                // The session may have been replaced by one not started from a call.
                if (_session.SessionOrigin?.IsCallTriggered == true)
                    _session.Deactivate();
            }
        }), null, AutoStopDelay, System.Threading.Timeout.InfiniteTimeSpan);
    }
}
