using ValneLio.Live.Answer;
using ValneLio.Live.Detection;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Pipeline;

/// <summary>
/// One drafting job (ADR-0002): the trigger to answer and how it relates to what was asked.
///</summary>
public sealed record BoundQuestion(Trigger Trigger, QuestionRelation? Relation)
{
    /// <summary>
    /// Prints only the trigger's Id and the relation, so the trigger's text never appears in this
    /// form.
    /// </summary>
    public override string ToString() => $"BoundQuestion {{ Id = {Trigger.Id}, Relation = {Relation} }}";
}

/// <summary>
/// The relation → drafting-job mapping (ADR-0002), extracted out of
/// <see cref="PipelineHost"/> so it's testable without a running pipeline. Every answer
/// flows through this single mapping so a card and its relation can never diverge —
/// two screens that get confused lose trust (ADR-0002).
/// </summary>
public static class QuestionBinding
{
    /// <summary>
    /// Checks run in a fixed order and the first match wins; reordering them changes which card a
    /// question binds to.
    /// </summary>
    public static BoundQuestion Relate(
        Trigger fired, bool worded, ReadingState? reading,
        IReadOnlyList<AskedQuestion> asked, QuestionLexicon? language = null)
    {
        // Hotkey triggers get no relation at all (null), which is distinct from New.
        if (fired.Kind is TriggerKind.Hotkey)
            return new(fired, null);
        // A re-ask is always its own fresh question.
        if (fired.Reask)
            return new(fired, QuestionRelation.New);
        // ANCHORED detections bind to the answer they were gathered in — this runs BEFORE the
        // classifier, which is a filter competing with the origin.
        if (fired.ExtendsTriggerId is { } anchored)
            return new(fired, QuestionRelation.Extension);
        // The ONE rule for "what is this about": the question on screen right now is checked
        // first (it's what an unqualified question almost certainly concerns), then the most
        // recent other question we asked. Both go through the SAME classifier. When we've moved
        // on, "this" IS about that older question.
        if (reading is not null)
        {
            // If the card on screen isn't in `asked`, the time falls back to the firing time, so
            // the classifier sees 0 seconds elapsed.
            var since = asked.LastOrDefault(q => q.Id == reading.CardId)?.AtNs ?? fired.FiredAtNs;
            var r = QuestionRelations.ClassifyRule(fired.Text, worded, reading.Question, SecondsSince(since), language);
            if (r.Relation is not QuestionRelation.New)
            {
                // A follow-up that could belong to more than one recent card is ambiguous:
                // open a fresh card rather than guess which one it continues.
                if (r.FollowUp && CandidateCards())
                    return new(fired, QuestionRelation.New);
                // The reading card wins; the older question is never consulted once this binds.
                return BoundTo(r.Relation, reading.CardId, reading.Question);
            }
        }
        // What we last asked, newest first, unless it is the card the reading above already
        // checked. The one thing we never bind to is a capture of the tick we already asked
        // (the exact repeat of its own anchor) — continuing from ourselves.
        var prior = asked.LastOrDefault(q => q.Key != fired.Key && q.Id != reading?.CardId);
        // Skips the card already classified against the reading above, which returned New.
        if (prior is { } && prior.Id != reading?.CardId)
        {
            var r = QuestionRelations.ClassifyRule(fired.Text, worded, prior.Text, SecondsSince(prior.AtNs), language);
            if (r.Relation is not QuestionRelation.New)
            {
                // Same ambiguity guard as for the reading card, so both paths agree.
                if (r.FollowUp && CandidateCards())
                    return new(fired, QuestionRelation.New);
                return BoundTo(r.Relation, prior.Id, prior.Text);
            }
        }
        // Neither the screen nor the last question matched, or none exists: a fresh card.
        return new(fired, QuestionRelation.New);

        // Clamped to 0 if `at` is later than the firing time; e.g. fired at 5_000_000_000 ns,
        // asked at 2_000_000_000 ns gives 3.0 s.
        double SecondsSince(ulong at) => fired.FiredAtNs < at ? 0 : (fired.FiredAtNs - at) / 1e9;

        // The relation as we RECORD it: an extension that doesn't already carry its target
        // gets the target put in front, and what's recorded must BE what we did, or the next
        // pass disagrees with its memory.
        BoundQuestion BoundTo(QuestionRelation relation, int id, string target)
        {
            // E.g. target "What is a mutex?" and fired text "and a semaphore?" become "What is a
            // mutex? and a semaphore?" when the text doesn't already extend it.
            var phrase = relation == QuestionRelation.Extension && !QuestionOverlap.Extends(fired.Text, target, language)
                ? (target + " " + fired.Text)
                : fired.Text;
            return new(fired with { Text = phrase, ExtendsTriggerId = id, IsRefire = relation == QuestionRelation.Refire }, relation);
        }

        // `Key`, never the trigger Id: a voice trigger's ts_ms IS the utterance's start_ms,
        // so after a restart the same utterance can mint an Id equal to the old anchor's.
        // The firing utterance itself is excluded.
        bool CandidateCards() => asked.Where(q => q.Key != fired.Key && SecondsSince(q.AtNs) <= 45)
                                      .Select(q => q.Key).Distinct().Take(2).Count() > 1;
    }

    /// <summary>
    /// True when a FOLLOW-UP's advanced phase failed without any answer, or when the express
    /// phase failed and left nothing usable.
    /// </summary>
    public static bool FailedWithoutAnswer(AnswerCard card)
        => card.ContinuesCardId is not null && card.AdvancedStatus.Status == PhaseStatus.Failed && card.Advanced.Length == 0
        || card.ExpressStatus.Status == PhaseStatus.Failed && string.IsNullOrWhiteSpace(card.Express);
}
