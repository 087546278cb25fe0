using ValneLio.Live.Answer;

namespace ValneLio.Live.Pipeline;

public sealed partial class SessionCoordinator
{
    /// <summary>The trace row of one model call's token usage.</summary>
    private static Dictionary<string, object?> UsageEvent(CallUsageRecord r) => new()
    {
        ["kind"] = "usage", ["trigger_id"] = r.TriggerId, ["phase"] = r.Phase, ["attempt"] = r.Attempt,
        ["outcome"] = r.Outcome, ["input_tokens"] = r.InputTokens, ["output_tokens"] = r.OutputTokens,
        ["cache_read"] = r.CacheRead, ["cache_creation"] = r.CacheCreation, ["output_unknown"] = r.OutputUnknown,
        ["input_tokens_estimated"] = r.InputTokensEst, ["output_tokens_estimated"] = r.OutputTokensEst, ["t_ns"] = r.TNs,
    };
}
