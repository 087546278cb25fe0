/*
 * The application model at the root of the component graph. It owns settings, analysis state,
 * usage, health and maintenance status, companion state and the notice ledger, and raises property
 * changes for the UI. The constructor routes platform events through OnMain so handlers run on the
 * main thread. StartAsync applies triggers, then awaits auth restore, OCR warm-up and a health
 * check before starting the status poll. Run identity is shared across the partial class through
 * _runCounter, _analysisRunId, _pendingLive and the Live auth fields, and the helpers here
 * promote, cancel and settle Live runs against them. Background tasks go through Track, which logs
 * their failures and lets WhenIdleAsync wait for all of them.
 */
using System.Globalization;
using System.ComponentModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Analysis;
using ValneLio.Core.Auth;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Models;
using ValneLio.Core.Notices;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;

namespace ValneLio.Core.Orchestration;

/// <summary>Observable application model and composition root.</summary>
public sealed partial class AppModel : ObservableObject
{
    public const string RestartFailedTitle = "ValneLio couldn’t restart itself.";
    public const string RestartFailedHint = "Quit and open it again.";
    public const string TestOverlayText =
        "This is where ValneLio will display its analysis result. This test sends no screenshot and makes no API request.";
    public const string SaveFailedTitle = "ValneLio couldn’t save that change.";
    public const string SaveFailedHint = "Try again.";
    public const string LegalSaveFailedTitle = "ValneLio couldn’t record that you accepted the terms.";
    public const string HealthNotReadyMessage = "The service responded but is not ready. Try again shortly.";
    public const string HealthUnreachableMessage =
        "Can’t reach ValneLio’s service. Check your connection and try again.";
    public const string HealthUnreachableDebugMessage =
        "Can’t reach the local service. Run make local-up, then try again.";
    /// With margin, so a request that starts the instant this passes still uses a valid token.
    public static readonly TimeSpan MinimumTokenValidity = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan LiveAccessRefreshInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Minimum spacing between popover-triggered health checks in RecheckMaintenance.
    /// </summary>
    public static readonly TimeSpan PopoverHealthCheckThrottle = TimeSpan.FromSeconds(30);

    private readonly AppModelDependencies _d;
    private readonly AnalysisPipeline _pipeline;
    private readonly SettingsUpdater _updater;
    private readonly ClipboardTracker _clipboard;
    /// <summary>
    /// Lock for _work, which Track and WhenIdleAsync both modify.
    /// </summary>
    private readonly object _workGate = new();
    private readonly List<Task> _work = new();
    private AppSettings _settings;
    private AnalysisState _state = AnalysisState.Idle;
    private LastAnalysis? _lastAnalysis;
    private DailyUsageState _reportedUsage = new DailyUsageState.Unknown();
    /// <summary>
    /// While this time is in the future, Usage reports limited even before a usage refresh confirms
    /// it.
    /// </summary>
    private DateTimeOffset? _limitHitUntil;
    private string? _healthMessage;
    private bool _serviceReady;
    private bool _needsLegalAcceptance;
    private bool _ocrReady;
    /// <summary>
    /// True until the first warm-up attempt finishes, whether it succeeded or not.
    /// </summary>
    private bool _ocrWarmUpPending = true;
    private TextRecognitionWarmUp _warmUpState = new TextRecognitionWarmUp.Idle();
    public LiveCodingLane LiveCoding { get; } = new(null);
    private SessionRecovery? _lastSessionRecovery;
    /// <summary>
    /// Bumped by each manual trigger and by Quit. Gates compare their captured value with it after
    /// every await.
    /// </summary>
    private int _triggerId;
    private CancellationTokenSource? _gateCts;
    /// <summary>
    /// The run that owns the foreground; Owns compares against it.
    /// </summary>
    private int _analysisRunId;
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// The stream card currently open, paired with _openStreamRunId, the run that opened it.
    /// </summary>
    private IStreamingResult? _openStream;
    private int _openStreamRunId;
    /// <summary>
    /// Display of the last failure, used as the target when Retry is chosen.
    /// </summary>
    private MonitorId? _lastFailureMonitor;
    private bool _recordingShortcut;
    private Task<bool>? _warmUp;
    private int _usageGeneration;
    /// <summary>
    /// An entitlement refresh keeps its result only if no newer refresh or session clear has bumped
    /// this counter meanwhile.
    /// </summary>
    private int _entitlementGeneration;
    private AccessEntitlement? _accessEntitlement;
    /// <summary>
    /// Bumped on every session clear.
    /// </summary>
    private int _sessionEpoch;
    /// <summary>
    /// Count of foreground auth operations in progress. A nonzero count suppresses the background
    /// signed-out notice.
    /// </summary>
    private int _foregroundAuth;
    /// <summary>
    /// Limits the background sign-out notice to one until a session is established again.
    /// </summary>
    private bool _signedOutNoticeShown;
    private bool _resultVisible;
    private bool _interruptionReported;
    /// <summary>
    /// True only while a run clears overlays to take the foreground, which keeps the interruption
    /// signal on meanwhile.
    /// </summary>
    private bool _startingRun;
    private bool _liveActive;
    private bool _companionPaired;
    private bool _companionSessionActive;
    private bool _companionHadLocalLink;
    private bool _companionOffered = true;
    /// <summary>
    /// Source of run ids. NextRunId pre-increments it, so the first id is 1.
    /// </summary>
    private int _runCounter;
    private PendingLiveRun? _pendingLive;
    /// <summary>
    /// The promoted Live run while it owns the foreground; StopLiveOriginRun and
    /// CancelLiveCodingRun act on it.
    /// </summary>
    private int? _liveOriginRunId;
    private CancellationTokenSource? _liveAuthCts;
    /// <summary>
    /// Run id whose Live gate is still getting a token.
    /// </summary>
    private int? _liveAuthRunId;
    /// <summary>
    /// The manual trigger whose gate is in its auth phase; that gate clears it when it finishes.
    /// </summary>
    private int? _manualAuthTriggerId;
    private RunObserver? _liveStreamingObserver;
    private int? _detailsRunId;
    private LiveCodingConfirmation? _heldConfirmation;
    /// <summary>
    /// Run that the held confirmation belongs to.
    /// </summary>
    private int? _heldConfirmationRunId;
    private ILiveCodingSession? _liveSession;
    /// <summary>
    /// Set during SyncNotices so that property changes raised by the sync do not start a nested
    /// sync.
    /// </summary>
    private bool _syncingNotices;
    private NoticeLedger _noticeLedger = NoticeLedger.Empty;

    public AppModel(AppModelDependencies dependencies)
    {
        _d = dependencies;
        _pipeline = new AnalysisPipeline(dependencies);
        _updater = new SettingsUpdater(dependencies.Triggers, dependencies.LaunchAtLogin, dependencies.Settings, dependencies.Log);
        _clipboard = new ClipboardTracker(dependencies.Clipboard,
            e => Log(LogCategory.Lifecycle, LogLevel.Error, "Clipboard clear failed; errorType=" + e.GetType().Name));
        _settings = dependencies.Settings.Load();
        _needsLegalAcceptance = !dependencies.Legal.IsCurrent;
        // A trigger from the trigger service analyzes the display it reports.
        _d.Triggers.Triggered += monitor => OnMain(() => Analyze(monitor));
        // The capturer warms up when a dwell starts.
        _d.Triggers.DwellStarted += () => OnMain(_d.Capturer.WarmUp);
        // Copies made from a card are recorded too, so clearing on sign-out or quit covers them.
        _d.Overlays.CopyWritten += sequence => OnMain(() => _clipboard.Record(sequence));
        _d.Overlays.ErrorActionInvoked += action => OnMain(() => Perform(action));
        _d.Overlays.LogInRequested += () => OnMain(() => OpenAccountRequested?.Invoke());
        _d.Overlays.ResultDismissedByUser += () => OnMain(OnResultDismissedByUser);
        // A visible result counts as an interruption for the updater.
        _d.Overlays.ResultVisibilityChanged += visible => OnMain(() =>
        {
            _resultVisible = visible;
            UpdateInterruption();
        });
        _d.Auth.SessionCleared += reason => OnMain(() => OnSessionCleared(reason));
        _d.Auth.SessionEstablished += () => OnMain(OnSessionEstablished);
        WireCompanion();
        WireNotices();
    }

