/*
 * Classifies a spoken utterance as a request to walk through the candidate's own solution, a
 * request for its time or space complexity, or neither (null). English text is lowercased, curly
 * apostrophes become straight ones, and every other character that is not a letter, digit or
 * apostrophe becomes a space before splitting into words. Empty input, more than fourteen words,
 * or any blocker word rejects it outright. If the words mention complexity, runtime or "big o",
 * only the complexity shapes are tried. Otherwise only the walkthrough shape is tried. Other
 * languages go to their locale lexicon instead.
 */
namespace ValneLio.Live.Answer;

/// <summary>
/// Pure detector for the two capture answers a generic utterance can trigger:
/// walkthroughs (explain your solution) and time/space complexity.
/// </summary>
public static class CaptureQuestionRule
{
    /// <summary>
    /// The locale lexicon capture also uses this cap for spaced scripts.
    /// </summary>
    internal const int MaxWords = 14;
    internal const int BareComplexityMaxWords = 6;

    /// <summary>
    /// Each phrase must appear as consecutive whole words, so "walk through" without "me" or "us"
    /// does not match.
    /// </summary>
    internal static readonly string[][] ExplainPhrases =
    {
        new[] { "walk", "me", "through" },
        new[] { "walk", "us", "through" },
        new[] { "talk", "me", "through" },
        new[] { "talk", "us", "through" },
        new[] { "take", "me", "through" },
        new[] { "take", "us", "through" },
        new[] { "run", "me", "through" },
        new[] { "run", "us", "through" },
        new[] { "explain" },
        new[] { "go", "through" },
        new[] { "go", "over" },
        new[] { "describe" },
    };

    internal static readonly HashSet<string> Nouns = new()
    {
        "solution", "approach", "code", "implementation", "algorithm", "logic", "answer",
    };

    internal static readonly HashSet<string> Determiners = new() { "your", "the", "this", "that" };
    /// <summary>
    /// Filler allowed between the explain phrase and the determiner, as in "explain to me your
    /// approach".
    /// </summary>
    internal static readonly HashSet<string> BridgeWords = new() { "to", "me", "us", "quickly", "briefly", "again" };

    /// <summary>
    /// The only words allowed after the determiner and noun, as in "your code for this problem".
    /// </summary>
    internal static readonly HashSet<string> TrailingWords = new()
    {
        "here", "again", "please", "quickly", "briefly", "for", "this",
        "problem", "question", "you", "just", "wrote", "on", "screen", "now", "the",
    };

    /// <summary>
    /// A question of at most six words made only of these counts as complexity by itself, e.g.
    /// "what's the time complexity" (four words).
    /// </summary>
    internal static readonly HashSet<string> BareComplexityWords = new()
    {
        "what", "what's", "whats", "is", "the", "time", "space", "big", "o", "complexity", "runtime",
    };

    /// <summary>
    /// Words allowed before the complexity head word. This is the bare set plus conversational
    /// openers like "can you tell me".
    /// </summary>
    internal static readonly HashSet<string> ComplexityLeadWords = new(BareComplexityWords)
    {
        "and", "can", "you", "tell", "me", "so",
    };

    /// <summary>
    /// A single one of these anywhere rejects the question before either shape is checked.
    /// Questions about specific parts, alternatives or data structures are not generic captures.
    /// </summary>
    internal static readonly HashSet<string> Blockers = new()
    {
        "function", "functions", "method", "methods", "line", "lines", "variable", "variables",
        "loop", "loops", "why", "if", "instead", "edge", "case", "cases", "test", "tests",
        "bug", "bugs", "fail", "fails", "different", "other", "another",
        "improve", "optimize", "optimise", "optimized", "optimised",
        "faster", "slower", "better", "brute", "naive", "worst", "best", "average",
        "recursion", "recursive", "class", "return", "returns", "input", "inputs", "output",
        "example", "where", "which", "when", "would", "should", "change", "handle", "compare",
        "versus", "vs", "part", "step", "first", "second", "last",
        "sort", "hash", "map", "set", "list", "array", "tree", "graph", "heap", "stack",
        "queue", "pointer", "pointers", "dictionary", "dict",
    };

    public static CaptureQuestionKind? Classify(string question, string language)
    {
        // Non-English captions run on their locale's lexicon; without one,
        // nothing is captured.
        if (Config.LiveLanguages.IsEnglish(language)) return Classify(question);
        // A locale with no lexicon yields null, so nothing is captured.
        var lexicon = Detection.CodingLexicon.ForLocale(language);
        return lexicon == null ? null : lexicon.CaptureKind(question);
    }

