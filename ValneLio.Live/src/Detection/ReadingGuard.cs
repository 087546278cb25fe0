using System.Linq;
using ValneLio.Live.Teleprompter;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Detection;

/// <summary>
/// Decides whether a fired utterance is the operator reading their own opening words back
/// (the external-board preface). One instance is one fire run: it receives every
/// trigger that actually fired's answer text, in order, so the second consumer mention of a
/// question can be recognised as a replay of the first.
/// </summary>
public sealed class ReadingGuard
{
    /// <summary>
    /// Tokens an utterance needs before it can count as reading the opening aloud. It also caps the
    /// probe, and half of it (5) is the probe's starting length.
    /// </summary>
    public const int OwnWordsMinimum = 10;
    /// <summary>
    /// Used instead of OwnWordsMinimum when the opening ran into the question; both are multiplied
    /// by Scale.
    /// </summary>
    public const int GluedOwnWordsMinimum = 5;

    /// <summary>
    /// The answers an utterance may be a reading-back of: the last three recorded answers,
    /// newest last. One is not enough — a later mention of a question can arrive fires after
    /// the answer that preceded it, so the window spans several answers.
    /// </summary>
    private readonly System.Collections.Generic.List<(int Id, string[] Tokens)> _answers = [];

    /// <summary>The answers' language data — null speaks today's English exactly.</summary>
    public ReadingGuard(QuestionLexicon? language = null) => Language = language;

    public QuestionLexicon? Language { get; }

    /// <summary>
    /// Unspaced languages double every token threshold: the four-token floor becomes eight, and the
    /// probe starts at ten and caps at twenty.
    /// </summary>
    private int Scale => Language is null or { Spaced: true } ? 1 : 2;

    private string[] Tokens(string text) => TeleprompterText.MatchTokens(text, Language);

    /// <summary>
    /// English ask words unless the language supplies its own.
    /// </summary>
    private System.Collections.Generic.IReadOnlySet<string> AskWords =>
        Language?.AskTokens ?? Asks;

    /// <summary>
    /// Records <paramref name="text"/> for trigger <paramref name="id"/>. Only the triggers
    /// actually fired are recorded — a suspected reading-back is never shown, so it must never
    /// stand in for the answer behind it.
    /// </summary>
    public void NoteAnswer(int id, string text)
    {
        var tokens = Tokens(text);
        // An answer with no tokens is never recorded, so it can never be matched.
        if (tokens.Length == 0) return;
        // A re-recorded id keeps its slot, so it is not made newest and is evicted in its original
        // order.
        var at = _answers.FindIndex(a => a.Id == id);
        if (at >= 0)
        {
            _answers[at] = (id, tokens);
            return;
        }
        _answers.Add((id, tokens));
        // Only the three most recent answers are kept, so old questions are not matched.
        if (_answers.Count > 3) _answers.RemoveAt(0);
    }

    /// <summary>A fresh run: no question to guard, no recent answers.</summary>
    public void Clear() => _answers.Clear();

    /// <summary>
    /// The length of the opening that identifies a reading-back: five words (eight for an
    /// utterance of sixteen or more), grown up to <see cref="OwnWordsMinimum"/> until it holds
    /// three content words — so "can you talk about rust, and also in summary Java and why"
    /// grows past its stop words to its first content words.
    /// </summary>
    public static int ProbeLength(System.Collections.Generic.IReadOnlyList<string> tokens)
    {
        // Example: a 12-token utterance starts at 5 and grows to at most 10; a 3-token one returns
        // 3 through the final Min.
        var length = tokens.Count >= 16 ? 8 : OwnWordsMinimum / 2;
        while (length < OwnWordsMinimum && length < tokens.Count &&
               TeleprompterText.ContentWordCount(tokens.Take(length)) < 3)
            length++;
        return System.Math.Min(length, tokens.Count);
    }

    /// <summary>
    /// <see cref="ProbeLength"/> for a language: the same thresholds scaled by the unit
    /// (a character there is a word here), the language's stop words doing the
    /// distinguishing.
    /// </summary>
    private int LanguageProbeLength(System.Collections.Generic.IReadOnlyList<string> tokens)
    {
        if (Language is null) return ProbeLength(tokens);
        var scale = Scale;
        var length = tokens.Count >= 16 * scale ? 8 * scale : 5 * scale;
        while (length < OwnWordsMinimum * scale && length < tokens.Count &&
               TeleprompterText.ContentWordCount(tokens.Take(length), Language.StopTokens) < 3)
            length++;
        return System.Math.Min(length, tokens.Count);
    }

