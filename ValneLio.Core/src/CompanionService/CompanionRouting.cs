using ValneLio.Core.Models;

namespace ValneLio.Core.CompanionService;

/// <summary>
/// Where one request's answer goes: the phone only while one is paired, this computer in every
/// other case. "Phone intent" without a paired phone uses the computer route, so the choice does
/// not create a dead end.
/// </summary>
public static class CompanionRouting
{
    /// <summary>
    /// Only the IPhone target with a paired phone reaches Phone. Every other target, including
    /// values added later, goes to Computer.
    /// </summary>
    public static CompanionOutputRoute Resolve(OutputTarget target, bool isPaired)
        => target == OutputTarget.IPhone && isPaired
            ? CompanionOutputRoute.Phone
            : CompanionOutputRoute.Computer;
}

/// <summary>
/// What to do with an outcome's answers, expressed as a pure decision so fallback behavior is
/// testable without a client or window.
/// </summary>
public static class CompanionAnswerDecision
{
    /// <summary>
    /// Cloud and Queued give Nothing whatever the flags are. Local ignores hasResult and
    /// fallbackToScreen. Any other kind shows on screen only when both are true.
    /// </summary>
    public static CompanionAnswerHandling Decide(
        CompanionDeliveryKind delivery,
        bool hasForwardPayload,
        bool hasResult,
        bool fallbackToScreen)
        => delivery switch
        {
            CompanionDeliveryKind.Cloud => CompanionAnswerHandling.Nothing,
            CompanionDeliveryKind.Queued => CompanionAnswerHandling.Nothing,
            CompanionDeliveryKind.Local => hasForwardPayload
                ? CompanionAnswerHandling.ForwardLocally
                : CompanionAnswerHandling.Unavailable,
            _ => hasResult && fallbackToScreen
                ? CompanionAnswerHandling.ShowOnThisComputer
                : CompanionAnswerHandling.Unavailable,
        };
}
