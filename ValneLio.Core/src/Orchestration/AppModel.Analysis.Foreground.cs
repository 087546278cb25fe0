/*
 * Runs one foreground analysis from trigger to delivery. GateThenRunAsync recovers the session
 * when needed and obtains an access token, and drops out whenever a newer trigger has bumped
 * _triggerId. RunAsync then claims the foreground, or parks a Live-origin run as pending. It
 * captures or reuses a frame, composes the input, and sends it either to the phone companion or to
 * the streaming analysis pipeline. A RunObserver gathers streamed text and may deliver early.
 * Nested finally blocks release the run's shared slots and settle any Live coding card.
 * HandleAnalysisError, ShowTokenFailure and ShowSessionRecoveryOutcome map errors to cards, each
 * gated on the trigger or run still being current.
 */
using System.Globalization;
using ValneLio.Core.Analysis;
using ValneLio.Core.Auth;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;

namespace ValneLio.Core.Orchestration;

public sealed partial class AppModel
{
    /// <summary>
    /// Gate for a manual or hotkey run: session recovery, then a token, then the hand-off to
    /// RunAsync. Analyze minted runId. triggerId is compared with _triggerId after each await, so a
    /// superseded trigger returns quietly.
    /// </summary>
    private async Task GateThenRunAsync(MonitorId monitor, bool needsRecovery, int triggerId, LiveSpokenContext? spoken, AnalysisScreenSource screen,
        int runId, CancellationToken ct)
    {
        // Stays false on every early return, which makes the finally settle the Live card as
        // Cancelled or Fallback. Only a gate that completes leaves the card for RunAsync to
        // settle.
        var handedOver = false;
        // While positive, a session clear caused by this foreground work skips the background
        // signed-out notice in OnSessionCleared.
        _foregroundAuth++;
        string accessToken;
        try
        {
            if (needsRecovery)
            {
                var recovery = await _d.Auth.RecoverSessionForCaptureAsync(ct);
                // Stored even when the trigger was superseded, so the latest outcome stays
                // observable.
                LastSessionRecovery = recovery;
                // A newer trigger started while recovery was awaited. That trigger now owns the
                // screen, so this one shows nothing.
                if (triggerId != _triggerId)
                {
                    return;
                }
                // A false result means a card was already shown for the recovery outcome, so the
                // gate stops here.
                if (!ShowSessionRecoveryOutcome(recovery, monitor))
                {
                    return;
                }
            }

            try
            {
                // Asks for a token that stays valid for at least MinimumTokenValidity (60 seconds)
                // more.
                accessToken = await _d.Auth.ValidAccessTokenAsync(MinimumTokenValidity, ct);
                /// Cancellation can win the race with the token acquisition above; never request analysis
                /// once it did.
                ct.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is silent here. The finally reports the Live card as Cancelled
                // because the token is cancelled.
                return;
            }
            catch (AuthenticationException error)
            {
                // Token errors reach the screen only while this trigger is still the newest one.
                if (triggerId == _triggerId)
                {
                    ShowTokenFailure(error, monitor);
                }
                return;
            }
            catch (Exception error)
            {
                // Unexpected token errors are logged whether or not the trigger is current, but
                // only the current one shows the generic card.
                Log(LogCategory.Lifecycle, LogLevel.Error, $"Getting an access token failed unexpectedly; errorType={error.GetType().Name}");
                if (triggerId == _triggerId)
                {
                    ShowFailure(AnalysisFailure.Fallback, monitor);
                }
                return;
            }

            // Final check before handing over: a trigger that arrived during the token await wins.
            if (triggerId != _triggerId)
            {
                return;
            }
            handedOver = true;
        }
        finally
        {
            _foregroundAuth--;
            // Clears the manual-auth marker only if it still names this trigger, so a newer manual
            // trigger keeps its own marker.
            if (_manualAuthTriggerId == triggerId)
            {
                _manualAuthTriggerId = null;
            }
            if (!handedOver)
            {
                SettleLiveCard(spoken, runId, ct.IsCancellationRequested ? LiveCodingOutcome.Cancelled : LiveCodingOutcome.Fallback);
            }
        }

        // Runs outside the try, so the foreground-auth counter and marker are already released
        // before capture and analysis begin.
        await RunAsync(monitor, accessToken, spoken, screen, runId);
    }

