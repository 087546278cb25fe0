/*
 * Tests whether one question text repeats or extends another. Both texts become match tokens,
 * through the lexicon when one is given. ExtendsTokens then compares the shorter sequence with the
 * longer: too short fails, and an exact prefix or suffix passes. Otherwise the two need a long
 * common subsequence, and one set of topic words must contain the other.
 */
using ValneLio.Live.Detection;
using ValneLio.Live.Teleprompter;

namespace ValneLio.Live.Answer;

public static class QuestionOverlap
{
    public static bool Extends(string incoming, string previous) =>
        ExtendsTokens(TeleprompterText.MatchTokens(incoming), TeleprompterText.MatchTokens(previous));

    public static bool Extends(string incoming, string previous, QuestionLexicon? language) =>
        language is null
            ? Extends(incoming, previous)
            : ExtendsTokens(
                TeleprompterText.MatchTokens(incoming, language),
                TeleprompterText.MatchTokens(previous, language),
                language);

    internal static bool ExtendsTokens(string[] a, string[] b, QuestionLexicon language)
    {
        var (fewer, more) = a.Length <= b.Length ? (a, b) : (b, a);
        // Unspaced languages need six tokens in the shorter sequence; spaced ones need three.
        if (fewer.Length < (language.Spaced ? 3 : 6))
        {
            return false;
        }

        if (more.Take(fewer.Length).SequenceEqual(fewer) || more.TakeLast(fewer.Length).SequenceEqual(fewer))
        {
            return true;
        }

        // With ten tokens in the shorter sequence, Lcs must be at least 8.5, so nine passes and
        // eight fails.
        if (TeleprompterText.Lcs(a, b) < 0.85 * fewer.Length)
        {
            return false;
        }

        // Topic words are the tokens outside the lexicon's stop tokens; the overload below uses
        // QuestionRelations.TopicTokens instead.
        var newTopic = a.Where(t => !language.StopTokens.Contains(t)).ToHashSet(StringComparer.Ordinal);
        var oldTopic = b.Where(t => !language.StopTokens.Contains(t)).ToHashSet(StringComparer.Ordinal);
        return newTopic.IsSubsetOf(oldTopic) || oldTopic.IsSubsetOf(newTopic);
    }

    internal static bool ExtendsTokens(string[] a, string[] b)
    {
        var (fewer, more) = a.Length <= b.Length ? (a, b) : (b, a);
        if (fewer.Length < 3)
        {
            return false;
        }

        if (more.Take(fewer.Length).SequenceEqual(fewer) || more.TakeLast(fewer.Length).SequenceEqual(fewer))
        {
            return true;
        }

        if (TeleprompterText.Lcs(a, b) < 0.85 * fewer.Length)
        {
            return false;
        }

        var newTopic = QuestionRelations.TopicTokens(a);
        var oldTopic = QuestionRelations.TopicTokens(b);
        return newTopic.IsSubsetOf(oldTopic) || oldTopic.IsSubsetOf(newTopic);
    }
}
