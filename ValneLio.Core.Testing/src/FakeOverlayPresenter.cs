using ValneLio.Core.Analysis;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>The overlay presenter with recording added. Same contract, so the orchestrator behaves exactly as it would against the real one. Raise
/// <see cref="RaiseResultDismissedByUser"/> etc. to simulate the user.</summary>
public sealed class FakeOverlayPresenter : IOverlayPresenter
{
    /// <summary>
    /// Every call is recorded by name and in order, including calls that throw or change nothing.
    /// </summary>
    public List<string> Calls { get; } = [];
    public List<(MonitorId Monitor, AnalysisResult Result, bool Copied)> Results { get; } = [];
    public List<(MonitorId? Monitor, AnalysisFailure Failure)> Failures { get; } = [];
    /// <summary>The monitor each <see cref="ShowAuthenticationRequired"/>/<see cref="ShowDeviceEvicted"/> was raised for. Calls only records the kind, not where it was shown.</summary>
    public List<MonitorId?> AuthenticationNoticeMonitors { get; } = [];
    public List<bool> HoldKeys { get; } = [];
    public List<LiveCodingConfirmation> Confirmations { get; } = [];
    /// <summary>Origins passed to <see cref="ShowDeviceEvicted"/>, in order; <see cref="Calls"/> records only the bare kind.</summary>
    public List<EvictedOrigin> EvictedOrigins { get; } = [];

    /// <summary>The live-coding confirmation currently up, or null once it has been cleared.</summary>
    public LiveCodingConfirmation? ConfirmationUp { get; private set; }

    /// <summary>The most recent live stream handed out, or null if none has been asked for; lets a test feed and finish the stream BeginStreamingResult returned.</summary>
    public FakeStreamingResult? LastStreamingResult { get; private set; }

    public event Action? ResultDismissedByUser;
    public event Action<long>? CopyWritten;
    public event Action<AnalysisFailureAction>? ErrorActionInvoked;
    public event Action? LogInRequested;
    public event Action<bool>? ResultVisibilityChanged;

    /// <summary>The result card's own visibility, notified once per open or close.</summary>
    public bool ResultVisible { get; private set; }

    private void SetResultVisible(bool visible)
    {
        // Setting the same value again raises nothing, so a second close (say ClearAll after
        // ShowError) does not notify twice.
        if (ResultVisible == visible) return;
        ResultVisible = visible;
        ResultVisibilityChanged?.Invoke(visible);
    }

    /// <summary>
    /// Simulates the card lapsing on its own: it is hidden but ResultDismissedByUser is not raised.
    /// </summary>
    public void TimeOutResult() => SetResultVisible(false);

    // The working card as the controller sees it: which kind is up, whether it has gone
    // slow, the warm-up anchor set on it, its target size, and how many cards have opened.
    // The plan math is Core's, so the size here is exactly what the window asks the screen for.
    public OverlayKind? WorkingKind { get; private set; }
    public bool WorkingSlow { get; private set; }
    public DateTimeOffset? WorkingWarmUpStartedAt { get; private set; }
    /// <summary>
    /// Null whenever no working card is up.
    /// </summary>
    public SizeD? WorkingSize => WorkingKind is { } kind ? OverlayPlan.Size(kind) : null;
    public int WorkingCardsOpened { get; private set; }

    /// <summary>Thrown the next time a working card is shown.</summary>
    public Exception? WorkingCardError { get; set; }

    public void ShowWarmingUp(MonitorId monitor, AppSettings settings, DateTimeOffset startedAt)
    {
        Calls.Add(nameof(ShowWarmingUp));
        // The throw comes before the visibility check; a result already up is not replaced.
        if (WorkingCardError is { } error) throw error;
        if (ResultVisible) return;
        OpenWorking(warmUpStartedAt: startedAt, slow: false);
    }

    public void ShowStillWorking(MonitorId monitor, AppSettings settings, DateTimeOffset? warmUpStartedAt)
    {
        Calls.Add(nameof(ShowStillWorking));
        if (WorkingCardError is { } error) throw error;
        if (ResultVisible) return;
        // A card already up only goes slow and keeps its warm-up anchor; otherwise a slow card opens.
        if (WorkingKind is not null) { WorkingSlow = true; return; }
        OpenWorking(warmUpStartedAt, slow: true);
    }

    public void UpdateWorkingWarmUp(DateTimeOffset? startedAt)
    {
        Calls.Add(startedAt is null ? "UpdateWorkingWarmUp:null" : "UpdateWorkingWarmUp:set");
        // With no working card, or with the anchor unchanged, the recorded call is the only
        // effect.
        if (WorkingKind is null || WorkingWarmUpStartedAt == startedAt) return;
        // Clearing the anchor closes a card that never went slow; a slow card stays up and becomes
        // a question-processing card.
        if (startedAt is null && !WorkingSlow) { CloseWorking(); return; }
        WorkingWarmUpStartedAt = startedAt;
        // Kind follows the anchor: set means WarmingUp, null means Working.
        WorkingKind = startedAt is null ? OverlayKind.Working : OverlayKind.WarmingUp;
    }

    public void ClearWorking()
    {
        Calls.Add(nameof(ClearWorking));
        CloseWorking();
    }

