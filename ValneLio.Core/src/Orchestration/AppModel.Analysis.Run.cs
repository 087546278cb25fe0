/*
 * Starts analysis runs and follows the stream of a single run. Analyze filters a request through
 * setup, pause, maintenance, terms and sign-in checks, then mints a run id. It either starts the
 * Live gate with its own cancel source, or starts the manual gate after bumping _triggerId and
 * cancelling pending Live work. RunObserver receives pipeline callbacks, moves them to the main
 * thread, and decides once per run whether a Live answer needs the user's confirmation or can take
 * the foreground. Until the answer may be shown it only buffers text in _assembled, then opens the
 * stream card with the whole buffer.
 */
using System.Text;
using ValneLio.Core.Analysis;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Core.Text;

namespace ValneLio.Core.Orchestration;

public sealed partial class AppModel
{
    /// <summary>
    /// A Live run waiting to take the foreground, with the cancel source that becomes _runCts if it
    /// is promoted.
    /// </summary>
    private sealed record PendingLiveRun(int RunId, CancellationTokenSource Cts);

    public void AnalyzeCurrentDisplay()
    {
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Manual analysis requested");
        if (_d.Monitors.MonitorUnderPointer() is not { } monitor)
        {
            Log(LogCategory.Capture, LogLevel.Error, "Manual analysis could not resolve the display under the pointer");
            ShowFailure(new ValneLioError.DisplayUnavailable(), null);
            return;
        }
        Analyze(monitor.Id);
    }

    public void Analyze(MonitorId monitor)
    {
        // Runs started this way capture now and take whatever spoken context the Live lane has for
        // a manual capture.
        Analyze(monitor, LiveCoding.ContextForManualCapture(), AnalysisScreenSource.Now);
    }

    public void Analyze(MonitorId monitor, LiveSpokenContext? spoken, AnalysisScreenSource screen)
    {
        if (spoken?.IsLiveOrigin == true)
        {
            // A Live request from an ended or replaced Live session is dropped before any work.
            if (spoken.LiveSession is null || spoken.LiveSession != LiveCoding.ListeningSession)
            {
                Log(LogCategory.Lifecycle, LogLevel.Information, "Live coding request dropped; its Live session ended");
                return;
            }
            if (ManualRunInFlight)
            {
                Log(LogCategory.Lifecycle, LogLevel.Information, "Live coding request dropped; a capture is in flight");
                SettleLiveCard(spoken, null, LiveCodingOutcome.Fallback);
                return;
            }
        }
        if (!Settings.Configured)
        {
            Log(LogCategory.Lifecycle, LogLevel.Error, "Analysis ignored because setup is incomplete");
            SettleLiveCard(spoken, null, LiveCodingOutcome.Fallback);
            return;
        }
        if (Settings.Paused)
        {
            Log(LogCategory.Lifecycle, LogLevel.Information, "Analysis ignored because ValneLio is paused");
            SettleLiveCard(spoken, null, LiveCodingOutcome.Fallback);
            return;
        }
        // Maintenance refuses the run and starts a health check so the flag can clear. Only
        // requests that are not from Live show the paused card.
        if (ServiceUnderMaintenance)
        {
            Log(LogCategory.Lifecycle, LogLevel.Information, "Analysis ignored because the service is under maintenance");
            SettleLiveCard(spoken, null, LiveCodingOutcome.Fallback);
            if (!(spoken?.IsLiveOrigin ?? false))
            {
                ShowFailure(new ValneLioError.AnalysisPaused(MaintenanceMessage, null), monitor);
            }
            Track(CheckHealthAsync());
            return;
        }
        if (NeedsLegalAcceptance)
        {
            SettleLiveCard(spoken, null, LiveCodingOutcome.Fallback);
            if (spoken?.IsLiveOrigin == true)
            {
                return;
            }
            Log(LogCategory.Lifecycle, LogLevel.Notice, "Analysis refused until the terms are accepted");
            LegalAcceptanceRequested?.Invoke();
            return;
        }
        var auth = _d.Auth.State;
        var needsRecovery = !auth.IsSignedIn;
        // A Live request never attempts session recovery; when signed out it just falls back.
        if (spoken?.IsLiveOrigin == true && needsRecovery)
        {
            SettleLiveCard(spoken, null, LiveCodingOutcome.Fallback);
            return;
        }
        // A manual request attempts recovery in the gate, unless the auth state says recovery
        // cannot succeed.
        if (needsRecovery && !auth.MayRecoverSession)
        {
            SettleLiveCard(spoken, null, LiveCodingOutcome.Fallback);
            ShowAuthenticationRequired(monitor);
            return;
        }

        var runId = NextRunId();
        if (spoken?.IsLiveOrigin == true && spoken.LiveSession is { } liveSession)
        {
            LiveCoding.BeginWriting(runId, liveSession);
        }
        // Claims the Live card for this run id, so later settles from older runs no longer match
        // the owner.
        if (spoken?.LiveCardId is { } liveCard)
        {
            LiveCoding.Claim(liveCard, runId);
        }
        if (spoken?.IsLiveOrigin == true)
        {
            // Only one Live gate runs at a time; the previous gate's token is cancelled.
            _liveAuthCts?.Cancel();
            var cts = new CancellationTokenSource();
            _liveAuthCts = cts;
            _liveAuthRunId = runId;
            Track(LiveGateThenRunAsync(monitor, spoken, screen, runId, cts.Token));
            return;
        }

        // A manual trigger cancels the previous gate and bumps _triggerId, so a gate in the middle
        // of an await returns. It also cancels Live auth and any pending Live run.
        _gateCts?.Cancel();
        _gateCts = new CancellationTokenSource();
        var triggerId = ++_triggerId;
        _liveAuthCts?.Cancel();
        _liveAuthCts = null;
        CancelPendingLiveRun();
        _manualAuthTriggerId = triggerId;
        // The callback lets a failing gate reset run state only while it is still the newest
        // trigger.
        Track(GateThenRunAsync(monitor, needsRecovery, triggerId, spoken, screen, runId, _gateCts.Token),
            () => triggerId == _triggerId);
    }

