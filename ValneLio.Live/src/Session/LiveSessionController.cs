using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.ExceptionServices;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Analysis;
using ValneLio.Core.Companion;
using ValneLio.Core.Orchestration;
using ValneLio.Live.Answer;
using ValneLio.Live.Audio;
using ValneLio.Live.Companion;
using ValneLio.Live.Config;
using ValneLio.Live.Detection;
using ValneLio.Live.Model;
using ValneLio.Live.Pipeline;
using ValneLio.Live.Presentation;
using ValneLio.Live.Profile;
using ValneLio.Live.Relay;
using ValneLio.Live.Speech;
using ValneLio.Live.Transcript;
using ValneLio.Live.Worker;

namespace ValneLio.Live.Session;

/// <summary>Session owner; the thin application shells adapt platform commands to its methods.</summary>
public sealed class LiveSessionController : ObservableObject, ILiveCodingSession, ILiveCaptureSink, ILiveCallSession
{
    // --- coding sessions ------------------------------------------------------------
    // Coding lives on one session, not one card, and a card's code is still its card's.
    // The controller watches the coordinator for a request and for its cancellation,
    // announces each through CodingEvent, and the shell acts on it.
    //
    // Ended by listening stopping: teardown clears the coding state and announces the end.

    /// <summary>
    /// Fires for a coding request or its cancellation while the session listens (on the
    /// controller's synchronization context), and when the session ends.
    /// </summary>
    public event Action<LiveCodingEvent>? CodingEvent;

    public bool IsListening => State.Kind == LiveStateKind.Listening;

    /// <summary>
    /// The session a pane should carry. Null until listening begins, and again once it stops —
    /// so one armed after teardown has nothing to call back into.
    /// </summary>
    public int? CodingSession =>
        State.Kind == LiveStateKind.Listening && _session != null ? _sessionToken : null;

    /// <summary>
    /// The language this session's requests are spoken in — what newly written code follows by
    /// default. Set when the speech model loads and cleared with the session.
    /// </summary>
    public string? SessionSpokenLanguage
    {
        get => _sessionSpokenLanguage;
        private set => SetProperty(ref _sessionSpokenLanguage, value);
    }
    string? _sessionSpokenLanguage;

    /// <summary>
    /// Cards already holding code this session. Cleared with the session.
    /// </summary>
    public IReadOnlySet<int> CodingCardsWithCode
    {
        get => _codingCardsWithCode;
        private set => SetProperty(ref _codingCardsWithCode, value);
    }
    IReadOnlySet<int> _codingCardsWithCode = new HashSet<int>();

    /// <summary>
    /// A pane's token matches only while this exact session listens; a call carrying an earlier
    /// session's token is ignored.
    /// </summary>
    bool IsCodingSession(int token) => CodingSession == token;

    public void CodingFailed(int cardId, int session)
    {
        if (IsCodingSession(session)) _session?.CodingFailed(cardId);
    }

    public void NoteCodingFirstCode(int cardId, int session)
    {
        if (!IsCodingSession(session)) return;
        if (!_codingCardsWithCode.Contains(cardId))
        {
            // Copy on write: observers get a new set, and a set already handed out never changes.
            var next = new HashSet<int>(_codingCardsWithCode) { cardId };
            CodingCardsWithCode = next;
        }
        _session?.NoteCodingFirstCode(cardId);
    }

    public void NoteCodingCardShown()
    {
        if (!IsListening) return;
        _session?.NoteCodingCardShown();
    }

    public LiveConversation? CaptureSpokenContext()
    {
        if (CodingSession is null || _session is not { } coordinator) return null;
        // 180_000_000_000 ns = 180 s, three minutes.
        var captured = coordinator.CaptureSpokenContext(180_000_000_000UL); // the last three minutes, in ns
        return new LiveConversation(captured.Lines, captured.CodingContext);
    }

    public void CaptureDetails(string detailsJson)
    {
        if (!IsListening) return;
        CaptureBridge.McqDetailsArrived(detailsJson);
    }

    void InstallCoding(SessionCoordinator session, int token)
    {
        session.OnCodingRequest = request => Post(token, () =>
        {
            if (State.Kind != LiveStateKind.Listening) return;
            CodingEvent?.Invoke(new LiveCodingEvent.Request(ToLane(request), token));
        }, requireSession: true);
        // A cancellation is forwarded whenever the token and session still hold; unlike a request,
        // it is not checked against Listening.
        session.OnCodingCancel = id => Post(token, () =>
        {
            CodingEvent?.Invoke(new LiveCodingEvent.Cancel(id, token));
        }, requireSession: true);
    }

    void EndCodingSession()
    {
        SessionSpokenLanguage = null;
        // The set is replaced only when non-empty, so an empty session raises no change
        // notification for it.
        if (_codingCardsWithCode.Count > 0) CodingCardsWithCode = new HashSet<int>();
        CodingEvent?.Invoke(LiveCodingEvent.SessionEnded);
    }

    /// <summary>
    /// Any origin other than Offer or Model maps to Deterministic.
    /// </summary>
    internal static LiveCodingRequest ToLane(CodingRequest request) => new(
        request.CardId, request.Text, request.Language, request.IsFollowUp,
        request.Speculative,
        request.Origin switch
        {
            CodingRequestOrigin.Offer => SpokenRequestOrigin.Offer,
            CodingRequestOrigin.Model => SpokenRequestOrigin.Model,
            _ => SpokenRequestOrigin.Rule,
        },
        request.AsksApproach);

    public const string MaintenanceStopNotice = "Live stopped: ValneLio is down for maintenance";

    private readonly LiveSessionDependencies _deps;
    // The application's UI thread, captured at construction; every presentation handler runs there.
    private readonly SynchronizationContext? _ui;
    // The injected time source the session's timers are created from.
    private readonly System.TimeProvider _time;

    /// <summary>
    /// True from the first bytes of a start until its teardown- whether or not the session is listening yet.
    /// The gate the installers consult before replacing a model, so a bank append or an update relaunch cannot
    /// delete or restart a model a session is mid-warm-up against.
    /// </summary>
    public bool BlocksUpdates => State.Kind switch
    {
        LiveStateKind.Preparing or LiveStateKind.Listening or LiveStateKind.Stopping => true,
        _ => false,
    };

    /// The number of cards the board currently displays.
    public int RetainedCardCount => _board.Displayed.Count;

    /// Completes once the last disposing session has finished its teardown.
    public Task Disposed => _disposeTask ?? Task.CompletedTask;

    private string? _hint;
    private string? _stopNotice;
    private LiveSessionOrigin? _origin;
    private IReadOnlyList<string>? _capturedMeetingApps;
    private SpeechBackend? _activeSpeechBackend;
    private string? _speechDeviceName;
    private int? _activeSpeechChunkMs;
    private SpeechBackendCandidate? _activeCandidate;
    private IReadOnlyList<SpeechBackendCandidate> _fallbackCandidates = Array.Empty<SpeechBackendCandidate>();
    private GpuAdapterInfo? _planAdapter;
    LiveState _stoppingFinal = LiveState.Off;
    private string? _liveSessionId;
    private int _sessionToken;
    private SessionCoordinator? _session;
    private ILiveRelay? _relay;
    private ITimer? _heartbeat;
    private ITimer? _autoStop;
    private ITimer? _hintTimer;
    private ITimer? _levelTimer;
    private ITimer? _tickTimer;
    private CancellationTokenSource? _events;
    private bool _serviceOffersEvents;
    private SessionCoordinator? _disposingSession;
    private Task? _disposeTask;
    private LiveState _state = LiveState.Off;
    private IReadOnlyList<AnswerCard> _cards = Array.Empty<AnswerCard>();
    private IReadOnlyDictionary<SourceId, float> _levels = new Dictionary<SourceId, float>();
    private CardBoard _board = new();
    private Dictionary<SourceId, float> _pendingLevels = new();
    private HashSet<SourceId> _sessionSources = new();
    private Dictionary<SourceId, bool> _deadSources = new();

    public const ConversationContextMode DefaultContextMode = ConversationContextMode.Summary;
    public const int CpuChunkMs = 560;
    /// <summary>
    /// 900_000_000_000 ns = 900 s, fifteen minutes of notes.
    /// </summary>
    public const ulong ConversationNotesRetentionNs = 900_000_000_000UL;

