/*
 * Immutable snapshot of a live session's start time, answered count, last answer time and end
 * record, plus a predicate deciding whether an answer card qualifies for counting.
 */
using ValneLio.Live.Answer;

namespace ValneLio.Live.Session;

public sealed record LiveSessionTally
{
    public DateTimeOffset? StartedAt { get; init; }

    public int Answered { get; init; }

    public DateTimeOffset? LastAnswerAt { get; init; }

    public LiveSessionEnded? Ended { get; init; }

    /// <summary>
    /// True only for a visible live card with non-empty Express text that neither continues nor
    /// replaces another card, so follow-up and replacement cards are excluded.
    /// </summary>
    public static bool Counts(AnswerCard card)
        => card.CardKind == AnswerCardKind.Live
            && card.IsVisible
            && card.Express.Length > 0
            && card.ContinuesCardId is null
            && card.ReplacesCardId is null;

    /// <summary>
    /// Shared initial value: null times, zero answered, no end record.
    /// </summary>
    public static LiveSessionTally Empty { get; } = new();
}

public sealed record LiveSessionEnded(TimeSpan Duration, int Answered, DateTimeOffset At);