    /// <summary>Receives one run's streamed answer and decides when and where it is shown.</summary>
    private sealed class RunObserver : IAnalysisStreamObserver
    {
        private readonly AppModel _model;
        private readonly int _runId;
        private readonly MonitorId _monitor;
        private readonly AppSettings _active;
        private readonly LiveSpokenContext? _spoken;
        private readonly LiveCodingCardSink? _liveCard;
        private readonly bool _includeReasoning;
        private readonly CancellationTokenSource _cts;
        /// <summary>
        /// Set once the run ends; every callback after that returns early.
        /// </summary>
        private bool _settled;
        /// <summary>
        /// Volatile because it may be set off the main thread before the work is marshaled, and
        /// OnSoftDeadline reads it on the main thread.
        /// </summary>
        private volatile bool _responseStarted;
        /// <summary>
        /// Guards FirstEvent, so the promote-or-confirm decision is made only once.
        /// </summary>
        private bool _decided;
        /// <summary>
        /// False while a confirmation holds text back; CatchUp shows the buffered text.
        /// </summary>
        private bool _caughtUp;
        private bool _notedCodeShown;
        private bool _detailsDropped;
        private readonly StringBuilder _assembled;
        /// <summary>
        /// Length of the prefix already sent to Live as progress. Only a longer cut is sent again.
        /// </summary>
        private int _liveCut;

        public RunObserver(AppModel model, int runId, MonitorId monitor, AppSettings active, LiveSpokenContext? spoken,
            LiveCodingCardSink? liveCard, bool includeReasoning, CancellationTokenSource cts)
        {
            _model = model;
            _runId = runId;
            _monitor = monitor;
            _active = active;
            _spoken = spoken;
            _liveCard = liveCard;
            _includeReasoning = includeReasoning;
            _cts = cts;
            _caughtUp = true;
            _assembled = new StringBuilder();
        }

        public IStreamingResult? Stream { get; private set; }

        public bool Settled => _settled;

        public bool ResponseStarted => _responseStarted;

        public LiveCodingOutcome? DiscardOutcome { get; private set; }

        public LiveCodingConfirmation? Confirmation { get; private set; }

        public bool DeliveredEarly { get; private set; }

        public string Assembled => _assembled.ToString();

        private bool IsLive => _spoken?.IsLiveOrigin ?? false;

        /// <summary>
        /// True while a confirmation exists and has not resolved to Code.
        /// </summary>
        private bool WaitingForUser => Confirmation is { } confirmation && confirmation.Decision != LiveCodingDecision.Code;

        /// <summary>
        /// While the user decides, the run is still pending, so IsAlive is the test. Otherwise the
        /// run must own the foreground.
        /// </summary>
        private bool Current => WaitingForUser ? _model.IsAlive(_runId) : _model.Owns(_runId);

        public void Settle()
        {
            _settled = true;
        }

        public void OnDelta(string text)
        {
            // Set before marshaling, so the soft deadline sees that a response started even while
            // the main thread is busy.
            _responseStarted = true;
            _model.OnMain(() => Show(text));
        }

        public void OnAnswer(AnalysisResult answer)
        {
            _responseStarted = true;
            _model.OnMain(() => Answered(answer));
        }

        public void OnDetails(string json)
        {
            _model.OnMain(() => Details(json));
        }

        public void FirstEvent(bool isCode)
        {
            if (_decided)
            {
                return;
            }
            _decided = true;
            if (!IsLive)
            {
                return;
            }
            // A Live coding answer asks the user first when the spoken context says so. A missing
            // confirmation, or one already decided as something other than Code, discards the run
            // as Fallback.
            if (_spoken!.ConfirmFirst && isCode)
            {
                var confirmation = _model.BeginCodingConfirmation(_spoken, _runId, _monitor, _active);
                if (confirmation is null || confirmation.Decision is { } decision && decision != LiveCodingDecision.Code)
                {
                    Discard(LiveCodingOutcome.Fallback);
                    return;
                }
                Confirmation = confirmation;
                _caughtUp = false;
                // Choosing Code later shows the buffered text through CatchUp.
                confirmation.OnCode = CatchUp;
                return;
            }
            // Without a confirmation the Live run must win the foreground now. It loses as
            // Fallback to a manual run in flight, or as Cancelled to a newer run.
            if (!_model.PromoteLiveRun(_runId))
            {
                _model.Log(LogCategory.Lifecycle, LogLevel.Information, "Discarding a superseded Live coding answer");
                Discard(_model.ManualRunInFlight ? LiveCodingOutcome.Fallback : LiveCodingOutcome.Cancelled);
            }
        }

