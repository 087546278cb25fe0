namespace ValneLio.Live.Answer;

/// <summary>
/// Anthropic request for sidecar answers. Public fields preserve the original callers;
/// RequestChars tracks every character surface this request can send, not just UserText.
/// </summary>
public sealed record AnswerRequest(
    string System,
    string UserText,
    int MaxTokens,
    string? Effort = null,
    bool CacheSystem = false,
    string? CaptureSystem = null)
{
    /// <summary>Optional extra system block for the interview-copilot (PRD §15). Appended after
    /// the cache_control block so the shared question/action prefix stays cacheable.</summary>
    public string? CaptureSystem { get; init; } = CaptureSystem;

    /// <summary>Attribution only — never sent, never logged.</summary>
    public RelayPurpose? Purpose { get; init; }

    /// <summary>
    /// Recent exchanges of this session, rendered as text (PRD v8.4 §2). Routed through the
    /// same system production as the capture block — never UserText, so a provider only ever
    /// sees what it was given as an instruction. The system prompt makes exactly this promise.
    /// </summary>
    public string? ConversationSystem { get; init; }

    /// <summary>
    /// This counts UTF-16 units, so a character outside the BMP counts two here but one in Scalars.
    /// </summary>
    public int RequestChars => System.Length + UserText.Length
                               + (CaptureSystem?.Length ?? 0)
                               + (ConversationSystem?.Length ?? 0);

    /// <summary>"scalars", not "chars" — string.Length counts UTF-16 units, so 256 emoji
    /// (two .NET chars each) would refuse a request the relay itself counts as 256.</summary>
    internal static int Scalars(ReadOnlySpan<char> s)
    {
        int n = 0;
        foreach (var _ in s.EnumerateRunes()) n++;
        return n;
    }

    /// <summary>
    /// Trims the conversation system to whatever the budget has left after the base system and
    /// the capture block, measured in the same unit the relays count. The header always stays
    /// with at least the newest line; whole lines drop from the oldest end. When the header
    /// leaves too little room, or even the newest line does not fit, the conversation block
    /// is dropped altogether.
    /// </summary>
    public AnswerRequest FittingSystemChars(int limit)
    {
        if (ConversationSystem is not { } conversation) return this;

        // UserText is not charged against the limit. The budget goes negative when System alone
        // exceeds it, and the block is then dropped below.
        var budget = limit - Scalars(System) - (CaptureSystem is { } capture ? Scalars(capture) : 0);
        if (Scalars(conversation) <= budget) return this;

        // The header is everything before the first blank line. Without one there is no header to
        // keep, so the whole block goes.
        var headerEnd = conversation.IndexOf("\n\n", StringComparison.Ordinal);
        if (headerEnd < 0) return this with { ConversationSystem = null };

        var header = conversation[..(headerEnd + 2)];
        // The turns must get more than 80 scalars. With a header of 40, a budget of 120 drops the
        // block and a budget of 121 goes on.
        if (budget <= Scalars(header) + 80) return this with { ConversationSystem = null };

        var turns = conversation[(headerEnd + 2)..].Split('\n');
        var start = 0;
        // The minus one is there because n lines need n−1 joins. A header of 10 with lines of 5
        // and 7 gives 10+6+8−1 = 23.
        var total = Scalars(header) + turns.Sum(l => Scalars(l) + 1) - 1;
        // The oldest lines go first, each with its newline, and the loop stops with one line left.
        while (turns.Length - start > 1 && total > budget)
            total -= Scalars(turns[start++]) + 1;
        if (total > budget) return this with { ConversationSystem = null };

        return this with { ConversationSystem = header + string.Join("\n", turns[start..]) };
    }

    /// <summary>Prompt text stays out of the string form.</summary>
    public override string ToString() =>
        $"AnswerRequest {{ MaxTokens = {MaxTokens}, CacheSystem = {CacheSystem}, Capture = {CaptureSystem is not null}, Conversation = {ConversationSystem is not null} }}";
}

/// <summary>
/// Normalised, provider-shaped stream events (PRD §4, MD-9). A provider parses its own raw format
/// into these; everything downstream stays on one shape. A stream always closes with <see cref="MessageStop"/>.
/// </summary>
public abstract record AnswerStreamEvent
{
    /// <summary>
    /// The private constructor closes the set, so only the nested records can derive from this
    /// type.
    /// </summary>
    private AnswerStreamEvent() { }

    public sealed record TextDelta(string Text) : AnswerStreamEvent
    {
        /// <summary>Length only, so the answer text stays out of the string form.</summary>
        public override string ToString() => $"TextDelta {{ Length = {Text.Length} }}";
    }

    public sealed record Usage(TokenUsage Tokens) : AnswerStreamEvent;

    public sealed record MessageStop(string StopReason) : AnswerStreamEvent;
}
