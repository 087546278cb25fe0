/*
 * User-facing actions of the analysis model: run ownership, failure and notice cards, error-card
 * actions, clipboard copies, showing the last answer again, diagnostics and settings saves.
 * Ownership rests on _analysisRunId. RetireRun moves it to a fresh id and cancels _runCts, so an
 * in-flight run that later checks Owns finds itself superseded and shows nothing. Failure paths go
 * through ShowFailure, which retires the run, returns State to Idle and remembers the monitor so
 * Retry can aim at it again. Each clipboard write records the sequence it returns, so the tracker
 * can later clear only text this app wrote.
 */
using System.Globalization;
using ValneLio.Core.Analysis;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Orchestration;

public sealed partial class AppModel
{
    /// <summary>
    /// True only while runId is the current foreground run. A run that RetireRun or a newer trigger
    /// replaced fails this check and must drop its output.
    /// </summary>
    private bool Owns(int runId) => _analysisRunId == runId;

    private void RetireRun()
    {
        // The fresh id is taken before cancelling. When the cancelled run reaches its catch
        // handlers and checks Owns, it already sees itself as superseded.
        _analysisRunId = NextRunId();
        _runCts?.Cancel();
    }

    /// <summary>
    /// Cancels the request feeding the visible answer only when that same request still owns it.
    /// </summary>
    private void OnResultDismissedByUser()
    {
        // A stream counts only while it is still open and was opened by the run that still owns
        // the foreground. Dismissing a card from an older run leaves the current request alone.
        if (_openStream is { IsOpen: true } && Owns(_openStreamRunId))
        {
            Log(LogCategory.Lifecycle, LogLevel.Information, "Answer dismissed while streaming; cancelling the request");
            _runCts?.Cancel();
            return;
        }
        // _detailsRunId is set when a non-coding answer was delivered early while its reasoning
        // keeps streaming. Dismissing that answer stops the remaining stream.
        if (_detailsRunId is { } detailsRunId && Owns(detailsRunId))
        {
            Log(LogCategory.Lifecycle, LogLevel.Information, "Answer dismissed; cancelling the MCQ reasoning stream");
            _runCts?.Cancel();
        }
    }

    private void ClearOpenStream(int runId)
    {
        // Clears the slot only for the run that opened it, so an older run that finishes late
        // cannot wipe a newer run's stream.
        if (_openStreamRunId == runId)
        {
            _openStream = null;
        }
    }

    private void ShowFailure(ValneLioError error, MonitorId? monitor)
    {
        // Builds the card copy from the error, the last loaded usage (null when usage is unknown
        // or not loaded), the clock, the local time zone and the culture. The exception's type
        // name is passed on for the log line.
        ShowFailure(AnalysisFailure.Resolve(error, (_reportedUsage as DailyUsageState.Loaded)?.Usage, _d.Clock,
            TimeZoneInfo.Local, CultureInfo.CurrentCulture, _d.DebugBuild), monitor, error.GetType().Name);
    }

    private void ShowFailure(AnalysisFailure failure, MonitorId? monitor, string errorType = nameof(AnalysisFailure))
    {
        Log(LogCategory.Lifecycle, LogLevel.Error, $"Operation failed; errorType={errorType} code={failure.Code ?? "none"}");
        // Retiring first cancels whatever run is in flight, so it cannot later overwrite this
        // error card with its own output.
        RetireRun();
        State = AnalysisState.Idle;
        // Remembered for Retry in Perform. Null sends Retry to the display under the pointer
        // instead.
        _lastFailureMonitor = monitor;
        _d.Overlays.ClearWorking();
        // With no monitor the card's action is stripped, so a DisplayUnavailable failure shows no
        // button.
        _d.Overlays.ShowError(monitor, monitor is null ? failure with { Action = null } : failure, Settings);
    }

    /// <param name="monitor">The display the error was triggered from.</param>
    private void ShowAuthenticationRequired(MonitorId monitor)
    {
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Analysis blocked because authentication is required");
        State = AnalysisState.Idle;
        _d.Overlays.ShowAuthenticationRequired(monitor, Settings);
    }

    /// <summary>The notice shown when the account signed in on another computer.</summary>
    private void ShowDeviceEvicted(MonitorId? monitor, EvictedOrigin origin)
    {
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Signed in on another computer; showing the notice");
        State = AnalysisState.Idle;
        _d.Overlays.ShowDeviceEvicted(monitor, Settings, origin);
    }

    private void Perform(AnalysisFailureAction action)
    {
        Log(LogCategory.Lifecycle, LogLevel.Notice, $"Error card action chosen; action={action}");
        switch (action)
        {
            // Retry reruns on the display the failure came from. When none was recorded, it
            // resolves the display under the pointer again.
            case AnalysisFailureAction.Retry:
                if (_lastFailureMonitor is { } monitor)
                {
                    Analyze(monitor);
                }
                else
                {
                    AnalyzeCurrentDisplay();
                }
                break;

            case AnalysisFailureAction.OpenAccount:
                OpenAccountRequested?.Invoke();
                break;

            case AnalysisFailureAction.RestartApp:
                RestartApp();
                break;
        }
    }

