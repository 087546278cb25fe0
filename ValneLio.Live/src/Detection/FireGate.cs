using ValneLio.Live.Answer;
using ValneLio.Live.Audio;
using ValneLio.Live.Teleprompter;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Detection;

public sealed record FireDecision(Trigger Trigger, FireDropReason? DroppedReason)
{
    public bool Dropped => DroppedReason is not null;

    public override string ToString() => $"FireDecision {{ Id = {Trigger.Id}, DroppedReason = {DroppedReason} }}";
}

/// Which triggers may ask the oracle.
public static class FireGate
{
    /// <summary>
    /// A trigger the detector fired is dropped when it is the other side's audio echoed back, or
    /// the user reading an answer aloud. A hotkey always asks. Anything doubtful still asks, but
    /// with skipping allowed: soft signals (a name addressed, speech retold, rhetoric), the user's
    /// own offers, lines not worded as questions, and personal talk that names no technology.
    /// </summary>
    public static FireDecision Decide(Trigger trigger, WorkRelevance relevance, bool worded, bool mentionsTech,
        ReadingGuard guard, ReadingState? reading, QuestionRelation? relation, bool soft, bool ownOffer, bool echo)
    {
        if (trigger.Kind == TriggerKind.Hotkey) return new(trigger, null);
        if (echo) return new(trigger, FireDropReason.Echo);
        if (trigger.Source == SourceId.You && IsOwnReading(trigger, guard)) return new(trigger, FireDropReason.Reading);
        var doubtful = soft || ownOffer || !worded
            || relevance is WorkRelevance.Personal or WorkRelevance.NoWork && !mentionsTech;
        return new(doubtful && !trigger.SkipAllowed ? trigger with { SkipAllowed = true } : trigger, null);
    }

    /// True when the spoken slice reads what the user already wrote.
    private static bool IsOwnReading(Trigger trigger, ReadingGuard guard)
    {
        var spoken = trigger.Spoken;
        // Without a spoken slice there is nothing to compare.
        if (spoken == null) { return false; }
        var language = guard.Language;
        // The slice counts as shortened when it has fewer match tokens than the full trigger text.
        var shortened = TeleprompterText.MatchTokens(spoken, language).Length < TeleprompterText.MatchTokens(trigger.Text, language).Length;
        return guard.IsReadingOwnWords(spoken, shortened);
    }
}