    // The companion's tap on the session's transcript and cards.
    public CompanionLiveTap CompanionTap { get; } = new();
    /// <summary>The shell's phone-tap sink; attached once, first-wins, at host bootstrap.</summary>
    public ILiveCompanionSink? CompanionSink { get; set; }
    /// Paces caption flushes so the transcript view receives at most one caption per interval.
    public LiveCaptionGate CaptionGate { get; } = new();
    /// Whether a call is in progress; decides the mode a manual start resolves to.
    public Func<bool> CallInProgress { get; set; } = () => false;
    /// Whether the shell holds the live-intro flag this start could raise its confirmation
    /// under. Pushed beside <see cref="CallInProgress"/>.
    public Func<bool> TestLiveIntroDismissed { get; set; } = () => false;
    private LiveSessionTally _tally = LiveSessionTally.Empty;
    private readonly HashSet<int> _tallyCardIds = new();

    public LiveSessionController(LiveSessionDependencies dependencies,
        SynchronizationContext? uiContext = null) // null = the application's own UI context
    {
        _deps = dependencies;
        _time = dependencies.Time;
        // With no context passed, the one current at construction is used; if that is null, Post
        // runs every handler inline.
        _ui = uiContext ?? SynchronizationContext.Current;
        Teleprompter = new TeleprompterModel(_time);
        CaptureBridge = new LiveCaptureContextBridge(_ui);
        CaptureBridge.ContextCaptured += title =>
        {
            // Only a listening session reports a captured context.
            if (IsListening) ContextCaptured?.Invoke(title);
        };
        // The teleprompter's event hook and the reading/spoken hooks feed the session's
        // single timeline - a teleprompter presentation is a UI mark like a user's
        // hide, a card expansion, or a swipe.
        Teleprompter.OnEvent = (id, name) => _session?.RecordUIMark(id, name);
        Teleprompter.OnReading = state => _session?.SetReading(state);
        Teleprompter.OnSpokenPhrase = text => _session?.NoteSpokenAnswer(text);
        Teleprompter.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TeleprompterModel.IsActive))
                SetTeleprompterTicking(Teleprompter.IsActive);
        };

        // The stored settings apply before any session, so the caption gate and prompter match
        // them from the start.
        ApplySettings(_deps.Settings());
    }

    public LiveState State
    {
        get => _state;
        // Every transition, whichever path it takes: applied only when it changes, and
        // fanned out to the companion sink and the session tally.
        private set
        {
            var old = _state;
            // SetProperty reports no change for an equal state, so a repeated set neither notifies
            // the sink nor touches the tally.
            if (!SetProperty(ref _state, value)) return;

            CompanionSink?.LiveStateChanged(value);
            NoteTallyState(old, value);
        }
    }

    public IReadOnlyList<AnswerCard> Cards
    {
        get => _cards;
        private set => SetProperty(ref _cards, value);
    }

    public IReadOnlyDictionary<SourceId, float> Levels
    {
        get => _levels;
        private set => SetProperty(ref _levels, value);
    }

    public string? Hint
    {
        get => _hint;
        private set => SetProperty(ref _hint, value);
    }

    public string? StopNotice
    {
        get => _stopNotice;
        private set => SetProperty(ref _stopNotice, value);
    }

    public LiveSessionOrigin? SessionOrigin
    {
        get => _origin;
        private set => SetProperty(ref _origin, value);
    }

    public IReadOnlyList<string>? CapturedMeetingApps
    {
        get => _capturedMeetingApps;
        private set => SetProperty(ref _capturedMeetingApps, value);
    }

    public SpeechBackend? ActiveSpeechBackend
    {
        get => _activeSpeechBackend;
        private set => SetProperty(ref _activeSpeechBackend, value);
    }

    public int? ActiveSpeechChunkMs
    {
        get => _activeSpeechChunkMs;
        private set => SetProperty(ref _activeSpeechChunkMs, value);
    }

    public string? SpeechDeviceName
    {
        get => _speechDeviceName;
        private set => SetProperty(ref _speechDeviceName, value);
    }

    public TeleprompterModel Teleprompter { get; }

    /// Hosts the assistant's Explain action: gated on this instance's own listening state and
    /// released when the session ends. Created with the host's synchronization context.
    public LiveCaptureContextBridge CaptureBridge { get; }
    public event Action<LiveCaption>? Caption;
    public event Action<string>? ContextCaptured;

    public string? LiveSessionId => _liveSessionId;
    public event Action? TermsRequired;
    public LiveStartMode? SessionMode
    {
        get => _sessionMode;
        private set => SetProperty(ref _sessionMode, value);
    }
    private LiveStartMode? _sessionMode;
    /// Whether the start that armed this session was the Mock Setup's practice request.
    /// Read together with <see cref="SessionMode"/>.
    public bool MockInterviewRequested
    {
        get => _mockInterviewRequested;
        private set => SetProperty(ref _mockInterviewRequested, value);
    }
    private bool _mockInterviewRequested;
    // The live-intro confirmation's show for a test Live start; fires once the start it
    // armed is listening.
    public event Action? TestLiveStarted;
    /// Whether a meeting app's call should tear this session down and start the meeting one — true only while a
    /// test-mode session is listening.
    public bool SwitchesToMeetingOnCall => State.Kind == LiveStateKind.Listening && SessionMode == LiveStartMode.TestLive;
    /// The teardown the switch awaits: the mode peeks that recognise a start that lost a teardown race key off it.
    public bool IsSwitchingToMeeting => _pendingMeetingRestart is not null;

    LiveSessionOrigin? _pendingMeetingRestart;

    /// The daily question allowance is spent. The shell reacts (the fixed wording, a
    /// link, a sound, the autostop).
    public event Action? DailyLimitReached;

    /// The service is down for maintenance — a running session needs the network — until
    /// a recovery signal; the shell reacts (the connection page, a sound).
    public event Action<string?>? Maintenance;

    /// A window's balance ran out, and when the balance is next restored (null when unknown)
    /// — the shell reacts (the wording, a link, a sound).
    public event Action<UsageWindow, DateTimeOffset?>? UsageLimitReached;

    /// This machine's session was evicted by a sign-in elsewhere.
    public event Action? DeviceEvicted;

    /// Sign-in needs renewing (invalid refresh, access severed mid-session).
    public event Action? Unauthorized;

    /// Applies the caption and teleprompter settings to the running presentation.
    public void ApplySettings(LiveSettings live)
    {
        // The caption gate is set before the early return, so it follows the settings even when
        // the prompter's settings are unchanged.
        CaptionGate.SetEnabled(live.ShowLiveTranscript);
        var settings = live.Teleprompter;
        var previous = Teleprompter.Settings;
        if (settings == previous) return;
        Teleprompter.Settings = settings;
        // Entering verbose mode restarts the prompter's flow.
        if (settings.Display == TeleprompterDisplayMode.Verbose
            && previous.Display != TeleprompterDisplayMode.Verbose)
            Teleprompter.Reset();
        // Entering teleprompter mode must not wait for the next answer: put the first
        // displayed card in front right away, and let later answers take over the normal way.
        if (settings.Display == TeleprompterDisplayMode.Teleprompter
            && previous.Display != TeleprompterDisplayMode.Teleprompter
            && Cards.Count > 0)
        {
            // Cards[0] is the first card the board displays.
            Teleprompter.Apply(Cards[0], PresentationClock.UptimeS());
        }
    }

    public void CaptureCompleted(AnalysisResult result)
    {
        if (IsListening) CaptureBridge.CaptureCompleted(result);
    }

    public void CaptureProgress(string result, string title)
    {
        if (IsListening) CaptureBridge.CaptureProgress(result, title);
    }

    /// The coordinator's settings for a start: speech model and backend tuning, detector,
    /// answer configuration, and the conversation context the answers carry.
    public static SessionSettings CoordinatorSettings(LiveSettings live, string modelPath,
        ResumeProfileResult? assembled = null, int? summaryMaxTokens = null,
        ConversationContextMode contextMode = DefaultContextMode, int? translatedAnswerMaxTokens = 3240,
        SpeechBackend backend = SpeechBackend.Cpu, SpeechBackendTuning? tuning = null)
    {
        // Without explicit tuning, the candidate's backend and the saved engine choice decide it.
        tuning ??= SpeechBackends.Tuning(backend, live.SpeechEngine);
        // A summary context needs the service's token budget for it; without one the context stays plain.
        var useSummary = contextMode == ConversationContextMode.Summary && summaryMaxTokens.HasValue;
        var profile = AnswerConfig.NormalizedProfile(assembled?.Profile);
        // The source wire is read only when a profile survived normalization; otherwise the source
        // is "none".
        var profileSource = profile == null ? "none" : assembled!.SourceWire;
        var style = LiveProfileService.ResolvedAnswerStyle(live, LiveProfileService.ResumeKey(assembled),
            assembled?.SuggestedMode);
        // With the English model, the spoken and response languages stay null.
        var spokenLanguage = live.SpeechLanguageEntry.UsesEnglishModel ? null : live.SpeechLanguage;
        return new SessionSettings
        {
            ModelPath = modelPath,
            Language = spokenLanguage,
            Backend = SpeechBackends.WireName(backend),
            ChunkMs = tuning.ChunkMs,
            MaxOutstandingSeconds = tuning.MaxOutstandingSeconds,
            EchoMode = live.EchoMode,
            Detector = new DetectorConfig
            {
                AutoEnabled = live.AutoAnswer,
                HoldHalfFinished = live.HoldHalfFinished,
                SoloSpeaker = live.AudioSource == LiveAudioSource.Practice,
            },
            Answer = new AnswerConfig
            {
                Mode = style,
                ProtectUnshown = live.Teleprompter.Display == TeleprompterDisplayMode.Teleprompter,
                Profile = profile,
                ProfileSource = profileSource,
                RoleProfile = AnswerConfig.NormalizedProfile(assembled?.RoleProfile),
                NewTopicHint = true,
                NewTopicNamesEarlier = true,
                SpeechRule = true,
                ResponseLanguage = spokenLanguage,
                TranslationLanguage = live.EffectiveTranslationLanguage,
                AnswerTranslatedMaxTokens = translatedAnswerMaxTokens,
            },
            LlmKind = "relay",
            CodingRequests = true,
            ContextMode = useSummary ? ConversationContextMode.Summary : default,
            Summarizer = useSummary
                ? new ConversationSummarizer.Config
                {
                    MaxTokens = summaryMaxTokens!.Value,
                    NotesMode = new ConversationSummarizer.Notes(ConversationNotesRetentionNs, null) { KeepFacts = true },
                }
                : new ConversationSummarizer.Config(),
            Timeline = new ConversationTimeline.Config(),
        };
    }

    public void Toggle()
    {
        if (State.IsActive) Deactivate();
        else Activate();
    }

    /// <param name="origin">Who asked: the UI and hotkeys pass null (manual); a meeting
    /// app's call passes the call's identity, so its end can find this instance's session.</param>
    public void Activate(LiveSessionOrigin? origin = null)
    {
        var origin0 = origin ?? LiveSessionOrigin.Manual;
        // A call-triggered start over a listening test session does not start here. The origin is
        // parked, and Activate runs again from StartPendingMeeting once the teardown drains.
        if (origin0.IsCallTriggered && SwitchesToMeetingOnCall)
        {
            // A meeting's call over a test-mode session: stop it and start the meeting one once its teardown
            // completes — events ordered, so the session's disposal cannot land after the restart's creation.
            _pendingMeetingRestart = origin0;
            OnPropertyChanged(nameof(IsSwitchingToMeeting));
            Teardown(LiveState.Off);
            return;
        }
        Start(origin0, LiveStartModes.Resolve(CallInProgress.Invoke(),
            origin0.IsCallTriggered ? LiveStartTrigger.CallStart : LiveStartTrigger.StartButton));
    }

    /// Starts the Mock Setup's practice run — always the mock flow, whatever the settings hold. A mock start is
    /// never refused on a live call: the practice run is the point of such a call.
    public void StartPractice() => Start(LiveSessionOrigin.Manual, LiveStartMode.MockInterview);

    void Start(LiveSessionOrigin origin, LiveStartMode mode)
    {
        // Preparing, listening, or a teardown still draining: this start is refused.
        if (State.Kind is LiveStateKind.Preparing or LiveStateKind.Listening or LiveStateKind.Stopping)
            return;

        // The terms gate precedes every start effect; refusing hands the host its terms page.
        if (!_deps.TermsAccepted())
        {
            TermsRequired?.Invoke();
            return;
        }

        // A notice from the previous session is cleared once a start passes the terms gate, even
        // when a later gate fails.
        StopNotice = null;
        // The token is bumped as soon as a start passes the busy and terms checks, even if a later
        // gate fails. Any await still pending from an earlier start then finds itself stale.
        var myToken = ++_sessionToken;

        if (!_deps.IsSignedIn())
        {
            // These gates fail before any relay or coordinator exists, so the state is set
            // directly instead of through Teardown.
            State = LiveState.Failed(LiveError.NotSignedIn);
            return;
        }

        var modelPath = InstalledModelFor(_deps.Settings());
        if (modelPath is null)
        {
            State = LiveState.Failed(LiveError.NotSetUp);
            return;
        }

        if (_deps.UnderMaintenance())
        {
            State = LiveState.Failed(LiveError.Maintenance);
            return;
        }

        if (_deps.UsageLimit() is not null)
        {
            State = LiveState.Failed(LiveError.DailyLimit);
            return;
        }

        // Origin and mode are set before Preparing, so observers of the state change already see
        // them.
        SessionOrigin = origin;
        SessionMode = mode;
        MockInterviewRequested = mode == LiveStartMode.MockInterview;
        State = LiveState.Preparing;
        _ = RunActivationAsync(myToken, modelPath, mode);
    }

    /// The synchronous start gate shared by every trigger. Close-branch order: listening or tearing
    /// down is busy, then the terms gate, maintenance, usage limit, sign-in, model, and app audio —
    /// then microphone access.
    public LiveCallGate CallStartGate(IReadOnlyList<string> runningMeetingApps)
    {
        // A listening test-mode session does not count as busy, because a call may replace it. A
        // draining teardown is always busy.
        if ((State.IsActive && !SwitchesToMeetingOnCall) || State.Kind == LiveStateKind.Stopping) return LiveCallGate.Busy;
        if (!_deps.TermsAccepted()) return LiveCallGate.Blocked(TermsBlockedMessage);
        if (_deps.UnderMaintenance()) return LiveCallGate.Blocked(LiveErrors.Message(LiveError.Maintenance));
        if (_deps.UsageLimit() is { } limit) return LiveCallGate.Blocked(limit.Message);
        if (!_deps.IsSignedIn()) return LiveCallGate.Blocked(LiveErrors.Message(LiveError.NotSignedIn));
        if (InstalledModelFor(_deps.Settings()) is null) return LiveCallGate.Blocked(LiveErrors.Message(LiveError.NotSetUp));
        if (runningMeetingApps.Count > 0 && !_deps.AppAudioSupported())
            return LiveCallGate.Blocked(LiveErrors.Message(LiveError.AppAudioUnsupported));
        return _deps.Microphone() == MicrophoneAccess.Denied
            ? LiveCallGate.MicrophoneDenied
            : LiveCallGate.Ok;
    }

    public const string TermsBlockedMessage = "Agree to the updated terms to use Live";

    // The model this device would start with: the injected resolver's answer for the settings'
    // slot; without a resolver, the installed path serves the English slot only.
    string? InstalledModelFor(LiveSettings live)
    {
        var slot = LiveModelSlots.For(live);
        if (_deps.InstalledModel is { } resolve) return resolve(slot);
        // Without a resolver only the English slot has a model; any other slot reads as not set up.
        return slot == LiveModelSlot.English ? _deps.InstalledModelPath() : null;
    }

    /// The running meeting apps per settings (manual triggers): process capture targets the user's chosen
    /// apps, else a native bundle's own process, else every running meeting app.
    public IReadOnlyList<string> RunningMeetingApps() => _deps.RunningMeetingApps(_deps.Settings());

    public void Deactivate()
    {
        if (!State.IsActive)
        {
            // An error state is acknowledged back to Off; any other inactive state is left alone.
            if (State.Kind == LiveStateKind.Error) State = LiveState.Off;
            return;
        }
        Teardown(LiveState.Off);
    }

    public void AnswerNow()
    {
        if (State.Kind == LiveStateKind.Listening)
            _session?.Hotkey();
    }

    /// A standing sign-in session began clearing (sign-out, or account switch on this
    /// device) - live session id drained, heartbeats stopped, Live torn down, so no later
    /// transition captures a new session id over the signed-out state.
    public void HandleSessionCleared()
    {
        // A sign-out abandons a pending meeting switch; a draining teardown keeps going but ends signed out.
        ClearPendingMeetingRestart();
        // During a drain only the data is wiped and the final state is rewritten; the background
        // drain still finishes and then settles into NotSignedIn.
        if (State.Kind == LiveStateKind.Stopping)
        {
            _disposingSession?.Wipe();
            _stoppingFinal = LiveState.Failed(LiveError.NotSignedIn);
            return;
        }
        if (!State.IsActive) return;
        // Urgent wipes the coordinator synchronously before the drain starts.
        Teardown(LiveState.Failed(LiveError.NotSignedIn), urgent: true);
    }

    /// End a session the call watchdog finds over (its call's grace lapsed) and rest in a notice state that says
    /// why.
    public void SystemStop(string notice)
    {
        // When the dead session was a switch's predecessor, the meeting waiting behind it is abandoned — the
        // session that ended is this one, so the wait never arms the meeting start.
        ClearPendingMeetingRestart();
        // A teardown already in flight is only wiped: its final state stands.
        if (State.Kind == LiveStateKind.Stopping)
        {
            // The drain in flight keeps its own final state, and no stop notice is shown.
            _disposingSession?.Wipe();
            return;
        }
        if (!State.IsActive) return;
        Teardown(LiveState.Off, urgent: true);
        // The notice is set after Teardown, which does not clear it; only the next start does.
        StopNotice = notice;
    }

    /// Settle the process exit path without waiting for full teardown.
    public void ApplicationWillExit()
    {
        // Exiting abandons any meeting switch waiting on this teardown.
        ClearPendingMeetingRestart();
        // The session, the drain and the relay are captured before Teardown nulls the fields.
        var active = _session;
        var draining = _disposingSession;
        var relay = _relay;
        // With dispose false, the state goes to Off at once, and both the background drain and the
        // pending meeting start are skipped.
        Teardown(LiveState.Off, urgent: true, dispose: false);
        // The earlier drain's final hop is now stale and would never clear this field, so it is
        // cleared here.
        _disposingSession = null;

        // Both the active and any draining coordinator are wiped and shut down on this thread
        // instead of waiting for a background drain.
        foreach (var session in new[] { active, draining }.OfType<SessionCoordinator>())
        {
            session.Wipe();
            session.Shutdown();
        }
        // The relay is disposed directly, without waiting for any keep-warm close.
        relay?.Dispose();
    }

    // --- install & activation ---------------------------------------------------

    private bool IsCurrent(int token) => token == _sessionToken;

    private async Task RunActivationAsync(int token, string modelPath, LiveStartMode mode)
    {
        // The audio source is resolved once, by the mode that armed the session.
        var live = _deps.Settings() with { AudioSource = LiveStartModes.AudioSource(mode) };

        // Microphone access is re-read here; a denied microphone fails the start before any relay
        // exists.
        if (_deps.Microphone() == MicrophoneAccess.Denied)
        {
            Fail(LiveError.MicDenied);
            return;
        }
        IReadOnlyList<string> apps = Array.Empty<string>();
        if (live.AudioSource == LiveAudioSource.Meeting)
        {
            apps = _deps.RunningMeetingApps(live);
            CapturedMeetingApps = apps;
            if (apps.Count > 0 && !_deps.AppAudioSupported())
            {
                Fail(LiveError.AppAudioUnsupported);
                return;
            }
        }

        var relay = _deps.MakeRelay();
        _relay = relay; // cancellable while the probe runs; adopted before install
        relay.StartKeepWarm(LiveRelayClient.KeepWarmInterval);

        int? summaryMaxTokens;
        int? translatedAnswerMaxTokens;
        int systemCharsLimit;
        bool explainTranslated;
        try
        {
            // One capabilities probe backs the answer budgets and the service features for this session.
            var capabilities = await relay.CapabilitiesAsync(CancellationToken.None);
            // After any await, a stale token means a teardown already took the relay out of
            // _relay, so these returns leave no cleanup to do.
            if (!IsCurrent(token)) return;
            if (!capabilities.Available)
            {
                Fail(LiveError.LiveUnavailable);
                return;
            }
            summaryMaxTokens = capabilities.SummaryMaxTokens;
            systemCharsLimit = capabilities.SystemCharsLimit;
            // A service that does not state whether it offers events gets heartbeats instead.
            _serviceOffersEvents = capabilities.Events ?? false;
            translatedAnswerMaxTokens = capabilities.TranslatedAnswerMaxTokens;
            explainTranslated = capabilities.OffersExplainTranslated;
        }
        catch (Exception e)
        {
            if (!IsCurrent(token)) return;
            // Failures the relay recognises end in their own error and shell event; any other
            // probe exception is a network failure.
            if (LiveRelayFailures.From(e) is { } phoneFailure)
            {
                HandleRelayFailure(phoneFailure);
                return;
            }
            Fail(LiveError.Network);
            return;
        }

        // The skill stack is best-effort on top of core live: an unavailable resolver stays null and the
        // prepared answers ride alone; a cancellation means the start went away.
        ResumeProfileResult? assembled = null;
        if (_deps.Profile is { } profileResolver)
        {
            try
            {
                assembled = await profileResolver();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                assembled = null;
            }
            if (!IsCurrent(token)) return;
        }
        PreparedAnswerBank? prepared = null;
        if (_deps.PreparedAnswers is { } preparedResolver)
        {
            try
            {
                prepared = await preparedResolver();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                prepared = null;
            }
            if (!IsCurrent(token)) return;
        }

        // Relay failures during the session reach HandleRelayFailure only through a token-checked
        // hop, so a failure reported for an ended start does nothing.
        var tap = new RelayFailureTap(relay, failure => Post(token, () => HandleRelayFailure(failure)));
        // The presentation is reset before the load, so cards, levels and hints from the previous
        // session never appear under this one.
        ResetPresentation(live);

        var installed = await LoadSpeechAsync(token, live, modelPath, assembled, summaryMaxTokens,
            translatedAnswerMaxTokens, tap, systemCharsLimit, prepared);
        if (installed is not SessionCoordinator session) return;

        SessionTranslationLanguage = SessionTranslationFor(session.Settings.Answer);
        var sources = _deps.MakeSources(live, apps);
        // These ids are what auto-stop waits on; a session with no sources never auto-stops.
        _sessionSources = sources.Select(s => s.SourceId).ToHashSet();
        _deadSources = new();

        // The loaded session takes over from the start-up keep-warm loop before the sources open.
        relay.StopKeepWarmLoop();
        try
        {
            await session.StartAsync(sources);
        }
        catch (Exception e)
        {
            // A teardown during StartAsync leaves these sources open for no session, so they are
            // stopped off the UI thread.
            if (!IsCurrent(token))
            {
                StopLateSources(sources);
                return;
            }
            // A worker that refuses the spoken language is named as such; any other start failure is a worker fault.
            if (e is LiveSessionException { Kind: SessionErrorKind.UnsupportedLanguage })
                Fail(LiveError.UnsupportedLanguage);
            else
                Fail(LiveError.WorkerFailed);
            return;
        }
        // StartAsync may also complete after a teardown; the same late-source cleanup applies.
        if (!IsCurrent(token))
        {
            StopLateSources(sources);
            return;
        }

        // Everything that can still fail is done; from here the answer window may ask
        // through the slot, whose refusals need a Listening state to map onto.
        CaptureBridge.Activate(
            (request, ct) => relay.StreamAsync(request, RelayPurposes.ExplainPurpose(request), ct),
            // The coordinator already holds the captured system prompts and timeline from the
            // completion it reports.
            () => session.PrimeCaptureCache(),
            ExplainConfig(session.Settings.Answer, explainTranslated));

        // A mock start runs as a test Live session once it listens.
        if (mode == LiveStartMode.MockInterview)
            SessionMode = LiveStartMode.TestLive;

        // Listening is set before the live-session mint starts, because the mint's hop adopts its
        // id only while the state is Listening. This transition also opens the tally.
        State = LiveState.Listening;
        StartLevelTimer();
        RecordLiveSession(relay, token);

        if (TestLiveIntroRule.ShouldShow(mode, TestLiveIntroDismissed()))
            TestLiveStarted?.Invoke();
    }

    /// Installs the speech worker by whichever candidate loads — falling through to the next
    /// candidate's full start on failure — and hands back a ready coordinator, or null when
    /// the session already went away or no candidate loaded.
    private async Task<SessionCoordinator?> LoadSpeechAsync(
        int token, LiveSettings live, string modelPath, ResumeProfileResult? assembled, int? summaryMaxTokens,
        int? translatedAnswerMaxTokens, IAnswerStreaming llm, int systemCharsLimit = 24000,
        PreparedAnswerBank? prepared = null)
    {
        var plan = _deps.SpeechBackends?.Invoke(live);
        // A missing plan or an empty candidate list falls back to the CPU-only plan, so the loop
        // always has at least one candidate.
        var candidates = plan?.Candidates is { Count: > 0 } c ? c : SpeechBackendPlan.CpuOnly.Candidates;
        var saved = live.SpeechEngine;
        var failed = new List<SpeechBackendCandidate>();

        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            var tuning = SpeechBackends.Tuning(candidate.Backend, saved);
            var settings = CoordinatorSettings(live, modelPath, assembled, summaryMaxTokens,
                contextMode: ConversationContextMode.Summary,
                translatedAnswerMaxTokens: translatedAnswerMaxTokens,
                backend: candidate.Backend, tuning: tuning);
            settings = settings with { Answer = settings.Answer with
            {
                CaptureContext = CaptureBridge.Slot,
                MaxSystemChars = systemCharsLimit,
                PreparedAnswers = prepared,
            }};
            var converted = _deps.MakeSession(settings, llm, _deps.MakeMetricsSink());
            // The coordinator becomes the current session before it loads, so callbacks raised
            // during the load pass the requireSession check. That includes a start refusal or a
            // state change, and HandleStartRefusal also acts in Preparing.
            _session = converted;
            Install(converted, token);

            // A GPU candidate counts as loaded only when the worker reports running on that backend;
            // a load that threw is the same failure as one that reported another backend.
            var loaded = false;
            ReadyEvent? ready = null;
            try
            {
                ready = await converted.LoadAsync();
                // A CPU candidate counts as loaded whenever LoadAsync returns. A GPU one counts
                // only when the backend the worker reports matches the candidate's wire name.
                loaded = !SpeechBackends.IsGpu(candidate.Backend)
                    || ready.BackendObserved == SpeechBackends.WireName(candidate.Backend);
                // Results are adopted only for the current start; a coordinator that loaded for a
                // stale start changes none of the session's fields.
                if (loaded && IsCurrent(token))
                {
                    // Kept for the crash record: the candidates behind this one and the plan's adapter.
                    _activeCandidate = candidate;
                    _fallbackCandidates = candidates.Skip(i + 1).ToArray();
                    _planAdapter = plan?.Adapter;
                    ActiveSpeechBackend = candidate.Backend;
                    ActiveSpeechChunkMs = tuning.ChunkMs;
                    SpeechDeviceName = SpeechBackends.IsGpu(candidate.Backend) ? ready.DeviceName : null;
                    SessionSpokenLanguage = SessionCoordinator.StartLanguage(settings);
                }
            }
            catch (Exception) { }

            // A stale token here means a teardown ran during the load and already took this
            // coordinator out of _session to drain it, so returning null leaves nothing behind.
            if (!IsCurrent(token)) return null;
            if (loaded)
            {
                // The stored engine choice learns from this start only when it changed the outcome.
                if (saved is not null
                    && (failed.Count > 0 || candidate.Backend != saved.Backend))
                {
                    var adapter = plan?.Adapter;
                    var failures = failed.ToArray();
                    _deps.UpdateSpeechEngine?.Invoke(stored =>
                        (stored ?? saved).After(candidate, failures, adapter));
                }
                return converted;
            }

            failed.Add(candidate);
            // The final candidate's failure is not a fallback — there is nothing behind it.
            if (i == candidates.Count - 1)
            {
                // Failed GPU candidates are recorded so the next start does not retry them.
                if (saved is not null
                    && failed.Any(f => SpeechBackends.IsGpu(f.Backend)))
                {
                    var failures = failed.ToArray();
                    _deps.UpdateSpeechEngine?.Invoke(stored => failures.Aggregate(
                        stored ?? saved, (c, f) => c.WithFailure(f)));
                }
                Fail(LiveError.WorkerFailed);
                return null;
            }

            // The session is used up: its worker shuts down and the next iteration installs a fresh one.
            Uninstall(converted);
            _session = null;
            // Shutdown runs on the thread pool and its failure is ignored, so one failed candidate
            // neither blocks the UI thread nor stops the fallback.
            try { await Task.Run(converted.Shutdown); } catch (Exception) { }
            // A teardown may have run while the shutdown was in flight; the loop then stops rather
            // than installing another candidate.
            if (!IsCurrent(token)) return null;
        }
        return null;
    }

    // --- private live session identity ------------------------------------------

    /// Fire-and-forget: the session identity is spend attribution only, so a slow or failed mint
    /// must never delay or break the session. The mint runs off the UI thread and the result hops back,
    /// token-guarded, to adopt it into both the controller (diagnostics) and the relay (the spend header,
    /// live for every later request) — or, if the session ended or went stale meanwhile, to release it.
    private void RecordLiveSession(ILiveRelay relay, int token)
    {
        // The mint runs on the thread pool, and its result hops back through Post with the start's
        // token.
        _ = Task.Run(async () =>
        {
            string id;
            try { id = await relay.StartLiveSessionAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { return; } // best-effort telemetry
            Post(token, () =>
            {
                // Adopt only for the still-current listening session; a stale mint is released.
                if (!ReferenceEquals(_relay, relay) || State.Kind != LiveStateKind.Listening)
                {
                    _ = relay.StopKeepWarmAsync(id);
                    return;
                }
                _liveSessionId = id;
                relay.LiveSessionId = id; // spend attribution is live for every later request
                // Any earlier heartbeat is disposed before a new one or the events stream takes
                // over, so the two never run together.
                _heartbeat?.Dispose();
                _heartbeat = null;
                if (_serviceOffersEvents)
                {
                    // A service with an event stream holds the session through it instead of heartbeats.
                    StartLiveEvents(relay, id, token);
                    return;
                }
                // Heartbeats first fire one interval after adoption and then every 60 s; each
                // beat's task is not awaited.
                _heartbeat = _time.CreateTimer(_ => _ = relay.HeartbeatLiveSessionAsync(id),
                    null, LiveSessionHeartbeatInterval, LiveSessionHeartbeatInterval);
            }, orElse: () => _ = relay.StopKeepWarmAsync(id));
        });
    }

    /// <summary>
    /// Events subscriber: frames arrive on a background task and hop to the UI context, where each is
    /// handled. A dropped stream reconnects with bounded backoff; a session the service lost is minted
    /// afresh and adopted before the stream reopens on it.
    /// </summary>
    private void StartLiveEvents(ILiveRelay relay, string id, int token)
    {
        // Any earlier stream is cancelled first, so at most one events loop runs per controller.
        _events?.Cancel();
        var stream = _events = new CancellationTokenSource();
        var ct = stream.Token;
        _ = Task.Run(async () =>
        {
            var lastFrame = id;
            var backoff = LiveEventsInitialBackoff;
            // The loop ends when this stream is cancelled (by a later StartLiveEvents or a
            // teardown), when the token goes stale, or when the session stops listening.
            while (!ct.IsCancellationRequested && IsCurrent(token) && State.Kind == LiveStateKind.Listening)
            {
                var terminal = false;
                var sessionLost = false;
                try
                {
                    await foreach (var frame in relay.LiveEventsAsync(lastFrame, ct).ConfigureAwait(false))
                    {
                        // Any frame resets the backoff, so only consecutive failures grow the
                        // wait.
                        backoff = LiveEventsInitialBackoff;
                        if (ct.IsCancellationRequested || !IsCurrent(token)) return;
                        terminal = IsTerminal(frame);
                        Post(token, () => HandleServerEvent(frame));
                        // A terminal frame ends the loop for good: the check below returns instead
                        // of reconnecting.
                        if (terminal) break; // the session is over on the service side
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return; // the host's own close won the race — the clean path
                }
                catch (LiveSessionNotFoundException)
                {
                    sessionLost = true;
                }
                catch (Exception)
                {
                    backoff = LiveEventsBackoff(backoff);
                }

                // A lost session is re-minted at once without growing the backoff; only a failed
                // mint backs off.
                if (sessionLost)
                {
                    // The service no longer knows the session: mint a fresh one and adopt it while this
                    // session still listens on the same relay.
                    string newId;
                    try
                    {
                        newId = await relay.StartLiveSessionAsync(ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                    catch (Exception)
                    {
                        backoff = LiveEventsBackoff(backoff);
                        if (!await SleepAsync(backoff, ct).ConfigureAwait(false)) return;
                        continue;
                    }
                    // Continuations run asynchronously, so setting the result on the UI thread
                    // does not resume this background loop inline on that thread.
                    var adopted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    Post(token, () =>
                    {
                        if (ct.IsCancellationRequested || State.Kind != LiveStateKind.Listening ||
                            !ReferenceEquals(_relay, relay)) { adopted.TrySetResult(false); return; }
                        _liveSessionId = newId;
                        relay.LiveSessionId = newId;
                        adopted.TrySetResult(true);
                    }, orElse: () => adopted.TrySetResult(false));
                    // A false result covers a cancelled stream, a state other than Listening, a
                    // replaced relay, and a stale token (where the hop never runs). The freshly
                    // minted id is then released rather than left open.
                    if (!await adopted.Task.ConfigureAwait(false))
                    {
                        _ = relay.StopKeepWarmAsync(newId);
                        return; // stale or cancelled — release the fresh one and stop
                    }
                    // From here the stream reopens on the adopted id.
                    lastFrame = newId;
                    continue;
                }

                if (terminal) return;
                // A stream that ended without a terminal frame, or failed, waits out the current
                // backoff before reconnecting. A false result means the stream was cancelled.
                if (!await SleepAsync(backoff, ct).ConfigureAwait(false)) return;
            }
        }, CancellationToken.None);
    }

    /// Awaited wait that a fired stop settles early (the sleep resumes with false, so the loop's
    /// liveness check runs at once); a true result means the full wait elapsed naturally.
    private async Task<bool> SleepAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, _time, ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// LimitReached is not terminal: the stream keeps running after it.
    /// </summary>
    private static bool IsTerminal(LiveServerEvent e) => e is LiveServerEvent.Revoked or LiveServerEvent.Maintenance;

    private void HandleServerEvent(LiveServerEvent e)
    {
        switch (e)
        {
            // The reason-specific Revoked cases must stay above the bare Revoked case, which
            // treats every other reason as a sign-in failure.
            case LiveServerEvent.Revoked r when r.Reason == "device_taken_over":
                Fail(LiveError.NotSignedIn);
                DeviceEvicted?.Invoke();
                break;
            case LiveServerEvent.Revoked r when r.Reason == "entitlement_lost":
                Fail(LiveError.LiveUnavailable);
                break;
            case LiveServerEvent.Revoked:
                Fail(LiveError.NotSignedIn);
                Unauthorized?.Invoke();
                break;
            case LiveServerEvent.Maintenance m:
                Fail(LiveError.Maintenance);
                Maintenance?.Invoke(m.Message);
                break;
            // Unlike the relay's daily limit, a window limit does not fail the session; the shell
            // is only told.
            case LiveServerEvent.LimitReached lim:
                UsageLimitReached?.Invoke(lim.Window, lim.ResetsAt);
                break;
            default:
                break;
        }
    }

    // Stops sources that opened for a session that went away meanwhile, off the caller's thread.
    private static void StopLateSources(IReadOnlyList<ILiveAudioSource> sources) =>
        _ = Task.Run(async () =>
        {
            // Each stop failure is swallowed, so the remaining sources are still stopped.
            foreach (var source in sources) try { await source.StopAsync().ConfigureAwait(false); } catch (Exception) { }
        });

    /// <summary>
    /// A failure is not urgent: the coordinator is drained normally, not wiped first.
    /// </summary>
    private void Fail(LiveError error) => Teardown(LiveState.Failed(error));

    void ClearPendingMeetingRestart()
    {
        if (_pendingMeetingRestart is null) return;
        _pendingMeetingRestart = null;
        OnPropertyChanged(nameof(IsSwitchingToMeeting));
    }

    /// <summary>The switch's restart once the test session's teardown drained; no-op on a stale drain.</summary>
    void StartPendingMeeting()
    {
        if (_pendingMeetingRestart is not { } origin) return;
        ClearPendingMeetingRestart();
        // The meeting starts only when the teardown ended in Off; a failure state left by the
        // drain keeps it from starting.
        if (State.Kind == LiveStateKind.Off) Activate(origin);
    }

    private void Teardown(LiveState final, bool urgent = false, bool dispose = true)
    {
        // Bumping the token first orphans every hop, timer and await of the session being torn
        // down. Each of them checks IsCurrent and does nothing once this runs, so no late callback
        // can undo the steps below.
        _sessionToken++;
        SessionMode = null;
        MockInterviewRequested = false;
        _autoStop?.Dispose();
        _autoStop = null;
        _heartbeat?.Dispose();
        _heartbeat = null;
        _events?.Cancel();
        _events = null;

        var session = _session;
        var relay = _relay;
        var liveSession = _liveSessionId;
        _liveSessionId = null;
        _session = null;
        _relay = null;
        _activeCandidate = null;
        _fallbackCandidates = Array.Empty<SpeechBackendCandidate>();
        _planAdapter = null;
        ActiveSpeechBackend = null;
        ActiveSpeechChunkMs = null;
        SpeechDeviceName = null;
        CapturedMeetingApps = null;
        SessionTranslationLanguage = null;
        SessionOrigin = null;
        ClearPresentation();
        CaptureBridge.Wipe();
        EndCodingSession();

        // Close the service's per-session hold before handing the client object down. Best-effort — a
        // session no request ever reached needs no call at all.
        var relayStopped = Task.CompletedTask;
        if (relay is not null)
        {
            // With a session the close is awaited before the relay is disposed; sessionless keeps the loop's
            // synchronous cancel-and-stop path.
            if (liveSession is not null)
                relayStopped = relay.StopKeepWarmAsync(liveSession);
            else
                relay.StopKeepWarm();
        }

        // An urgent teardown wipes the coordinator at once, before the drain or the caller shuts
        // it down.
        if (urgent) session?.Wipe();

        // Disposal of a device-backed session joins its tap thread. A network cancel must not sit on the UI thread.
        if (!dispose || session is null)
        {
            // With no session to drain, or with dispose false, the final state lands at once and
            // Stopping is skipped.
            State = final;
            // Without a session to drain, the relay is released once its keep-warm close settles.
            if (dispose && relay is not null)
                _ = relayStopped.ContinueWith(_ => relay.Dispose(), TaskScheduler.Default);
            // A pending meeting switch starts once this session's teardown is done.
            if (dispose) StartPendingMeeting();
            return;
        }

        // Draining the session can block on its worker, so it runs off this thread behind the
        // Stopping state.
        State = LiveState.Stopping;
        _stoppingFinal = final;
        // Exposed so a sign-out or system stop during the drain can wipe the same coordinator.
        _disposingSession = session;
        // The drain's final hop carries the token as it stands after this teardown. A later bump,
        // such as the exit path's own teardown, makes that hop a no-op, so the state set there is
        // never overwritten by this drain.
        var teardownToken = _sessionToken;
        // Disposed waits on this task; only the latest drain is tracked.
        _disposeTask = Task.Run(async () =>
        {
            // A failed cancel is ignored, so the wipe and shutdown always run.
            try { await session.CancelAsync().ConfigureAwait(false); } catch (Exception) { }
            session.Wipe();
            session.Shutdown(); // captures stop, the graph/process exit, and the readers are joined — the buffers are idle
            await relayStopped.ConfigureAwait(false); // the keep-warm close settles before the relay's handle goes
            relay?.StopKeepWarm();
            relay?.Dispose();
        }).ContinueWith(_ => Post(teardownToken, () =>
        {
            _disposingSession = null;
            // The final state is read when the drain ends, not when it began. A sign-out during
            // Stopping rewrites _stoppingFinal, so the drain settles into NotSignedIn.
            State = _stoppingFinal;
            // The switch's meeting waits for its OWN teardown's end — a newer wipe stopped it meanwhile.
            StartPendingMeeting();
        }), TaskScheduler.Default);
    }

    // Wires the coordinator's callbacks to this session's token; each hop runs only while the
    // session is current and still installed.
    private void Install(SessionCoordinator session, int token)
    {
        session.OnState = (s, msg) =>
        {
            // The coordinator names an interrupted session in its message; that is a worker failure,
            // not a clean end.
            var interrupted = msg?.StartsWith("session_interrupted", StringComparison.Ordinal) == true;
            // Only a message starting with session_interrupted marks an interrupted session; any
            // other message is ignored here.
            Post(token, () => HandleCoordinatorState(s, interrupted), requireSession: true);
        };
        session.OnCard = card => Post(token, () => ApplyCard(card), requireSession: true);
        session.OnUtterance = u =>
        {
            // Teleprompter reads your own live speech; the hook is scoped to source-you.
            if (u.Key.Source == SourceId.You)
                Post(token, () => Teleprompter.Spoken(u, PresentationClock.UptimeS()), requireSession: true);

            // A phone-tap forwarder rides the same token check as the caption gate, so a session-
            // Ending transcript cannot ship frames after stop.
            if (CompanionTap.IsEnabled)
                Post(token, () => ForwardToCompanion(u), requireSession: true);

            // The gate is offered on the coordinator's thread; only delivery hops to the UI
            // context. The one-shot timer takes whatever caption the gate holds when it fires.
            if (CaptionGate.Offer(u.Key.Source, u.Text))
            {
                // Self-disposing flush timer: the gate admits at most one utterance per window,
                // so the next window's deferred delivery fires on the UI context and then stops.
                ITimer? flush = null;
                flush = _time.CreateTimer(_ =>
                {
                    flush?.Dispose();
                    Post(token, () => { if (CaptionGate.Take() is { } caption) Caption?.Invoke(caption); },
                        requireSession: true);
                }, null, LiveCaptionGate.Interval, Timeout.InfiniteTimeSpan);
            }
        };
        // Levels are only buffered here; FlushLevels publishes them at most 15 times a second.
        session.OnLevel = (src, db) => Post(token, () => _pendingLevels[src] = db, requireSession: true);
        session.OnHint = src => Post(token, () => ShowHint(src), requireSession: true);
        session.OnSourceEvent = (src, e) => Post(token, () => HandleSourceEvent(src, e), requireSession: true);
        session.OnStartRefused = kind => Post(token, () => HandleStartRefusal(kind), requireSession: true);
        InstallCoding(session, token);
    }

    // Detaches every callback from a session that is being discarded.
    private static void Uninstall(SessionCoordinator session)
    {
        // Once detached, a discarded coordinator can keep running without reaching this
        // controller.
        session.OnState = null;
        session.OnCard = null;
        session.OnUtterance = null;
        session.OnLevel = null;
        session.OnHint = null;
        session.OnSourceEvent = null;
        session.OnStartRefused = null;
        session.OnCodingRequest = null;
        session.OnCodingCancel = null;
    }

    /// <param name="body">
    /// The handler. It re-checks the token and coordinator fail-closed, so a hop that orphans
    /// is still correct — it just does nothing, and <paramref name="orElse"/>
    /// gets the release it needed.
    /// </param>
    private void Post(int token, Action body, bool requireSession = false, Action? orElse = null)
    {
        void Run()
        {
            // The token and session are checked when the handler runs, not when it was posted. A
            // teardown in between turns the body into the orElse release.
            if (IsCurrent(token) && (!requireSession || _session != null))
            {
                body();
                return;
            }
            orElse?.Invoke();
        }

        // Run inline when already on the UI thread (tests, same-thread continuations) — posting
        // there would defer the handler and break straight-line expectations.
        if (_ui is null || SynchronizationContext.Current == _ui)
        {
            Run();
            return;
        }
        _ui.Post(_ => Run(), null);
    }

    private void HandleStartRefusal(SessionErrorKind kind)
    {
        if (State.Kind is not (LiveStateKind.Preparing or LiveStateKind.Listening)) return;
        // A refused spoken language is not a worker fault for whoever reads the terminal state.
        Fail(kind == SessionErrorKind.UnsupportedLanguage ? LiveError.UnsupportedLanguage : LiveError.WorkerFailed);
    }

    private void HandleCoordinatorState(SessionState s, bool interrupted)
    {
        if (interrupted)
        {
            // An interrupted session on a GPU backend records that backend as crashed before failing.
            if (_activeCandidate is { } current && SpeechBackends.IsGpu(current.Backend))
                RecordCrash(current);
            Fail(LiveError.WorkerFailed);
            return;
        }
        // Flushing or Finished while listening means the worker ended on its own; during Preparing
        // these states are ignored.
        if (s is SessionState.Flushing or SessionState.Finished && State.Kind == LiveStateKind.Listening)
            Fail(LiveError.WorkerFailed);
    }

    /// Records a crash of the running backend under the adapter recorded at install, moving the
    /// stored choice to the next candidate (or CPU).
    private void RecordCrash(SpeechBackendCandidate crashed)
    {
        var update = _deps.UpdateSpeechEngine;
        if (update is null) return;
        // The stored choice moves to the candidate behind the crashed one, or to CPU when none is
        // left.
        var next = _fallbackCandidates.FirstOrDefault() ?? SpeechBackendCandidate.Cpu;
        var adapter = _planAdapter;
        // With no stored choice the update yields null, so a crash does not create one.
        update(stored => stored?.After(next, [crashed], adapter));
    }

    internal void ApplyCard(AnswerCard card)
    {
        // The board decides what is displayed. Each lifecycle name it returns is recorded on the
        // session's timeline under the card's id.
        var lifecycle = _board.Apply(card);
        var board = _board.Displayed;
        Cards = board;
        // The tally counts each card id at most once, however many updates the card gets.
        NoteTallyCard(card);
        foreach (var name in lifecycle)
            _session?.RecordUIMark(card.Id, name);
        // In teleprompter mode the card also goes to the prompter — but only while the board
        // still displays it, so a card the board evicted does not resurface as a stale line.
        if (Teleprompter.Settings.Display == TeleprompterDisplayMode.Teleprompter
            && board.Any(c => c.Id == card.Id))
        {
            Teleprompter.Apply(card, PresentationClock.UptimeS());
        }

        // A phone tap gets each visible card, with whether its text has settled.
        if (CompanionTap.IsEnabled && card.IsVisible)
            CompanionSink?.LiveSuggestion(
                card.Id,
                CompanionLiveForwarder.SuggestionText(card),
                CompanionLiveForwarder.IsSettled(card));
    }

    private void ForwardToCompanion(Utterance u)
    {
        // The tap can be switched off between posting and running, so it is checked again.
        if (!CompanionTap.IsEnabled) return;
        var you = u.Key.Source == SourceId.You;
        // Ids are prefixed by side, so "you-7" and "them-7" stay distinct lines on the phone.
        CompanionSink?.LiveLine(
            (you ? "you-" : "them-") + u.Key.Id.ToString(CultureInfo.InvariantCulture),
            you ? CompanionLiveSpeaker.You : CompanionLiveSpeaker.Interviewer,
            u.Revision,
            u.Text,
            u.IsFinal);
    }

    private void HandleRelayFailure(LiveRelayFailure failure)
    {
        switch (failure)
        {
            case LiveRelayFailure.DailyLimitReached:
                Fail(LiveError.DailyLimit);
                DailyLimitReached?.Invoke();
                break;
            case LiveRelayFailure.LiveUnavailable:
                Fail(LiveError.LiveUnavailable);
                break;
            case LiveRelayFailure.SignedOut:
                Fail(LiveError.NotSignedIn);
                break;
            case LiveRelayFailure.UnderMaintenance:
                Fail(LiveError.Maintenance);
                Maintenance?.Invoke(null);
                break;
            default:
                Fail(LiveError.NotSignedIn);
                Unauthorized?.Invoke();
                break;
        }
    }

    /// The quiet-speech notice, worded by source, shown for a limited time.
    private void ShowHint(SourceId source)
    {
        var yourSpeech = source == SourceId.You;
        var text = yourSpeech
            ? "Your speech is too quiet to transcribe: move closer to the microphone or raise the input level."
            : "A colleague’s speech is too quiet to transcribe: ask them to speak up or raise the meeting volume.";
        Hint = text;
        _hintTimer?.Dispose();
        // The token is captured so a hint timer from an ended session clears nothing.
        var token = _sessionToken;
        _hintTimer = _time.CreateTimer(_ =>
        {
            // The hint is cleared only if the same text still shows; ShowHint disposes the
            // previous timer before arming a new one.
            Post(token, () => { if (Hint == text) Hint = null; });
        }, null, HintLifetime, Timeout.InfiniteTimeSpan);
    }

    private void HandleSourceEvent(SourceId src, SourceEvent e)
    {
        switch (e)
        {
            case SourceEvent.PermissionDenied:
                // A denial records true, and a later Ended never overwrites it.
                _deadSources[src] = true;
                break;
            case SourceEvent.Ended:
                // A target's ending is not permission news, so it never overrides a denial.
                _deadSources.TryAdd(src, false);
                break;
            default:
                break;
        }

        // Only a listening session with sources to watch stops itself, once every source is dead.
        if (State.Kind != LiveStateKind.Listening || _sessionSources.Count == 0) return;
        // Auto-stop arms only once, when every source of this session has a dead entry. Entries
        // are not removed within a session, so a later event does not disarm it.
        if (!_sessionSources.All(_deadSources.ContainsKey) || _autoStop is not null) return;

        var token = _sessionToken;
        // The timer re-checks the state when it fires, since the session may have ended during the
        // wait.
        _autoStop = _time.CreateTimer(_ =>
        {
            Post(token, () =>
            {
                _autoStop = null;
                if (State.Kind != LiveStateKind.Listening) return;
                // This is true only for a microphone that reported a denial; an ended microphone
                // reads false.
                if (_deadSources.GetValueOrDefault(SourceId.You))
                {
                    // A denied microphone ends in the named mic failure rather than a plain stop.
                    Fail(LiveError.MicDenied);
                    return;
                }
                // End like the user would, with the auto-stop notice.
                Teardown(LiveState.Off);
                StopNotice = "Live stopped: no audio source is delivering audio";
            });
        }, null, AutoStopDelay, Timeout.InfiniteTimeSpan);
    }

    /// The prompter's ticker runs only while the prompter has something to show.
    private void SetTeleprompterTicking(bool on)
    {
        if (!on)
        {
            _tickTimer?.Dispose();
            _tickTimer = null;
            return;
        }
        // Arming is idempotent: a running ticker is kept.
        if (_tickTimer is not null) return;
        // Ticks are bound to the session token current when the ticker starts.
        var token = _sessionToken;
        _tickTimer = _time.CreateTimer(_ => Post(token, () => Teleprompter.Tick(PresentationClock.UptimeS())), null, TeleprompterTick, TeleprompterTick);
    }

    private void StartLevelTimer()
    {
        _levelTimer?.Dispose();
        var token = _sessionToken;
        _levelTimer = _time.CreateTimer(_ => Post(token, FlushLevels), null, LevelFlushInterval, LevelFlushInterval);
    }

    public void FlushLevels()
    {
        if (_pendingLevels.Count == 0) return;
        // A fresh dictionary is published so bindings see a new reference; sources absent from
        // this batch keep their last level.
        var updated = new Dictionary<SourceId, float>(Levels);
        foreach (var (src, db) in _pendingLevels) updated[src] = db;
        Levels = updated;
        _pendingLevels = new();
    }

    private void ResetPresentation(LiveSettings live)
    {
        ClearPresentation();
        ApplySettings(live);
        // With echo limiting off, the prompter starts on one item of content; otherwise it waits
        // for two.
        Teleprompter.MinContentToStart = live.EchoMode == EchoMode.Off ? 1 : 2;
        Teleprompter.Reset();
        Teleprompter.Hidden = false; // the mask's per-session state starts fresh
        Teleprompter.HasMic = true;
    }

    private void ClearPresentation()
    {
        // Clearing also stops the level and hint timers, so a cleared board receives no stale
        // level or hint.
        CaptionGate.Reset();
        _board = new();
        Cards = Array.Empty<AnswerCard>();
        Teleprompter.Reset();
        _pendingLevels = new();
        Levels = new Dictionary<SourceId, float>();
        _levelTimer?.Dispose();
        _levelTimer = null;
        _hintTimer?.Dispose();
        _hintTimer = null;
        Hint = null;
        _sessionSources = new();
        _deadSources = new();
    }

    public override string ToString() => $"LiveSessionController {{ State = {State.Kind} }}";

    // --- spoken-language choice -------------------------------------------------

    /// The translation language of the session's own answers when a translation target is set;
    /// null otherwise. Cleared with the session.
    public string? SessionTranslationLanguage
    {
        get => _sessionTranslationLanguage;
        private set => SetProperty(ref _sessionTranslationLanguage, value);
    }
    string? _sessionTranslationLanguage;

    public static string? SessionTranslationFor(AnswerConfig answer) =>
        answer.TranslationTarget is not null ? answer.TranslationLanguage : null;

    /// The Explain answers keep the session's response language, and its translation language
    /// only when the service offers translated explanations.
    public static AnswerConfig ExplainConfig(AnswerConfig answer, bool explainTranslated) => new()
    {
        ResponseLanguage = answer.ResponseLanguage,
        TranslationLanguage = explainTranslated ? answer.TranslationLanguage : null,
    };

    // --- session tally (in-memory only) --------------------------------------

    /// This run's tally; opened when listening begins and frozen when the session ends.
    public LiveSessionTally Tally
    {
        get => _tally;
        private set => SetProperty(ref _tally, value);
    }

    /// Injectable wall clock for tally fixtures; null reads the time provider.
    public Func<DateTimeOffset>? TallyClock { get; set; }

    DateTimeOffset TallyNow() => TallyClock?.Invoke() ?? _time.GetUtcNow();

    /// Owns the tally's lifecycle: listening opens it, the session's end freezes
    /// elapsed time, and a new start clears the ended record.
    void NoteTallyState(LiveState old, LiveState state)
    {
        if (state == old) return;
        // The tally opens only on Listening, and only if none is open.
        if (state.Kind == LiveStateKind.Listening && Tally.StartedAt is null)
        {
            Tally = new LiveSessionTally { StartedAt = TallyNow() };
            _tallyCardIds.Clear();
            return;
        }
        // Any resting state other than Stopping ends the tally, so the drain's time counts toward
        // the elapsed span.
        if (!state.IsActive && state.Kind != LiveStateKind.Stopping && Tally.StartedAt is { } startedAt)
        {
            var end = TallyNow();
            // The span is clamped at zero, since an injected TallyClock can run backwards.
            var span = end - startedAt;
            // The ended record replaces the tally, so StartedAt becomes null and NoteTallyCard
            // stops counting.
            Tally = new LiveSessionTally
                { Ended = new LiveSessionEnded(span < TimeSpan.Zero ? TimeSpan.Zero : span, Tally.Answered, end) };
            _tallyCardIds.Clear();
            return;
        }
        // A new start's Preparing drops the previous ended record.
        if (state.Kind == LiveStateKind.Preparing && Tally.Ended is not null)
            Tally = Tally with { Ended = null };
    }

    void NoteTallyCard(AnswerCard card)
    {
        // A card is counted only while the tally is open, only if Counts accepts it, and only once
        // per id.
        if (Tally.StartedAt is null || !LiveSessionTally.Counts(card) || !_tallyCardIds.Add(card.Id))
            return;
        Tally = Tally with
        {
            Answered = Tally.Answered + 1,
            LastAnswerAt = TallyNow(),
        };
    }

    /// <summary>
    /// One fifteenth of a second, about 66.7 ms, so levels reach the view at most 15 times a
    /// second.
    /// </summary>
    public static readonly TimeSpan LevelFlushInterval = TimeSpan.FromSeconds(1.0 / 15.0);
    public static readonly TimeSpan HintLifetime = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan LiveSessionHeartbeatInterval = TimeSpan.FromSeconds(60);
    /// Reconnect backoff for the events stream, doubling up to 30 s.
    public static readonly TimeSpan LiveEventsInitialBackoff = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Doubling from 250 ms gives 500 ms, 1 s, 2 s, 4 s, 8 s and 16 s; the next step, 32 s, is
    /// capped to 30 s and stays there.
    /// </summary>
    public static readonly TimeSpan LiveEventsMaxBackoff = TimeSpan.FromSeconds(30);

    // Capped doubling.
    internal static TimeSpan LiveEventsBackoff(TimeSpan d)
        => d + d > LiveEventsMaxBackoff ? LiveEventsMaxBackoff : d + d;
    /// <summary>
    /// This is the wait between every source being dead and the auto-stop firing. When it fires
    /// only the state is re-checked, not the sources.
    /// </summary>
    public static readonly TimeSpan AutoStopDelay = TimeSpan.FromMilliseconds(1500);
    public static readonly TimeSpan TeleprompterTick = TimeSpan.FromMilliseconds(100);
}
