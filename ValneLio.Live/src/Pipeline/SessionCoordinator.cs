using System.Runtime.InteropServices;
using ValneLio.Live.Answer;
using ValneLio.Live.Audio;
using ValneLio.Live.Config;
using ValneLio.Live.Detection;
using ValneLio.Live.Metrics;
using ValneLio.Live.Transcript;
using ValneLio.Live.Teleprompter;
using ValneLio.Live.Worker;

namespace ValneLio.Live.Pipeline;

/// <summary>The hot in-memory session. macOS SessionCoordinator.swift, primary lane
/// only (the dual-source half is dormant).
///
/// One pipeline queue: source callbacks, worker events, detector ticks, answer results and UI commands all
/// serialize through it. AnswerEngine's callbacks hop back onto it. The detector timer measures elapsed
/// monotonic time with a 1-s prune loop, so an App Nap pause cannot fire stale utterances or skew LiveTiming.
/// An in-memory-only lane -- no audio/transcript/prompt/TTS durability, no degraded recovery. Late
/// worker events from an older session are stale and dropped, never correlated with a new one.</summary>
public sealed partial class SessionCoordinator
{
    /// <summary>
    /// 180 s in nanoseconds, the monotonic unit used throughout.
    /// </summary>
    public const ulong CaptureSpokenContextWindowNs = 180 * Time.Second;

    /// <summary>
    /// All mutable session state below is touched only from work on this queue.
    /// </summary>
    private readonly SerialQueue _queue = new("ValneLio Live pipeline");
    private readonly Answer.IAnswerStreaming _llm;
    private readonly Func<ILiveWorker> _workerFactory;
    private readonly AnswerPrewarmer _prewarmer;
    private readonly ILiveMetricsSink _metrics;
    private readonly LiveMetricsAllowlist _allowlist;
    private readonly bool _metricsEnabled;
    private readonly IResourceSampler? _sampler;
    private readonly TimeProvider _time;
    private readonly SerialQueue _metricsQueue = new("ValneLio Live metrics");

    // ----- lifecycle / loaded worker (mutated on the pipeline queue) --------------------------
    private ILiveWorker? _worker;
    private ReadyEvent? _ready;
    private TaskCompletionSource<ReadyEvent>? _loadWaiter;
    private ITimer? _loadTimer;
    /// <summary>Nonfatal load failure observed while launch/Load write is still in flight; used once
    /// Load ownership is established so no waiter is left unresolved.</summary>
    private Exception? _earlyLoadFailure;

    /// <summary>
    /// This reads the volatile mirror, so it is safe from any thread. Code on the queue reads
    /// _state instead.
    /// </summary>
    public SessionState CurrentState => _stateSnapshot;
    private SessionState _state = SessionState.Idle;
    /// <summary>Lock-free mirror for Wipe/Shutdown/Retained, which may be called from any thread without
    /// hopping onto the pipeline queue.</summary>
    private volatile SessionState _stateSnapshot = SessionState.Idle;
    /// <summary>
    /// Every start, end and abort bumps this counter. Each timer, source and engine callback
    /// captures the value it was created under and does nothing once the two differ, so a late
    /// callback can never touch the next session.
    /// </summary>
    private int _generation;
    private string? _sessionId;
    /// <summary>
    /// Transcript retention defaults to 300 s. A timeline config can only lengthen it.
    /// </summary>
    private TranscriptStore _transcript = new(300 * Time.Second);
    private ConversationTimeline? _timeline;
    private ConversationSummarizer? _summarizer;
    private ConversationSummarizer.Summary? _latestSummary;
    private QuestionDetector? _detector;
    private AnswerEngine? _engine;
    private QuietSpeechMonitor _quiet = new();
    private TopicTracker _topics = new();
    private readonly AskedBook _book = new();
    /// <summary>Card id → how long (ms) Red Flags held that card's bubble — recorded from the engine's
    /// promote result and stamped onto the card's <c>session_metrics</c> row.</summary>
    private Dictionary<int, int> _heldByCard = new();
    private Dictionary<int, (ulong T, bool Complete)> _notedAt = new();
    private QuestionRules _questionRules = new();
    private Dictionary<SourceId, Packetizer> _packetizers = new();
    private IReadOnlyList<ILiveAudioSource> _sources = Array.Empty<ILiveAudioSource>();
    private HashSet<UtteranceKey> _finalized = new();
    private ReadingGuard _readingGuard = new();
    private Detection.ReadingState? _reading;
    private Dictionary<int, string> _bridgeSaid = new();
    /// <summary>Utterances the question-vs-Reading judgment already looked at — each gets one look, not one per
    /// update.</summary>
    private HashSet<UtteranceKey> _resolvedFollowUps = new();
    /// <summary>Latest top-level answer — the referent of a follow-up question.</summary>
    private (int Id, string Question, ulong Ns)? _lastAnswer;
    private int _triggerCount;
    /// <summary>This launch's usage records. Per-launch by design.</summary>
    private List<CallUsageRecord> _loggedUsage = new();
    private string? _invalidReason;
    private string? _interruptReason;
    private Task<SessionState>? _stopTask;
    private TaskCompletionSource<FinishedEvent>? _finishWaiter;
    private ITimer? _tickTimer;
    private ITimer? _resourceTimer;
    private ulong _lastPruneNs;
    private ulong _startedNs;
    private int _staleEvents;
    private Dictionary<SourceId, ulong> _lastLevelNs = new();
    private Dictionary<SourceId, SourceStatus> _sourceStatus = new();
    /// <summary>Ids of cards that ran an Advanced phase, captured for session_metrics.
    /// Rich-answer completion is Express's terminal status.</summary>
    private HashSet<int> _advancedStarted = new();
    private void CodingMark(int id, string name)
    {
        Log(new Dictionary<string, object?> { ["kind"] = "mark", ["trigger_id"] = id, ["name"] = name, ["t_ns"] = NowNs, ["detail"] = null });
    }

    /// <summary>The Coding lane, by card id. It runs NEXT TO the Answer lane — started, cancelled and
    /// counted independently — except where the STRICT gate makes one contingent on the other: the instant
    /// Answer arms a STRICT request its Coding turn is torn down. Everything else that tears a card down
    /// (ordinary cancel, supersede, extend, shutdown) goes through the Answer engine and so brings this lane
    /// down with it.</summary>
    private Dictionary<int, CodingLane> _codingCards = new();

    /// <summary>Coding only runs on an explicit non-English language — auto keeps the answer language.</summary>
    private string? CodingLanguage =>
        LiveLanguages.IsEnglish(Settings.Language) ? null : Settings.Language;

    /// <summary>The Coding lane's card. Sourced from the trigger because the Answer lane may never have seen it
    /// — <c>FinishTrigger</c> only calls in when Answers is on, so with Answers off the gate fires but the lane
    /// still owes a card. IsRefire stands the reader down for a card that is already on screen.</summary>
    private AnswerCard LaneCard(Trigger tr, TriggerKind kind) => new AnswerCard(tr.Id, tr.Text, tr.Source, kind) with
    {
        CardKind = AnswerCardKind.Coding, Language = Settings.Answer.ReplyLanguage == null ? null : Settings.Answer.ResponseLanguage,
        ExtendsCardId = tr.ExtendsTriggerId, IsRefire = tr.IsRefire, ReplacesCardId = tr.Replaces, IsReask = tr.Reask,
    };

    /// <summary>The LOOSE request. Server-gated upstream — it exists only because the server's
    /// <c>detect_and_respond</c> returned <c>should_respond</c>. There is no detector trigger to hang it on and
    /// none is wanted: this is a request for code, not an answer to a question.</summary>
    private void StartProbe(Trigger fired)
    {
        // SoloSpeaker is Detection, not Coding policy (90daf5b): it admits `you`, and the probe must follow it.
        if (!Settings.CodingRequests || !Settings.AnswersEnabled || _engine is not { } e) return;
        if (fired.Source != SourceId.Others && !Settings.Detector.SoloSpeaker) return;
        // The window covers the round trip, which on the standing-by bar is the whole speech (ContextAssembler).
        var turn = fired.FiredAtNs > 90 * Time.Second ? fired.FiredAtNs - 90 * Time.Second : 0UL;
        // At most one unfinished Coding lane per source inside that window. A new probe for the
        // same speaker is dropped while one is still working.
        if (_codingCards.Values.Any(l => !l.Finished && l.Trigger.Source == fired.Source && l.Trigger.FiredAtNs >= turn))
            return;
        if (WorkRelevanceRules.Classify(fired.Text, _questionRules.Lexicon) == WorkRelevance.NoWork) return;
        // SkipAllowed is a POLICY PARAMETER of the strict path it reaches (2edd280): `should_respond` stays
        // the commit, `skip_allowed` only licenses carrying on talking.
        var tr = fired.SkipAllowed ? fired : fired with { SkipAllowed = true };
        var ctx = ContextAssembler.Assemble(
            tr, NowNs, _transcript, _topics, _book.Asked, Settings.ContextMode,
            _latestSummary?.TextAt(NowNs, Settings.Summarizer), TimelineContext(tr.Key));
        var repeated = _detector?.HasRecentCodingCard(NowNs) ?? false;
        // The positional flags differ from the fire path's Start call: here the first is false and
        // the second true. The third is the recent-coding-card flag.
        e.Start(tr, ctx.Context, ctx.Topics, ctx.RecentQuestions, ctx.Summary, false, true, repeated,
            ctx.ContextLabel, ctx.ConversationBlock);
        CodingMark(tr.Id, "coding_probe");
    }

    /// <summary>The same contract as Answer, for code. One request per moment — no scripted
    /// express/advanced, and STRICT where the Answer lane is LOOSE, because a swallowed request is
    /// worse than a mispredicted explanation.</summary>
    private void StartCoding(Trigger tr)
    {
        // Origin is stamped here, not decided in the UI: how a request obtains working code must not
        // depend on which driver the client happened to wire.
        var origin = tr.CodingUnsure ? CodingRequestOrigin.UnsureBridge
                   : tr.OfferConfirmed ? CodingRequestOrigin.OfferConfirmation
                   : CodingRequestOrigin.Model;
        // The new lane is stored first. The prev != Id check then stops a trigger that names
        // itself as replaced from cancelling the lane it just created.
        _codingCards[tr.Id] = new CodingLane(LaneCard(tr, tr.Kind), tr, origin);
        // A card that supersedes one the Coding sidecar is still working on must retire that turn.
        if (tr.Replaces is int prev && prev != tr.Id && _codingCards.ContainsKey(prev))
            CancelCoding(prev, "replaced", notify: true);
        // `card` fires exactly once per id: with Answers off nothing else announces the card; with Answers on
        // the Answer engine does.
        if (_engine == null) OnCard?.Invoke(_codingCards[tr.Id].Card);
        CodingMark(tr.Id, "coding_request_detected");
        EmitCodingRequest(tr.Id);
    }

