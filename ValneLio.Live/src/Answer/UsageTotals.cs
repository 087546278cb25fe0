namespace ValneLio.Live.Answer;

/// <summary>
/// Aggregated LLM token usage for a set of calls.
/// </summary>
public sealed record UsageTotals
{
    /// <summary>Input tokens billed at the full rate.</summary>
    public int UncachedInputTokens { get; init; }

    /// <summary>Input tokens served from the prompt cache.</summary>
    public int CacheReadTokens { get; init; }

    /// <summary>Input tokens written to the prompt cache.</summary>
    public int CacheCreationTokens { get; init; }

    /// <summary>Output tokens generated.</summary>
    public int OutputTokens { get; init; }

    /// <summary>Calls that ran to completion (<c>done</c> outcome).</summary>
    public int Answered { get; init; }

    /// <summary>Calls with the <c>cancelled</c> outcome.</summary>
    public int Cancelled { get; init; }

    /// <summary>Calls with the <c>skipped</c> outcome.</summary>
    public int Skipped { get; init; }

    /// <summary>Calls that ended with any other outcome than done, cancelled, skipped, prime or summary.</summary>
    public int Failed { get; init; }

    /// <summary>Calls whose output-token count is unknown.</summary>
    public int OutputUnknownCalls { get; init; }

    /// <summary>Calls that recorded no exact input usage but an input estimate.</summary>
    public int UsageUnknownCalls { get; init; }

    /// <summary>Input-size estimates; never added to <see cref="InputTokens"/>.</summary>
    public int EstimatedInputTokens { get; init; }

    /// <summary>Output-size estimates; never added to <see cref="OutputTokens"/>.</summary>
    public int EstimatedOutputTokens { get; init; }

    /// <summary>Calls that carried an input or output estimate.</summary>
    public int EstimatedCalls { get; init; }

    /// <summary>All input tokens (fresh + cache read + cache creation).</summary>
    public int InputTokens => UncachedInputTokens + CacheReadTokens + CacheCreationTokens;

    /// <summary>All calls regardless of outcome.</summary>
    public int Calls => Answered + Cancelled + Skipped + Failed;

    /// <summary>This total with one call's usage folded in.</summary>
    public UsageTotals Add(CallUsageRecord r) => this with
    {
        UncachedInputTokens = UncachedInputTokens + (r.InputTokens ?? 0),
        CacheReadTokens = CacheReadTokens + r.CacheRead,
        CacheCreationTokens = CacheCreationTokens + r.CacheCreation,
        OutputTokens = OutputTokens + (r.OutputTokens ?? 0),
        Answered = Answered + (r.Outcome == "done" ? 1 : 0),
        Cancelled = Cancelled + (r.Outcome == "cancelled" ? 1 : 0),
        Skipped = Skipped + (r.Outcome == "skipped" ? 1 : 0),
        Failed = Failed + (r.Outcome is not ("done" or "cancelled" or "skipped" or "prime" or "summary") ? 1 : 0),
        OutputUnknownCalls = OutputUnknownCalls + (r.OutputUnknown ? 1 : 0),
        EstimatedInputTokens = EstimatedInputTokens + (r.InputTokensEst ?? 0),
        EstimatedOutputTokens = EstimatedOutputTokens + (r.OutputTokensEst ?? 0),
        UsageUnknownCalls = UsageUnknownCalls + (r.InputTokens is null && r.InputTokensEst is not null ? 1 : 0),
        EstimatedCalls = EstimatedCalls + (r.InputTokensEst is not null || r.OutputTokensEst is not null ? 1 : 0),
    };

    /// <summary>Sums a collection of calls.</summary>
    public static UsageTotals Sum(IEnumerable<CallUsageRecord> records)
        => records.Aggregate(new UsageTotals(), (t, r) => t.Add(r));
}
