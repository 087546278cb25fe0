using ValneLio.Live.Audio;
using ValneLio.Live.Teleprompter;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Detection;

/// Cancels You-stream echo of the OTHERS stream (the other speaker's words bleeding into this mic).
public static class EchoGate
{
    /// Whether `you` is primarily the others stream's words.
    public static bool IsEcho(Utterance you, string spokenText, IEnumerable<Utterance> others, ulong lagNs = 300_000_000, QuestionLexicon? language = null)
    {
        string[]? mine = null;
        // Unspaced lexicons need 6 content tokens, spaced ones 3.
        var floor = language is { Spaced: false } ? 6 : 3;
        foreach (var o in others)
        {
            if (o.Key.Source != SourceId.Others) { continue; }
            // The two must overlap, or the you utterance must start within the lag after the others one last updated.
            if (you.LastUpdateNs < o.FirstSeenNs) { continue; }
            // With the 0.3 s default lag, a you utterance starting 0.5 s after the others one last
            // updated is skipped.
            if (you.FirstSeenNs > o.LastUpdateNs && you.FirstSeenNs - o.LastUpdateNs > lagNs) { continue; }
            // Tokenized once, only when some others utterance is close enough in time.
            mine ??= ContentTokens(spokenText, language);
            // Too short an utterance is never echo; this ends the whole check, not just this
            // candidate.
            if (mine.Length < floor) { return false; }
            if (WindowMatch(mine, ContentTokens(o.Text, language))) { return true; }
        }
        return false;
    }

    public static bool IsEchoTrigger(Trigger trigger, string spokenText, EchoMode mode, TranscriptStore transcript)
    {
        // Hotkey triggers, non-You triggers and the Off mode never count as echo.
        if (mode == EchoMode.Off || trigger.Source != SourceId.You || trigger.Kind == TriggerKind.Hotkey) { return false; }
        var you = transcript.Find(trigger.Key);
        return you != null && IsEcho(you, spokenText, transcript.All);
    }

    /// Match tokens with stop words dropped.
    private static string[] ContentTokens(string text) => [.. TeleprompterText.MatchTokens(text).Where(t => !TeleprompterText.IsStopWord(t))];

    /// `language`'s own stop-word list has to travel with the tokens, or a space-free utterance keeps every function word a spaced one loses and the two are measured on different tokens.
    internal static string[] ContentTokens(string text, QuestionLexicon? language)
        => language == null ? ContentTokens(text) : [.. TeleprompterText.MatchTokens(text, language).Where(t => !language.StopTokens.Contains(t))];

    private static bool WindowMatch(string[] mine, string[] other)
    {
        // Echo when 60% of my tokens appear in order within a slice of the other: 5 tokens need an
        // LCS of at least 3 within any 14-token slice.
        var floor = 0.6 * mine.Length;
        var width = 2 * mine.Length + 4;
        // Another utterance no longer than the slice is compared whole.
        if (other.Length <= width) { return TeleprompterText.Lcs(mine, other) >= floor; }
        for (var i = 0; i <= other.Length - width; i++)
        {
            if (TeleprompterText.Lcs(mine, other.AsSpan(i, width).ToArray()) >= floor) { return true; }
        }
        return false;
    }
}