    /// <summary>
    /// True when the utterance follows one of the last three recorded answers closely enough to be
    /// a reading of it.
    /// </summary>
    public bool IsReading(string utterance)
    {
        var full = Tokens(utterance);
        // Under four tokens (eight unspaced) there is too little to align, so it never counts as
        // reading.
        if (full.Length < 4 * Scale) return false;
        var probe = LanguageProbeLength(full);
        // The reading-back identifies on a *window* of the utterance: the probe (grows to
        // its first content word, per ProbeLength) plus the slack the LCS allowance leaves
        // when the utterance restates the question, capped at a rambling utterance's length
        // the way the probe itself is.
        var probeWindow = full[..probe];
        var probeStarts = probeWindow.Take(3).ToHashSet(System.StringComparer.Ordinal);
        // Every start in every kept answer is tried. A start is skipped when an ask word comes
        // before that word in the probe, so "what about rust" does not anchor on "rust".
        foreach (var (answerId, answer) in _answers)
            for (var start = 0; start < answer.Length; start++)
                // Must *start* at one of the question's opening words: a restated
                // question ("once again, I want to know what exercise does for the heart")
                // carries the opening inside a sentence that does not begin with it, and
                // "want"/"know"/"again" are ordinary words there.
                if (probeStarts.Contains(answer[start]) &&
                    !probeWindow.TakeWhile(t => t != answer[start]).Any(AskWords.Contains))
                {
                    var aligned = answer[start..System.Math.Min(answer.Length, start + probe + 2)];
                    // Up to two probe tokens may be missing: a probe of 5 needs 3 in order among
                    // the 7 aligned answer tokens.
                    if (TeleprompterText.Lcs(probeWindow, aligned) >= probe - 2 ||
                        LettersMatch(probeWindow, aligned))
                    {
                        // Six extra answer tokens of slack for words the speaker skipped.
                        var window = answer[start..System.Math.Min(answer.Length, start + full.Length + 6)];
                        // A 20-token utterance needs 16 of its tokens in order within the window.
                        if (TeleprompterText.Lcs(full, window) >= 0.8 * full.Length)
                            return true;
                    }
                }
        return false;
    }

    /// <summary>
    /// Whether <paramref name="spoken"/> is the operator reading their opening lines aloud —
    /// the greeting before the question, in the same words and order, recorded earlier.
    ///
    /// <paramref name="glued"/> identifies on five matching words instead of ten — only when
    /// the recognizer ran the opening straight into the question with no pause between the
    /// two. The match is still anchored at the utterance's start.
    /// </summary>
    public bool IsReadingOwnWords(string spoken, bool glued = false)
    {
        var tokens = Tokens(spoken);
        if (tokens.Length < (glued ? GluedOwnWordsMinimum : OwnWordsMinimum) * Scale) return false;
        var starts = tokens.Take(3).ToHashSet(System.StringComparer.Ordinal);
        // Unlike IsReading, the 80% must be exceeded, and no ask-word check applies: ten tokens
        // need nine in order.
        foreach (var (_, answer) in _answers)
            for (var start = 0; start < answer.Length; start++)
                // Anchored at the utterance's start *and* at the opening — a question
                // restated mid-utterance is not the opening even though its words overlap.
                if (starts.Contains(answer[start]) &&
                    TeleprompterText.Lcs(tokens, answer[start..System.Math.Min(answer.Length, start + tokens.Length + 6)])
                    > 0.8 * tokens.Length)
                    return true;
        return false;
    }

    /// <summary>
    /// Whether the spoken words are the answer's letters regrouped — a recognizer that splits
    /// or joins words differently defeats the word alignment. Compared letters-against-
    /// letters: a genuinely different question carries letters of its own.
    /// </summary>
    private static bool LettersMatch(string[] a, string[] b)
    {
        // Runes, not chars: a dropped astral letter would otherwise
        // lower both totals equally, and a half-pair "letter" pollutes the LCS.
        var x = string.Concat(a).EnumerateRunes().ToArray();
        var y = string.Concat(b).EnumerateRunes().ToArray();
        // Letters are compared with word breaks removed. At least eight spoken letters are needed,
        // and 90% of them must appear in order, so 20 need 18.
        return x.Length >= 8 && y.Length > 0 &&
               TeleprompterText.Lcs(x, y) >= 0.9 * x.Length;
    }

    private static readonly System.Collections.Generic.HashSet<string> Asks =
        new(["what", "why", "how", "when", "where", "which",
             "who", "whose", "can", "could", "would", "should",
             "does", "do", "did", "is", "are", "will"
        ]);
}