    /// <summary>
    /// Turns a session-recovery outcome into what the trigger should do about it.
    /// </summary>
    /// <param name="recovery">The outcome from <see cref="IAuthService.RecoverSessionForCaptureAsync"/>.</param>
    /// <param name="monitor">The display the trigger was for.</param>
    /// <returns>True when the trigger should go on to capture and analyze.</returns>
    private bool ShowSessionRecoveryOutcome(SessionRecovery recovery, MonitorId monitor)
    {
        switch (recovery)
        {
            case SessionRecovery.SignedIn:
                Log(LogCategory.Lifecycle, LogLevel.Notice, "Session recovered for a capture trigger");
                return true;

            // Recovery could not reach a verdict, so the session is kept and a service-unavailable
            // card is shown.
            case SessionRecovery.Unavailable:
                Log(LogCategory.Lifecycle, LogLevel.Notice, "Capture trigger could not confirm the session; it was kept for a retry");
                ShowFailure(new ValneLioError.ServiceUnavailable(), monitor);
                return false;

            // A disabled account goes through the same service-error path as the server's
            // account_disabled response with status 403.
            case SessionRecovery.SignedOut { Reason: SignOutReason.AccountDisabled }:
                ShowFailure(
                    new ValneLioError.Service("account_disabled", 403, null),
                    monitor);
                return false;

            case SessionRecovery.SignedOut { Reason: SignOutReason.Evicted }:
                ShowDeviceEvicted(monitor, EvictedOrigin.BeforeCapture);
                return false;

            // Any other outcome, including a plain sign-out, asks the user to sign in.
            default:
                ShowAuthenticationRequired(monitor);
                return false;
        }
    }

    /// <summary>
    /// A failure to obtain a usable access token. Only an expired session asks the user to
    /// sign in again; transient failures keep the session.
    /// </summary>
    private void ShowTokenFailure(AuthenticationException error, MonitorId monitor)
    {
        switch (error.Failure)
        {
            case AuthFailure.SessionExpired:
                // The session is signed out as expired only while a user is still presented, so a
                // session that is already cleared is not cleared again.
                if (_d.Auth.PresentedUser is not null)
                {
                    _d.Auth.HandleUnauthorized(SignOutReason.Expired);
                }
                ShowAuthenticationRequired(monitor);
                break;

            case AuthFailure.Unavailable:
                ShowFailure(new ValneLioError.ServiceUnavailable(), monitor);
                break;

            case AuthFailure.InvalidResponse:
                ShowFailure(new ValneLioError.InvalidResponse(), monitor);
                break;
            // Eviction reported by the token call is treated as having happened before any
            // capture.
            case AuthFailure.DeviceEvicted:
                ShowDeviceEvicted(monitor, EvictedOrigin.BeforeCapture);
                break;
            case AuthFailure.AccountDisabled:
                ShowFailure(new ValneLioError.Service("account_disabled", 403, null), monitor);
                break;

            default:
                ShowAuthenticationRequired(monitor);
                break;
        }
    }