    /// <summary>A detected <c>coding_request</c> trigger. The detector already required the answer
    /// marker in the same final ASR as the LIVE intent sentence; MAYBE_CODING_REQUEST confirms the same
    /// preceding words are likely a reference to a request (for example, "here's the coding problem" after
    /// "I'll give you another coding project"), while leaving reported past tense alone. Neither score creates
    /// intent by itself. There is no PredictCoding gate: the server decides what is a coding
    /// request, through detect_and_respond.</summary>
    private void CodeMarkerSeen(Trigger tr, TriggerKind kind)
    {
        if (!Settings.CodingRequests || CurrentState is not (SessionState.Running or SessionState.Flushing)) return;
        if (_codingCards.ContainsKey(tr.Id) || tr.Bridge != null) return;   // one card per trigger, never a bridge, never a server card
        // SoloSpeaker admits a HOTKEY beyond the sole speaker (23e86bd5), and the probe is perfectly willing
        // to follow a deliberate request. A hotkey says the question/request IS THE USER'S.
        if (tr.Source != SourceId.Others && tr.Kind != TriggerKind.Hotkey && !Settings.Detector.SoloSpeaker) return;
        if (_detector is not { } d) return;
        d.PinTrigger(tr.Id);        // a Coding card is never retired with nothing on it
        // The intent is a follow-up whenever the detector still counts a recent coding card, and a
        // fresh request otherwise.
        var t = tr with { Coding = d.HasRecentCodingCard(NowNs) ? CodingIntent.FollowUp : CodingIntent.Request };
        _codingCards[t.Id] = new CodingLane(LaneCard(t, kind), t, CodingRequestOrigin.Model);
        // Classification only on an existing card — every Coding card starts LOOSE.
        _engine?.SetCardKind(t.Id, AnswerCardKind.Coding);
        EmitCodingRequest(t.Id);
    }

    /// <summary>STRICT arrived after LOOSE — express + advanced cards now follow. This just
    /// re-emits the request; the sidecar's coalescing path (already built) handles making a started LOOSE run
    /// produce express+advanced rather than starting a second one.</summary>
    private void PromoteCoding(int id)
    {
        if (!_codingCards.TryGetValue(id, out var l) || l.Finished) return;
        // Moving the kind off Speculative makes EmitCodingRequest treat the request as strict, so
        // the "sent" mark is now logged.
        l.Card = l.Card with { Kind = TriggerKind.Confirmed };
        // Standalone card contract: with Answers on the Answer engine emits the promoted card.
        if (_engine == null) OnCard?.Invoke(l.Card);
        EmitCodingRequest(id);
    }

    private void EmitCodingRequest(int id)
    {
        if (!_codingCards.TryGetValue(id, out var l)) return;
        // A Speculative card is sent as a loose request: it is logged as demand only and no "sent"
        // mark is recorded.
        var loose = l.Card.Kind == TriggerKind.Speculative;
        var question = CodingRequestText.Build(l.Trigger.Text, l.Trigger.Key, l.Trigger.FiredAtNs, _transcript);
        // Only model-originated requests can be flagged confident. Unsure-bridge and
        // offer-confirmation requests always go out unconfident.
        var confident = l.Origin == CodingRequestOrigin.Model &&
            LiveCodingConfidence.IsQuestionAboutApproach(l.Trigger.Text, CodingLanguage);
        OnCodingRequest?.Invoke(new CodingRequest(id, question, CodingLanguage, l.Trigger.Source,
            l.Trigger.Coding == CodingIntent.FollowUp, loose, l.Origin, confident));
        if (loose) return;   // LOOSE is demand only — no user-visible claim without delivery evidence.
        CodingMark(id, "coding_request_sent");
    }

    private void CancelCoding(int id, string reason, bool notify)
    {
        // Cancelling is idempotent. A finished lane, including one that already delivered, is
        // never reopened or re-cancelled.
        if (!_codingCards.TryGetValue(id, out var l) || l.Finished) return;
        l.Finished = true;
        var c = l.Card;
        // Only phases still pending or streaming become Cancelled. A phase that already finished
        // keeps its status.
        if (c.ExpressStatus.Status is PhaseStatus.Pending or PhaseStatus.Streaming) c = c with { ExpressStatus = PhaseState.Cancelled };
        if (c.AdvancedStatus.Status is PhaseStatus.Pending or PhaseStatus.Streaming) c = c with { AdvancedStatus = PhaseState.Cancelled };
        l.Card = c;
        // Standalone card contract (Answers off): the bubble still leaves the screen.
        if (_engine == null) OnCard?.Invoke(c);
        if (notify) OnCodingCancel?.Invoke(id);     // workers ignore a request already sent
        CodingMark(id, "coding_cancelled");
    }

    /// <summary>One ready payload from the Coding sidecar updates its standalone card (Answers off); called on
    /// the sidecar's stdout reader, it hops onto the pipeline queue. A payload means SOME code, claimed with
    /// either confidence — verifiability is capture-prior context, never a bar.</summary>
    public void UpdateCodingCard(int id, string? express, string? advanced, bool done) => _queue.Post(() =>
    {
        // Payloads only update standalone cards (engine null). Loose cards and finished lanes
        // ignore late payloads, so a shown card is never rewritten after its done.
        if (_engine != null || CurrentState is not (SessionState.Running or SessionState.Flushing) ||
            !_codingCards.TryGetValue(id, out var l) || l.Finished ||
            l.Card.Kind == TriggerKind.Speculative) return;
        var hasExpress = !string.IsNullOrWhiteSpace(express);
        var hasAdvanced = !string.IsNullOrWhiteSpace(advanced);
        var c = l.Card with { Express = express, Advanced = advanced };
        // Advanced text arriving implies Express is over. Example: express and advanced both
        // present with done false gives Express Done and Advanced Streaming.
        if (hasExpress) c = c with { ExpressStatus = done || hasAdvanced ? PhaseState.Done : PhaseState.Streaming };
        if (hasAdvanced) c = c with { AdvancedStatus = done ? PhaseState.Done : PhaseState.Streaming };
        if (done)
        {
            // On done, a phase with no text is closed anyway: Express becomes Done, and Advanced
            // becomes Cancelled and unavailable. No card is left with a phase still in progress.
            if (!hasExpress) c = c with { ExpressStatus = PhaseState.Done };      // never strand a card
            if (!hasAdvanced) c = c with { AdvancedStatus = PhaseState.Cancelled, AdvancedUnavailable = true };
            l.Finished = true;
        }
        l.Card = c;
        OnCard?.Invoke(c);
        NoteShown(c);
    });

    /// <summary>A known Coding request produced NO payload: nothing is claimed. With Answers on the
    /// card falls back to ordinary Answer mode; with Answers off the Coding card is closed and marked
    /// unavailable.</summary>
    public void CodingFailed(int id) => _queue.Post(() =>
    {
        if (CurrentState is not (SessionState.Running or SessionState.Flushing)) return;
        if (!_codingCards.TryGetValue(id, out var l) || l.Finished || l.Card.Kind == TriggerKind.Speculative) return;
        l.Finished = true;
        CodingMark(id, "coding_fallback");
        // With an engine, the lane is removed, so later payloads, first-code notes and user
        // cancels for this id find nothing. The engine keeps the card as an ordinary answer.
        if (_engine is { } eng)
        {
            // The card returns to the Answer lane as an ordinary Answer card.
            _codingCards.Remove(id);
            eng.SetCardKind(id, AnswerCardKind.Answer);
            return;
        }
        // No Answer lane to replay into (Answers off): drop the Coding card outright and say why, in the
        // Answer card's diagnostic channel.
        l.Card = l.Card with { CodingUnavailable = true, ExpressStatus = PhaseState.Done,
            AdvancedStatus = PhaseState.Cancelled, AdvancedUnavailable = true };
        OnCard?.Invoke(l.Card);
    });

    /// <summary>The USER closed a Coding card. The cancel is unconditional, which is safe because every
    /// request is deduped per trigger id (app side) and ignored by a non-live worker. The Answer turn for the
    /// same id is cancelled too.</summary>
    public void CancelCodingCard(int id) => _queue.Post(() =>
    {
        // A lane that was handed back to the Answer lane, or that belongs to a session since
        // reset, is not in the map, so nothing is cancelled.
        if (!_codingCards.ContainsKey(id)) return;   // already finished naturally — nothing to retract
        CancelCoding(id, "app_cancelled", notify: true);
        _engine?.Cancel(id, "coding_cancelled");
    });

    /// <summary>The first CODE of a coding whisper — the whisper gets the SHORT fuse. The
    /// server still judges whether it may sustain; this only re-arms the local fuse for a card it judged.</summary>
    public void NoteCodingFirstCode(int id) => _queue.Post(() =>
    {
        if (CurrentState is not (SessionState.Running or SessionState.Flushing)) return;
        // First code is noted once per lane. Later reports do not move the detector's coding-card
        // time.
        if (!_codingCards.TryGetValue(id, out var l) || l.FirstCode) return;
        l.FirstCode = true;
        CodingMark(id, "coding_first_code");
        _detector?.NoteCodingCard(NowNs);
    });

    /// <summary>A coding probe that passed BOTH server judgments reports back that the card went up (UI side,
    /// after the card file is written) — the latch reopens, and the whisper window with it.</summary>
    public void NoteCodingCardShown() => _queue.Post(() =>
    {
        // Unlike the other coding hooks, this one is ignored while Flushing.
        if (CurrentState != SessionState.Running) return;
        _detector?.NoteCodingCard(NowNs);
    });

    /// <summary>Direct spoken context gathered at the capture trigger, before the app chooses Express's
    /// presentation. Times account only for this 180s utterance-window query.</summary>
    public CapturedSpokenContext CaptureSpokenContext(ulong windowNs = CaptureSpokenContextWindowNs) =>
        _queue.Run(() =>
        {
            // This runs on the queue, so it reads _state directly. Outside Running it returns
            // empty context.
            if (_state != SessionState.Running) return CapturedSpokenContext.Empty;
            var now = NowNs;
            // The start of the window is clamped at zero for the same ulong reason as in
            // StartProbe.
            var since = now > windowNs ? now - windowNs : 0UL;
            var lines = _transcript.ConversationLines(since);
            var codingRequested = Settings.CodingRequests && (_detector?.HasRecentCodingCard(now) ?? false);
            return new CapturedSpokenContext(lines, codingRequested);
        });

    internal void HandleForTesting(IReadOnlyList<DetectorAction> actions) => _queue.Run(() => Handle(actions));

    // ----- callbacks into the app (coding writes via the sidecar, so no coding-file API here) -----
    public Action<SessionState, string?>? OnState { get; set; }
    public Action<Utterance>? OnUtterance { get; set; }
    public Action<SourceId>? OnSpeechEnd { get; set; }
    public Action<AnswerCard>? OnCard { get; set; }
    public Action<UsageTotals>? OnUsage { get; set; }
    public Action<ResourceSample>? OnResources { get; set; }
    /// <summary>Input level in dBFS per source (-120 for silence), throttled to ≤10 Hz per source.</summary>
    public Action<SourceId, float>? OnLevel { get; set; }
    /// <summary>Per-source lifecycle into the app (level-0 pull on permission denial). Also
    /// the document store's reset signal — closed documents do not survive either.</summary>
    public Action<SourceId, SourceEvent>? OnSourceEvent { get; set; }
    /// <summary>Advisory UI hint (e.g. "speaker too quiet") — app-logged only.</summary>
    public Action<SourceId>? OnHint { get; set; }
    /// <summary>A <c>start</c> the worker refused, by contract kind.</summary>
    public Action<SessionErrorKind>? OnStartRefused { get; set; }
    /// <summary>One coding request per detected coding-request trigger. The app rebinds the
    /// sidecar's card file and sends the sidecar
    /// Cancel/Request — the coding requests remain out-of-band from the Answer lane above.</summary>
    public Action<CodingRequest>? OnCodingRequest { get; set; }
    /// <summary>The coding card this trigger owned is over (a newer turn replaced it); the app cancels
    /// that id's coding request out-of-band so the sidecar stops producing for a retired turn.</summary>
    public Action<int>? OnCodingCancel { get; set; }