    public void CopyResult(string result) => WriteClipboard(result);

    /// <returns>Whether the write succeeded; failures are logged.</returns>
    private bool WriteClipboard(string result)
    {
        long sequence;
        try
        {
            // WriteText returns a sequence number that identifies this write.
            sequence = _d.Clipboard.WriteText(result);
        }
        catch (Exception error)
        {
            Log(LogCategory.Lifecycle, LogLevel.Error, $"Clipboard write failed; errorType={error.GetType().Name}");
            return false;
        }
        // Recording the sequence lets ClearIfUnchanged later clear the clipboard only if it still
        // holds this text.
        _clipboard.Record(sequence);
        return true;
    }

    /// Copies the retained answer text when one exists.
    public void CopyLastResult()
    {
        if (LastAnalysis is not { } last)
        {
            return;
        }
        // Nothing is logged on failure here because WriteClipboard already logged it.
        if (WriteClipboard(last.Result))
        {
            Log(LogCategory.Lifecycle, LogLevel.Information, "Copied the last result to the clipboard");
        }
    }

    public void ShowLastResultAgain()
    {
        if (LastAnalysis is not { } last)
        {
            Log(LogCategory.Overlay, LogLevel.Information, "Show again ignored because there is no result to show");
            return;
        }
        if (_d.Monitors.MonitorUnderPointer() is not { } monitor)
        {
            // No display can be resolved, so the failure card is shown without a monitor and
            // therefore without an action.
            ShowFailure(new ValneLioError.DisplayUnavailable(), null);
            return;
        }
        // Reconstruct only the display fields the overlay needs from the retained state.
        _d.Overlays.ShowResult(monitor.Id,
                               new AnalysisResult("", last.Result, last.Kind, last.QuestionTitle, last.Status),
                               Settings, false);
    }

    public void ShowTestOverlay()
    {
        if (_d.Monitors.MonitorUnderPointer() is not { } monitor)
        {
            ShowFailure(new ValneLioError.DisplayUnavailable(), null);
            return;
        }
        Log(LogCategory.Overlay, LogLevel.Notice, "Test overlay requested");
        // The test card is built like a real text result but makes no capture or request; false
        // means it is not reported as copied.
        _d.Overlays.ShowResult(monitor.Id,
                               new AnalysisResult("", TestOverlayText, ResultKind.Text, null, null),
                               Settings, false);
    }

    public async Task RunDiagnosticsAsync()
    {
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Diagnostics requested");
        // Diagnostics reruns the OCR warm-up even when OcrReady is already true, and stores the
        // fresh outcome.
        OcrReady = await RunWarmUpAsync();
        var pointer = _d.Monitors.MonitorUnderPointer()?.Id;
        // Text recognition is checked before the service, so an OCR failure is reported without
        // any network call.
        if (!OcrReady)
        {
            ShowFailure(new ValneLioError.TextRecognitionUnavailable(), pointer);
            return;
        }
        await CheckHealthAsync();
        if (!ServiceReady)
        {
            // The service failure passes no monitor, so its card carries no action button.
            ShowFailure(new ValneLioError.ServiceUnavailable(), null);
            return;
        }
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Diagnostics passed");
        var message = "Diagnostics passed. Text reading: " + _d.Ocr.EngineName + ". No screenshot was sent.";
        // Falls back to the primary display when no display is under the pointer.
        _d.Overlays.ShowResult(pointer ?? _d.Monitors.Primary().Id,
                               new AnalysisResult("", message, ResultKind.Text, null, null),
                               Settings, false);
    }

    /// <summary>Persists the saved settings and refreshes triggers.</summary>
    public async Task UpdateSettingsAsync(AppSettings proposed)
    {
        var previous = Settings;
        // The validated settings keep the current Paused flag, because pausing goes through
        // SetPaused. Configured can only turn on here: a previous true always stays true.
        var newSettings = proposed.Validated() with
        {
            Configured = proposed.Configured || previous.Configured,
            Paused = previous.Paused,
        };
        Log(LogCategory.Settings, LogLevel.Notice,
            "Saving settings; activation=" + PersistedValues.ToPersisted(newSettings.ActivationMode) + " launchAtLogin=" + Bool(newSettings.LaunchAtLogin));
        // The updater receives both snapshots and the recording flag before Settings changes, so
        // it can compare old and new values.
        _updater.Apply(previous, newSettings, _recordingShortcut);
        Settings = newSettings;
        // When the effective target has just become the phone, a held Live coding confirmation is
        // dropped. If its run is still the pending Live run, that run is cancelled too.
        if (previous.OutputTarget != newSettings.OutputTarget && EffectiveOutputTarget == OutputTarget.IPhone)
        {
            if (_heldConfirmationRunId is { } held)
            {
                _heldConfirmation?.Resolve(LiveCodingDecision.Dropped);
                if (_pendingLive?.RunId == held)
                {
                    CancelPendingLiveRun();
                }
            }
        }
        SettingsChanged?.Invoke(newSettings);
        // Returns at once when OCR is already ready.
        await WarmUpTextRecognitionAsync();
    }
}