    /// <summary>Captures the screen, sends it for analysis and delivers or reports the outcome.</summary>
    private async Task RunAsync(MonitorId monitor, string accessToken, LiveSpokenContext? spoken, AnalysisScreenSource screen, int runId)
    {
        // Live-origin runs come from the Live session rather than a trigger. They start as pending
        // and take the foreground only when promoted.
        var liveOrigin = spoken?.IsLiveOrigin ?? false;
        if (liveOrigin)
        {
            // The gate awaited a token, so the Live session may have ended or been replaced
            // meanwhile. The card is reported as Cancelled.
            if (spoken!.LiveSession is null || spoken.LiveSession != LiveCoding.ListeningSession)
            {
                Log(LogCategory.Lifecycle, LogLevel.Information, "Live coding request dropped; its Live session ended");
                SettleLiveCard(spoken, runId, LiveCodingOutcome.Cancelled);
                return;
            }
            // A manual capture in flight keeps priority, and Live answers the request instead.
            if (ManualRunInFlight)
            {
                Log(LogCategory.Lifecycle, LogLevel.Information, "Live coding request dropped; a capture is in flight");
                SettleLiveCard(spoken, runId, LiveCodingOutcome.Fallback);
                return;
            }
        }
        // Checked again after the gate's awaits: a run whose settings were paused or lost their
        // setup since the trigger is dropped.
        if (!Settings.Configured || Settings.Paused)
        {
            SettleLiveCard(spoken, runId, LiveCodingOutcome.Fallback);
            return;
        }
        Log(LogCategory.Lifecycle, LogLevel.Notice, spoken is null
            ? "Analysis started; preset=auto"
            : $"Analysis started; preset=auto spoken={Bool(spoken.Request is not null)} spokenContext={Bool(spoken.Context is not null)} liveOrigin={Bool(liveOrigin)}");

        // The source lives for the whole run and is disposed when RunAsync ends. Later Cancel
        // calls through Discard, CancelPendingLiveRun or the confirmation handler catch
        // ObjectDisposedException.
        using var cts = new CancellationTokenSource();
        if (liveOrigin)
        {
            // A Live run leaves the foreground alone for now. It replaces any older pending Live
            // run and waits for PromoteLiveRun.
            CancelPendingLiveRun();
            _pendingLive = new PendingLiveRun(runId, cts);
        }
        else
        {
            // A foreground run takes ownership before cancelling, so the run it supersedes sees
            // Owns fail. It then cancels that run and any pending Live run.
            _analysisRunId = runId;
            _liveOriginRunId = null;
            CancelPendingLiveRun();
            _runCts?.Cancel();
            // _startingRun keeps the interruption signal on while overlays are cleared. If
            // clearing throws, the flag is reset, interruption is recomputed and the Live card is
            // settled before rethrowing.
            _startingRun = true;
            try { _d.Overlays.ClearAll(); }
            catch { _startingRun = false; UpdateInterruption(); SettleLiveCard(spoken, runId, LiveCodingOutcome.Fallback); throw; }
            _startingRun = false;
            // Published only after the clear succeeds, so a failed start leaves no cancel source
            // behind.
            _runCts = cts;
        }
        var token = cts.Token;
        // The settings are snapshotted, so a save during the run does not change how this run
        // shows or copies its answer.
        var active = Settings;
        var started = _d.Clock.UtcNow;
        // Read once. It makes the observer deliver non-coding answers early, and it is passed to
        // Compose.
        var liveListening = LiveListening;
        var liveCard = MakeLiveCardSink(spoken, runId);
        var observer = new RunObserver(this, runId, monitor, active, spoken, liveCard, includeReasoning: liveListening, cts: cts);
        var liveOutcome = LiveCodingOutcome.Cancelled;
        PreparedCapture? prepared = null;
        (LiveSpokenContext? Context, PreparedCapture Capture)? spentRetry = null;
        var route = CompanionRouting.Resolve(active.OutputTarget, CompanionPaired);
        // No working or result card appears on this computer when the phone receives the answer or
        // when the run came from Live.
        var showsCard = route != CompanionOutputRoute.Phone && !liveOrigin;
        // A companion trigger id exists only when routing resolves to the phone.
        var companionTriggerId = route == CompanionOutputRoute.Phone ? _d.Companion.NewTriggerId() : null;
        if (companionTriggerId is not null)
        {
            _d.Companion.SendStarted(companionTriggerId, "auto");
            Log(LogCategory.Lifecycle, LogLevel.Notice, "Output is iPhone");
        }
        // True means the phone needs no failure report, either because no phone is involved or
        // because the outcome was already sent.
        var companionFailureReported = companionTriggerId is null;
        var textUnreadable = false;
        // Passed to the pipeline as its soft-deadline callback. OnMain brings the work to the main
        // thread when the callback fires on another thread.
        Action softDeadline = () => OnMain(() => OnSoftDeadline(runId, observer, monitor, active, showsCard));

        try
        {
            try
            {
                try
                {
                    if (!liveOrigin)
                    {
                        State = AnalysisState.Capturing;
                    }
                    // Shows the getting-ready card only while the OCR warm-up is visibly in
                    // progress. A failure to show it is logged and the run continues.
                    if (showsCard && WarmUp.StartedAt is { } warmingFromValue)
                    {
                        try
                        {
                            _d.Overlays.ShowWarmingUp(monitor, active, warmingFromValue);
                        }
                        catch (Exception error) when (error is not OperationCanceledException)
                        {
                            Log(LogCategory.Overlay, LogLevel.Error, $"Showing the getting-ready card failed; errorType={error.GetType().Name}");
                        }
                    }

                    var usedPreparedCapture = false;
                    // With AnalysisScreenSource.None, prepared stays null, so a
                    // not-a-coding-request error cannot set up a retry.
                    if (screen is AnalysisScreenSource.None)
                    {
                    }
                    else if (screen is AnalysisScreenSource.Prepared warm)
                    {
                        // A frame from Live pre-capture is null when that capture was cancelled or
                        // failed. In that case, after a cancellation check, the run captures now.
                        prepared = await warm.Frame;
                        if (prepared is not null)
                        {
                            usedPreparedCapture = true;
                        }
                        else
                        {
                            token.ThrowIfCancellationRequested();
                            prepared = await _pipeline.CaptureAsync(monitor, OcrReady, token);
                        }
                    }
                    else
                    {
                        prepared = await _pipeline.CaptureAsync(monitor, OcrReady, token);
                    }
                    token.ThrowIfCancellationRequested();
                    // usedPreparedCapture tells Compose that the frame was taken earlier rather
                    // than during this run.
                    var input = _pipeline.Compose(prepared, spoken?.ToSpokenInput(), active.DeliveryMode, started,
                                                  liveListening, usedPreparedCapture);
                    textUnreadable = input.TextUnreadable;
                    // IsAlive is used rather than Owns because a Live run is still pending at this
                    // point.
                    if (!IsAlive(runId))
                    {
                        return;
                    }
                    if (!liveOrigin)
                    {
                        State = AnalysisState.Analyzing;
                    }
                    if (companionTriggerId is not null)
                    {
                        var fields = new CompanionAnalyzeFields(companionTriggerId, true, _d.Companion.HasLocalLink);
                        var companion = await _pipeline.SendCompanionAsync(
                            input, accessToken, fields, started, softDeadline, token);
                        // Marked as reported as soon as the companion call returns, so neither the
                        // catch handlers nor the finally sends the phone a second failure.
                        companionFailureReported = true;
                        token.ThrowIfCancellationRequested();
                        Log(LogCategory.Network, LogLevel.Notice,
                            $"Companion analysis response received; requestId={companion.RequestId} delivery={DeliveryLabel(companion.Delivery)}");
                        RefreshUsageInBackground();
                        // A Live run only has to be alive or pending, while a foreground run must
                        // still own the foreground.
                        if (liveOrigin ? !IsAlive(runId) : !Owns(runId))
                        {
                            Log(LogCategory.Lifecycle, LogLevel.Information, "Discarding a superseded companion result");
                            return;
                        }
                        if (!liveOrigin)
                        {
                            _d.Overlays.ClearWorking();
                        }
                        FinishCompanionDelivery(companion, monitor, active, liveOrigin ? runId : null, liveCard);
                        // A Live card that the phone path did not answer falls back to the Live
                        // answer.
                        if (liveCard is not null && !liveCard.Answered)
                        {
                            liveOutcome = LiveCodingOutcome.Fallback;
                        }
                        return;
                    }

                    var outcome = await _pipeline.SendAsync(
                        input, accessToken, observer, started, softDeadline, token);
                    token.ThrowIfCancellationRequested();
                    Log(LogCategory.Network, LogLevel.Notice,
                        $"Analysis response received; requestId={outcome.Result.RequestId} kind={PersistedValues.ToPersisted(outcome.Result.Kind)}");
                    RefreshUsageInBackground();
                    // Lets the observer make its promote-or-confirm decision from the final kind
                    // when no streamed event made it earlier. It does nothing if a delta or answer
                    // already decided.
                    observer.FirstEvent(outcome.Result.Kind == ResultKind.Leetcode);
                    // The observer discarded the run, for example when promotion lost to a manual
                    // run. Its chosen outcome goes to the Live card.
                    if (observer.DiscardOutcome is { } discarded)
                    {
                        liveOutcome = discarded;
                        return;
                    }
                    if (observer.Confirmation is { } waiting)
                    {
                        // Waits for the user's choice on the confirmation card. Any decision other
                        // than Code leaves the answer unshown and falls back to Live.
                        if (await waiting.WaitAsync(token) != LiveCodingDecision.Code)
                        {
                            liveOutcome = LiveCodingOutcome.Fallback;
                            return;
                        }
                    }
                    if (!Owns(runId))
                    {
                        Log(LogCategory.Lifecycle, LogLevel.Information, "Discarding a superseded analysis result");
                        return;
                    }
                    // An answer delivered early was already shown by the observer. Otherwise
                    // CatchUp flushes any held text, then Deliver finishes the open stream or
                    // shows a card.
                    if (!observer.DeliveredEarly)
                    {
                        observer.CatchUp();
                        Deliver(outcome.Result, monitor, active, observer.Stream, liveOrigin);
                    }
                    if (liveCard is not null)
                    {
                        // The Live card counts as answered only for a coding result that its sink
                        // accepts as finished.
                        if (outcome.Result.Kind != ResultKind.Leetcode || !liveCard.Finished(outcome.Result.Result))
                        {
                            liveOutcome = LiveCodingOutcome.Fallback;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    Log(LogCategory.Lifecycle, LogLevel.Information, "Analysis cancelled");
                    // Keeps the observer's reason when the observer cancelled the run itself.
                    liveOutcome = observer.DiscardOutcome ?? LiveCodingOutcome.Cancelled;
                    if (!Owns(runId))
                    {
                        return;
                    }
                    // An open stream card means partial text is visible, so all overlays are
                    // cleared. Otherwise only the working card is cleared.
                    if (observer.Stream is { IsOpen: true })
                    {
                        _d.Overlays.ClearAll();
                    }
                    else
                    {
                        _d.Overlays.ClearWorking();
                    }
                    State = AnalysisState.Idle;
                }
                catch (StreamCutOffException cutOff)
                {
                    RefreshUsageInBackground();
                    NoteAnalysisErrorMaintenance(cutOff.Error);
                    // While the run is still alive, Fallback lets Live answer instead. A dead run
                    // reports Cancelled.
                    liveOutcome = IsAlive(runId) ? LiveCodingOutcome.Fallback : LiveCodingOutcome.Cancelled;
                    if (!Owns(runId))
                    {
                        return;
                    }
                    // A cut-off that carries no error is treated as an invalid response.
                    var error = cutOff.Error ?? new ValneLioError.InvalidResponse();
                    if (observer.Stream is { } stream)
                    {
                        // Text already streamed stays visible with a failure line instead of being
                        // replaced by an error card.
                        Log(LogCategory.Lifecycle, LogLevel.Error, $"Coding answer was cut off; code={CodeOf(error)}");
                        stream.Fail("The answer was cut off. Try again.");
                        // A cut-off answer is still claimed by its card, so close the dock from it.
                        liveCard?.Finished(observer.Assembled);
                        ClearOpenStream(runId);
                        State = AnalysisState.Idle;
                        return;
                    }
                    // A Live run shows an error only for account-level failures. For anything
                    // else, the Live answer stands.
                    if (liveOrigin && !LiveRunShowsError(error))
                    {
                        Log(LogCategory.Lifecycle, LogLevel.Information, "Live coding request failed; Live answers it");
                        return;
                    }
                    HandleAnalysisError(error, runId, monitor, textUnreadable);
                }
                catch (ValneLioException error)
                {
                    NoteAnalysisErrorMaintenance(error.Error);
                    // The phone is told about the failure once, before any local handling.
                    if (!companionFailureReported)
                    {
                        ReportCompanionFailure(error.Error, companionTriggerId);
                        companionFailureReported = true;
                    }
                    liveOutcome = IsAlive(runId) ? LiveCodingOutcome.Fallback : LiveCodingOutcome.Cancelled;
                    // Only a request that carried spoken words can take the not-a-coding-request
                    // path.
                    if (spoken is { CarriesSpokenWords: true } && IsNotACodingRequest(error.Error))
                    {
                        if (liveOrigin)
                        {
                            Log(LogCategory.Lifecycle, LogLevel.Notice, "Spoken request was not a coding request; Live answers it");
                            RefreshUsageInBackground();
                            return;
                        }
                        LiveCoding.MarkLatestSpent(spoken.Request);
                        // A retry needs the run to still own the foreground and a frame that can
                        // be reused.
                        if (Owns(runId) && prepared is not null)
                        {
                            Log(LogCategory.Lifecycle, LogLevel.Notice,
                                $"Capture is not a coding request; sending it again without the spoken words; spokenContext={Bool(spoken.Context is not null)}");
                            // Every spoken and Live field is stripped. If what is left adds
                            // nothing to the request, the retry sends the bare frame with no
                            // spoken context.
                            var stripped = spoken with { Request = null, Context = null, PreviousAnswer = null, LiveCardId = null, LiveSession = null };
                            spentRetry = (stripped.AddsToRequest ? stripped : null, prepared);
                        }
                    }
                    if (spentRetry is null)
                    {
                        // A Live run shows the error only when it is account-level and the run can
                        // still be promoted to the foreground. Otherwise only a daily limit is
                        // noted.
                        if (liveOrigin && (!LiveRunShowsError(error.Error) || !PromoteLiveRun(runId)))
                        {
                            if (error.Error is ValneLioError.Service { Code: "daily_limit_reached" })
                            {
                                NoteDailyLimitHit();
                            }
                            Log(LogCategory.Lifecycle, LogLevel.Information, "Live coding request failed; Live answers it");
                        }
                        else
                        {
                            HandleAnalysisError(error.Error, runId, monitor, textUnreadable);
                        }
                    }
                }
                catch (Exception error)
                {
                    Log(LogCategory.Lifecycle, LogLevel.Error, $"Analysis failed unexpectedly; errorType={error.GetType().Name}");
                    liveOutcome = IsAlive(runId) ? LiveCodingOutcome.Fallback : LiveCodingOutcome.Cancelled;
                    if (!companionFailureReported)
                    {
                        ReportCompanionFailure(null, companionTriggerId);
                        companionFailureReported = true;
                    }
                    // Unexpected failures show the generic card only for a foreground run that
                    // still owns the screen.
                    if (!liveOrigin && Owns(runId))
                    {
                        ShowFailure(AnalysisFailure.Fallback, monitor);
                    }
                }
            }
            finally
            {
                // Still unreported here means the run was cancelled or returned before the
                // companion call finished, so the phone gets the cancelled copy.
                if (!companionFailureReported && companionTriggerId is not null)
                {
                    var cancelledMessage = CompanionFailureCopy.Cancelled();
                    _d.Companion.SendFailed(companionTriggerId, cancelledMessage.Item1, cancelledMessage.Item2);
                }
                // Settling turns any late delta or answer from the pipeline into a no-op.
                observer.Settle();
                ClearOpenStream(runId);
                // Each shared slot is cleared only if it still points at this run, so a newer
                // run's state survives.
                if (_runCts == cts)
                {
                    _runCts = null;
                }
                if (_pendingLive?.RunId == runId)
                {
                    _pendingLive = null;
                }
                if (_liveStreamingObserver == observer)
                {
                    _liveStreamingObserver = null;
                }
                if (_detailsRunId == runId)
                {
                    _detailsRunId = null;
                }
            }
        }
        finally
        {
            // A confirmation the user declined is counted as Fallback.
            var declined = observer.Confirmation?.Decision is { } decision && LiveCodingDecisionExtensions.Declines(decision);
            // An answered card outranks every other outcome, then a decline, then the outcome the
            // handlers chose.
            SettleLiveCard(
                spoken,
                runId,
                liveCard?.Answered == true ? LiveCodingOutcome.Answered
                : declined ? LiveCodingOutcome.Fallback
                : liveOutcome
            );
            // Resolves any confirmation that is still open as Dropped.
            observer.Confirmation?.Resolve(LiveCodingDecision.Dropped);
        }
        // The retry runs after all cleanup, with a fresh run id, the same token and display, and
        // the frame that was kept.
        if (spentRetry is { } retry)
        {
            await RunAsync(monitor, accessToken, retry.Context, new AnalysisScreenSource.Prepared(Task.FromResult(retry.Capture)), NextRunId());
        }
    }

    /// <param name="runId">The run that owns the card.</param>
    /// <param name="observer">The run's observer.</param>
    /// <param name="monitor">Where the card may be shown.</param>
    /// <param name="active">Settings the working card should use.</param>
    /// <param name="showsCard">True while no phone owns this request.</param>
    private void OnSoftDeadline(int runId, RunObserver observer, MonitorId monitor, AppSettings active, bool showsCard)
    {
        // The still-working card is shown only while this run owns the foreground, has not settled
        // and has received no streamed response.
        if (!Owns(runId) || observer.Settled || observer.ResponseStarted)
        {
            return;
        }
        Log(LogCategory.Lifecycle, LogLevel.Notice,
            $"Soft deadline elapsed; the analysis is still running; softDeadlineMS={(long)_d.SoftDeadline.TotalMilliseconds}");
        // The deadline is logged even when the phone owns the request, but no card is shown then.
        if (!showsCard)
        {
            return;
        }
        try
        {
            _d.Overlays.ShowStillWorking(monitor, active, WarmUp.StartedAt);
        }
        catch (Exception error)
        {
            Log(LogCategory.Overlay, LogLevel.Error, $"Showing the still-working card failed; errorType={error.GetType().Name}");
        }
    }

    private void HandleAnalysisError(ValneLioError error, int runId, MonitorId monitor, bool textUnreadable)
    {
        // The limit is noted even for a superseded run, so usage reads as limited right away.
        if (error is ValneLioError.Service { Code: "daily_limit_reached" })
        {
            NoteDailyLimitHit();
        }
        if (!Owns(runId))
        {
            Log(LogCategory.Lifecycle, LogLevel.Error, $"A superseded analysis failed; not surfacing it; code={CodeOf(error)}");
            return;
        }
        // Eviction after the upload signs out as foreground work, which keeps OnSessionCleared
        // from adding a notice of its own.
        if (error is ValneLioError.Service { Code: "device_evicted" } or ValneLioError.DeviceEvicted)
        {
            SignOutForeground(SignOutReason.Evicted);
            ShowDeviceEvicted(monitor, EvictedOrigin.AfterUpload);
            return;
        }
        if (error is ValneLioError.Service { Code: "account_disabled" })
        {
            Log(LogCategory.Lifecycle, LogLevel.Notice, "Analysis refused because the account is disabled; ending the session");
            SignOutForeground(SignOutReason.AccountDisabled);
            ShowFailure(error, monitor);
            return;
        }
        // A 401 ends the session as expired. The codes in the next check ask the user to sign in
        // without signing out.
        if (error is ValneLioError.Service { StatusCode: 401 }
            or ValneLioError.AuthenticationRequired)
        {
            SignOutForeground(SignOutReason.Expired);
            ShowAuthenticationRequired(monitor);
            return;
        }
        if (error is ValneLioError.Service { Code: "authentication_required" or "device_required" or "insufficient_scope" })
        {
            ShowAuthenticationRequired(monitor);
            return;
        }
        // Other errors become a card. A not-found result after unreadable OCR is explained as text
        // recognition being unavailable.
        ShowFailure(ExplainingUnreadText(error, textUnreadable), monitor);
    }

    private void Deliver(AnalysisResult result, MonitorId monitor, AppSettings active, IStreamingResult? streamed,
        bool liveOrigin = false)
    {
        // A successful answer shows the service is not paused for maintenance.
        SetServiceUnderMaintenance(false);
        _d.Overlays.ClearWorking();
        // Kept for Copy and Show Again. The Live flag lets StopLiveOriginRun forget it.
        LastAnalysis = new LastAnalysis(result.Result, result.Kind, result.QuestionTitle, result.AnswerStatus, _d.Clock.UtcNow,
                                        liveOrigin);
        NotifyLive(sink => sink.CaptureCompleted(result));
        // Coding answers are also kept by the Live lane as the previous answer.
        if (result.Kind == ResultKind.Leetcode)
        {
            LiveCoding.NotePreviousAnswer(result.Result);
        }
        State = AnalysisState.ShowingResult;
        // Live answers are never copied, and a failed copy reports copied as false.
        var copied = active.CopiesToClipboard && !liveOrigin && WriteClipboard(result.Result);
        // A streamed answer is completed inside its open card rather than shown again.
        if (streamed is not null)
        {
            streamed.Finish(result, copied);
        }
        else
        {
            if (liveOrigin)
            {
                _d.Overlays.ShowResult(monitor, result, active, copied, false);
            }
            else
            {
                _d.Overlays.ShowResult(monitor, result, active, copied);
            }
            if (result.Kind == ResultKind.Leetcode)
            {
                NoteCodingCardShown();
            }
        }
        // State passes through ShowingResult and returns to Idle within this call.
        State = AnalysisState.Idle;
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Analysis completed");
    }

    /// Presents a successful or failed companion analysis and records only bounded metadata.
    /// <param name="liveRunId">The Live run that asked, or null for a manual trigger.</param>
    /// <param name="liveCard">The coding dock card to settle, when the phone decided the coding answer.</param>
    private void FinishCompanionDelivery(CompanionAnalyzeResponse response, MonitorId monitor, AppSettings active, int? liveRunId = null,
        LiveCodingCardSink? liveCard = null)
    {
        SetServiceUnderMaintenance(false);
        // The phone's delivery kind, what the response carries and the fallback setting decide
        // between forwarding locally, showing here, or neither.
        var action = CompanionAnswerDecision.Decide(response.Delivery, response.ForwardPayload is not null, response.Result is not null,
                                                    active.CompanionFallbackToScreen);
        Log(LogCategory.Lifecycle, LogLevel.Notice, $"Companion answer handled; delivery={DeliveryLabel(response.Delivery)} handling={action}");
        // Any of these delivery kinds means the phone handled the answer, so the Live card closes
        // as finished elsewhere.
        if (response.Delivery is CompanionDeliveryKind.Cloud or CompanionDeliveryKind.Local or CompanionDeliveryKind.Queued)
        {
            liveCard?.FinishedElsewhere();
        }
        if (liveRunId is { } runId)
        {
            // A Live run shows the answer here only when told to and when it can be promoted.
            // Otherwise it may still forward the payload, then stops.
            if (action != CompanionAnswerHandling.ShowOnThisComputer || !PromoteLiveRun(runId))
            {
                if (action == CompanionAnswerHandling.ForwardLocally && response.ForwardPayload is { } kept)
                {
                    _d.Companion.Forward(kept);
                }
                return;
            }
        }
        switch (action)
        {
            case CompanionAnswerHandling.ForwardLocally:
                if (response.ForwardPayload is { } payload)
                {
                    _d.Companion.Forward(payload);
                }
                break;

            case CompanionAnswerHandling.ShowOnThisComputer:
                if (response.AsResult() is { } answer)
                {
                    State = AnalysisState.ShowingResult;
                    // A Live run's card uses the overload with an extra false flag, and a coding
                    // answer closes its Live card with the shown text.
                    if (liveRunId is not null)
                    {
                        _d.Overlays.ShowResult(monitor, answer, active, false, false);
                        if (answer.Kind == ResultKind.Leetcode)
                        {
                            liveCard?.Finished(answer.Result);
                        }
                    }
                    else
                    {
                        _d.Overlays.ShowResult(monitor, answer, active, false);
                    }
                }
                break;
        }
        State = AnalysisState.Idle;
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Analysis completed");
    }

    /// <summary>
    /// Tells the phone why a request yielded no answer.
    /// <param name="triggerId">The companion trigger, or null when none was minted.</param>
    /// </summary>
    private void ReportCompanionFailure(ValneLioError? error, string? triggerId)
    {
        // No phone trigger was minted, so there is nothing to report.
        if (triggerId is null)
        {
            return;
        }
        string? reason = null;
        if (error is not null)
        {
            try
            {
                // The reason is the resolved failure title. If resolving throws, the copy is built
                // with a null reason.
                reason = AnalysisFailure.Resolve(error, _d.Clock, TimeZoneInfo.Local, CultureInfo.CurrentCulture, _d.DebugBuild).Title;
            }
            catch (Exception resolveError)
            {
                Log(LogCategory.Lifecycle, LogLevel.Error, $"Companion failure copy failed; errorType={resolveError.GetType().Name}");
            }
        }
        var copy = CompanionFailureCopy.For(error, reason);
        _d.Companion.SendFailed(triggerId, copy.Item1, copy.Item2);
    }

    /// <summary>Log label for a companion delivery kind; enum text never reaches a log.</summary>
    private static string DeliveryLabel(CompanionDeliveryKind delivery) => delivery switch
    {
        CompanionDeliveryKind.Cloud => "cloud",
        CompanionDeliveryKind.Local => "local",
        CompanionDeliveryKind.Queued => "queued",
        _ => "none",
    };
}