    public SessionSettings Settings { get; }

    public SessionCoordinator(
        SessionSettings settings,
        Answer.IAnswerStreaming llm,
        Func<ILiveWorker> workerFactory,
        ILiveMetricsSink? metrics = null,
        LiveMetricsAllowlist? allowlist = null,
        IResourceSampler? sampler = null,
        TimeProvider? timeProvider = null)
    {
        Settings = settings;
        _llm = llm;
        _workerFactory = workerFactory;
        _time = timeProvider ?? TimeProvider.System;
        _prewarmer = new AnswerPrewarmer(llm, null, _time);
        _metrics = metrics ?? NullMetricsSink.Instance;
        _allowlist = allowlist ?? LiveMetricsAllowlist.Standard;
        _metricsEnabled = _metrics is not NullMetricsSink;
        _sampler = sampler;
    }

    /// <summary>App-side events (hotkey, UI marks) carry the same monotonic clock audio and worker events use.</summary>
    public ulong NowNs => AnswerEngine.MonotonicNs(_time);

    /// <summary>The session's detector policy as it actually runs. Two Live-speed clamps on
    /// the stock config (587f374): a worker sends utterance updates per decoded chunk, so a
    /// debounce shorter than a chunk can never observe silence and a promote window shorter
    /// than that can never confirm — macOS gets both from Silero finalization instead. The
    /// tail window covers the full app-observed round trip (≈2 chunks) so an answer started
    /// on the rapidly agreeing follow-up text is the answer we keep (bdf9ebe).</summary>
    public DetectorConfig EffectiveDetectorConfig
    {
        get
        {
            var d = Settings.Detector;
            // Example: with ChunkMs 500 and StableMs 200, the debounce is max(300, 200, 640) = 640
            // ms, PromoteStableMs is at least 1280 ms and TailMs at least 1030 ms. 300 ms is the
            // floor for small chunks.
            var debounced = Math.Max(300, Math.Max(d.StableMs, Settings.ChunkMs + 140));
            return d with
            {
                StableMs = debounced,
                PromoteStableMs = Math.Max(d.PromoteStableMs, 2 * debounced),
                TailMs = Math.Max(d.TailMs, 2 * Settings.ChunkMs + 30),
                EchoReplace = Settings.EchoMode != EchoMode.Off,
                CodingRequests = d.CodingRequests || Settings.CodingRequests,
            };
        }
    }

    public override string ToString() => $"SessionCoordinator {{ State = {CurrentState} }}";

    private void SetState(SessionState s, string? message = null)
    {
        // Both copies are updated before the callback, so a handler that reads CurrentState
        // already sees the new state.
        _state = s;
        _stateSnapshot = s;
        OnState?.Invoke(s, message);
    }

    // ===================== load lane =====================

    /// <summary>wire_name values are fixed by the Svelte state types, never inferred — these match
    /// QuestionDetector.swift's hotkeyBlocker wire names too.</summary>
    internal static string Wire(SessionState s) => s.ToString().ToLowerInvariant();

    public async Task<ReadyEvent> LoadAsync()
    {
        var immediate = _queue.Run<ReadyEvent?>(() =>
        {
            // A worker that is already loaded is reused without any state change. The cached ready
            // event is cleared whenever the worker is dropped.
            if (_ready is { } cached && _worker != null) return cached;
            // Only one load or session at a time. A concurrent call gets Busy with the wire name
            // of the current state.
            if (_state is SessionState.Loading or SessionState.Running or SessionState.Flushing)
                throw new LiveSessionException(SessionErrorKind.Busy, Wire(_state));
            SetState(SessionState.Loading);
            return null;
        });
        if (immediate != null) return immediate;

        try
        {
            var ready = await LaunchAndLoadAsync().ConfigureAwait(false);
            _queue.Run(() => SetState(SessionState.Idle,
                ready.BackendObserved != ready.BackendRequested ? "backend_mismatch" : null));
            return ready;
        }
        catch (Exception e)
        {
            // Any load failure terminates the half-started worker (waiting up to 2 s) and returns
            // to Idle. The message carries the lowercased error kind, or "unknown" for other
            // exceptions.
            _queue.Run(() =>
            {
                _worker?.Terminate(TimeSpan.FromSeconds(2));
                _worker = null;
                _ready = null;
                SetState(SessionState.Idle, "load_failed:" + (e is LiveSessionException lse ? lse.Kind.ToString().ToLowerInvariant() : "unknown"));
            });
            throw;
        }
    }

    private Task<ReadyEvent> LaunchAndLoadAsync()
    {
        var w = _workerFactory();
        // Handlers are attached before Launch, so no event or failure from a fast-starting process
        // is missed. The failure handler passes w along so that failures from a stale worker can
        // be told apart.
        w.EventReceived += e => _queue.Post(() => HandleWorkerEvent(e));
        w.Failed += f => _queue.Post(() => HandleWorkerFailure(f, w));
        // _worker is set before Launch, so a failure raised during launch passes the
        // ReferenceEquals check in HandleWorkerFailure. Any early failure left from an earlier
        // attempt is cleared.
        _queue.Run(() => { _worker = w; _earlyLoadFailure = null; });
        try { w.Launch(); }
        catch (Exception) { throw new LiveSessionException(SessionErrorKind.WorkerLaunch); }

        var settings = Settings;
        var parameters = new LoadParameters(settings.ModelPath, settings.Backend, settings.ChunkMs,
            settings.HangoverMs, settings.EnergyThresholdDb, settings.MinSpeechMs, settings.MaxUtteranceMs,
            false);

        // Continuations run asynchronously, so whoever awaits LoadAsync never resumes inline on
        // the pipeline queue's thread inside ResolveLoad.
        var waiter = new TaskCompletionSource<ReadyEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Post(() =>
        {
            _loadWaiter = waiter;
            // The worker may have died between spawn and this post; resolve now rather than waiting for a
            // second process death event that will not be redelivered.
            if (_earlyLoadFailure is { } early)
            {
                _earlyLoadFailure = null;
                ResolveLoad(null, early);
                return;
            }
            try { w.Send(new WorkerCommand.Load(parameters)); }
            catch (Exception) { ResolveLoad(null, new LiveSessionException(SessionErrorKind.LoadFailed, "write_failed")); return; }
            // This is a one-shot timer. Whichever comes first, the ready event, a failure or the
            // timeout, resolves the waiter, and ResolveLoad ignores the rest.
            _loadTimer = _time.CreateTimer(
                _ => _queue.Post(() => ResolveLoad(null, new LiveSessionException(SessionErrorKind.LoadTimeout))),
                null, settings.LoadTimeout, Timeout.InfiniteTimeSpan);
        });
        return waiter.Task;
    }

    private void ResolveLoad(ReadyEvent? ready, Exception? error)
    {
        var waiter = _loadWaiter;
        // Single resolution: the first ready event, failure or timeout wins, and the timer is
        // disposed with it.
        if (waiter == null) return;   // already resolved (timeout raced a ready, or vice versa)
        _loadWaiter = null;
        _loadTimer?.Dispose();
        _loadTimer = null;
        if (ready != null)
        {
            _ready = ready;
            waiter.TrySetResult(ready);
        }
        else
        {
            waiter.TrySetException(error ?? new LiveSessionException(SessionErrorKind.LoadFailed));
        }
    }

    // ===================== start / run lane =====================

    public async Task StartAsync(IReadOnlyList<ILiveAudioSource> sources)
    {
        var gen = _queue.Run(() =>
        {
            if (_worker is not { } w || _ready is not { } ready)
                throw new LiveSessionException(SessionErrorKind.NotLoaded);
            // A new session may start from Idle or from any terminal state, but never while
            // loading, running or flushing.
            if (_state is not (SessionState.Idle or SessionState.Finished or SessionState.Cancelled or SessionState.Invalid or SessionState.Interrupted))
                throw new LiveSessionException(SessionErrorKind.Busy, Wire(_state));

            // Validate the launch request fully before mutating anything, so a rejection leaves us Idle and loaded.
            string? language = StartLanguage(Settings);
            // Language support is checked before the generation bump or any reset, so a refused
            // language leaves the previous state and the loaded worker untouched.
            if (!ready.Supports(language))
                throw new LiveSessionException(SessionErrorKind.UnsupportedLanguage);

            // The generation is bumped before any state is replaced, so callbacks still queued
            // from the previous session are already inert when the new detector and engine appear.
            _generation++;
            var gen = _generation;
            var runId = Settings.RunId ?? MakeRunId();
            try
            {
                _sessionId = runId;
                // Script languages do not use the Latin word gap as a token separator. For a language
                // the recognizer actually supports, use its lexicon instead of inferring from a BCP-47 family.
                if (Settings.Timeline is { } tc)
                {
                    // The window is never shorter than the default 300 s, even if the timeline
                    // asks for less.
                    _transcript = new TranscriptStore(Math.Max(300 * Time.Second, tc.WindowNs));
                    var spaced = LiveLanguages.IsEnglish(Settings.Language) ||
                        QuestionRules.ForLanguage(Settings.Language).Lexicon?.Spaced != false;
                    _timeline = new ConversationTimeline(tc with { Spaced = spaced });
                }
                else
                {
                    _transcript = new TranscriptStore(300 * Time.Second);
                    _timeline = null;
                }
                _quiet = new QuietSpeechMonitor();
                _topics = new TopicTracker();
                _questionRules = QuestionRules.ForLanguage(Settings.Language);
                _detector = new QuestionDetector(EffectiveDetectorConfig, _questionRules);
                _engine = Settings.AnswersEnabled ? MakeEngine(gen) : null;
                _summarizer?.Wipe();
                _summarizer = MakeSummarizer(gen);
                _latestSummary = null;
                // Fill the provider's answer cache up front when the client supports prewarming.
                if (_engine is { } cachePrimer && _llm is IAnswerPrewarming) cachePrimer.PrimeCacheAsync();
                // ToDictionary throws on two sources with the same SourceId. That lands in the
                // catch below and the session ends as Invalid.
                _packetizers = sources.ToDictionary(x => x.SourceId, x => new Packetizer(x.SourceId));
                _sources = sources.ToArray();
                _finalized = new HashSet<UtteranceKey>();
                _readingGuard = new ReadingGuard(_questionRules.Lexicon);
                _notedAt = new();
                _resolvedFollowUps = new();
                _lastAnswer = null;
                _reading = null;
                _bridgeSaid = new();
                _book.Clear();
                _heldByCard = new();
                _advancedStarted = new HashSet<int>();
                _loggedUsage = new List<CallUsageRecord>();
                _codingCards = new Dictionary<int, CodingLane>();
                _triggerCount = 0;
                _invalidReason = null;
                _interruptReason = null;
                _stopTask = null;
                _finishWaiter = null;
                _lastLevelNs = new Dictionary<SourceId, ulong>();
                _staleEvents = 0;
                _sourceStatus = new Dictionary<SourceId, SourceStatus>();
                _startedNs = NowNs;

                Log(SessionStartMetrics(runId, ready, sources.Count));

                // The worker's current session is set before Start is sent, so events for this run
                // id are not treated as another session's.
                w.CurrentSession = runId;
                w.Send(new WorkerCommand.Start(runId, sources.Select(x => x.SourceId).ToArray(), language, SpeechContextsFor(Settings)));
                // Running is set only after Start was written. If the write throws, the catch
                // below ends the launch as Invalid.
                SetState(SessionState.Running);
                StartTimers(gen);
                StartPrewarm(gen);
                return gen;
            }
            catch (Exception)
            {
                // A failed start undoes the partial launch: timers and prewarm stop, a session_end
                // row marked invalid is logged, the material is wiped, and the generation is
                // bumped again so anything already scheduled stays inert.
                StopTimers();
                _prewarmer.Stop();
                w.CurrentSession = null;
                Log(new() { ["kind"] = "session_end", ["status"] = Wire(SessionState.Invalid), ["run_id"] = runId,
                    ["started_ns"] = _startedNs, ["ended_ns"] = NowNs, ["invalid"] = true, ["llm"] = Settings.LlmKind,
                    ["usage"] = UsageSummary(new UsageTotals()) });
                WipeLocked();
                _sources = Array.Empty<ILiveAudioSource>();
                _generation++;
                SetState(SessionState.Invalid, "start_failed");
                throw;
            }
        });

        // Sources start after the queue work returns and outside the queue. A source that fails to
        // start is reported as a source error and does not end the session.
        foreach (var source in sources)
        {
            var id = source.SourceId;
            try
            {
                await source.StartAsync(
                    (samples, hostNs) => Deliver(id, samples, hostNs, gen),
                    e => OnSource(id, e, gen)).ConfigureAwait(false);
            }
            catch (Exception)
            {
                OnSource(id, new SourceEvent.Error("start_failed"), gen);
            }
        }
    }

