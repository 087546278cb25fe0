using ValneLio.Live.Audio;
using ValneLio.Live.Teleprompter;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Detection;

public sealed record FireDecision(Trigger Trigger, FireDropReason? DroppedReason)
{
    public override string ToString() => $"FireDecision {{ Id = {Trigger.Id}, DroppedReason = {DroppedReason} }}";
}

/// Which triggers may ask the oracle.
public static class FireGate
{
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
