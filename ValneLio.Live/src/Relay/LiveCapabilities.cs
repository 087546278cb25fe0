namespace ValneLio.Live.Relay;

using ValneLio.Live.Answer;

/// <summary>
/// The deployed relay's capabilities payload: Available, per-purpose max_tokens (the server's decode
/// ceilings), max_body_bytes (its request cap) and whether it streams events.
/// </summary>
public sealed record LiveCapabilities(
    bool Available, IReadOnlyDictionary<string, int>? MaxTokens, int? MaxBodyBytes, bool? Events = null)
{
    /// <summary>
    /// The output cap for the translated-answer call: the server ceiling capped at the template value.
    /// Null when the relay lacks the purpose.
    /// </summary>
    public int? TranslatedAnswerMaxTokens =>
        this.MaxTokens != null && this.MaxTokens.TryGetValue(RelayPurposes.WireName(RelayPurpose.AnswerTranslated), out var ceiling) && ceiling > 0
            ? Math.Min(ceiling, new AnswerConfig().AnswerTranslatedMaxTokens ?? ceiling)
            : null;

    /// <summary>
    /// The worker's system-message cap, or null when the relay reports none.
    /// </summary>
    public int? MaxSystemChars { get; init; }

    /// <summary>
    /// The effective system-message cap: <see cref="MaxSystemChars"/> when positive, else the client-side
    /// fallback <c>AnswerConfig.MaxSystemChars</c>.
    /// </summary>
    public int SystemCharsLimit => this.MaxSystemChars is > 0 and var servercap ? servercap : new AnswerConfig().MaxSystemChars;

    /// <summary>
    /// The rolling-summary call's output cap: the client-side value capped under the server ceiling.
    /// Null when the relay's capabilities lack the summary purpose.
    /// </summary>
    public int? SummaryMaxTokens =>
        this.MaxTokens != null && this.MaxTokens.TryGetValue(RelayPurposes.WireName(RelayPurpose.Summary), out var ceiling) && ceiling > 0
            ? Math.Min(ceiling, new ConversationSummarizer.Config().MaxTokens)
            : null;

    /// <summary>Whether the relay serves the translated explain action.</summary>
    public bool OffersExplainTranslated =>
        this.MaxTokens != null && this.MaxTokens.TryGetValue(RelayPurposes.WireName(RelayPurpose.ExplainTranslated), out var ceiling) && ceiling > 0;

    /// <summary>
    /// Whether the relay offers every action of the <see cref="RelayPurposes.Practice"/> set (all-or-none gating).
    /// </summary>
    public bool OffersPractice =>
        this.MaxTokens != null && RelayPurposes.Practice.All(p => this.MaxTokens.TryGetValue(RelayPurposes.WireName(p), out var c) && c > 0);
}
