namespace ValneLio.Live.Detection;

/// <summary>All thresholds of the detection pipeline in one place — defaults
/// mirror appsettings.json so the machinery stays usable without the orchestrator.</summary>
public sealed record DetectorConfig
{
    //──── candidates (CandidateBuilder) ────
    public int StableMs { get; init; } = 300;
    /// <summary>
    /// Every property is init-only, so a DetectorConfig cannot change after construction. Vary
    /// thresholds with a `with` expression instead.
    /// </summary>
    public int MergeMs { get; init; } = 1500;
    /// <summary>
    /// EarlyConfirmMs depends on this value. A candidate that stopped growing after 250 ms still
    /// waits for the speaker to be silent this long (1200 ms by default) before firing.
    /// </summary>
    public int PromoteStableMs { get; init; } = 1200;
    public int TailMs { get; init; } = 350;
    public int TailMaxWords { get; init; } = 2;

    //──── triggering (TriggerFilter) ────
    public int DedupeSeconds { get; init; } = 60;
    public bool AutoEnabled { get; init; } = true;

    //──── firing (FirePolicy) ────
    public int ReaskAfterMs { get; init; } = 5000;

    /// <summary>While a question fires, briefer same-speaker follow-ups fold
    /// into it instead of firing their own card.</summary>
    public int FragmentExtendMs { get; init; } = 8000;

    /// <summary>A fragment extends (inside the window) only if it also arrives
    /// within this of the previous one — actual back-and-forth, not references
    /// to the question from much later.</summary>
    public int FragmentFollowUpMs { get; init; } = 45000;

    /// <summary>Cooldown between separate specification questions.</summary>
    public int SpecMinGapMs { get; init; } = 1500;

    /// <summary>Spec candidates above this word count skip the early-confirm
    /// rungs and wait for full stability — the "can you give me the limits"
    /// shape, where the payoff arrives after the opener.</summary>
    public int SpecLimitMinWords { get; init; } = 20;

    //──── soft asks ("half-finished" learning) ────

    /// <summary>After a soft ask ("would appreciate it if…"), the next own
    /// speech is shown as a greyed hold row and treated as the ask + its
    /// ending — complete words are trusted ("is possible", "was mentioned").
    /// Window closes silently if the speaker continues.</summary>
    public bool HoldHalfFinished { get; init; } = true;

    /// <summary>The hold window after a soft ask; speaking again cancels it.</summary>
    public int HoldMs { get; init; } = 5000;

    /// <summary>After a question fires for a group, a participant echoing that
    /// same question replaces the first card with the clarifier.</summary>
    public bool EchoReplace { get; init; } = true;

    /// <summary>A spec question that is actually an implementation request gets
    /// re-asked as a hold row (previous trigger shown meanwhile) — coding/
    /// building conversations only.</summary>
    public bool CodingRequests { get; init; } = true;

    /// <summary>
    /// This switch has no initializer, so it is false unless set. Every other switch here defaults
    /// to true.
    /// </summary>
    public bool SoloSpeaker { get; init; }

    /// <summary>Replies-first rung: a candidate that does not grow within the
    /// window fires as a complete thought without waiting for STT's ~1s stable
    /// window — only once the speaker stopped for a full PromoteStable.</summary>
    public int EarlyConfirmMs { get; init; } = 250;

    /// <summary>
    /// Neither this value nor SpecCoreCharsPerUnit is range-checked here. Zero or negative values
    /// are stored as given.
    /// </summary>
    public int SpecCoreUnits { get; init; } = 2;
    public int SpecCoreCharsPerUnit { get; init; } = 4;

    /// <summary>After a completed trigger fires for a group, the fragment of
    /// that SAME trigger arriving right after (split final) is absorbed —
    /// keywords fold in but no new card from the fragment.
    /// Tick-vs-completing-word window for questions and action requests ("I'm
    /// wondering if you could" → "send", "can you mock up this" + "diagram"): on
    /// a DIFFERENT speaker a new Request fires card + prompt; on the SAME speaker
    /// a fast continuation re-fires the card with the FULL line — see
    /// FirePolicy.RefireFullLine.
    /// The merge does NOT mask the overlap: an echo of a still-wanted trigger
    /// reaches FirePolicy and either replaces its card (unanswered) or is
    /// absorbed as a duplicate (answer in flight) — never a second ask.
    /// Only a genuinely separate later ask still fires as its own card.</summary>
    public int ReaskWithinMs { get; init; } = 10000;
}
