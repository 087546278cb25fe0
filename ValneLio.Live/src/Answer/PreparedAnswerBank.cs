using System.Text.RegularExpressions;
using ValneLio.Live.Embedding;
using ValneLio.Live.Teleprompter;

namespace ValneLio.Live.Answer;

/// <summary>
/// The read-only, indexed set of prepared Q&amp;A exchanges, together with the encoder's
/// sentence vectors for their questions when an embedder is available. Two jobs, one index:
/// <list type="bullet">
/// <item>the instant tier — a confident match returns the prepared answer as it stands; and</item>
/// <item>the grounding corpus — up to three exchanges above the grounding bar.</item>
/// </list>
/// Scoring uses content-token coverage and, when vectors exist, the encoder cosine, checked
/// against the <see cref="SentenceMatchThresholds"/> bands.
/// </summary>
public sealed class PreparedAnswerBank
{
    private readonly Entry[] _entries;
    private readonly ISentenceEmbedder? _embedder;

    public PreparedAnswerBank(IEnumerable<PreparedPoint> points, ISentenceEmbedder? embedder)
    {
        _embedder = embedder;
        // Each prepared exchange is tokenised, embedded and checked for negation once, here, and
        // not again per question.
        _entries = points.SelectMany(p => p.Qa.Select(qa =>
                new Entry(qa, p.Header, Content(qa.Question), embedder?.Embed(qa.Question), HasNegation(qa.Question))))
            .ToArray();
    }

    public int Count => _entries.Length;

    /// <summary>Content tokens of a sentence: stopwords and question words dropped.</summary>
    public static HashSet<string> Content(string s) => TeleprompterText.MatchTokens(s)
        .Where(t => !TeleprompterText.IsStopWord(t) && !QuestionWords.Contains(t))
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Framing words like "tell me about" are dropped so that coverage reflects the topic rather
    /// than the phrasing.
    /// </summary>
    public static IReadOnlySet<string> QuestionWords { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "what", "how", "why", "when", "where", "which", "who", "whom", "whose",
        "did", "do", "does", "done", "would", "could", "can", "should", "will", "have", "has", "had",
        "me", "about", "tell", "your", "yours", "our", "us", "they", "them", "he", "she",
        "there", "if", "then", "were", "been", "any", "some", "kind", "sort", "exactly",
        "really", "please", "walk", "through", "explain", "describe", "talk", "give", "example",
    };

    /// <summary>Word-bounded English negation: "not", "no", "never", or a contracted
    /// <c>n't</c> (straight or curly apostrophe) at the end of a word.</summary>
    private static readonly Regex NegationRx = new(
        @"(?<![\p{L}\p{N}])(?:not|no|never)(?![\p{L}\p{N}])|\p{L}n['’]t(?![\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Whether a sentence contains English negation.</summary>
    public static bool HasNegation(string text)
        => NegationRx.IsMatch(text);

    /// <summary>Indexed exchanges ranked for this question, best first.</summary>
    public IReadOnlyList<Match> Matches(string question)
        => Ranked(question).Select(x => x.Item1).ToArray();

    /// <summary>Every indexed exchange scored against <paramref name="question"/>: content-token
    /// coverage always, plus the encoder cosine when both sides have vectors (then primary for
    /// the sort), with coverage as the tie-breaker.</summary>
    private IEnumerable<(Match Match, bool Negated)> Ranked(string question)
    {
        var q = Content(question);
        // A question made only of stopwords and question words ranks nothing, so it gets neither
        // an instant answer nor grounding.
        if (q.Count == 0) return [];
        // The question is not embedded for an empty bank.
        float[]? v = _entries.Length == 0 ? null : _embedder?.Embed(question);
        return _entries.Select(e =>
        {
            // Coverage is the share of the exchange's content tokens found in the question. With
            // stored tokens {deploy, pipeline, rollback, latency} and a question containing three
            // of them, it is 3 / 4 = 0.75. An exchange with no content tokens scores 0.
            var a = e.Tokens.Count == 0 ? 0 : e.Tokens.Count(q.Contains) / (double)e.Tokens.Count;
            // Similarity is null when either side lacks a vector. The sort then falls back to
            // coverage for that entry.
            double? b = v is null || e.Vector is null
                ? null : SentenceVectors.Cosine(v, e.Vector);
            return (new Match(e.Qa, e.Point, b, a), e.Negated);
        }).OrderByDescending(x => x.Item1.Similarity ?? x.Item1.Coverage)
          .ThenByDescending(x => x.Item1.Coverage).ToArray();
    }

    /// <summary>The instant tier: the top exchange if it clears the instant threshold and the
    /// question's negation matches the exchange's; otherwise null.</summary>
    public PreparedQA? InstantAnswer(string question)
    {
        var top = Ranked(question).FirstOrDefault();
        // With no ranked entries, the default tuple carries a null Match.
        if (top.Match is null) return null;
        if (!SentenceMatchThresholds.IsInstant(top.Match.Similarity, top.Match.Coverage)) return null;
        // A confident match is still withheld when exactly one side is negated, so "why did you
        // not ship X" never receives the stored answer to "why did you ship X", and the reverse.
        return top.Negated == HasNegation(question) ? top.Match.Qa : null;
    }

    /// <summary>Up to three exchanges above the grounding bar, best first.</summary>
    public IReadOnlyList<Match> Grounding(string question)
        => Ranked(question).Select(x => x.Item1)
            .Where(m => SentenceMatchThresholds.IsGrounding(m.Similarity, m.Coverage))
            .Take(3).ToArray();

    /// <summary>The instant answer and the grounding corpus out of one ranked pass.</summary>
    public (PreparedQA? Instant, IReadOnlyList<Match> Grounding) Evaluate(string question, bool instantAllowed)
    {
        // One ranking feeds both tiers, so the instant answer is always the top grounding
        // candidate when it also clears the grounding bar.
        var ranked = Ranked(question).ToArray();
        PreparedQA? instant = null;
        if (instantAllowed && ranked.Length > 0
            && SentenceMatchThresholds.IsInstant(ranked[0].Match.Similarity, ranked[0].Match.Coverage)
            && ranked[0].Negated == HasNegation(question))
            instant = ranked[0].Match.Qa;
        var grounding = ranked.Select(x => x.Match)
            .Where(m => SentenceMatchThresholds.IsGrounding(m.Similarity, m.Coverage))
            .Take(3).ToArray();
        return (instant, grounding);
    }

    public override string ToString() => $"PreparedAnswerBank {{ Count = {Count}, Vectors = {_embedder != null} }}";

    /// <summary>One indexed exchange scored against a question. <see cref="Similarity"/> is
    /// null when no encoder vectors are available.</summary>
    public sealed record Match(PreparedQA Qa, string Point, double? Similarity, double Coverage)
    {
        public override string ToString() => $"Match {{ Id = {Qa.Id}, Similarity = {Similarity}, Coverage = {Coverage} }}";
    }

    private sealed record Entry(
        PreparedQA Qa, string Point, HashSet<string> Tokens, float[]? Vector, bool Negated);
}
