using ValneLio.Live.Audio;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Detection;

/// <param name="SkipAllowed">
/// Blue "said — ready to skip ahead" while counting down.
/// False for Concept/Direction: they are never spliced, so a skip
/// arriving mid-count-down must not strand the reader in Transitioning waiting
/// on a splice that will never come. The countdown alone resolves them.
/// </param>
public sealed record Trigger(
    int Id,
    UtteranceKey Key,
    string Text,
    SourceId Source,
    TriggerKind Kind,
    ulong FiredAtNs,
    bool SkipAllowed)
{
    /// <summary>Present when announcing this trigger means leaving a card read-but-unfinished.</summary>
    public Bridge? Bridge { get; init; }

    /// <summary>
    /// Second half of a compound question, fired on the same utterance by a separate
    /// stage; the trigger it extends.
    /// </summary>
    public int? ExtendsTriggerId { get; init; }

    /// <summary>Kind changed only — dwell rules are reset by it (CardSelectionPolicy).</summary>
    public bool IsRefire { get; init; }

    public int? Replaces { get; init; }

    /// <summary>
    /// Kind changed and the next card is *independent* of the one on screen
    /// (skills ↔ cross-questions): a dwell ratchet on the old card
    /// would silently hide the new one. Resets dwell; does not replay.
    /// </summary>
    public bool Reask { get; init; }

    public bool Held { get; init; }

    /// <summary>The speech this trigger answered.</summary>
    public string? Spoken { get; init; }

    /// <summary>
    /// Structure says this utterance cannot be a question — it fired anyway
    /// (definition splice, stage-1 candidate). Eligible for a hold when it
    /// resolves to a Concept card; every other kind fires on a definitive shape.
    /// </summary>
    public bool MaybeQuestion { get; init; }

    /// <summary>The coding-round intent of this question, when it has one.</summary>
    public CodingIntent? Coding { get; init; }

    /// <summary>Eligible for the live-coding card alone, with no algorithm card beside it.</summary>
    public bool CodingOnly { get; init; }

    /// <summary>A parametric-statement probe.</summary>
    public bool Probe { get; init; }

    /// <summary>Set with <see cref="Probe"/>: the probe already missed its one grace retry.</summary>
    public bool ProbeCodeOnly { get; init; }

    /// <summary>The "code on screen" offer was confirmed — the operator said the words.</summary>
    public bool OfferConfirmed { get; init; }

    /// <summary>
    /// The statement drew no in-shortlist idioms on the coding-question library —
    /// out-of-distribution language for the code-first matcher.
    /// </summary>
    public bool CodingUnsure { get; init; }

    /// <summary>
    /// Replaces the record's generated ToString, which would print every property, including Text,
    /// Spoken and Bridge; only Id, Kind and Source appear.
    /// </summary>
    public override string ToString() => $"Trigger {{ Id = {Id}, Kind = {Kind}, Source = {Source} }}";
}
