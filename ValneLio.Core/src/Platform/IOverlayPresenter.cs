using ValneLio.Core.Analysis;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;

namespace ValneLio.Core.Platform;

/// <summary>
/// The overlay's state machine, driveable without a real window. Show*
/// replaces the previous state; Clear* dismisses.
/// </summary>
public interface IOverlayPresenter
{
    void ShowWarmingUp(MonitorId monitor, AppSettings settings, DateTimeOffset startedAt);

    void ShowStillWorking(MonitorId monitor, AppSettings settings, DateTimeOffset? warmUpStartedAt);

    // Repaints the visible warming card without replacing it.
    void UpdateWorkingWarmUp(DateTimeOffset? startedAt);

    // Dismisses the warming/still-working card.
    void ClearWorking();

    void ShowResult(MonitorId monitor, AnalysisResult result, AppSettings settings, bool copied);

    // Returns the seam to push a streamed answer into, or null where there is
    // no card.
    IStreamingResult? BeginStreamingResult(MonitorId monitor, AppSettings settings);

    void ShowError(MonitorId? monitor, AnalysisFailure failure, AppSettings settings);

    void ShowAuthenticationRequired(MonitorId? monitor, AppSettings settings);

    void ShowDeviceEvicted(MonitorId? monitor, AppSettings settings, EvictedOrigin origin);

    void ShowSignedOutNotice(AppSettings settings);

    event Action ResultDismissedByUser;

    event Action<bool> ResultVisibilityChanged;

    // The number of bytes placed on the clipboard.
    event Action<long> CopyWritten;

    event Action<AnalysisFailureAction> ErrorActionInvoked;

    event Action LogInRequested;

    // The coding-situation confirmation card. A presenter without one resolves
    // the confirmation as dropped.
    void ShowCodingConfirm(
        LiveCodingConfirmation confirmation,
        TimeSpan lifetime,
        MonitorId monitor,
        AppSettings settings)
    {
        // The default resolves at once, so a caller awaiting the decision never waits on a
        // presenter that has no confirmation card.
        confirmation.Resolve(LiveCodingDecision.Dropped);
    }

    /// <summary>
    /// This does nothing by default because the default confirm shows nothing.
    /// </summary>
    void ClearCodingConfirm(LiveCodingConfirmation? only = null)
    {
    }

    void ClearAll();

    // Defaults keep the other presenters source-stable.
    public void ShowResult(
        MonitorId monitor,
        AnalysisResult result,
        AppSettings settings,
        bool copied,
        bool holdKeysUntilInteraction)
    {
        // The hold flag is dropped. Presenters that don't override this overload keep their
        // four-argument behaviour.
        ShowResult(monitor, result, settings, copied);
    }

    public IStreamingResult? BeginStreamingResult(
        MonitorId monitor,
        AppSettings settings,
        bool holdKeysUntilInteraction)
    {
        // The hold flag is ignored here, and null still means there is no card to stream into.
        return BeginStreamingResult(monitor, settings);
    }

}