    private void OpenWorking(DateTimeOffset? warmUpStartedAt, bool slow)
    {
        // Counts every open, so a card closed and reopened gives 2.
        WorkingCardsOpened++;
        WorkingKind = warmUpStartedAt is null ? OverlayKind.Working : OverlayKind.WarmingUp;
        WorkingWarmUpStartedAt = warmUpStartedAt;
        WorkingSlow = slow;
    }

    private void CloseWorking()
    {
        WorkingKind = null;
        WorkingWarmUpStartedAt = null;
        WorkingSlow = false;
    }

    public void ShowResult(MonitorId monitor, AnalysisResult result, AppSettings settings, bool copied)
    {
        // The kind is lowercased, so tests compare against lowercase names.
        Calls.Add("ShowResult:" + result.Kind.ToString().ToLowerInvariant());
        Results.Add((monitor, result, copied));
        // The working card is closed before visibility flips, so it is gone by the time
        // ResultVisibilityChanged fires.
        CloseWorking();
        SetResultVisible(true);
    }

    public IStreamingResult BeginStreamingResult(MonitorId monitor, AppSettings settings)
    {
        Calls.Add(nameof(BeginStreamingResult));
        CloseWorking();
        SetResultVisible(true);
        // Each call replaces LastStreamingResult, so a test can reach only the latest stream
        // through it.
        return LastStreamingResult = new FakeStreamingResult();
    }

    // Pass-throughs that also record the hold-keys flag, keeping the rest of the recording in one place.
    public void ShowResult(MonitorId monitor, AnalysisResult result, AppSettings settings, bool copied, bool holdKeysUntilInteraction)
    {
        // HoldKeys gets entries only through these overloads, so it can hold fewer entries than
        // Results.
        HoldKeys.Add(holdKeysUntilInteraction);
        ShowResult(monitor, result, settings, copied);
    }

    public IStreamingResult BeginStreamingResult(MonitorId monitor, AppSettings settings, bool holdKeysUntilInteraction)
    {
        HoldKeys.Add(holdKeysUntilInteraction);
        return BeginStreamingResult(monitor, settings);
    }

    public void ShowCodingConfirm(LiveCodingConfirmation confirmation, TimeSpan lifetime, MonitorId monitor, AppSettings settings)
    {
        Calls.Add(nameof(ShowCodingConfirm));
        // The previous confirmation expires first, so at most one is up.
        ClearCodingConfirm();
        Confirmations.Add(confirmation);
        ConfirmationUp = confirmation;
    }

    public void ClearCodingConfirm(LiveCodingConfirmation? only = null)
    {
        // Given `only`, this clears just that instance, matched by reference, so a stale
        // confirmation cannot clear a newer one. Nothing is recorded when none is up.
        if (ConfirmationUp is not { } confirmation || only is not null && !ReferenceEquals(only, confirmation)) return;
        Calls.Add(nameof(ClearCodingConfirm));
        ConfirmationUp = null;
        // ConfirmationUp is nulled before resolving, so a clear re-entered from Resolve finds
        // nothing to clear.
        confirmation.Resolve(LiveCodingDecision.Expired);
    }

    public void ShowError(MonitorId? monitor, AnalysisFailure failure, AppSettings settings)
    {
        // The code wins over the title; the title is recorded only when the code is null.
        Calls.Add("ShowError:" + (failure.Code ?? failure.Title));
        Failures.Add((monitor, failure));
        CloseWorking();
        SetResultVisible(false);
    }

    public void ShowAuthenticationRequired(MonitorId? monitor, AppSettings settings)
    {
        Calls.Add(nameof(ShowAuthenticationRequired));
        // Sign-in notices close the working card but leave the result card's visibility as it was.
        CloseWorking();
        AuthenticationNoticeMonitors.Add(monitor);
    }

    public void ShowDeviceEvicted(MonitorId? monitor, AppSettings settings, EvictedOrigin origin)
    {
        Calls.Add(nameof(ShowDeviceEvicted));
        CloseWorking();
        EvictedOrigins.Add(origin);
        AuthenticationNoticeMonitors.Add(monitor);
    }
    public void ShowSignedOutNotice(AppSettings settings)
    {
        Calls.Add(nameof(ShowSignedOutNotice));
        CloseWorking();
    }

    /// <summary>Thrown the next time <see cref="ClearAll"/> runs, before anything is cleared.</summary>
    public Exception? ClearAllError { get; set; }
    public void ClearAll()
    {
        Calls.Add(nameof(ClearAll));
        // Throws before anything closes, so all state is left exactly as it was.
        if (ClearAllError is { } error) throw error;
        CloseWorking();
        ClearCodingConfirm();
        SetResultVisible(false);
    }

    // Simulated user actions; a dismissal hides the result card before notifying.
    public void RaiseResultDismissedByUser() { SetResultVisible(false); ResultDismissedByUser?.Invoke(); }
    public void RaiseCopyWritten(long sequence) => CopyWritten?.Invoke(sequence);
    public void RaiseErrorAction(AnalysisFailureAction action) => ErrorActionInvoked?.Invoke(action);
    public void RaiseLogInRequested() => LogInRequested?.Invoke();
}