    private static string MakeRunId()
    {
        // Includes a nonce so two launches in the same second can't collide — a session_id
        // made of whole seconds, zero-padded hex or not, collided for real (e69f5248).
        return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)
             + "-" + Random.Shared.Next(0, 65536).ToString("x4", System.Globalization.CultureInfo.InvariantCulture);
    }

    private AnswerEngine MakeEngine(int gen)
    {
        // Both concrete clients vend their own runtime's backup; a custom test double vends none.
        var backupProvider = _llm as IAnswerBackupProviding;
        var coding = Settings.CodingRequests ? Settings.Answer with { CodingMarker = true } : Settings.Answer;
        return new AnswerEngine(
            _llm, coding,
            card => _queue.Post(() =>
            {
                // Each engine callback checks the generation first. Cards, marks, usage and code
                // markers from an ended session are dropped.
                if (_generation != gen) return;
                OnCard?.Invoke(card);
                NoteShown(card);
                // The model produced nothing at all — the guard's record of a shown question and
                // its trigger must not keep short-circuiting the next take (the same
                // transcript again is a NEW trigger).
                if (QuestionBinding.FailedWithoutAnswer(card))
                    _detector?.ForgetQuestion(card.Id);
            }),
            m => _queue.Post(() =>
            {
                if (_generation != gen) return;
                if (m.Name is "express_done" or "advanced_first_token") _advancedStarted.Add(m.TriggerId);
                Log(new() { ["kind"] = "mark", ["trigger_id"] = m.TriggerId, ["name"] = m.Name, ["t_ns"] = m.TNs, ["detail"] = null });
            }),
            backupProvider?.MakeBackupClient(),
            backupProvider?.MakeBackupClient(),
            (record, totals) => _queue.Post(() =>
            {
                if (_generation != gen) return;
                // Every model call writes a usage row — here, where terminal,
                // superseded, cancelled, skipped and blocked calls all pass, before the card byte-match
                // path can return early (preconditions-first wire order).
                Log(UsageEvent(record));
                _loggedUsage.Add(record);
                OnUsage?.Invoke(totals);
            }),
            _time,
            // A code marker in the answer hands the trigger to the Coding lane.
            (trigger, kind) => _queue.Post(() =>
            {
                if (_generation != gen) return;
                CodeMarkerSeen(trigger, kind);
            }));
    }

    private ConversationSummarizer? MakeSummarizer(int gen)
    {
        if (Settings.ContextMode != ConversationContextMode.Summary || !Settings.AnswersEnabled) return null;
        return new ConversationSummarizer(_llm, () => NowNs, SummarizerConfig(Settings),
            summary => _queue.Post(() =>
            {
                // The _summarizer null check drops a summary that arrives after a wipe within the
                // same generation.
                if (_generation == gen && _summarizer != null) _latestSummary = summary;
            }),
            run => _queue.Post(() =>
            {
                if (_generation != gen || _summarizer == null) return;
                Log(new() { ["kind"] = "recap",
                    ["outcome"] = run.Ok ? "done" : "failed", ["seq"] = run.Index, ["line_count"] = run.Lines,
                    ["first_token_ms"] = MsSince(run.FirstTokenNs, run.StartedNs),
                    ["duration_ms"] = MsSince(run.EndedNs, run.StartedNs), ["t_ns"] = run.EndedNs });
                // Recap calls are model calls like any other. A run whose usage is
                // not reported at all is not recorded.
                var u = run.Usage;
                // A run that reports neither input nor output tokens writes no usage row at all,
                // rather than a row of zeros.
                if (u.InputTokens == null && u.OutputTokens == null) return;     // unknown, not usage facts
                // Recap usage is filed under trigger id 0, so it is never attributed to a card.
                var rec = new CallUsageRecord(0, "summary", 1, "summary", u.InputTokens,
                    u.OutputTokens, u.CacheReadTokens ?? 0, u.CacheCreationTokens ?? 0, run.EndedNs);
                Log(UsageEvent(rec));
                _loggedUsage.Add(rec);
            }));
    }

    /// <summary>Milliseconds from <paramref name="start"/> to <paramref name="end"/>, clamped at zero; null
    /// when the end was never reached.</summary>
    internal static object? MsSince(ulong? end, ulong start) =>
        end is { } e ? (e >= start ? (e - start) / 1e6 : 0d) : null;

    public static IReadOnlyDictionary<string, object?> AnswerConfigMetrics(AnswerConfig a)
    {
        var profileSet = AnswerConfig.NormalizedProfile(a.Profile) != null;
        return new Dictionary<string, object?>
        {
            ["single_call"] = true,
            ["answer_max_tokens"] = a.AnswerMaxTokens,
            ["thinking"] = "disabled",
            ["first_token_timeout_s"] = a.ExpressFirstTokenTimeout,
            ["hedge_after_s"] = a.HedgeAfterSeconds,
            ["second_hedge_after_s"] = a.SecondHedgeAfterSeconds,
            ["stall_after_s"] = a.StallAfterSeconds,
            ["max_concurrent_chains"] = a.MaxConcurrentChains,
            ["protect_unshown"] = a.ProtectUnshown,
            ["effort_supported"] = a.EffortSupported,
            ["profile_set"] = profileSet,
            ["mode"] = AnswerModes.WireName(a.Mode),
            ["soft_link"] = a.SoftLink,
            ["profile_source"] = a.ProfileSource.Length > 0 ? a.ProfileSource : profileSet ? "manual" : "none",
        };
    }

    /// <summary>The configured answer provider's WIRE name, plus every connection setting it vended a card from —
    /// without this, two launches that differ only in <c>VALNELIO_OPENAI_BASE_URL</c> /
    /// <c>VALNELIO_CLAUDE_BASE_URL</c> / model id are indistinguishable after the fact. A test double vends none,
    /// so only the wire name is logged. Keys mirror macOS's presence-gated logging (<c>80417ad</c>): omitted, not
    /// null, when unset, so the JSONL a reader sees never lies about configuration it didn't have.</summary>
    public static IReadOnlyDictionary<string, object?> LlmInfo(string kind, Answer.IAnswerStreaming llm)
    {
        var info = new Dictionary<string, object?> { ["kind"] = kind };
        if (llm is IAnswerBackupProviding p)
            foreach (var (k, v) in p.ConfigInfo) info.TryAdd(k, v);
        return info;
    }

    private Dictionary<string, object?> SessionStartMetrics(string runId, ReadyEvent r, int sourceCount) => new()
    {
        ["kind"] = "session_start",
        ["run_id"] = runId,
        ["t_ns"] = NowNs,
        ["backend_requested"] = Settings.Backend,
        ["backend_observed"] = r.BackendObserved,
        ["backend_mismatch"] = r.BackendObserved != Settings.Backend,
        ["chunk_ms"] = Settings.ChunkMs,
        ["hangover_ms"] = Settings.HangoverMs,
        ["llm"] = Settings.LlmKind,
        ["llm_info"] = LlmInfo(Settings.LlmKind, _llm),
        ["echo_mode"] = EchoWire(Settings.EchoMode),
        ["source_count"] = sourceCount,
        ["load_ms"] = r.LoadMs,
        ["warmup_ms"] = r.WarmupMs,
    };

    /// <summary>
    /// Any mode other than Off and SoftwareAec is logged as "software".
    /// </summary>
    private static string EchoWire(EchoMode m) => m switch
    {
        EchoMode.Off => "off",
        EchoMode.SoftwareAec => "software_aec",
        _ => "software",
    };

    /// <summary>The usage SUMMARY's <c>model</c> — what the chain ACTUALLY exercised over this
    /// session, not what primary/fallbacks claim to offer (<c>IAnswerBackupProviding.UsageModelName</c>).</summary>
    private string UsageModelName => (_llm as IAnswerBackupProviding)?.UsageModelName ?? Settings.LlmKind;

    private Dictionary<string, object?> UsageSummary(UsageTotals t) => new()
    {
        ["model"] = UsageModelName, ["input_tokens"] = t.InputTokens, ["output_tokens"] = t.OutputTokens,
        ["cache_read_tokens"] = t.CacheReadTokens, ["cache_creation_tokens"] = t.CacheCreationTokens,
        ["answered"] = t.Answered, ["cancelled"] = t.Cancelled, ["skipped"] = t.Skipped, ["failed"] = t.Failed,
        ["output_unknown_calls"] = t.OutputUnknownCalls, ["usage_unknown_calls"] = t.UsageUnknownCalls,
        // codex-measured had no usage object: those calls carry an ESTIMATED figure beside the unknown
        // so the cost read is never a bare null where we have a generous one — and never presented as
        // a true count either.
        ["estimated_calls"] = t.EstimatedCalls, ["estimated_input_tokens"] = t.EstimatedInputTokens,
        ["estimated_output_tokens"] = t.EstimatedOutputTokens,
    };

    /// <summary>Record that a card reached the screen: when its first answer text actually went up, and which
    /// question was on screen, so the next question can be recognised as a follow-up.</summary>
    private void NoteShown(AnswerCard card)
    {
        if (!card.IsVisible) return;
        // Nothing is recorded until some answer text is visible. For a continuation card, Advanced
        // text alone is enough.
        if (card.Express.Length == 0 && !(card.ContinuesCardId is not null && card.Advanced.Length > 0)) return;
        var now = NowNs;
        // The timestamp is refreshed only when the card or question changes, so follow-up age
        // counts from when that question first went up.
        if (_lastAnswer?.Question != card.Question || _lastAnswer?.Id != card.Id) _lastAnswer = (card.Id, card.Question, now);
        // A card is complete once neither phase is still pending or streaming.
        var complete = card.ExpressStatus.Status is not (PhaseStatus.Pending or PhaseStatus.Streaming) &&
            card.AdvancedStatus.Status is not (PhaseStatus.Pending or PhaseStatus.Streaming);
        // Repeats are throttled to one every 250 ms per card. The first complete update always
        // gets through, so the guard sees the final text.
        if (_notedAt.TryGetValue(card.Id, out var seen) &&
            (!complete || seen.Complete) && now < seen.T + 250 * Time.Millisecond) return;
        _notedAt[card.Id] = (now, complete);
        // A continuation card's spoken part is what its bridge had said, not its Express text.
        var spoken = card.ContinuesCardId is not null
            ? _bridgeSaid.GetValueOrDefault(card.Id, "") : card.Express;
        _readingGuard.NoteAnswer(card.Id, spoken + " " +
            TeleprompterText.SpokenPlain(card.Advanced));
    }

    /// <summary>Resolves a fresh Others utterance that no trigger claimed as a follow-up, using the user's
    /// latest words and the latest answer on screen. <c>_resolvedFollowUps</c> de-dupes the detector's later
    /// ticks on the same utterance.</summary>
    private void ResolveFollowUp(Utterance u, QuestionDetector d)
    {
        // Only Others utterances are judged, each once, and only when no trigger already owns
        // them.
        if (u.Key.Source != SourceId.Others ||
            _resolvedFollowUps.Contains(u.Key) || d.HasTrigger(u.Key)) return;
        var t = NowNs;
        // Ages are in seconds, clamped at zero. A missing timestamp gives null.
        double? Age(ulong? ns) => ns.HasValue ? (t > ns.Value ? (t - ns.Value) / 1e9 : 0) : null;
        // An utterance with no update time counts as age 0, so it is treated as fresh.
        if (!FollowUpResolver.IsFresh(Age(u.LastUpdateNs) ?? 0)) return;      // stale → judge the alone-reading
        var you = _transcript.Latest(SourceId.You);
        var fu = FollowUpResolver.Resolution(u.Text, you?.Text, Age(you?.LastUpdateNs),
            _lastAnswer?.Question, Age(_lastAnswer?.Ns), _questionRules.Lexicon);
        if (fu is null) return;
        _resolvedFollowUps.Add(u.Key);
        Log(new() { ["kind"] = "detector", ["action"] = "follow_up",
            ["utterance"] = u.Key.Id, ["t_ns"] = t, ["skip_allowed"] = fu.SkipAllowed });
        Handle(d.FollowUp(u.Key, fu.Text, fu.SkipAllowed, t));
    }

    private void Log(Dictionary<string, object?> obj)
    {
        // With no sink configured, nothing is built or queued.
        if (!_metricsEnabled) return;
        // Session resources are emitted by SampleResources() with the pinned row shape.
        _metricsQueue.Post(() => _metrics.Record(_allowlist.Event(obj)));
    }

    /// <summary>Keeps the answer cache warm while the session runs; each prewarm call is logged as an
    /// <c>llm</c> row for the current session only.</summary>
    private void StartPrewarm(int gen)
    {
        _prewarmer.Start(e => _queue.Post(() =>
        {
            // Prewarm rows are logged only while this generation is Running, so no row goes out
            // during Flushing or after the end.
            if (_generation != gen || _state != SessionState.Running) return;
            // The row is copied, and kind and t_ns are set last, so the prewarmer's fields cannot
            // override them.
            var d = new Dictionary<string, object?>(e) { ["kind"] = "llm", ["t_ns"] = NowNs };
            Log(d);
        }));
    }

    private void MarkInvalid(string reason)
    {
        // The first invalid reason wins. The state itself does not change until the end path,
        // which turns this into Invalid.
        if (_invalidReason != null) return;
        _invalidReason = reason;
        Log(new() { ["kind"] = "failure", ["failure_code"] = "invalid:" + reason, ["t_ns"] = NowNs });
        OnState?.Invoke(_state, "session_invalid:" + reason);
    }

    private void MarkInterrupted(string reason)
    {
        // The first interrupt reason wins. At the end it takes precedence over any invalid reason.
        if (_interruptReason != null) return;
        _interruptReason = reason;
        Log(new() { ["kind"] = "failure", ["failure_code"] = "interrupted:" + reason, ["t_ns"] = NowNs });
        OnState?.Invoke(_state, "session_interrupted:" + reason);
    }

    // ===================== audio lane =====================

    private void Deliver(SourceId source, float[] samples, ulong hostNs, int gen)
    {
        // The samples are copied before posting, so the queued work does not depend on what the
        // source does with its array after this call returns.
        var copy = samples.ToArray();
        _queue.Post(() =>
        {
            if (_generation != gen || CurrentState is not (SessionState.Running or SessionState.Flushing)) return;
            if (_sessionId is not { } runId || _worker is not { } w || !_packetizers.TryGetValue(source, out var packetizer)) return;
            EmitLevel(source, copy);
            var packets = packetizer.Append(copy, hostNs);
            // The timeline still records audio timing after the session is invalid. Only sending
            // to the worker stops.
            if (_timeline is { } tl)
                foreach (var p in packets) tl.NoteAudio(source, p.FirstSampleIndex, p.CaptureHostTimeNs);
            if (_invalidReason != null) return;
            foreach (var packet in packets)
                if (!w.SendAudio(packet, runId))
                {
                    MarkInvalid("queue_overflow:" + AudioFormat.WireName(source));
                    return;
                }
        });
    }

    /// <summary>Per-source input meter used by the polling RPC: dBFS, ≤10 Hz.</summary>
    private void EmitLevel(SourceId source, float[] samples)
    {
        var cb = OnLevel;
        if (cb == null || samples.Length == 0) return;
        var now = NowNs;
        // One reading per source per 100 ms, so at most 10 Hz.
        if (_lastLevelNs.TryGetValue(source, out var last) && now - last < 100 * Time.Millisecond) return;
        _lastLevelNs[source] = now;
        double sum = 0;
        foreach (var v in samples) sum += v * v;
        var rms = Math.Sqrt(sum / samples.Length);
        // ≈ -dBFS, clamped; -120 ≡ silence.
        cb(source, rms > 0 ? (float)(20 * Math.Log10(rms)) : -120f);
    }

    private void OnSource(SourceId source, SourceEvent e, int gen) => _queue.Post(() =>
    {
        if (_generation != gen) return;
        Log(new() { ["kind"] = "source", ["source"] = AudioFormat.WireName(source), ["event"] = e.Name,
            ["reason"] = (e as SourceEvent.Ended)?.Reason ?? (e as SourceEvent.Error)?.Code, ["t_ns"] = NowNs });
        // The first end reason is kept: a later lifecycle event does not overwrite it. The log row above
        // still records every event.
        var s = _sourceStatus.GetValueOrDefault(source) ?? new SourceStatus();
        _sourceStatus[source] = e switch
        {
            SourceEvent.Started => s with { Started = true },
            SourceEvent.Ended ended => s.EndedReason == null ? s with { EndedReason = ended.Reason } : s,
            SourceEvent.PermissionDenied => s with { PermissionDenied = true },
            SourceEvent.Discontinuity => s with { Discontinuities = s.Discontinuities + 1 },
            _ => s,
        };
        OnSourceEvent?.Invoke(source, e);
    });

    // ===================== detector lane =====================

    private void StartTimers(int gen)
    {
        // The detector ticks every 50 ms. Pruning runs at most once per second of monotonic time,
        // however the timer callbacks bunch up.
        _tickTimer = _time.CreateTimer(_ => _queue.Post(() =>
        {
            if (_generation != gen || _detector is not { } d) return;
            var now = NowNs;
            Handle(d.Tick(now));
            if (now >= _lastPruneNs + 1 * Time.Second)
            {
                _lastPruneNs = now;
                _transcript.Prune(now);
                // Topics keep 600 s, longer than the transcript's own window.
                _topics.Prune(now, 600 * Time.Second);
                _book.Prune(now);
                _latestSummary = _latestSummary?.Pruned(now, Settings.Summarizer);
                _summarizer?.Tick();
            }
        }), null, TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(50));
        // The first resource sample is due at once, then one every second.
        _resourceTimer = _time.CreateTimer(
            _ => _queue.Post(() => { if (_generation == gen) SampleResources(); }),
            null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    private void StopTimers()
    {
        _tickTimer?.Dispose();
        _tickTimer = null;
        _resourceTimer?.Dispose();
        _resourceTimer = null;
    }

    private void SampleResources()
    {
        if (_sampler is null) return;
        var sample = _sampler.Sample(NowNs);
        Log(new()
        {
            ["kind"] = "resources", ["t_ns"] = sample.TNs,
            ["app_cpu_pct"] = sample.AppCpuPct, ["worker_cpu_pct"] = sample.WorkerCpuPct,
            ["app_footprint"] = sample.AppFootprint, ["worker_footprint"] = sample.WorkerFootprint,
            ["thermal"] = sample.Thermal,
        });
        OnResources?.Invoke(sample);
    }

    // ===================== worker events =====================

    private void HandleWorkerEvent(WorkerEvent e)
    {
        var now = NowNs;
        switch (e)
        {
            // A ready event is not gated by session. It only resolves a pending load, and
            // ResolveLoad ignores it when nothing is waiting.
            case ReadyEvent ready:
                ResolveLoad(ready, null);
                break;

            // The stale-drop case must stay ahead of the handling case: C# takes the first
            // matching clause. An event from another session, or one arriving outside Running or
            // Flushing, never reaches the detector.
            case TranscriptEvent tr when tr.SessionId != _sessionId || _state is not (SessionState.Running or SessionState.Flushing):
                break;   // another session's, or no session running: dropped

            // If there is no detector, no clause matches and the event is silently ignored.
            case TranscriptEvent tr when _detector is { } d:
                Log(new()
                {
                    ["kind"] = "transcript", ["source"] = AudioFormat.WireName(tr.Source), ["utterance"] = tr.Utterance,
                    ["revision"] = tr.Revision, ["final"] = tr.IsFinal, ["emitted_ns"] = tr.EmittedNs, ["received_ns"] = now,
                });
                var u = _transcript.Apply(tr, now);
                if (u is null) break;   // stale revision, ignored
                if (!string.IsNullOrWhiteSpace(tr.Text)) _quiet.NoteText(tr.Source, now);
                OnUtterance?.Invoke(u);
                Handle(d.OnUtterance(u, now));
                if (u.IsFinal) ResolveFollowUp(u, d);
                // Finalization feeds each utterance to the tracker and summarizer exactly once, on the
                // worker's final revision.
                if (u.IsFinal &&
                    _finalized.Add(u.Key) && !string.IsNullOrWhiteSpace(u.Text))
                {
                    _topics.Ingest(u.Text, now);
                    _summarizer?.Ingest(u.Text, u.Key.Source, now);
                }
                break;

            case SpeechEndEvent se when se.SessionId != _sessionId || _state is not (SessionState.Running or SessionState.Flushing):
                break;   // another session's, or no session running: dropped

            case SpeechEndEvent se when _detector is { } d:
                Log(new() { ["kind"] = "speech_end", ["source"] = AudioFormat.WireName(se.Source),
                    ["sample"] = se.Sample, ["emitted_ns"] = se.EmittedNs, ["received_ns"] = now });
                if (_quiet.NoteSpeechEnd(se.Source, now))
                {
                    Log(new() { ["kind"] = "hint", ["hint"] = "speaker_too_quiet",
                        ["source"] = AudioFormat.WireName(se.Source), ["t_ns"] = now });
                    OnHint?.Invoke(se.Source);
                }
                OnSpeechEnd?.Invoke(se.Source);
                Handle(d.OnSpeechEnd(se.Source, now));
                // Settle work the tick declined, now that the answer's own speech has ended: a bridge
                // held while the speaker talked waits no longer than that, and a follow-up after a
                // late answer is not waiting for the next utterance's update.
                if (se.Source == SourceId.Others &&
                    _transcript.Latest(SourceId.Others) is { } last)
                    ResolveFollowUp(last, d);
                break;

            // Async worker diagnostics carry the reader queue's own session_id.
            case WorkerErrorEvent err when err.SessionId is { } errSession && errSession != _sessionId:
                _staleEvents++;
                Log(new() { ["kind"] = "stale_worker_event", ["type"] = "error", ["stage"] = err.Stage, ["t_ns"] = now });
                break;

            case WorkerErrorEvent err:
                Log(new() { ["kind"] = "worker_error", ["stage"] = err.Stage,
                    ["recoverable"] = err.Recoverable, ["session_valid"] = err.SessionValid, ["t_ns"] = now });
                // The early-failure hook above protects the single-flight load path; this also resolves a
                // LoadAsync waiter promptly when the worker chose to REPORT the fatal first instead of
                // merely exiting with the failure file.
                if (err.Stage == "load" && _loadWaiter != null)
                {
                    var mapped = err.Code == "gpu_unavailable" ? "gpu_unavailable" : "worker_load";
                    ResolveLoad(null, new LiveSessionException(SessionErrorKind.LoadFailed, mapped));
                    break;
                }
                // A start refused as a whole invalidates the launch. The app is told the refusal
                // kind before the session is marked.
                if (err.Stage == "start" && !err.SessionValid &&
                    SessionErrors.StartRefusal(err.Code) is { } refusal && _sessionId != null &&
                    _state is SessionState.Running or SessionState.Flushing)
                {
                    // A worker `error` outside load is RECOVERABLE by default (WorkerEvents.kt:73): a
                    // start the worker rejected as a whole must arrive flagged session_valid=false, and the
                    // app invalidates THE LAUNCH (start_refused) rather than letting a refused session run.
                    OnStartRefused?.Invoke(refusal);
                    MarkInvalid("start_refused:" + err.Code);
                    break;
                }
                // Any other error flagged session-invalid marks the running session. Its stage
                // goes into the reason only if the allowlist accepts it as enum-like; otherwise
                // the reason uses "unknown".
                if (!err.SessionValid && _sessionId != null && _state is SessionState.Running or SessionState.Flushing)
                    MarkInvalid("worker_" + SafeCode(err.Stage));
                break;

            // A finish report that arrives for another session, or when nobody is waiting, is
            // counted and logged, then dropped.
            case FinishedEvent fin when fin.SessionId != _sessionId || _finishWaiter is null:
                // Dropped here, but counted — the run summary carries the tally.
                _staleEvents++;
                Log(new() { ["kind"] = "stale_worker_event", ["type"] = "finished", ["cancelled"] = fin.Cancelled, ["t_ns"] = now });
                break;

            case FinishedEvent fin:
                var waiter = _finishWaiter!;
                _finishWaiter = null;
                waiter.TrySetResult(fin);
                break;
        }
    }

    /// <summary>
    /// English sends no explicit language to the worker.
    /// </summary>
    internal static string? StartLanguage(SessionSettings s) =>
        LiveLanguages.IsEnglish(s.Language) ? null : s.Language;

    /// <summary>
    /// Only non-English sessions add the profile-derived speech contexts.
    /// </summary>
    internal static IReadOnlyList<string> SpeechContextsFor(SessionSettings s) =>
        LiveLanguages.IsEnglish(s.Language) ? s.SpeechContexts
        : s.SpeechContexts.Concat(ValneLio.Live.Config.SpeechContexts.Build(s.Answer.Profile)).ToArray();

    /// <summary>A notes configuration with an empty vocabulary defaults to both vocabularies (the ASR
    /// hotwords and the profile's terms); every other configuration keeps its own semantics.</summary>
    internal static ConversationSummarizer.Config? SummarizerConfig(SessionSettings s)
    {
        var c = s.Summarizer;
        // Only a notes configuration with an empty vocabulary is filled in. A null configuration,
        // or one that already has a vocabulary, passes through unchanged.
        return c is { NotesMode: not null, Vocabulary: { Count: 0 } }
            ? c with { Vocabulary = s.SpeechContexts.Concat(ValneLio.Live.Config.SpeechContexts.Build(s.Answer.Profile)).ToArray() } : c;
    }

    private static string SafeCode(string s) =>
        LiveMetricsAllowlist.Standard.IsEnumLike(s) ? s : "unknown";

    private void HandleWorkerFailure(WorkerFailure f, ILiveWorker from)
    {
        // Failures from a worker that has since been replaced or cleared are ignored. The handler
        // captured its own worker when it was subscribed.
        if (!ReferenceEquals(from, _worker)) return;
        var code = f.Code;
        Log(new() { ["kind"] = "failure", ["failure_code"] = code, ["t_ns"] = NowNs });
        // If LoadAsync is waiting, the load fails now. If the load command has not been posted yet
        // (state Loading, no waiter), the failure is kept and picked up when the waiter is
        // installed.
        if (_loadWaiter != null)
            ResolveLoad(null, new LiveSessionException(SessionErrorKind.LoadFailed, code));
        else if (_state == SessionState.Loading)
            _earlyLoadFailure = new LiveSessionException(SessionErrorKind.LoadFailed, code);
        var running = _state is SessionState.Running or SessionState.Flushing;
        // A fatal failure drops the worker and cached ready event, so the next LoadAsync launches
        // a new one. A nonfatal failure only invalidates a running session.
        if (f.IsFatal)
        {
            if (running) MarkInterrupted(code);
            _worker = null;
            _ready = null;
            // A fatal failure resolves any pending finish wait with a null result. RunEndAsync
            // treats null as "no finish report" and skips the sample-count check, instead of
            // waiting for FinishTimeout.
            _finishWaiter?.TrySetResult(null!);
            _finishWaiter = null;
        }
        else if (running)
        {
            MarkInvalid(code);
        }
    }

    /// <summary>PascalCase → snake_case for enum names written to the metrics rows.</summary>
    internal static string Snake(string pascal)
    {
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < pascal.Length; i++)
        {
            if (char.IsUpper(pascal[i]) && i > 0) sb.Append('_');
            sb.Append(char.ToLowerInvariant(pascal[i]));
        }
        return sb.ToString();
    }

    // ===================== trigger handling =====================

    /// <summary>Routes each detector action on its TYPE.</summary>
    private void Handle(IReadOnlyList<DetectorAction> actions)
    {
        foreach (var action in actions)
        {
            switch (action)
            {
                case DetectorAction.Fire f: HandleFire(f.Trigger); break;

                case DetectorAction.Promote p:
                    var held = _detector?.HoldMs(p.TriggerId);
                    Log(new() { ["kind"] = "detector", ["action"] = "promote", ["trigger_id"] = p.TriggerId,
                        ["reason"] = null, ["t_ns"] = p.AtNs, ["hold_ms"] = held });
                    // The hold time is kept only when the detector reports one. Cards without it
                    // get 0 in their row.
                    if (held is { } hm) _heldByCard[p.TriggerId] = hm;
                    // A promote that lands while the Coding lane holds the turn promotes its request too.
                    if (_codingCards.ContainsKey(p.TriggerId)) PromoteCoding(p.TriggerId);
                    _engine?.Promote(p.TriggerId);
                    _book.Promoted(p.TriggerId);
                    break;

                case DetectorAction.Extend e:
                    Log(new() { ["kind"] = "detector", ["action"] = "extend", ["trigger_id"] = e.TriggerId,
                        ["reason"] = null, ["t_ns"] = e.AtNs });
                    _book.Extended(e.TriggerId, e.Text);
                    _engine?.Extend(e.TriggerId, e.Text);
                    break;

                case DetectorAction.Cancel x:
                    var reason = Snake(x.Reason.ToString());
                    // Superseded and replaced cancels go to the engine as Supersede. Every other
                    // reason is a plain Cancel.
                    var deferred = x.Reason is DetectorCancelReason.Superseded or DetectorCancelReason.Replaced;
                    Log(new() { ["kind"] = "detector", ["action"] = "cancel", ["trigger_id"] = x.TriggerId,
                        ["reason"] = reason, ["t_ns"] = NowNs, ["deferred"] = deferred });
                    // The SAME detector event tears the coding card down too — one card per trigger
                    // id, never a second request for an id replaced upstream, and the sidecar is told so
                    // it stops producing for a retired turn.
                    if (_codingCards.ContainsKey(x.TriggerId)) CancelCoding(x.TriggerId, reason, notify: true);
                    if (deferred) _engine?.Supersede(x.TriggerId, reason);
                    else _engine?.Cancel(x.TriggerId, reason);
                    _book.Cancelled(x.TriggerId);
                    break;
            }
        }
    }

    private void HandleFire(Trigger fired)
    {
        // The only trigger the server gates strictly. It has no transcript fragment to reconcile,
        // no Reading judgment and no card — take the detector's timestamp and go.
        if (fired.Probe)
        {
            StartProbe(fired);
            return;
        }
        _triggerCount++;
        // Classify EVERYTHING, so the JSONL tells the larger calibration story.
        var relevance = fired.Kind == TriggerKind.Hotkey ? WorkRelevance.Work
            : WorkRelevanceRules.Classify(fired.Text, _questionRules.Lexicon);
        // Whole-utterance check: the receiving end of a cross-utterance join has no standalone text.
        var worded = fired.Kind == TriggerKind.Hotkey || _questionRules.IsWordedQuestion(fired.Text);
        // A speaker quoting Reading's words BACK ("read me the part about the governess") has named a
        // section too — the quote is the reference, so it is the same kind of question as "tell me about
        // the cook".
        var cont = QuestionBinding.Relate(fired, worded, _reading, _book.Live(fired.FiredAtNs), _questionRules.Lexicon);
        var f = cont.Trigger;                            // the SPOKEN text, never the internal bridge context
        var spoken = f.Text;
        // The suffix is removed with an ordinal search. Example: "why? (follow-up on: X)" becomes
        // "why?", and the soft-signal and echo checks see only what was spoken.
        var pi = f.Text.IndexOf(" (follow-up on: ", StringComparison.Ordinal);
        if (pi >= 0) spoken = f.Text.Substring(0, pi);
        var soft = _questionRules.IsSoftSignalInLanguage(spoken);
        // The echo condition, once, for the whole trigger, on the spoken text.
        var echo = IsEchoTrigger(f, spoken);
        var d = FireGate.Decide(f, relevance, worded, TechGlossary.MentionsTech(f.Text),
            _readingGuard, _reading, cont.Relation, soft, _questionRules.IsOwnOfferInLanguage(f.Text), echo);
        var ft = d.Trigger;
        // A drop because of echo or Reading is reported back to the detector, so the detector does
        // not keep treating that trigger as live.
        if (d.DroppedReason == FireDropReason.Echo) _detector?.ForgetEcho(ft.Id);
        if (d.DroppedReason == FireDropReason.Reading) _detector?.ForgetDropped(ft.Id);
        if (ft.Bridge is { } br && !d.Dropped) _bridgeSaid[ft.Id] = br.SaidSoFar;
        var coded = ft.Coding is not null && Settings.CodingRequests && !d.Dropped;   // every kind, STRICT or LOOSE
        if (coded) StartCoding(ft);
        // A dropped, unanswered, bridged or coded trigger keeps its card's id pinned.
        if ((d.Dropped || !Settings.AnswersEnabled || ft.Bridge is not null) | coded) _detector?.PinTrigger(ft.Id);
        if (Settings.AnswersEnabled && !d.Dropped &&
            _engine is { } eng)
        {
            // A follow-up coding turn needs the recent conversation so the answer lands the
            // anchor problem; a cooled card carries none.
            var replaces = Settings.CodingRequests && (_detector?.HasRecentCodingCard(NowNs) ?? false);
            var ctx = ContextAssembler.Assemble(
                ft, NowNs, _transcript, _topics, _book.Asked, Settings.ContextMode,
                _latestSummary?.TextAt(NowNs, Settings.Summarizer), TimelineContext(ft.Key));
            eng.Start(ft, ctx.Context, ctx.Topics, ctx.RecentQuestions, ctx.Summary, coded, false,
                replaces, ctx.ContextLabel, ctx.ConversationBlock);
        }
        // Only triggers that were not dropped enter the asked book.
        if (!d.Dropped) _book.Fired(ft);
        var ev = new Dictionary<string, object?>
        {
            ["kind"] = "trigger", ["trigger_id"] = ft.Id,
            // model lane vocabulary (WorkerEvents.kt:123): the event carries the taxonomy the kind
            // was fired under
            ["trigger_kind"] = ft.Kind.ToString().ToLowerInvariant(),
            ["source"] = AudioFormat.WireName(ft.Source), ["utterance"] = ft.Key.Id, ["t_ns"] = ft.FiredAtNs,
            ["skip_allowed"] = ft.SkipAllowed, ["relevance"] = relevance.ToString().ToLowerInvariant(),
            ["dropped"] = d.Dropped, ["dropped_reason"] = d.DroppedReason?.ToString().ToLowerInvariant(),
            ["bridge_of"] = ft.Bridge?.CardId,
            // A continuation (or refiring, or correction) shares its turn, and a REASK says exactly
            // which card it asks about
            ["extends"] = ft.ExtendsTriggerId, ["refire"] = ft.IsRefire,
            ["replaces"] = ft.Replaces, ["reask"] = ft.Reask,
            ["soft"] = soft,
            ["held"] = ft.Held,
            ["maybe"] = ft.MaybeQuestion,
        };
        if (ft.Coding is { } ccv) { ev["coding"] = true; ev["coding_follow_up"] = ccv == CodingIntent.FollowUp; }
        Log(ev);
    }

    // ===================== app-side hooks =====================

    /// <summary>The USER's spoken answer, fed to the conversation timeline while a session runs.</summary>
    public void NoteSpokenAnswer(string text)
    {
        // The time is taken at the call, not when the queue gets to it, so queue delay does not
        // shift the timeline. RecordUIMark does the same.
        var now = NowNs;
        _queue.Post(() =>
        {
            if (_state is not (SessionState.Running or SessionState.Flushing)) return;
            _timeline?.NoteSpokenAnswer(text, now);
        });
    }

    /// <summary>The timeline's view for THIS trigger, with echo segments filtered out when echo
    /// handling is on. Null when no timeline is loaded.</summary>
    private ConversationTimeline.Context? TimelineContext(UtteranceKey key)
    {
        if (_timeline is not { } tl) return null;
        var store = _transcript;
        var lex = _questionRules.Lexicon;
        var filters = Settings.EchoMode != EchoMode.Off;   // THE SAME flag that samples utterances gates the marks
        // When echo handling is off, no utterance is filtered out.
        return tl.ContextFor(store, NowNs, key, u =>
        {
            if (!filters) return false;                  // ON/OFF as ONE flag — filter-off appends every mark
            // The same two-step shape the fire path uses — the 30 s story cap bounds the owner scan too
            var since = u.FirstSeenNs > 30 * Time.Second ? u.FirstSeenNs - 30 * Time.Second : 0UL;
            return EchoGate.IsEcho(u, u.Text, store.NewestFirst(since), 300 * Time.Millisecond, lex);
        });
    }

    /// <summary>THE SAME EchoGate.IsEcho verdict the timeline reads — never a second implementation.</summary>
    private bool IsEchoTrigger(Trigger f, string said) =>
        // hotkeys are deliberate (isEchoTrigger: their segments can still be ASR-converging)
        Settings.EchoMode != EchoMode.Off && f.Source == SourceId.You && f.Kind != TriggerKind.Hotkey
        && _transcript.Find(f.Key) is { } u
        && EchoGate.IsEcho(u, said, _transcript.NewestFirst(u.FirstSeenNs > 30 * Time.Second ? u.FirstSeenNs - 30 * Time.Second : 0), 300 * Time.Millisecond, _questionRules.Lexicon);

    /// <summary>The ⌘E path — cancel-and-replace Express on the newest utterance.</summary>
    public void Hotkey() => _queue.Post(() =>
    {
        if (_state != SessionState.Running || _detector is not { } det) return;
        Handle(det.Hotkey(_transcript.Latest(), NowNs));
    });

    /// <summary>Pre-populate Anthropic's capture cache the moment the user presses its key.</summary>
    public void PrimeCaptureCache() => _queue.Post(() =>
    {
        if (_state != SessionState.Running || _engine is not { } engine || _llm is not IAnswerPrewarming) return;
        _ = engine.PrimeCaptureCacheAsync();
    });

    /// <summary>The app's FTS snippets for the utterances still on screen. The
    /// text comes from the app, never from Live's own store: Live prunes utterances the window no longer
    /// needs, and a reference to them must still be answerable while the document is open.</summary>
    public void SetReading(Detection.ReadingState? reading) => _queue.Post(() => _reading = reading);

    /// <summary>Record a UI mark (<c>coding_tapped</c>, <c>on_screen</c>) into the session's own
    /// JSONL. Without a session there is no JSONL to write to.</summary>
    public void RecordUIMark(int triggerId, string name)
    {
        var now = NowNs;
        _queue.Post(() =>
        {
            if (CurrentState is not (SessionState.Running or SessionState.Flushing)) return;
            Log(new() { ["kind"] = "mark", ["trigger_id"] = triggerId, ["name"] = name, ["t_ns"] = now, ["detail"] = null });
        });
    }

    public Task<SessionState> StopAsync() => EndAsync(cancel: false);
    public Task<SessionState> CancelAsync() => EndAsync(cancel: true);

    /// <summary>
    /// The first caller fixes the mode: a later StopAsync or CancelAsync gets the same task back,
    /// even if it asks for the other mode. Outside Running there is nothing to end, so the current
    /// state comes back at once.
    /// </summary>
    private Task<SessionState> EndAsync(bool cancel) => _queue.Run(() =>
    {
        if (_stopTask != null) return _stopTask;
        if (_state != SessionState.Running) return Task.FromResult(CurrentState);
        // Ending runs off the pipeline queue because RunEndAsync itself calls _queue.Run several
        // times and awaits audio sources and the worker between those calls.
        _stopTask = Task.Run(() => RunEndAsync(cancel));
        return _stopTask;
    });

    private async Task<SessionState> RunEndAsync(bool cancel)
    {
        // Prewarm stops first, so no cache call begins while the session drains.
        _prewarmer.Stop();

        (int Gen, IReadOnlyList<ILiveAudioSource> Sources) review = _queue.Run(() =>
        {
            // Flushing still admits transcript and worker events, so the tail audio can finish
            // being processed.
            SetState(SessionState.Flushing);
            return (_generation, _sources);
        });

        // Stop capture off the pipeline queue: a source's join awaits its finish OPERATION, on which the
        // queue's own completion callback also runs.
        foreach (var source in review.Sources)
        {
            try { await source.StopAsync().ConfigureAwait(false); }
            catch (Exception) { /* best effort — the source is going away either way */ }
        }

        var waiter = _queue.Run<TaskCompletionSource<FinishedEvent>?>(() =>
        {
            if (_worker is not { } w || _sessionId is not { } runId) return null;
            if (!cancel && _invalidReason == null)
            {
                // Tails are flushed in ordinal order of the wire name, so the order of the last
                // packets does not depend on dictionary order.
                foreach (var source in _packetizers.Keys.OrderBy(k => AudioFormat.WireName(k), StringComparer.Ordinal))
                {
                    var tail = _packetizers[source].Flush();
                    if (tail != null && !w.SendAudio(tail, runId)) MarkInvalid("queue_overflow:" + AudioFormat.WireName(source));
                }
            }
            try
            {
                w.Send(!cancel && _invalidReason == null
                    ? new WorkerCommand.Finish(runId) : new WorkerCommand.Cancel(runId));
            }
            catch (Exception) { MarkInterrupted("finish_not_sent"); return null; }
            var tcs = new TaskCompletionSource<FinishedEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
            _finishWaiter = tcs;
            return tcs;
        });

        if (waiter != null)
        {
            var finished = await Task.WhenAny(waiter.Task, Task.Delay(Settings.FinishTimeout, _time)).ConfigureAwait(false);
            _queue.Run(() =>
            {
                // The finish wait timed out. The waiter is cleared only if it is still this one,
                // so a late FinishedEvent is counted as stale instead of resolving it.
                if (!ReferenceEquals(finished, waiter.Task))
                {
                    if (ReferenceEquals(_finishWaiter, waiter)) _finishWaiter = null;
                    MarkInterrupted("finish_timeout");
                    return;
                }
                // A null result means the worker died fatally and is already marked interrupted.
                // There is no report to log or check.
                if (waiter.Task.Result is not { } fin) return;
                Log(new()
                {
                    ["kind"] = "worker_finished", ["cancelled"] = fin.Cancelled,
                    ["last_sample"] = fin.LastSample.ToDictionary(k => k.Key, k => (object?)k.Value),
                    ["sent_samples"] = _packetizers.ToDictionary(p => AudioFormat.WireName(p.Key), p => (object?)p.Value.EmittedSamples),
                    ["t_ns"] = NowNs,
                });
                // The count check only applies to a clean finish. A cancel, an invalid session or
                // a worker-reported cancel may legitimately stop short.
                if (cancel || _invalidReason != null || fin.Cancelled) return;
                // every stream the app sent must be reported back with the same sample count
                foreach (var (k, p) in _packetizers)
                    if (!fin.LastSample.TryGetValue(AudioFormat.WireName(k), out var last) || last != p.EmittedSamples)
                        MarkInvalid("sample_count_mismatch:" + AudioFormat.WireName(k));
            });
        }

        var engine = _queue.Run(() =>
        {
            // On a normal stop, one last detector tick lets pending promotes and fires happen
            // before the engine drains. The tick timer stops here, but the resource timer keeps
            // running until the final sample.
            if (!cancel && _detector is { } d) Handle(d.Tick(NowNs));
            _tickTimer?.Dispose();
            _tickTimer = null;
            return _engine;
        });

        IReadOnlyList<AnswerCard> cards = Array.Empty<AnswerCard>();
        if (engine != null)
        {
            if (cancel)
            {
                engine.CancelAll();
            }
            else if (!await engine.WaitForIdleAsync(Settings.AnswersDrainTimeout).ConfigureAwait(false))
            {
                // drain timeout: never stop the app — cancel and use what arrived in time
                engine.CancelAll();
                _queue.Run(() => Log(new() { ["kind"] = "failure", ["failure_code"] = "answers_drain_timeout", ["t_ns"] = NowNs }));
            }
            cards = engine.Cards;
        }

        return _queue.Run(() =>
        {
            StopTimers();
            SampleResources();
            var usageTotal = UsageTotals.Sum(_loggedUsage);
            foreach (var c in cards)
            {
                // Each card's usage is the sum of the usage records whose trigger id matches the
                // card. Summary records use id 0, so they are only in the session total.
                var m = CardMetrics(c, _advancedStarted.Contains(c.Id),
                    UsageTotals.Sum(_loggedUsage.Where(r => r.TriggerId == c.Id)),
                    _heldByCard.GetValueOrDefault(c.Id));
                m["kind"] = "card";
                Log(m);
            }
            // Coding lane cards that the Answer lane never carried (Answers off): their session row is what
            // keeps the tap → render map and the reconciler complete.
            if (engine == null) foreach (var l in _codingCards.Values.OrderBy(l => l.Card.Id))
            {
                var m = CardMetrics(l.Card, true);
                m["kind"] = "card";
                Log(m);
            }
            // InterruptReason wins over InvalidReason (EndSessionFailure). One status vocabulary.
            var status = _interruptReason != null ? SessionState.Interrupted
                       : _invalidReason != null ? SessionState.Invalid
                       : cancel ? SessionState.Cancelled : SessionState.Finished;
            var interrupt = _interruptReason;
            var end = interrupt != null ? "interrupted:" + interrupt : _invalidReason;
            Log(new()
            {
                ["kind"] = "session_end", ["status"] = Wire(status), ["run_id"] = _sessionId ?? "", ["started_ns"] = _startedNs,
                ["ended_ns"] = NowNs, ["invalid"] = _invalidReason != null, ["interrupted"] = _interruptReason != null, ["llm"] = Settings.LlmKind,
                ["backend_requested"] = Settings.Backend, ["backend_observed"] = _ready?.BackendObserved ?? "unavailable",
                ["utterance_count"] = _transcript.Count, ["final_utterances"] = _finalized.Count, ["triggers"] = _triggerCount,
                ["cards"] = cards.Count, ["stale_worker_events"] = _staleEvents,
                ["worker_stderr_bytes"] = _worker?.StderrByteCount ?? 0L,
                ["usage"] = UsageSummary(usageTotal),
                ["sent_samples"] = _packetizers.ToDictionary(p => AudioFormat.WireName(p.Key), p => (object?)p.Value.EmittedSamples),
            });
            if (_worker != null) _worker.CurrentSession = null;
            _detector = null;
            _engine = null;
            _sources = Array.Empty<ILiveAudioSource>();
            WipeLocked();
            // The bump is skipped when an abort already moved the generation past this session's
            // value. Either way, callbacks from the ended session stay inert.
            if (_generation == review.Gen) _generation++;
            SetState(status, status is SessionState.Finished or SessionState.Cancelled ? null : end);
            return status;
        });
    }

    /// <summary>The card_metrics row. Express and Advanced deliberately remain separate.
    /// stamp's no-regression guard is enforced here: a phase that never started (the detector wiped everything
    /// before an engine ran) is not_started, never badged cancelled.</summary>
    public static string StatusString(PhaseState s) => s.Status == PhaseStatus.Failed
        ? "failed" + (s.Failure is { } f ? ":" + Snake(f.ToString()) : "")
        : s.Status.ToString().ToLowerInvariant();

    public static Dictionary<string, object?> CardMetrics(AnswerCard c, bool advancedStarted,
        UsageTotals? usage = null, int holdMs = 0)
    {
        // Express and Advanced are independent terminal statuses. A turn whose Advanced
        // task never ran records not_started, NOT cancelled.
        var advanced = c.AdvancedUnavailable ? "not_available"
            : c.AdvancedStatus.Status == PhaseStatus.Cancelled && !advancedStarted ? "not_started"
            : StatusString(c.AdvancedStatus);
        var u = usage ?? new UsageTotals();
        var row = new Dictionary<string, object?>
        {
            ["trigger_id"] = c.Id, ["source"] = AudioFormat.WireName(c.Source),
            ["trigger_kind"] = c.Kind.ToString().ToLowerInvariant(),
            ["express_status"] = StatusString(c.ExpressStatus), ["advanced_status"] = advanced,
            ["usage"] = new Dictionary<string, object?> { ["input_tokens"] = u.InputTokens, ["output_tokens"] = u.OutputTokens },
            ["continues_card_id"] = c.ContinuesCardId, ["hold_ms"] = holdMs,
        };
        // Lane marking only: a Coding card's rich answer appears as a Coding attempt, not an Advanced one.
        if (c.CardKind == AnswerCardKind.Coding) row["card_kind"] = AnswerCardKinds.WireName(c.CardKind);
        return row;
    }

    /// <summary>Clear session material after an unsafe ASR error; process restart supplies a clean worker.</summary>
    public void Shutdown() => _queue.Run(() =>
    {
        AbortActiveSessionLocked();
        var worker = _worker;
        _worker = null;
        _ready = null;
        WipeLocked();
        return worker;
    })?.Terminate(TimeSpan.FromSeconds(3));

    public void Wipe() => _queue.Run(() => { AbortActiveSessionLocked(); WipeLocked(); });

    /// <summary>Force-stop a session that did not reach a natural terminal state before its new owner
    /// takes the single-session slot (84f7828). No-op unless Running or Flushing; a Flushing session only
    /// loses its engine and generation, since its own end path finishes the rest. The generation bump makes
    /// every callback, timer and audio source of the abandoned session inert, so the declaration that
    /// follows owns the slot unconditionally.</summary>
    private void AbortActiveSessionLocked()
    {
        // Only a live session is touched. A Flushing session only loses its engine and generation
        // here, because its own end path is still running and finishes the rest.
        if (_state is not (SessionState.Running or SessionState.Flushing)) return;
        _engine?.CancelAll();
        _engine = null;
        _generation++;
        // From here on the session was Running, so no end path owns it yet and this method does
        // the whole teardown.
        if (_state != SessionState.Running) return;
        StopTimers();
        _prewarmer.Stop();
        if (_worker is { } w && _sessionId is { } runId)
        {
            try { w.Send(new WorkerCommand.Cancel(runId)); }
            catch (Exception) { /* a worker that is already gone needs no cancel */ }
            w.CurrentSession = null;
        }
        var sources = _sources;
        _sources = Array.Empty<ILiveAudioSource>();
        // Sources are stopped in the background without waiting. Their callbacks are already inert
        // through the generation bump above.
        if (sources.Count > 0)
            _ = Task.Run(async () =>
            {
                foreach (var source in sources)
                {
                    try { await source.StopAsync().ConfigureAwait(false); }
                    catch (Exception) { /* best effort — the source is going away either way */ }
                }
            });
        Log(new() { ["kind"] = "session_end", ["status"] = Wire(SessionState.Cancelled), ["run_id"] = _sessionId ?? "",
            ["started_ns"] = _startedNs, ["ended_ns"] = NowNs, ["wiped"] = true, ["llm"] = Settings.LlmKind });
        SetState(SessionState.Cancelled);
    }

    /// <summary>
    /// This runs on the pipeline queue. The engine reference is dropped without being cancelled, so
    /// a caller that needs its turns stopped cancels it first.
    /// </summary>
    private void WipeLocked()
    {
        _transcript.Clear();
        _timeline?.RemoveAll();
        _quiet.Clear();
        _topics.Clear();
        _book.Clear();
        _reading = null;
        _bridgeSaid = new();
        _readingGuard.Clear();
        _notedAt = new();
        _resolvedFollowUps = new();
        _lastAnswer = null;
        _heldByCard = new();
        _finalized = new();
        _advancedStarted = new HashSet<int>();
        _codingCards = new Dictionary<int, CodingLane>();
        _loggedUsage = new List<CallUsageRecord>();
        _detector?.Clear();
        _detector = null;
        _engine = null;
        _packetizers = new Dictionary<SourceId, Packetizer>();
        _summarizer?.Wipe();
        _summarizer = null;
        _latestSummary = null;
    }

    /// <summary>Lifecycle audit: NAMED retained-state counts, so a cycle test can assert "empty after
    /// EVERY exit" remotely rather than once in-process.</summary>
    public sealed record RetainedCounts(int Transcript, int Topics, int Asked, int Bridge, int FollowUps,
        int Finalized, int Noted, int Packetizers, bool Reading, bool LastAnswer, bool Detector, bool Engine,
        bool Summary = false, bool Summarizer = false, int Coding = 0)
    {
        /// <summary>
        /// Coding defaults to 0 in this comparison, and record equality checks every field, so
        /// leftover Coding lanes also make IsEmpty false.
        /// </summary>
        public bool IsEmpty => this == new RetainedCounts(0, 0, 0, 0, 0, 0, 0, 0, false, false, false, false, false, false);
    }

    public RetainedCounts Retained() => _queue.Run(() => new RetainedCounts(_transcript.Count,
        _topics.Count, _book.Asked.Count, _bridgeSaid.Count, _resolvedFollowUps.Count,
        _finalized.Count, _notedAt.Count, _packetizers.Count,
        _reading is not null, _lastAnswer is not null, _detector is not null, _engine is not null,
        _latestSummary is not null, _summarizer?.IsActive ?? false, _codingCards.Count));

    /// <summary>One independent Coding lane, keyed by card id like <c>AskedBook</c>. Finish-once is the
    /// answer engine's contract restated for its sidecar: the turn ends on its first "done" (a second
    /// would rewrite a card that has already been shown), and a card that already spoke is never taken
    /// back — a late cancel cannot retire it.</summary>
    private sealed class CodingLane
    {
        public AnswerCard Card;
        public readonly Trigger Trigger;
        public bool Finished;
        /// <summary>First CODE reported — the whisper gets the SHORT fuse from here on.</summary>
        public bool FirstCode;
        public readonly CodingRequestOrigin Origin;
        public CodingLane(AnswerCard card, Trigger trigger, CodingRequestOrigin origin) { Card = card; Trigger = trigger; Origin = origin; }
    }

    /// <summary>Per-source lifecycle as observed this session.</summary>
    private sealed record SourceStatus
    {
        public bool Started { get; init; }
        public string? EndedReason { get; init; }
        public bool PermissionDenied { get; init; }
        public int Discontinuities { get; init; }
    }
}