    public AppSettings Settings
    {
        get => _settings;
        private set
        {
            // The old target is read before the set, so a target change can be detected after it.
            var previousTarget = _settings.OutputTarget;
            if (!SetProperty(ref _settings, value))
            {
                return;
            }
            // The companion properties and gate are updated only when the output target changed.
            if (previousTarget == value.OutputTarget)
            {
                return;
            }
            OnPropertyChanged(nameof(IsCompanionDeliveryActive));
            OnPropertyChanged(nameof(EffectiveOutputTarget));
            _d.Companion.OutputTargetDidChange(value.OutputTarget);
            ApplyCompanionGate();
        }
    }

    public AnalysisState State
    {
        get => _state;
        private set
        {
            if (!SetProperty(ref _state, value))
            {
                return;
            }
            // Every state change re-evaluates the interruption flag.
            UpdateInterruption();
        }
    }

    public ILiveCaptureSink? LiveCapture { get; set; }

    public void SetLiveActive(bool active)
    {
        _liveActive = active;
        UpdateInterruption();
    }

    private void NotifyLive(Action<ILiveCaptureSink> call)
    {
        // Calls into the Live sink are isolated: with no sink nothing happens, and an exception
        // from the sink is logged, not rethrown.
        if (LiveCapture is not { } sink)
        {
            return;
        }
        try
        {
            call(sink);
        }
        catch (Exception error)
        {
            Log(LogCategory.Lifecycle, LogLevel.Error, "Live capture hand-off failed; errorType=" + error.GetType().Name);
        }
    }

    private void UpdateInterruption()
    {
        // Any of a running analysis, a visible result, a run starting or an active Live session
        // counts as an interruption. The updater is told only when the combined value changes.
        var active = _state != AnalysisState.Idle || _resultVisible || _startingRun || _liveActive;
        if (active == _interruptionReported)
        {
            return;
        }
        _interruptionReported = active;
        _d.Updates.SetInterruptionActive(active);
    }

    public LastAnalysis? LastAnalysis
    {
        get => _lastAnalysis;
        private set => SetProperty(ref _lastAnalysis, value);
    }

    /// <summary>The reported usage, shown as limited while a daily limit hit is still in force.</summary>
    public DailyUsageState Usage
    {
        get
        {
            // When no limit is in force, or once it has passed, the reported usage stands as is.
            if (_limitHitUntil is not { } until || _d.Clock.UtcNow >= until)
            {
                return _reportedUsage;
            }
            if (_reportedUsage is DailyUsageState.Loaded loaded)
            {
                // Loaded usage keeps its numbers but is flagged Limited.
                return new DailyUsageState.Loaded(loaded.Usage with { Limited = true });
            }
            // With no loaded usage, a synthetic limited value ending at the limit time is shown,
            // with ResetKnown false.
            return new DailyUsageState.Loaded(new DailyUsage(100, true, until, UsageWindow.Month) { ResetKnown = false });
        }
    }

    public DateTimeOffset? LimitHitUntil => _limitHitUntil;

    public string? HealthMessage
    {
        get => _healthMessage;
        private set => SetProperty(ref _healthMessage, value);
    }

    public bool ServiceReady
    {
        get => _serviceReady;
        private set => SetProperty(ref _serviceReady, value);
    }

    public bool NeedsLegalAcceptance
    {
        get => _needsLegalAcceptance;
        private set => SetProperty(ref _needsLegalAcceptance, value);
    }

    public bool OcrReady
    {
        get => _ocrReady;
        private set => SetProperty(ref _ocrReady, value);
    }

    public bool OcrWarmUpPending
    {
        get => _ocrWarmUpPending;
        private set => SetProperty(ref _ocrWarmUpPending, value);
    }

    public TextRecognitionWarmUp WarmUp
    {
        get => _warmUpState;
        private set => SetProperty(ref _warmUpState, value);
    }

    public bool CompanionPaired
    {
        get => _companionPaired;
        internal set
        {
            if (!SetProperty(ref _companionPaired, value))
            {
                return;
            }
            OnPropertyChanged(nameof(IsCompanionDeliveryActive));
            OnPropertyChanged(nameof(EffectiveOutputTarget));
        }
    }

    public bool CompanionOffered
    {
        get => _companionOffered;
        private set => SetProperty(ref _companionOffered, value);
    }

    public bool IsCompanionDeliveryActive => Settings.OutputTarget == OutputTarget.IPhone && CompanionPaired;

    public OutputTarget EffectiveOutputTarget => IsCompanionDeliveryActive ? OutputTarget.IPhone : OutputTarget.Mac;

    public CompanionPairingManager? CompanionPairing => _d.CompanionPairing;

    public IOverlayCardPositionStore CardPositions => _d.CardPositions;

    public event Action<bool, bool>? CompanionGateChanged;

    public static bool ShowsWorkingCard(OutputTarget target, bool companionPaired) =>
        !(target == OutputTarget.IPhone && companionPaired);

    public SessionRecovery? LastSessionRecovery
    {
        get => _lastSessionRecovery;
        private set => SetProperty(ref _lastSessionRecovery, value);
    }

    public event Action? OpenAccountRequested;
    public event Action? OpenSettingsRequested;
    public event Action? NotificationsRequested;
    public event Action? LegalAcceptanceRequested;
    public event Action? QuitRequested;
    public event Action<AppSettings>? SettingsChanged;

