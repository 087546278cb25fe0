using System.Text.RegularExpressions;

namespace ValneLio.Live.Answer;

/// <summary>
/// Whether a question moves to a new topic: none of its content words (four letters or more,
/// common words left out) came up in the conversation before it. <see cref="EarlierTopics"/>
/// names the conversation's most repeated content words the question does not share.
/// </summary>
public static partial class TopicShift
{
    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "about", "after", "again", "also", "been", "before", "being", "could", "does", "doing", "done", "each",
        "from", "have", "having", "here", "into", "just", "know", "like", "make", "more", "most", "much", "need",
        "only", "other", "over", "really", "should", "some", "such", "tell", "than", "that", "them", "then",
        "there", "these", "they", "thing", "things", "think", "this", "those", "through", "very", "want", "were",
        "what", "when", "where", "which", "while", "with", "would", "your", "yours", "colleague", "interviewer",
        "question", "answer", "something", "anything", "maybe", "right", "well", "okay", "yeah", "work", "working",
    };

    public static bool LooksNew(string question, string history)
    {
        var asked = Words(question).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (asked.Count == 0) return false;
        var earlier = Words(history).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return earlier.Count > 0 && !asked.Overlaps(earlier);
    }

    public static IReadOnlyList<string> EarlierTopics(string history, string question, int limit)
    {
        var asked = Words(question).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Words(history)
            .Where(w => !asked.Contains(w))
            .GroupBy(w => w.ToLowerInvariant())
            .OrderByDescending(g => g.Count())
            .Take(limit)
            .Select(g => g.First())
            .ToArray();
    }

    private static IEnumerable<string> Words(string text) =>
        WordRx().Matches(text).Select(m => m.Value).Where(w => w.Length >= 4 && !Common.Contains(w));

    [GeneratedRegex(@"\p{L}[\p{L}\p{N}+#.-]*\p{L}|\p{L}")]
    private static partial Regex WordRx();
}
