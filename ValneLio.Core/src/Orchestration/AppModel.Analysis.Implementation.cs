/*
 * Trigger, pause and process lifecycle for the model. ApplyTriggers pushes the current settings to
 * the trigger service unless a shortcut is being recorded. SetRecordingShortcut stops triggers
 * during a recording and applies them again afterwards. Pausing saves the settings first, and only
 * then updates state and triggers. Quit tears down polls, gates, pending runs and overlays before
 * raising QuitRequested. RestartApp calls Quit only after a relaunch succeeded.
 */
namespace ValneLio.Core.Orchestration;

using ValneLio.Core.Analysis;
using ValneLio.Core.Auth;
using ValneLio.Core.Models;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;

public sealed partial class AppModel
{
    public void ApplyTriggers()
    {
        // Triggers stay stopped while a shortcut is being recorded. SetRecordingShortcut applies
        // them again when recording ends.
        if (_recordingShortcut)
        {
            return;
        }
        if (!SettingsUpdater.TriggersLive(Settings))
        {
            _d.Triggers.Stop();
            return;
        }
        try
        {
            _d.Triggers.Configure(SettingsUpdater.TriggerConfiguration(Settings));
        }
        catch (Exception error)
        {
            Log(LogCategory.Trigger, LogLevel.Error, "Trigger configuration failed; errorType=" + error.GetType().Name);
            // A hotkey clash shows its own message, or a default sentence when the message is
            // blank. Any other error shows the generic card.
            var failure = error is HotKeyConflictException
                ? new AnalysisFailure(
                    string.IsNullOrWhiteSpace(error.Message) ? "That keyboard shortcut is already used by Windows or another app." : error.Message,
                    "", null, null, null)
                : AnalysisFailure.Fallback;
            ShowFailure(failure, null);
        }
    }

    public bool IsRecordingShortcut => _recordingShortcut;

    public void SetRecordingShortcut(bool recording)
    {
        if (recording == _recordingShortcut)
        {
            return;
        }
        if (recording)
        {
            _d.Triggers.Stop();
            _recordingShortcut = true;
        }
        else
        {
            // The flag is cleared before ApplyTriggers, which would otherwise return early.
            _recordingShortcut = false;
            ApplyTriggers();
        }
        OnPropertyChanged(nameof(IsRecordingShortcut));
    }

    public void Pause()
    {
        SetPaused(true);
    }

    public void Resume()
    {
        SetPaused(false);
    }

    /// <summary>Persists paused state and applies the current trigger policy.</summary>
    private void SetPaused(bool paused)
    {
        if (Settings.Paused == paused)
        {
            return;
        }
        var updated = Settings with { Paused = paused };
        try
        {
            // Saved before Settings changes, so a failed save leaves the pause state in memory as
            // it was.
            _d.Settings.Save(updated);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log(LogCategory.Settings, LogLevel.Error,
                "Saving the pause state failed; paused=" + Bool(paused) + " errorType=" + error.GetType().Name);
            ShowFailure(new AnalysisFailure(SaveFailedTitle, SaveFailedHint, null, null, null), null);
            return;
        }
        Settings = updated;
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Pause state changed; paused=" + Bool(paused));
        SettingsChanged?.Invoke(Settings);
        ApplyTriggers();
    }

    public void OpenSettings()
    {
        OpenSettingsRequested?.Invoke();
    }

    public void PresentNotifications()
    {
        Log(LogCategory.Settings, LogLevel.Information, "Opening ValneLio notifications");
        NotificationsRequested?.Invoke();
    }

    public void Quit()
    {
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Quit requested");
        StopMaintenanceRecheck();
        StopServiceStatusPoll();
        _gateCts?.Cancel();
        // Bumping the trigger id makes a gate that is still awaiting auth drop out.
        _triggerId++;
        _liveAuthCts?.Cancel();
        CancelPendingLiveRun();
        RetireRun();
        // Clears the clipboard only if it still holds what this app last wrote.
        _clipboard.ClearIfUnchanged();
        _d.Triggers.Stop();
        _d.Overlays.ClearAll();
        State = AnalysisState.Idle;
        QuitRequested?.Invoke();
    }

    public void RestartApp()
    {
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Relaunch requested");
        try
        {
            _d.Relauncher.Relaunch();
        }
        catch (Exception error)
        {
            Log(LogCategory.Lifecycle, LogLevel.Error, "Relaunch failed; errorType=" + error.GetType().Name);
            ShowFailure(new AnalysisFailure(RestartFailedTitle, RestartFailedHint, null, null, null), null);
            return;
        }
        // Quit runs only after the relaunch call returned without throwing.
        Quit();
    }

    public async Task SignOutAsync()
    {
        Log(LogCategory.Lifecycle, LogLevel.Notice, "Sign-out requested");
        await _d.Auth.SignOutAsync(CancellationToken.None);
    }

    private void SignOutForeground(SignOutReason reason)
    {
        // Marks this sign-out as foreground work, so OnSessionCleared shows no background notice.
        _foregroundAuth++;
        try
        {
            _d.Auth.HandleUnauthorized(reason);
        }
        finally
        {
            _foregroundAuth--;
        }
    }
}