        private void Discard(LiveCodingOutcome outcome)
        {
            DiscardOutcome = outcome;
            try
            {
                // This cancel can come after RunAsync disposed the source; that case is ignored.
                _cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Show(string text)
        {
            if (_settled)
            {
                return;
            }
            // A delta means a coding answer, so the first delta decides the run as code.
            FirstEvent(true);
            if (DiscardOutcome is not null || !Current)
            {
                return;
            }
            // Text is buffered even while the user decides, so nothing is lost before the user
            // confirms.
            _assembled.Append(text);
            if (WaitingForUser)
            {
                return;
            }
            if (!_caughtUp)
            {
                CatchUp();
                return;
            }
            if (Stream is null)
            {
                // The first delta that is shown opens the card with the whole buffer, which may
                // already hold several deltas.
                OpenStream(false);
                Stream!.Append(Assembled);
                _liveCard?.Streamed(Assembled);
            }
            else
            {
                Stream.Append(text);
                // The Live card gets the full text only when a delta contains a line break, not on
                // every delta.
                if (_liveCard is not null && text.Contains('\n', StringComparison.Ordinal))
                {
                    _liveCard.Streamed(Assembled);
                }
            }
            LiveProgress();
            NoteCodeShown();
        }

        public void CatchUp()
        {
            if (_caughtUp || WaitingForUser || _settled)
            {
                return;
            }
            _caughtUp = true;
            // Opens the card only if text arrived while the user was deciding.
            if (Stream is null && _assembled.Length > 0)
            {
                OpenStream(false);
                Stream!.Append(Assembled);
            }
            NoteCodeShown();
            _liveCard?.Streamed(Assembled);
            LiveProgress();
        }

        private void OpenStream(bool holdKeysUntilInteraction)
        {
            _model._d.Overlays.ClearWorking();
            // Live streams pass holdKeysUntilInteraction; manual streams use the overload without
            // it.
            Stream = IsLive
                ? _model._d.Overlays.BeginStreamingResult(_monitor, _active, holdKeysUntilInteraction)
                : _model._d.Overlays.BeginStreamingResult(_monitor, _active);
            // Recorded on the model so that dismissal, withdrawal and StopLiveOriginRun can find
            // the open stream and its run.
            _model._openStream = Stream;
            _model._openStreamRunId = _runId;
            if (IsLive)
            {
                _model._liveStreamingObserver = this;
            }
            _model.Log(LogCategory.Network, LogLevel.Notice, "Analysis stream opened; shape=coding");
        }

        private void LiveProgress()
        {
            // Sends a progress prefix to Live only when a Live sink exists and the cut moved past
            // the last one sent. For example, cuts of 40, 40 and then 75 send twice.
            if (_model.LiveCapture is null || CodingSteps.ProgressCut(Assembled) is not { } cut || cut <= _liveCut)
            {
                return;
            }
            _liveCut = cut;
            var progress = Assembled.Substring(0, cut);
            _model.NotifyLive(sink => sink.CaptureProgress(progress, null));
        }

        private void NoteCodeShown()
        {
            // Reported once, when the visible stream first contains a code fence.
            if (Stream is null || WaitingForUser || _notedCodeShown || !Assembled.Contains("```", StringComparison.Ordinal))
            {
                return;
            }
            _notedCodeShown = true;
            _model.NoteCodingCardShown();
        }

        private void Answered(AnalysisResult answer)
        {
            if (_settled)
            {
                return;
            }
            FirstEvent(answer.Kind == ResultKind.Leetcode);
            if (DiscardOutcome is not null || WaitingForUser || DeliveredEarly)
            {
                return;
            }
            // Early delivery applies only while Live listens and the answer is not code, so its
            // details can follow through OnDetails.
            if (!_includeReasoning || answer.Kind == ResultKind.Leetcode || !_model.Owns(_runId))
            {
                return;
            }
            DeliveredEarly = true;
            // Marks the run as still streaming details, so dismissing the card cancels it.
            _model._detailsRunId = _runId;
            _model.Deliver(answer, _monitor, _active, null, IsLive);
        }

        private void Details(string json)
        {
            if (!DeliveredEarly)
            {
                return;
            }
            // Details are forwarded only while the run owns the foreground and Live is still
            // listening. The drop is logged once.
            if (!_model.Owns(_runId) || !_model.LiveListening)
            {
                if (_detailsDropped)
                {
                    return;
                }
                _detailsDropped = true;
                _model.Log(LogCategory.Lifecycle, LogLevel.Information, "MCQ reasoning dropped; the run or Live session ended");
                return;
            }
            _model.NotifyLive(sink => sink.CaptureDetails(json));
        }
    }
}