    /// <summary>
    /// Applies triggers first, then awaits auth restore, OCR warm-up and a health check in turn,
    /// and starts polling last.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Starting");
        ApplyTriggers();
        await _d.Auth.RestoreAsync(ct);
        await WarmUpTextRecognitionAsync();
        await CheckHealthAsync();
        StartServiceStatusPoll();
    }

    public async Task WarmUpTextRecognitionAsync()
    {
        if (OcrReady)
        {
            return;
        }
        // Reuses a warm-up already in progress, so concurrent callers await the same task.
        var warmUp = _warmUp ??= RunRevealedWarmUpAsync();
        try
        {
            OcrReady = await warmUp;
        }
        finally
        {
            // Cleared only if it is still the same task, so a warm-up started later is not
            // forgotten.
            if (_warmUp == warmUp)
            {
                _warmUp = null;
            }
            // Set to false after any finished attempt, even one that failed or threw.
            OcrWarmUpPending = false;
        }
    }

    /// Runs the warm-up and shows it only once it outlasts its quiet period.
    private async Task<bool> RunRevealedWarmUpAsync()
    {
        var startedAt = _d.Clock.UtcNow;
        using var reveal = new CancellationTokenSource();
        // Not awaited. It sleeps through the quiet period and marks Preparing only if the warm-up
        // is still running.
        RevealWarmUpAsync(startedAt, reveal.Token);
        var ready = await RunWarmUpAsync();
        // Cancelling the reveal first prevents a late Preparing after the result is known.
        reveal.Cancel();
        // The working card was told about the warm-up only if Preparing was reached, so only then
        // is it told that the warm-up ended.
        var wasPreparing = WarmUp is TextRecognitionWarmUp.Preparing;
        WarmUp = ready ? new TextRecognitionWarmUp.Ready() : new TextRecognitionWarmUp.Idle();
        if (wasPreparing)
        {
            UpdateWorkingWarmUp(null);
        }
        return ready;
    }

    private async Task RevealWarmUpAsync(DateTimeOffset startedAt, CancellationToken ct)
    {
        try
        {
            await _d.Delay(TextRecognitionWarmUp.QuietPeriod, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // After the delay, a cancellation or any state other than Idle means the warm-up already
        // ended or is already shown.
        if (ct.IsCancellationRequested || WarmUp is not TextRecognitionWarmUp.Idle)
        {
            return;
        }
        try
        {
            WarmUp = new TextRecognitionWarmUp.Preparing(startedAt);
            Log(LogCategory.Capture, LogLevel.Notice,
                "Text recognition warm-up outlasted its quiet period; showing that it is getting ready");
        }
        catch (Exception error)
        {
            Log(LogCategory.Capture, LogLevel.Error, "Showing the warm-up failed; errorType=" + error.GetType().Name);
        }
        UpdateWorkingWarmUp(startedAt);
    }

    private void UpdateWorkingWarmUp(DateTimeOffset? startedAt)
    {
        try
        {
            _d.Overlays.UpdateWorkingWarmUp(startedAt);
        }
        catch (Exception error)
        {
            Log(LogCategory.Overlay, LogLevel.Error, "Updating the working card failed; errorType=" + error.GetType().Name);
        }
    }

    private async Task<bool> RunWarmUpAsync()
    {
        var started = _d.Clock.UtcNow;
        try
        {
            // CancellationToken.None: the warm-up is never cut short.
            var ready = await _d.Ocr.WarmUpAsync(CancellationToken.None);
            // Clamped at zero in case the clock steps backwards.
            var durationMs = Math.Max(0L, (long)(_d.Clock.UtcNow - started).TotalMilliseconds);
            Log(LogCategory.Capture, LogLevel.Notice, string.Create(CultureInfo.InvariantCulture,
                $"Text recognition warm-up finished; ready={Bool(ready)} durationMS={durationMs}"));
            return ready;
        }
        catch (Exception error)
        {
            Log(LogCategory.Capture, LogLevel.Error, "Text recognition warm-up failed; errorType=" + error.GetType().Name);
            return false;
        }
    }

    public async Task CheckHealthAsync()
    {
        Log(LogCategory.Network, LogLevel.Notice, "Starting service health check");
        try
        {
            var health = await _d.Analysis.HealthAsync(CancellationToken.None);
            // Only the exact status "ok" counts as healthy.
            var healthy = health.Status == "ok";
            ServiceReady = healthy;
            // Maintenance wording takes precedence over the healthy and not-ready texts.
            HealthMessage = health.AnalysisPaused == true
                ? HealthMaintenanceMessage
                : healthy ? "Connected to ValneLio API " + health.Version + "." : HealthNotReadyMessage;
            NoteHealthMaintenance(health);
            // A paused service is reachable but in maintenance; unreachable means unhealthy and
            // not paused.
            ServiceUnreachable = !healthy && health.AnalysisPaused != true;
            Log(LogCategory.Network, LogLevel.Notice,
                "Service health check completed; healthy=" + Bool(healthy) + " version=" + health.Version);
            PresentDueMaintenanceAnnouncement();
        }
        catch (Exception error)
        {
            ServiceReady = false;
            // Debug builds show the local-service message instead.
            HealthMessage = _d.DebugBuild ? HealthUnreachableDebugMessage : HealthUnreachableMessage;
            ServiceUnreachable = true;
            Log(LogCategory.Network, LogLevel.Error, "Service health check failed; errorType=" + error.GetType().Name);
        }
    }

    public bool AcceptLegalTerms()
    {
        try
        {
            _d.Legal.Accept(_d.Clock);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log(LogCategory.Lifecycle, LogLevel.Error, "Recording the terms acceptance failed; errorType=" + error.GetType().Name);
            ShowFailure(new AnalysisFailure(LegalSaveFailedTitle, SaveFailedHint, null, null, null), null);
            return false;
        }
        // Read again after Accept, so the result reflects what the legal store now reports.
        NeedsLegalAcceptance = !_d.Legal.IsCurrent;
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Terms accepted");
        return !NeedsLegalAcceptance;
    }

    public void RequestLegalAcceptance()
    {
        if (NeedsLegalAcceptance)
        {
            LegalAcceptanceRequested?.Invoke();
        }
    }

    /// <summary>
    /// A miss that says why it failed: OCR produced nothing readable, so the service could not
    /// find a question.
    /// </summary>
    public static ValneLioError ExplainingUnreadText(ValneLioError error, bool textUnreadable) =>
        textUnreadable && error is ValneLioError.Service s
            && s.Code is "mcq_questions_not_found" or "leetcode_problem_not_found"
                ? new ValneLioError.TextRecognitionUnavailable()
                : error;

    private void OnSessionCleared(SignOutReason reason)
    {
        Log(LogCategory.Lifecycle, LogLevel.Notice, $"Session cleared; reason={reason}");
        _companionSessionActive = false;
        // The end of a session turns off the companion event link and resets pairing. When no
        // pairing manager exists, it disconnects the companion directly.
        _d.CompanionEvents?.SetWanted(false);
        if (_d.CompanionPairing is { } pairing)
        {
            pairing.ResetForSessionEnd();
        }
        else
        {
            _d.Companion.Disconnect(CompanionPairingEndReason.SignedOut);
        }
        _sessionEpoch++;
        // All work tied to the old session is cancelled: Live auth, the pending Live run, the held
        // confirmation and the current run.
        _liveAuthCts?.Cancel();
        _liveAuthCts = null;
        CancelPendingLiveRun();
        _heldConfirmation?.Resolve(LiveCodingDecision.Dropped);
        RetireRun();
        // Clears only text that this app wrote and that is still on the clipboard.
        _clipboard.ClearIfUnchanged();
        _d.Overlays.ClearAll();
        LastAnalysis = null;
        State = AnalysisState.Idle;
        // The bumped generations make usage and entitlement refreshes that were in flight drop
        // their results.
        _usageGeneration++;
        _limitHitUntil = null;
        SetReportedUsage(new DailyUsageState.Unknown());
        _entitlementGeneration++;
        AccessEntitlement = null;
        // No notice is shown for a sign-out the user asked for, one caused by foreground work, or
        // one after a notice was already shown since the last session began.
        if (reason == SignOutReason.UserRequested || _foregroundAuth > 0 || _signedOutNoticeShown)
        {
            return;
        }
        _signedOutNoticeShown = true;
        Log(LogCategory.Lifecycle, LogLevel.Notice,
            $"Signed out by a background request; evicted={Bool(reason == SignOutReason.Evicted)}");
        if (reason == SignOutReason.Evicted)
        {
            // Eviction shows the device notice on the pointer's display or the primary one.
            ShowDeviceEvicted(NoticeMonitor(), EvictedOrigin.BeforeCapture);
        }
        else
        {
            _d.Overlays.ShowSignedOutNotice(Settings);
        }
    }

    private MonitorId? NoticeMonitor()
    {
        // Same fallback as PointerMonitor, but returns null rather than default when there is no
        // primary display.
        if (_d.Monitors.MonitorUnderPointer() is { } monitor)
        {
            return monitor.Id;
        }
        try
        {
            return _d.Monitors.Primary().Id;
        }
        catch (InvalidOperationException error)
        {
            Log(LogCategory.Lifecycle, LogLevel.Error, $"No monitor for the notice; errorType={error.GetType().Name}");
            return null;
        }
    }

    private void OnSessionEstablished()
    {
        _signedOutNoticeShown = false;
        RefreshUsageInBackground();
        Track(RefreshAccessEntitlementAsync());
        // The companion is activated only when the model manages it.
        if (_d.CompanionManaged)
        {
            _d.Companion.Activate();
            RestoreCompanionCard();
        }
        // Set after activation, so the event-link policy sees the session as active.
        _companionSessionActive = true;
        UpdateCompanionEventLink();
    }

    private void WireCompanion()
    {
        _d.Companion.Changed += () => OnMain(CompanionStateDidChange);
        _d.Companion.PhoneEndedPairing += companionId => OnMain(() =>
        {
            RecordPhoneDisconnected();
            _d.CompanionPairing?.PhoneEndedPairing(companionId);
            RestoreCompanionCard();
        });
        if (_d.CompanionPairing is { } pairing)
        {
            // A pairing end reported by the manager disconnects the companion with the same
            // reason.
            pairing.PairingEnded += reason => _d.Companion.Disconnect(reason);
            pairing.PropertyChanged += (_, e) =>
            {
                // Only State changes matter; other pairing properties are ignored.
                if (e.PropertyName != nameof(CompanionPairingManager.State))
                {
                    return;
                }
                _d.Companion.PairingDidChange(pairing.State.IsConnected);
                CompanionOffered = pairing.State is not CompanionPairingState.NotOffered;
                CompanionStateDidChange();
                UpdateCompanionEventLink();
            };
        }
        if (_d.CompanionEvents is { } link)
        {
            link.Connected += () => OnMain(RestoreCompanionCard);
            link.CompanionChanged += () => OnMain(RestoreCompanionCard);
            link.Revoked += () => OnMain(RestoreCompanionCard);
        }
        _d.Companion.OutputTargetDidChange(_settings.OutputTarget);
        CompanionStateDidChange();
    }

    private void CompanionStateDidChange()
    {
        var paired = _d.Companion.IsPaired;
        var wasPaired = CompanionPaired;
        CompanionPaired = paired;
        // Unpairing while the phone was the target resets the target to this computer through a
        // settings save.
        if (wasPaired && !paired && Settings.OutputTarget == OutputTarget.IPhone)
        {
            Track(ResetOutputTargetAfterUnpairingAsync());
        }

        var hadLocalLink = _companionHadLocalLink;
        _companionHadLocalLink = _d.Companion.HasLocalLink;
        // Losing the local link while pairing is still connected restores the companion card.
        if (hadLocalLink && !_companionHadLocalLink && (_d.CompanionPairing?.State.IsConnected ?? false))
        {
            RestoreCompanionCard();
        }
        ApplyCompanionGate();
        UpdateCompanionEventLink();
    }

    private async Task ResetOutputTargetAfterUnpairingAsync()
    {
        try
        {
            // Goes through UpdateSettingsAsync, so the change is validated, applied by the updater
            // and announced.
            await UpdateSettingsAsync(Settings with { OutputTarget = OutputTarget.Mac });
            Log(LogCategory.Settings, LogLevel.Notice, "Output target reset to this computer after unpairing");
        }
        catch (Exception error)
        {
            Log(LogCategory.Settings, LogLevel.Error, $"Output target reset after unpairing failed; errorType={error.GetType().Name}");
        }
    }

    /// <summary>
    /// Last reported companion gate. It starts as null, so the first ApplyCompanionGate always
    /// raises CompanionGateChanged.
    /// </summary>
    private bool? _companionGate;

    private void ApplyCompanionGate()
    {
        var active = IsCompanionDeliveryActive;
        if (_companionGate == active)
        {
            return;
        }
        _companionGate = active;
        CompanionGateChanged?.Invoke(active, CompanionPaired);
    }

    private void UpdateCompanionEventLink()
    {
        if (_d.CompanionEvents is not { } link || _d.CompanionPairing is not { } pairing)
        {
            return;
        }
        link.SetWanted(CompanionEventLinkPolicy.IsWanted(
            _companionSessionActive, pairing.State is not CompanionPairingState.NotOffered,
            pairing.State.IsConnected, _d.Companion.IsPaired));
    }

    /// Reconnects a wanted companion event link that dropped without notice.
    public void RecheckCompanionPresence()
    {
        // Only a wanted link that is down is reconnected.
        if (_d.CompanionManaged && _d.CompanionEvents is { IsWanted: true, IsUp: false } link)
        {
            link.ReconnectIfDropped();
            if (_d.CompanionPairing?.State.IsConnected ?? false)
            {
                RestoreCompanionCard();
            }
        }
    }

    private bool _companionRestoreInFlight;
    private bool _companionRestoreAgain;

    private void RestoreCompanionCard()
    {
        if (!_d.CompanionManaged || _d.CompanionPairing is not { } pairing)
        {
            return;
        }
        // A restore requested while one is in flight only sets a flag, and the finally runs one
        // more restore. Five requests during one restore lead to a single extra restore.
        if (_companionRestoreInFlight)
        {
            _companionRestoreAgain = true;
            return;
        }
        _companionRestoreInFlight = true;
        Track(RestoreCompanionCardAsync(pairing));
    }

    /// A flag instead of a queue: only the newest request matters.
    private async Task RestoreCompanionCardAsync(CompanionPairingManager pairing)
    {
        try
        {
            await pairing.RestoreAsync();
        }
        finally
        {
            _companionRestoreInFlight = false;
            if (_companionRestoreAgain)
            {
                _companionRestoreAgain = false;
                RestoreCompanionCard();
            }
        }
    }

    private void RefreshUsageInBackground()
    {
        Track(RefreshUsageAsync());
    }

    /// <summary>The user's effective entitlements, when the service supplied a snapshot.</summary>
    public AccessEntitlement? AccessEntitlement
    {
        get => _accessEntitlement;
        private set
        {
            // Compared with Equals, so an equal snapshot raises no change notification.
            if (Equals(_accessEntitlement, value))
            {
                return;
            }
            _accessEntitlement = value;
            OnPropertyChanged();
        }
    }

    public async Task RefreshAccessEntitlementAsync()
    {
        // Nothing to fetch without a signed-in session.
        if (!_d.Auth.State.IsSignedIn)
        {
            return;
        }
        // Each refresh takes a new generation, so a slower refresh that finishes after a newer one
        // or after a sign-out is discarded.
        var generation = ++_entitlementGeneration;
        try
        {
            var token = await _d.Auth.ValidAccessTokenAsync(MinimumTokenValidity, CancellationToken.None);
            var entitlement = await _d.Analysis.EntitlementAsync(token, CancellationToken.None);
            // A null snapshot leaves the previous one in place.
            if (entitlement is null || generation != _entitlementGeneration || !_d.Auth.State.IsSignedIn)
            {
                return;
            }
            AccessEntitlement = entitlement;
            Log(LogCategory.Network, LogLevel.Debug, $"Access refreshed; lacksSubscription={Bool(entitlement.LacksSubscription)}");
        }
        catch (Exception error)
        {
            // Failures leave the entitlement unchanged and are logged at Notice level.
            Log(LogCategory.Network, LogLevel.Notice, $"Access is unknown; errorType={error.GetType().Name}");
        }
    }

    /// <summary>A daily limit starts suppressing requests without waiting for the next usage read.</summary>
    private void NoteDailyLimitHit()
    {
        var now = _d.Clock.UtcNow;
        // Uses the reported reset time if it is still in the future, otherwise the next daily
        // reset after now.
        _limitHitUntil = _reportedUsage is DailyUsageState.Loaded loaded && loaded.Usage?.ResetsAt is { } resets && resets > now
            ? resets
            : DailyResetPhrase.NextDailyReset(now);
        OnPropertyChanged(nameof(LimitHitUntil));
        OnPropertyChanged(nameof(Usage));
        OnPropertyChanged(nameof(LiveUsageLimit));
        RefreshUsageInBackground();
    }

    public void NoteLiveUsageLimitReached(DateTimeOffset? resetsAt)
    {
        // A missing or past reset time leaves the limit unchanged, but usage is still refreshed.
        if (resetsAt is { } resets && resets > _d.Clock.UtcNow)
        {
            _limitHitUntil = resets;
            OnPropertyChanged(nameof(LimitHitUntil));
            OnPropertyChanged(nameof(Usage));
            OnPropertyChanged(nameof(LiveUsageLimit));
        }
        RefreshUsageInBackground();
    }

    public LiveUsageLimit? LiveUsageLimit =>
        LiveUsageLimit.From(DailyUsageGauge.FromState(Usage, _d.Clock, TimeZoneInfo.Local, CultureInfo.CurrentCulture));

    private void SetReportedUsage(DailyUsageState usage)
    {
        _reportedUsage = usage;
        OnPropertyChanged(nameof(Usage));
        OnPropertyChanged(nameof(LimitHitUntil));
        OnPropertyChanged(nameof(LiveUsageLimit));
    }

    private void OnMain(Action action)
    {
        // Runs inline on the main thread and posts from any other thread. Callers must not assume
        // the action has run when OnMain returns.
        if (_d.MainThread.IsCurrent)
        {
            action();
            return;
        }
        _d.MainThread.Post(action);
    }

    private void Log(LogCategory category, LogLevel level, string message)
    {
        _d.Log.Log(category, level, message);
    }

    private static string Bool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Service errors log their code, and other errors log their type name.
    /// </summary>
    private static string CodeOf(ValneLioError error) =>
        error is ValneLioError.Service service ? service.Code : error.GetType().Name;

    /// Background tasks keep every failure and every cancellation inside.
    private void Track(Task task, Func<bool>? ownsState = null)
    {
        // A task that already completed successfully needs no tracking.
        if (task.IsCompletedSuccessfully)
        {
            return;
        }
        var observed = ObserveAsync(task, ownsState);
        // An observer that already finished synchronously is not kept.
        if (observed.IsCompleted)
        {
            return;
        }
        lock (_workGate)
        {
            // Completed tasks are pruned on every add, which keeps the list short.
            _work.RemoveAll(t => t.IsCompleted);
            _work.Add(observed);
        }
    }

    private async Task ObserveAsync(Task task, Func<bool>? ownsState)
    {
        try
        {
            await task;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Log(LogCategory.Lifecycle, LogLevel.Error, "Background work failed; errorType=" + error.GetType().Name);
            // Run state is reset only when the caller's callback says this task still owns it, for
            // example a manual gate that is still the newest trigger.
            if (ownsState?.Invoke() != true)
            {
                return;
            }
            RetireRun();
            State = AnalysisState.Idle;
        }
    }

    internal async Task WhenIdleAsync()
    {
        // Loops because awaited work can track more work. It returns only when one pass finds
        // nothing pending.
        while (true)
        {
            Task[] pending;
            lock (_workGate)
            {
                _work.RemoveAll(t => t.IsCompleted);
                pending = _work.ToArray();
            }
            if (pending.Length == 0)
            {
                return;
            }
            await Task.WhenAll(pending);
        }
    }

    /// <summary>
    /// Live pre-capture. Cancellation and failures return null, which makes RunAsync capture again;
    /// OutOfMemoryException is not caught here.
    /// </summary>
    public async Task<PreparedCapture?> PrepareCaptureAsync(MonitorId monitor, CancellationToken ct)
    {
        try
        {
            return await _pipeline.CaptureAsync(monitor, OcrReady, ct);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Log(LogCategory.Capture, LogLevel.Notice, $"Live coding pre-capture failed; errorType={error.GetType().Name}");
            return null;
        }
    }

    private async Task LiveGateThenRunAsync(MonitorId monitor, LiveSpokenContext spoken, AnalysisScreenSource screen, int runId,
        CancellationToken ct)
    {
        var handedOver = false;
        string accessToken;
        try
        {
            try
            {
                accessToken = await _d.Auth.ValidAccessTokenAsync(MinimumTokenValidity, ct);
                ct.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (AuthenticationException error)
            {
                Log(LogCategory.Lifecycle, LogLevel.Information, $"Live coding request could not get a token; failure={error.Failure}");
                // A Live run shows a token failure only for an expired session. Other token
                // failures just fall back to the Live answer.
                if (error.Failure == AuthFailure.SessionExpired)
                {
                    ShowTokenFailure(error, monitor);
                }
                return;
            }
            catch (Exception error)
            {
                Log(LogCategory.Lifecycle, LogLevel.Error, $"Getting an access token failed unexpectedly; errorType={error.GetType().Name}");
                return;
            }

            handedOver = true;
        }
        finally
        {
            // Clears the Live auth marker only if it still names this run.
            if (_liveAuthRunId == runId)
            {
                _liveAuthRunId = null;
            }
            if (!handedOver)
            {
                SettleLiveCard(spoken, runId, ct.IsCancellationRequested ? LiveCodingOutcome.Cancelled : LiveCodingOutcome.Fallback);
            }
        }

        await RunAsync(monitor, accessToken, spoken, screen, runId);
    }

    /// <summary>Monotonic identity for an analysis run. Later triggers supersede earlier ones.</summary>
    private int NextRunId()
    {
        return ++_runCounter;
    }

    /// <summary>Whether <paramref name="runId"/> is the current run (or is being decided).</summary>
    private bool IsAlive(int runId) =>
        _analysisRunId == runId || _pendingLive?.RunId == runId;

    private void CancelPendingLiveRun()
    {
        if (_pendingLive is not { } pending)
        {
            return;
        }

        // Cleared before cancelling, so anything that runs from the cancel already sees no pending
        // run.
        _pendingLive = null;
        // A confirmation held for this run is dropped along with it.
        if (_heldConfirmationRunId == pending.RunId)
        {
            _heldConfirmation?.Resolve(LiveCodingDecision.Dropped);
        }
        try
        {
            pending.Cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Makes the held Live run the current one, unless a manual run is in flight.
    /// </summary>
    private bool PromoteLiveRun(int runId)
    {
        if (_pendingLive is not { } pending || pending.RunId != runId)
        {
            // For a run that is not pending, promotion succeeds only if the run already owns the
            // foreground.
            return Owns(runId);
        }
        // The pending slot is emptied even when promotion fails, so a Live run that lost cannot be
        // promoted later.
        _pendingLive = null;
        if (ManualRunInFlight)
        {
            return false;
        }
        // The Live run's cancel source becomes the foreground one, and the previous run is
        // cancelled only after ownership has moved.
        var previous = _runCts;
        _analysisRunId = runId;
        _runCts = pending.Cts;
        _liveOriginRunId = runId;
        previous?.Cancel();
        _startingRun = true;
        try
        {
            _d.Overlays.ClearAll();
        }
        finally
        {
            _startingRun = false;
        }
        State = AnalysisState.Analyzing;
        return true;
    }

    /// <summary>Claims the window's card for one run and returns its sink, or null when there is no Live card.</summary>
    private LiveCodingCardSink? MakeLiveCardSink(LiveSpokenContext? spoken, int runId)
    {
        if (spoken?.LiveCardId is not { } cardId || spoken.LiveSession is not { } session)
        {
            return null;
        }
        LiveCoding.Claim(cardId, runId);
        // The sink is active only while this run owns the card and the Live session is unchanged.
        // Its second callback ends writing and passes the card and session to NoteCodingFirstCode.
        return new LiveCodingCardSink(cardId, session,
            () => LiveCoding.Owns(cardId, runId) && LiveCoding.ListeningSession == session,
            () =>
            {
                LiveCoding.EndWriting(runId);
                _liveSession?.NoteCodingFirstCode(cardId, session);
            });
    }

    private void SettleLiveCard(LiveSpokenContext? spoken, int? runId, LiveCodingOutcome outcome)
    {
        if (runId is { } writingRun)
        {
            // Writing ends for the run even when no card is involved.
            LiveCoding.EndWriting(writingRun);
        }
        if (spoken?.LiveCardId is not { } cardId || spoken.LiveSession is not { } session)
        {
            return;
        }
        // With a run id, only the card's owner may settle it. Without one, only a card that nobody
        // has claimed may be settled.
        if (runId is { } ownerRun)
        {
            if (!LiveCoding.Owns(cardId, ownerRun))
            {
                return;
            }
        }
        else if (LiveCoding.IsClaimed(cardId))
        {
            return;
        }
        LiveCoding.Settle(cardId, runId, outcome);
        // Only outcomes other than Answered tell the Live session that the coding request failed.
        if (outcome == LiveCodingOutcome.Answered)
        {
            return;
        }
        Log(LogCategory.Lifecycle, LogLevel.Information, "Live coding request brought no code; the Live answer stands");
        _liveSession?.CodingFailed(cardId, session);
    }

    private void NoteCodingCardShown()
    {
        try
        {
            _liveSession?.NoteCodingCardShown();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Log(LogCategory.Lifecycle, LogLevel.Error, "Live coding hand-off failed; errorType=" + error.GetType().Name);
        }
    }

    /// <summary>Withdraws a coding request.</summary>
    public void CancelLiveCodingRun(int cardId)
    {
        // Withdraws the request in whatever phase its run is in: pending, getting a token, or
        // running.
        if (LiveCoding.RunIdForCard(cardId) is not { } runId)
        {
            return;
        }
        if (_pendingLive?.RunId == runId)
        {
            CancelPendingLiveRun();
            return;
        }
        if (_liveAuthRunId == runId)
        {
            _liveAuthCts?.Cancel();
            _liveAuthCts = null;
            return;
        }
        if (!Owns(runId))
        {
            return;
        }
        // The card rode on a run that did not start from Live, so that run continues and only the
        // card is released.
        if (_liveOriginRunId != runId)
        {
            Log(LogCategory.Lifecycle, LogLevel.Information, "Live coding request withdrawn; the capture that carried it runs on");
            LiveCoding.Release(cardId, runId);
            return;
        }

        Log(LogCategory.Lifecycle, LogLevel.Information, "Live coding request withdrawn; stopping its run");
        // When code is already visible, the stream is failed in place so the partial code stays on
        // screen. Otherwise everything is cleared.
        if (_liveStreamingObserver is { } live && live.Stream is { IsOpen: true } stream && live.Assembled.Contains("```", StringComparison.Ordinal))
        {
            stream.Fail("The answer was cut off. Try again.");
            ClearOpenStream(runId);
            _runCts?.Cancel();
            State = AnalysisState.Idle;
            return;
        }
        RetireRun();
        _d.Overlays.ClearAll();
        State = AnalysisState.Idle;
    }

    /// <summary>Ends the run a Live start began.</summary>
    public void StopLiveOriginRun()
    {
        _liveAuthCts?.Cancel();
        _liveAuthCts = null;
        CancelPendingLiveRun();
        // A kept answer that came from Live is forgotten when Live stops.
        if (LastAnalysis is { FromLive: true })
        {
            LastAnalysis = null;
        }
        if (_liveOriginRunId is not { } runId || !Owns(runId))
        {
            return;
        }
        _liveOriginRunId = null;
        var open = _openStream is { IsOpen: true } && _openStreamRunId == runId;
        // Nothing to stop when the run's stream is not open and the run is no longer capturing or
        // analyzing.
        if (!open && State is not (AnalysisState.Capturing or AnalysisState.Analyzing))
        {
            return;
        }

        Log(LogCategory.Lifecycle, LogLevel.Information, "Live stopped; stopping its coding run");
        RetireRun();
        if (open)
        {
            _d.Overlays.ClearAll();
        }
        _d.Overlays.ClearWorking();
        State = AnalysisState.Idle;
    }

    /// <summary>Holds the Live run for the coding confirmation and starts its expiry.</summary>
    private LiveCodingConfirmation? BeginCodingConfirmation(LiveSpokenContext spoken, int runId, MonitorId monitor, AppSettings active)
    {
        // While confirmations are suppressed, no card is shown, and the null result makes the
        // observer discard the run as Fallback.
        if (LiveCoding.ConfirmationsSuppressed())
        {
            Log(LogCategory.Lifecycle, LogLevel.Information, "Coding confirmation held back; the Live answer stands");
            LiveCoding.EndWriting(runId);
            return null;
        }
        // Only one confirmation is held at a time, so an older one is dropped.
        _heldConfirmation?.Resolve(LiveCodingDecision.Dropped);
        var confirmation = new LiveCodingConfirmation(spoken.Request ?? "", _d.Delay, OnMain);
        _heldConfirmation = confirmation;
        _heldConfirmationRunId = runId;
        confirmation.OnDecision = decision =>
        {
            try
            {
                _d.Overlays.ClearCodingConfirm(confirmation);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                Log(LogCategory.Overlay, LogLevel.Error, "Closing the confirmation card failed; errorType=" + error.GetType().Name);
            }
            // Clears the held slot only if no newer confirmation has replaced it.
            if (_heldConfirmation == confirmation)
            {
                _heldConfirmation = null;
                _heldConfirmationRunId = null;
            }
            LiveCoding.NoteConfirmation(decision);
            Log(LogCategory.Lifecycle, LogLevel.Notice,
                "Coding confirmation ended; code=" + Bool(decision == LiveCodingDecision.Code)
                + " declined=" + Bool(LiveCodingDecisionExtensions.Declines(decision)));
            if (decision == LiveCodingDecision.Code)
            {
                // The cancel source is read before promotion, because promotion empties the
                // pending slot.
                var pendingCts = _pendingLive is { } pending && pending.RunId == runId ? pending.Cts : null;
                if (!PromoteLiveRun(runId))
                {
                    try
                    {
                        pendingCts?.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    return;
                }
                // OnCode is the observer's CatchUp, which shows the buffered text.
                confirmation.OnCode?.Invoke();
                return;
            }
            // The pattern binds tighter than &&, so the pending run is cancelled for any of these
            // decisions only if it is still pending.
            if (decision is LiveCodingDecision.Declined or LiveCodingDecision.Expired or LiveCodingDecision.Dropped
                && _pendingLive?.RunId == runId)
            {
                CancelPendingLiveRun();
            }
        };
        try
        {
            _d.Overlays.ShowCodingConfirm(confirmation, LiveCoding.ConfirmTimeout, monitor, active);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Log(LogCategory.Overlay, LogLevel.Error, "Showing the confirmation card failed; errorType=" + error.GetType().Name);
            // A card that could not be shown resolves as Dropped, which cancels the pending run
            // through OnDecision.
            confirmation.Resolve(LiveCodingDecision.Dropped);
        }
        // Writing ends once the question is on screen, and the card expires after ConfirmTimeout.
        LiveCoding.EndWriting(runId);
        confirmation.StartExpiry(LiveCoding.ConfirmTimeout);
        return confirmation;
    }

    /// <summary>Whether a failure is the account's business rather than this request's.</summary>
    public static bool LiveRunShowsError(ValneLioError error) => error switch
    {
        ValneLioError.AuthenticationRequired or ValneLioError.DeviceEvicted => true,
        ValneLioError.Service { Code: "daily_limit_reached" or "account_disabled" or "device_evicted" } => true,
        ValneLioError.Service { Code: "authentication_required" or "device_required" or "insufficient_scope" } => true,
        ValneLioError.Service { StatusCode: 401 } => true,
        _ => false,
    };

    /// <summary>
    /// Only this service code counts. It triggers the retry without spoken words in RunAsync.
    /// </summary>
    public static bool IsNotACodingRequest(ValneLioError error) =>
        error is ValneLioError.Service { Code: "leetcode_problem_not_found" };

    /// <summary>When scheduled maintenance begins, or null.</summary>
    public DateTimeOffset? ScheduledMaintenanceAt
    {
        get => _scheduledMaintenanceAt;
        private set => SetProperty(ref _scheduledMaintenanceAt, value);
    }

    /// <summary>Presents the scheduled-maintenance announcement; attached by the coordinator.</summary>
    public IMaintenanceAnnouncementPresenter? MaintenanceAnnouncer { get; set; }

    /// True while the service is up but reporting that new analysis is paused for maintenance.
    public bool ServiceUnderMaintenance
    {
        get => _serviceUnderMaintenance;
        private set => SetProperty(ref _serviceUnderMaintenance, value);
    }

    /// The service's own maintenance wording, when it sent any.
    public string? MaintenanceMessage
    {
        get => _maintenanceMessage;
        private set => SetProperty(ref _maintenanceMessage, value);
    }

    public const string HealthMaintenanceMessage = "ValneLio is down for maintenance. It will come back by itself.";

    private bool _serviceUnderMaintenance;
    private string? _maintenanceMessage;
    private CancellationTokenSource? _maintenanceRecheck;
    private CancellationTokenSource? _serviceStatusPoll;
    private bool _maintenanceCheckInFlight;
    private DateTimeOffset? _lastPopoverHealthCheck;
    private DateTimeOffset? _scheduledMaintenanceAt;
    private DateTimeOffset? _maintenanceSince;
    private DateTimeOffset? _maintenanceEndedAt;
    private bool _serviceUnreachable;

    /// <summary>
    /// Rechecks the service's state for the popover, throttled and never more than one check
    /// in flight.
    /// </summary>
    public void RecheckMaintenance()
    {
        // Only one popover check can be in flight at a time.
        if (_maintenanceCheckInFlight)
        {
            return;
        }
        var now = _d.Clock.UtcNow;
        // Throttled to one check per 30 seconds: a check 10 seconds after the last is skipped, one
        // at 31 seconds runs. A clock that moved backwards lets the check through.
        if (_lastPopoverHealthCheck is { } last && now - last < PopoverHealthCheckThrottle && now >= last)
        {
            return;
        }
        _lastPopoverHealthCheck = now;
        _maintenanceCheckInFlight = true;
        Track(CheckAndRelease());
    }

    private async Task CheckAndRelease()
    {
        try
        {
            await CheckHealthAsync();
        }
        finally
        {
            // Released even when the check throws, so later rechecks are not blocked.
            _maintenanceCheckInFlight = false;
        }
    }

    public void NoteLiveMaintenance(string? message)
    {
        // Only a cleaned message that is not null replaces the current wording.
        var body = AnalysisPausedMessage.Clean(message);
        if (body is not null)
        {
            MaintenanceMessage = body;
        }
        SetServiceUnderMaintenance(true);
    }

    private void NoteHealthMaintenance(HealthResponse health)
    {
        if (health.AnalysisPaused == true)
        {
            if (AnalysisPausedMessage.Clean(health.MaintenanceMessage) is { } body)
            {
                MaintenanceMessage = body;
            }
            SetServiceUnderMaintenance(true);
        }
        else if (health.Status == "ok")
        {
            SetServiceUnderMaintenance(false);
        }
        // A scheduled time is kept only while analysis is not already paused.
        ScheduledMaintenanceAt = health.AnalysisPaused == true ? null : health.MaintenanceScheduledAt;
    }

    private void NoteAnalysisErrorMaintenance(ValneLioError? error)
    {
        if (error is not ValneLioError.AnalysisPaused paused)
        {
            return;
        }
        if (AnalysisPausedMessage.Clean(paused.Message) is { } body)
        {
            MaintenanceMessage = body;
        }
        SetServiceUnderMaintenance(true);
    }

    private void SetServiceUnderMaintenance(bool underMaintenance)
    {
        // Acts only on a change, so repeated signals neither reset the timestamps nor restart the
        // loops.
        if (ServiceUnderMaintenance == underMaintenance)
        {
            return;
        }
        if (!underMaintenance)
        {
            MaintenanceMessage = null;
        }
        var now = _d.Clock.UtcNow;
        if (underMaintenance)
        {
            // The start is taken from the scheduled time when that time is in the past or at most
            // the tolerance ahead of now; otherwise it is now.
            _maintenanceSince = ScheduledMaintenanceAt is { } scheduledMaintenance
                                && scheduledMaintenance <= now + MaintenanceAnnouncementLogic.ScheduledStartTolerance
                ? scheduledMaintenance
                : now;
            _maintenanceEndedAt = null;
        }
        else
        {
            if (_maintenanceSince is not null)
            {
                // An end time is recorded only for a maintenance period that had a start.
                _maintenanceEndedAt = now;
            }
            _maintenanceSince = null;
        }
        ServiceUnderMaintenance = underMaintenance;
        Log(LogCategory.Network, LogLevel.Notice, $"Service maintenance changed; underMaintenance={Bool(underMaintenance)}");
        if (underMaintenance)
        {
            StartMaintenanceRecheck();
        }
        else
        {
            StopMaintenanceRecheck();
        }
        PresentDueMaintenanceAnnouncement();
    }

    /// <summary>
    /// Presents the scheduled-maintenance announcement when one is owed and nothing busy,
    /// visible, unconfigured or awaiting legal acceptance is in the way.
    /// </summary>
    public void PresentDueMaintenanceAnnouncement()
    {
        if (MaintenanceAnnouncer is not { IsShowing: false } announcer)
        {
            return;
        }
        // The announcement waits while anything else is in front of the user.
        if (!Settings.Configured || NeedsLegalAcceptance || _state != AnalysisState.Idle
            || _resultVisible || _startingRun || _liveActive)
        {
            return;
        }
        var now = _d.Clock.UtcNow;
        var store = _d.MaintenanceAnnouncementStore;
        var due = MaintenanceAnnouncementLogic.Due(
            ScheduledMaintenanceAt, ServiceUnderMaintenance ? _maintenanceSince : null, _maintenanceEndedAt,
            store.Load(), now);
        if (due is null)
        {
            return;
        }
        var content = MaintenanceAnnouncementLogic.Content(due, now, TimeZoneInfo.Local, System.Globalization.CultureInfo.CurrentCulture);
        Log(LogCategory.Lifecycle, LogLevel.Notice, $"Maintenance announcement shown; kind={due.Kind}");
        try
        {
            announcer.Present(due, content, remind =>
            {
                // The store is loaded again when the announcement closes, so acknowledgments saved
                // in the meantime are kept.
                store.Save(MaintenanceAnnouncementLogic.Acknowledging(store.Load(), due, remind, _d.Clock.UtcNow));
                Log(LogCategory.Lifecycle, LogLevel.Notice,
                    $"Maintenance announcement closed; kind={due.Kind} remind={Bool(remind)}");
            });
        }
        catch (Exception error)
        {
            Log(LogCategory.Lifecycle, LogLevel.Error, $"Showing the maintenance announcement failed; errorType={error.GetType().Name}");
        }
    }

    private void StartMaintenanceRecheck()
    {
        // At most one recheck loop runs, and none when no interval is configured.
        if (_maintenanceRecheck is not null || _d.MaintenanceRecheckInterval is not { } interval)
        {
            return;
        }
        var cts = _maintenanceRecheck = new CancellationTokenSource();
        // Not awaited; the loop ends on cancellation or once maintenance is over.
        MaintenanceRecheckLoopAsync(interval, cts.Token);
    }

    private void StopMaintenanceRecheck()
    {
        _maintenanceRecheck?.Cancel();
        _maintenanceRecheck?.Dispose();
        _maintenanceRecheck = null;
    }

    private async Task MaintenanceRecheckLoopAsync(TimeSpan interval, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _d.Delay(interval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // Maintenance ending, for whatever reason, ends the loop.
            if (ct.IsCancellationRequested || !ServiceUnderMaintenance)
            {
                return;
            }
            await CheckHealthAsync();
        }
    }

    private void StartServiceStatusPoll()
    {
        if (_serviceStatusPoll is not null || _d.ServiceStatusPollInterval is not { } interval)
        {
            return;
        }
        var cts = _serviceStatusPoll = new CancellationTokenSource();
        // Not awaited; it runs until StopServiceStatusPoll cancels it.
        ServiceStatusPollLoopAsync(interval, cts.Token);
    }

    private void StopServiceStatusPoll()
    {
        _serviceStatusPoll?.Cancel();
        _serviceStatusPoll?.Dispose();
        _serviceStatusPoll = null;
    }

    private async Task ServiceStatusPollLoopAsync(TimeSpan interval, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _d.Delay(interval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            if (ct.IsCancellationRequested)
            {
                return;
            }
            // Skipped during maintenance, when the recheck loop does the polling instead.
            if (!ServiceUnderMaintenance)
            {
                await CheckHealthAsync();
            }
        }
    }

    public NoticeLedger NoticeLedger
    {
        get => _noticeLedger;
        private set => SetProperty(ref _noticeLedger, value);
    }

    public bool ServiceUnreachable
    {
        get => _serviceUnreachable;
        private set => SetProperty(ref _serviceUnreachable, value);
    }

    public NoticeMicrophone? MicrophoneAuthorization
    {
        get => _microphone;
        private set => SetProperty(ref _microphone, value);
    }

    private NoticeMicrophone? _microphone;
    private Func<NoticeMicrophone?>? _microphoneSource;

    /// <summary>Reads the microphone authorization; setting it reads it at once.</summary>
    public Func<NoticeMicrophone?>? MicrophoneSource
    {
        get => _microphoneSource;
        set
        {
            _microphoneSource = value;
            RefreshMicrophoneAuthorization();
        }
    }

    /// Whether Live is set up. Set by the composition root.
    public Func<bool>? LiveSetUpSource { get; set; }

    /// Opens the system's microphone settings; the composition root supplies the implementation.
    public Action? OpenMicrophoneSettings { get; set; }

    /// <summary>The notices the window shows right now.</summary>
    public IReadOnlyList<Notice> Notices => NoticesAt(_d.Clock.UtcNow);

    public IReadOnlyList<Notice> NoticesAt(DateTimeOffset now) =>
        NoticeLogic.Visible(NoticeLedger, CandidatesAt(now), now);

    /// <summary>What <see cref="NoticeLogic"/> is shown, read from already-loaded state with no I/O.</summary>
    public NoticeInputs NoticeInputs
    {
        get
        {
            var gauge = DailyUsageGauge.FromState(Usage, _d.Clock, TimeZoneInfo.Local, System.Globalization.CultureInfo.CurrentCulture);
            var loaded = Usage as DailyUsageState.Loaded;
            var state = _d.Auth.State;
            return new NoticeInputs
            {
                DefinitelySignedOut = state.IsDefinitelySignedOut,
                SignedIn = state.IsSignedIn,
                LacksSubscription = AccessEntitlement?.LacksSubscription ?? false,
                Microphone = MicrophoneAuthorization,
                LiveSetUp = LiveSetUpSource?.Invoke() ?? false,
                UpdateVersion = NoticeUpdateVersion,
                Paused = Settings.Paused,
                UsageLimitReached = loaded is not null && gauge.Limited,
                UsagePercent = loaded is null ? null : gauge.Percent,
                UsageWarning = loaded is not null && gauge.Warning,
                UsageWindow = gauge.Window,
                UsageResets = gauge.ResetText.Length > 0 ? gauge.ResetText : null,
                UsagePeriod = loaded?.Usage.ResetsAt.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
                Maintenance = ServiceUnderMaintenance,
                MaintenanceMessage = MaintenanceMessage,
                ServiceUnreachable = ServiceUnreachable,
                ScheduledMaintenanceAt = ScheduledMaintenanceAt,
            };
        }
    }

    /// <summary>The version the updater has found, whose install still waits for a relaunch.</summary>
    private string? NoticeUpdateVersion
    {
        get
        {
            var state = _d.Updates.State;
            // A version is reported only while an update is available or ready to install.
            var pending = state is UpdateState.Available or UpdateState.ReadyToInstall;
            if (!pending)
            {
                return null;
            }
            return _d.Updates.AvailableVersion;
        }
    }

    /// <summary>The candidate set <see cref="NoticeLogic"/> is reconciled against.</summary>
    private IReadOnlyList<NoticeCandidate> CandidatesAt(DateTimeOffset now) =>
        NoticeLogic.Candidates(NoticeInputs, now, at => MaintenanceAnnouncementLogic.ScheduledNoticeBody(at, TimeZoneInfo.Local, System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>Loads the ledger, reconciles it, and re-reconciles whenever an input changes.</summary>
    private void WireNotices()
    {
        // The ledger is loaded before the handlers are attached, then reconciled once.
        NoticeLedger = _d.NoticeLedgerStore.Load();
        PropertyChanged += OnNoticeInputChanged;
        _d.Auth.StateChanged += () => OnMain(() => { NoticeInputsChanged(); });
        SyncNotices();
    }

    private static readonly HashSet<string> NoticeInputNames = new(StringComparer.Ordinal)
    {
        nameof(Settings), nameof(ServiceUnderMaintenance), nameof(MaintenanceMessage), nameof(ServiceUnreachable), nameof(Usage),
        nameof(LimitHitUntil), nameof(LiveUsageLimit), nameof(AccessEntitlement), nameof(MicrophoneAuthorization),
        nameof(ScheduledMaintenanceAt),
    };

    private void OnNoticeInputChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means that all properties changed.
        if (e.PropertyName is null or "" || NoticeInputNames.Contains(e.PropertyName))
        {
            NoticeInputsChanged();
        }
    }

    /// <summary>Recomputes the notices after an external state change the model cannot observe.</summary>
    public void NoticeInputsChanged()
    {
        // Ignored while a sync is running, so changes raised during the sync do not start a nested
        // one.
        if (_syncingNotices)
        {
            return;
        }
        SyncNotices();
        OnPropertyChanged(nameof(Notices));
    }

    public void SyncNotices()
    {
        SyncNotices(_d.Clock.UtcNow);
    }

    public void SyncNotices(DateTimeOffset now)
    {
        _syncingNotices = true;
        try
        {
            var reconciled = NoticeLogic.Reconcile(NoticeLedger, CandidatesAt(now), now);
            // A ledger that did not change is not saved.
            if (reconciled.Equals(NoticeLedger))
            {
                return;
            }
            NoticeLedger = reconciled;
            _d.NoticeLedgerStore.Save(reconciled);
        }
        finally
        {
            _syncingNotices = false;
        }
    }

    public void ClearInformationNotices()
    {
        var now = _d.Clock.UtcNow;
        var cleared = NoticeLogic.ClearingInformation(NoticeLedger, NoticesAt(now), now);
        // Nothing is saved or raised when no information notice was cleared.
        if (cleared.Equals(NoticeLedger))
        {
            return;
        }
        NoticeLedger = cleared;
        _d.NoticeLedgerStore.Save(cleared);
        OnPropertyChanged(nameof(Notices));
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Cleared information notices");
    }

    public void RecordPhoneDisconnected()
    {
        NoticeLedger = NoticeLogic.RecordingPhoneDisconnected(NoticeLedger, _d.Clock.UtcNow);
        _d.NoticeLedgerStore.Save(NoticeLedger);
        OnPropertyChanged(nameof(Notices));
    }

    /// <summary>Re-reads the microphone authorization.</summary>
    public void RefreshMicrophoneAuthorization()
    {
        NoticeMicrophone? authorization;
        try
        {
            // A source that throws leaves the previous authorization in place.
            authorization = _microphoneSource?.Invoke();
        }
        catch (Exception error)
        {
            Log(LogCategory.Lifecycle, LogLevel.Error, $"Reading the microphone permission failed; errorType={error.GetType().Name}");
            return;
        }
        MicrophoneAuthorization = authorization;
    }

    public void PerformNoticeAction(NoticeId id)
    {
        switch (id)
        {
            case NoticeId.Microphone:
                try
                {
                    OpenMicrophoneSettings?.Invoke();
                }
                catch (Exception error)
                {
                    Log(LogCategory.Lifecycle, LogLevel.Error, "Opening microphone settings failed; errorType=" + error.GetType().Name);
                }
                break;

            case NoticeId.Paused:
                // The Paused notice resumes only while the app is still paused.
                if (Settings.Paused)
                {
                    Resume();
                }
                break;
        }
    }
}
