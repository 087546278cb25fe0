using ValneLio.Live.Audio;
using ValneLio.Live.Teleprompter;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Detection;

/// Builds the text of a coding request: the trigger text preceded by the same stream's recent final utterances, within a time window and a grapheme cap.
public static class CodingRequestText
{
    public const int MaxChars = 1500;
    /// <summary>
    /// 90 s.
    /// </summary>
    public const ulong WindowNs = 90_000_000_000;

    /// An utterance from the other stream this short (a backchannel) is skipped; a longer one ends the context.
    internal const int BackchannelMaxWords = 2;

    public static string Build(string triggerText, UtteranceKey key, ulong firedAtNs, TranscriptStore transcript)
    {
        // Clamp to 0 so a trigger in the first 90 s does not underflow the unsigned subtraction.
        var cutoff = firedAtNs > WindowNs ? firedAtNs - WindowNs : 0;
        var prior = new List<string>();
        // The budget starts with the trigger; each added clause costs its length plus one joining
        // space.
        var chars = Graphemes.Count(triggerText);
        foreach (var u in transcript.NewestFirst(0))
        {
            if (u.Key == key) { continue; }
            // Because the scan is newest first, the first utterance older than the cutoff ends it.
            if (u.LastUpdateNs < cutoff) { break; }
            var text = u.Text.Trim();
            // Empty text and text already inside the trigger add nothing.
            if (text.Length == 0 || triggerText.Contains(text, StringComparison.Ordinal)) { continue; }
            if (u.Key.Source != key.Source)
            {
                // Other-stream backchannels of up to 2 words are passed over; a longer turn ends
                // the context.
                if (Graphemes.SplitWhitespace(text).Count <= BackchannelMaxWords) { continue; }
                break;
            }
            // Only earlier, final utterances of the same stream are gathered.
            if (u.Key.Id >= key.Id) { continue; }
            if (!u.IsFinal) { continue; }
            var clause = Graphemes.Count(text);
            if (chars + clause + 1 > MaxChars) { break; }
            prior.Add(text);
            chars += clause + 1;
        }
        // Restore chronological order with the trigger last.
        prior.Reverse();
        prior.Add(triggerText);
        var context = string.Join(' ', prior);
        var graphemes = Graphemes.Of(context);
        if (graphemes.Length <= MaxChars) { return context; }
        // The trigger alone can exceed the cap: keep the last 1500 graphemes and drop the cut
        // leading word, unless the slice has no whitespace.
        var spoken = graphemes[^MaxChars..];
        var space = Array.FindIndex(spoken, Graphemes.IsWhiteSpace);
        return string.Concat(space < 0 ? spoken : spoken[(space + 1)..]);
    }
}
