using ValneLio.Live.Audio;
using ValneLio.Live.Detection;

namespace ValneLio.Live.Answer;

/// <summary>The card data model: one card per detected question. Instances are immutable
/// values; updates are made by copying with a <c>with</c> expression.</summary>
public sealed record AnswerCard(int Id, string Question, SourceId Source, TriggerKind Kind)
{
    /// <summary>What sort of card this is.</summary>
    public AnswerCardKind CardKind { get; init; }

    /// <summary>Set when a coding answer was wanted but could not be produced.</summary>
    public bool CodingUnavailable { get; init; }

    /// <summary>The Express phase's text.</summary>
    public string Express { get; init; } = "";

    /// <summary>The Advanced phase's text, separate from <see cref="Express"/>. Empty until
    /// Advanced arrives.</summary>
    public string Advanced { get; init; } = "";

    /// <summary>
    /// Only the Failed and Cancelled states of this status hide the card. Every other state,
    /// including Pending, leaves it visible.
    /// </summary>
    public PhaseState ExpressStatus { get; init; } = PhaseState.Pending;
    public PhaseState AdvancedStatus { get; init; } = PhaseState.Pending;

    /// <summary>Advanced was not available for this card.</summary>
    public bool AdvancedUnavailable { get; init; }

    /// <summary>Express arrived but the card is being retried.</summary>
    public bool Retrying { get; init; }

    /// <summary>The card this one continues.</summary>
    public int? ContinuesCardId { get; init; }

    /// <summary>The phrase position at which this card splices into an earlier one.</summary>
    public int? SplicePhrase { get; init; }

    /// <summary>The card this one extends.</summary>
    public int? ExtendsCardId { get; init; }

    /// <summary>This card is a refire of its predecessor.</summary>
    public bool IsRefire { get; init; }

    /// <summary>The card this one replaces, if any.</summary>
    public int? ReplacesCardId { get; init; }

    /// <summary>The user asked for this answer again.</summary>
    public bool IsReask { get; init; }

    /// <summary>Translation of <see cref="Express"/>. Empty until a translation lands.</summary>
    public string ExpressTranslation { get; init; } = "";

    /// <summary>Translation of <see cref="Advanced"/>.</summary>
    public string AdvancedTranslation { get; init; } = "";

    /// <summary>The language the translated texts are in.</summary>
    public string TranslationLanguage { get; init; }

    /// <summary>The question's source language.</summary>
    public string Language { get; init; }

    /// <summary>The Express translation was truncated.</summary>
    public bool TranslationTruncated { get; init; }

    /// <summary>The Advanced translation was truncated (see <see cref="TranslationTruncated"/>).</summary>
    public bool AdvancedTruncated { get; init; }

    /// <summary>Whether this card is shown: not for a turn trigger, and not once Express
    /// failed or was cancelled.</summary>
    public bool IsVisible
    {
        get
        {
            // Turn-triggered cards stay hidden whatever their status.
            if (Kind == TriggerKind.Turn) return false;
            // AdvancedStatus plays no part here, so a card whose Advanced phase failed still shows
            // its Express text.
            if (ExpressStatus.Status is PhaseStatus.Failed or PhaseStatus.Cancelled) return false;
            return true;
        }
    }

    /// <summary>
    /// Replaces the record's generated ToString, which would print every property. Question, answer
    /// and translation texts are kept out of the output.
    /// </summary>
    public override string ToString() =>
        $"AnswerCard {{ Id = {Id}, Kind = {Kind}, CardKind = {CardKind}, Status = {ExpressStatus.Status} }}";
}
