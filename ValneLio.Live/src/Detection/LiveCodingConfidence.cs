using ValneLio.Live.Teleprompter;

namespace ValneLio.Live.Detection;

/// <summary>
/// Whether an utterance asks about the approach to a coding problem rather than asking for code
/// to be written.
/// </summary>
/// <remarks>
/// A request to write code ("write", "implement", in several languages) is never an approach
/// question. Languages written with spaces match their interrogatives near the start of each
/// sentence; languages written without spaces match by substring over the text's graphemes.
/// </remarks>
public static class LiveCodingConfidence
{
    /// <summary>How far into a sentence an interrogative still opens it.</summary>
    internal const int LeadWords = 2;

    /// <summary>
    /// Interrogatives of languages written without spaces, matched by substring against the
    /// grapheme-joined text.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string[]> UnspacedApproach =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["ja"] = ["どう", "どのように", "なぜ", "何を", "どうやって"],
            ["ko"] = ["어떻게", "왜", "무엇", "어떤"],
            ["zh"] = ["怎么", "如何", "为什么", "什么"],
        };

    /// <summary>
    /// Stems of asking for code to be written; any of them anywhere in the utterance rules the
    /// approach reading out.
    /// </summary>
    internal static readonly string[] CodeAsks =
        ["write", "code", "implement", "program", "schreib", "programmier", "écri", "escrib", "scriv", "escrev", "codar", "napis", "zakoduj", "schrijf", "skriv", "napiš",
            "напиш", "закод", "اكتب", "برمج", "書い", "コード", "작성", "짜", "코드", "写", "代码", "编"];

    public static bool IsQuestionAboutApproach(string text, string language)
    {
        var lowered = text.ToLowerInvariant();
        // These are plain substrings, so "decode", "codebase" and "programming" also rule the
        // approach reading out.
        if (CodeAsks.Any(a => lowered.Contains(a, StringComparison.Ordinal)))
        {
            return false;
        }

        // The interrogatives come from the locale's lexicon.
        var lexicon = CodingLexicon.ForLocale(language);

        // Without a lexicon there is no reading at all.
        if (lexicon is null)
        {
            return false;
        }

        // Unspaced languages: substring match over the graphemes, whitespace dropped.
        if (lexicon.Unspaced)
        {
            // Dropping whitespace lets "どう やって" still match "どうやって".
            var compact = string.Concat(Graphemes.Of(lowered).Where(static g => !Graphemes.IsWhiteSpace(g)));
            // A locale code that has no entry here gets an empty list and never matches.
            return UnspacedApproach.GetValueOrDefault(lexicon.Code, []).Any(w => compact.Contains(w, StringComparison.Ordinal));
        }

        // One sentence with an early interrogative is enough; the other sentences are not checked.
        foreach (var window in lexicon.Document(text))
        {
            // An interrogative counts only near the start of a sentence.
            if (lexicon.Matches(lexicon.Wh, window).Concat(lexicon.Matches(lexicon.WhAsks, window)).Any(static m => m.Start <= LeadWords))
            {
                return true;
            }
        }

        return false;
    }
}