    public static CaptureQuestionKind? Classify(string question)
    {
        // Normalize typed apostrophes before rune classification: a curly ’
        // is a mark and became a separator, collapsing tokens like what’s.
        var normalized = new System.Text.StringBuilder(question.Length);
        foreach (var rune in question.ToLowerInvariant().EnumerateRunes())
        {
            if (rune.Value == 0x2019) normalized.Append('\'');
            else if (System.Text.Rune.IsLetter(rune) || System.Text.Rune.IsNumber(rune) ||
                     rune.Value == '\'') normalized.Append(rune.ToString());
            else normalized.Append(' ');
        }
        // Worked example: "What's the runtime?" becomes "what's the runtime " and splits to
        // ["what's", "the", "runtime"].
        var words = normalized.ToString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words.Length > MaxWords) return null;
        if (Array.Exists(words, Blockers.Contains)) return null;

        // A complexity keyword commits to the complexity shapes. If none of them fits, the result
        // is null and the walkthrough shape is not tried.
        if (Array.IndexOf(words, "complexity") >= 0 ||
            Array.IndexOf(words, "runtime") >= 0 ||
            HasBigO(words))
        {
            return IsGenericComplexity(words) ? CaptureQuestionKind.Complexity : null;
        }

        return IsGenericWalkthrough(words) ? CaptureQuestionKind.Walkthrough : null;
    }

    private static bool HasBigO(string[] w)
    {
        for (var i = 1; i < w.Length; i++)
            if (w[i - 1] == "big" && w[i] == "o") return true;
        return false;
    }

    private static bool OnlyAllowed(string[] w, int from, HashSet<string> allowed)
    {
        for (var i = from; i < w.Length; i++)
            if (!allowed.Contains(w[i])) return false;
        return true;
    }

    private static bool AllBefore(string[] w, int end, HashSet<string> allowed)
    {
        for (var i = 0; i < end; i++)
            if (!allowed.Contains(w[i])) return false;
        return true;
    }

    private static bool IsOwnNoun(string[] w, int i) =>
        i + 1 < w.Length && Determiners.Contains(w[i]) && Nouns.Contains(w[i + 1]);

    internal static bool IsGenericWalkthrough(string[] w)
    {
        // Every start position is tried, so any words may come before the phrase ("can you explain
        // your solution").
        for (var start = 0; start < w.Length; start++)
        foreach (var phrase in ExplainPhrases)
        {
            if (start + phrase.Length > w.Length ||
                !w.AsSpan(start, phrase.Length).SequenceEqual(phrase)) continue;
            var afterPhrase = start + phrase.Length;
            var i = afterPhrase;
            while (i < w.Length && BridgeWords.Contains(w[i]) && !IsOwnNoun(w, i)) i++;
            // Trace of "walk me through your code please": the phrase matches at 0, so i = 3.
            // "your code" is the determiner and noun, and "please" after it is a trailing word, so
            // the result is true.
            if (IsOwnNoun(w, i) && OnlyAllowed(w, i + 2, TrailingWords))
                return true;
        }
        return false;
    }

    internal static bool IsGenericComplexity(string[] w)
    {
        if (w.Length <= BareComplexityMaxWords && OnlyAllowed(w, 0, BareComplexityWords))
            return true;

        for (var i = 0; i < w.Length; i++)
        {
            // "big o" is two tokens: the head is the word before "big".
            var bigO = w[i] == "o" && i > 0 && w[i - 1] == "big";
            if (w[i] != "complexity" && w[i] != "runtime" && !bigO) continue;
            var head = bigO ? i - 1 : i;
            // Trace of "what is the time complexity of your solution": the head is "complexity" at
            // 4. The words before it are lead words, w[5] is "of", and "your solution" is at 6.
            // Nothing follows, so the result is true.
            if (!AllBefore(w, head, ComplexityLeadWords)) continue;
            if (i + 1 < w.Length && w[i + 1] == "of" &&
                IsOwnNoun(w, i + 2) && OnlyAllowed(w, i + 4, TrailingWords))
                return true;
        }

        // "your solution's time complexity": determiner + noun + 's, then the
        // shared lead shape into a bare head.
        for (var det = 0; det < Math.Max(w.Length - 1, 0); det++)
        {
            // Trace of "your solution's time complexity": det = 0, and "solution's" minus "'s" is
            // a noun. Nothing comes before it, and "time complexity" are bare words, so the result
            // is true.
            if (Determiners.Contains(w[det]) && w[det + 1].EndsWith("'s", StringComparison.Ordinal) &&
                Nouns.Contains(w[det + 1][..^2]) &&
                AllBefore(w, det, ComplexityLeadWords) &&
                OnlyAllowed(w, det + 2, BareComplexityWords))
                return true;
        }

        return false;
    }
}
