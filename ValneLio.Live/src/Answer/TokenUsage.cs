namespace ValneLio.Live.Answer;

/// <summary>Token accounting for a provider call. <see cref="Merge"/> prefers the values of the
/// incoming usage and keeps the current ones where the incoming usage reports none, so a later
/// partial report (e.g. output only) does not erase a known input count.
/// Default-constructed = all unknown (local-model turns report nothing).</summary>
public sealed partial record TokenUsage(int? InputTokens = null, int? OutputTokens = null,
                                int? CacheReadTokens = null, int? CacheCreationTokens = null)
{
    /// <summary>
    /// For example, (100, null) merged with (null, 20) gives (100, 20). A null in the incoming
    /// usage never clears a known count.
    /// </summary>
    public TokenUsage Merge(TokenUsage other) => new(
        other.InputTokens ?? InputTokens,
        other.OutputTokens ?? OutputTokens,
        other.CacheReadTokens ?? CacheReadTokens,
        other.CacheCreationTokens ?? CacheCreationTokens);
}

/// <summary>One token_usage row. Immutable snapshot of a settled provider call.
/// InputTokens/OutputTokens null = the provider reported none.
///
/// InputTokensEst / OutputTokensEst are optional local estimates, never the authoritative
/// counts. <see cref="OutputUnknown"/>: an input count is present but the output count is not.</summary>
public sealed record CallUsageRecord(int TriggerId, string Phase, int Attempt, string Outcome,
    int? InputTokens, int? OutputTokens, int CacheRead, int CacheCreation, ulong TNs,
    int? InputTokensEst = null, int? OutputTokensEst = null)
{
    /// <summary>
    /// For example, input 120 with output null gives true. Both null gives false.
    /// </summary>
    public bool OutputUnknown => InputTokens is not null && OutputTokens is null;
}
