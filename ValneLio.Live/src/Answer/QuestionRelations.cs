using ValneLio.Live.Detection;
using ValneLio.Live.Teleprompter;

namespace ValneLio.Live.Answer;

/// <summary>
/// The result of rule-classifying an incoming fragment against the live question —
/// the <see cref="QuestionRelation"/> and whether the fragment is a follow-up of it.
/// </summary>
public readonly record struct QuestionRelationResult(QuestionRelation Relation, bool FollowUp);

/// <summary>
/// How a newly-arrived transcript fragment relates to the question currently in progress,
/// decided by one shared rule rather than by each caller's own half of it. Words are
/// matched whole.
/// </summary>
public static class QuestionRelations
{
    /// <summary>
    /// How long after a finished question a follow-up's antecedent is plausibly still
    /// live in the interviewer's words, rather than in a conversation that has moved on.
    /// </summary>
    public const double FollowUpWindowSeconds = 45.0;

    /// <summary>
    /// Multi-word entries ("so that", "compared to") match because Starts compares against the
    /// joined token text.
    /// </summary>
    private static readonly string[] Connectives =
        { "and", "or", "on", "in", "for", "with", "without", "versus", "vs", "given", "when", "so that", "compared to" };

    /// <summary>
    /// "there" is also excluded in RefersBack after "is/are/was/were", and a demonstrative is
    /// excluded before a topic noun, so membership alone does not make a fragment refer back.
    /// </summary>
    private static readonly HashSet<string> Pronouns =
        new(StringComparer.Ordinal) { "it", "that", "this", "them", "those", "these", "they", "its", "there", "one" };

    // Openers of a clause that refers back rather than naming its own topic.
    private static readonly string[] EllipsisStarts =
    {
        "and why", "and how", "and what", "and who", "and when", "and where",
        "why", "how come", "what about", "how about", "who owns", "what if",
    };

    /// <summary>
    /// Tested against the first token only; a later "what" does not make a fragment interrogative.
    /// </summary>
    private static readonly HashSet<string> QuestionStarts =
        new(StringComparer.Ordinal)
        { "what", "how", "why", "when", "where", "which", "who", "whose", "whats", "hows", "whos" };

    /// <summary>
    /// One of these anywhere in a fragment marks it as a statement unless it was worded or ends
    /// with '?'.
    /// </summary>
    private static readonly HashSet<string> Subjects = new(StringComparer.Ordinal)
        { "i", "we", "my", "our", "me", "im", "ive", "id", "ill", "weve", "wed", "were", "thats", "its", "theres" };

    // Acknowledgements ("right?", "makes sense?") that give a follow-up nothing to mean.
    // Module-internal so a caller's own test excludes the same words — one fact, one home.
    internal static readonly HashSet<string> Backchannel = new(StringComparer.Ordinal)
        { "right", "okay", "ok", "yeah", "yes", "yep", "sure", "correct", "really", "sorry", "makes", "sense", "you", "know", "got", "it", "true", "cool", "great",
            "alright", "fine", "no", "nope", "exactly", "is", "that", "so", "isnt" };

    /// <summary>
    /// "it" is absent, so "it" always binds back.
    /// </summary>
    private static readonly HashSet<string> Demonstratives =
        new(StringComparer.Ordinal) { "this", "that", "these", "those", "one" };

    // Filler that names no topic of its own — "is SQL really better than NoSQL" is about SQL and
    // NoSQL, not "really"/"is". Shared by TopicTokens and RefersBack, so the two cannot disagree
    // about what counts as topic.
    internal static readonly HashSet<string> Generic = new(StringComparer.Ordinal)
    {
        "what", "whats", "how", "hows", "why", "when", "where", "which", "who", "whom", "whose",
        "do", "does", "did", "done", "doing", "can", "could", "would", "should", "will", "shall", "may", "might", "must",
        "is", "are", "was", "were", "be", "been", "being", "have", "has", "had",
        "not", "no", "yes", "about", "more", "really", "also", "actually", "exactly", "then", "there", "here", "now", "still", "again", "please",
        "okay", "ok", "yeah", "well", "like", "mean", "say", "said", "tell", "me", "explain", "go", "going", "get", "got", "make", "made",
        "use", "used", "using", "work", "works", "think", "want", "need", "know",
        "your", "our", "us", "they", "them", "their", "these", "those", "one", "ones",
        "thing", "things", "way", "approach", "best", "good", "better", "pick", "picked", "choose", "chose", "sorry", "right", "whys",
    };

    /// <summary>The words the question is about, with stop words, bare interrogatives and filler dropped.</summary>
    public static HashSet<string> TopicTokens(IEnumerable<string> tokens) =>
        tokens.Where(t => !TeleprompterText.IsStopWord(t) && !Generic.Contains(t)).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Whether a fragment leads with a connective — and so reads as a continuation of the
    /// clause before it rather than as a question in its own right, even across the full
    /// stop the recognizer emits at a pause.
    /// </summary>
    public static bool StartsWithConnective(string text) =>
        Starts(TeleprompterText.MatchTokens(text), Connectives);

    /// <summary>
    /// Whether <paramref name="text"/> is phrased as a question: it ends with a '?', opens with
    /// a whole-word interrogative ("why/how/what"), or opens with a bare ellipsis ("And why?").
    /// </summary>
    public static bool IsInterrogativeFragment(string text)
    {
        var tokens = TeleprompterText.MatchTokens(text);
        // An empty fragment is never a question, even if the raw text is just "?".
        if (tokens.Length == 0)
        {
            return false;
        }

        // The trailing '?' is read from the raw text, not from the tokens.
        return EndsAsked(text)
            || QuestionStarts.Contains(tokens[0])
            || Starts(tokens, EllipsisStarts);
    }

    /// <summary>
    /// Whether a whole fragment is a connective clause — a continuation of whatever preceded
    /// it, never a question in its own right ("and how double validation of a pre price and
    /// pricing at checkout is prevented").
    /// </summary>
    public static bool IsConnectiveFragment(string text) =>
        ConnectiveFragment(TeleprompterText.MatchTokens(text), EndsAsked(text));

    /// <summary>
    /// Whether a whole fragment is a follow-up to what was just asked — phrased as a question
    /// and referring back to its predecessor, as opposed to a clause that names its own topic
    /// ("Why use SQL over NoSQL?"). A fragment made only of acknowledgements is never one.
    /// </summary>
    public static bool IsFollowUpFragment(string text)
    {
        var tokens = TeleprompterText.MatchTokens(text);
        // The backchannel test runs first because "is that right?" would otherwise pass: "that"
        // before "right" (a Generic word) counts as referring back.
        return tokens.Length != 0
            && !tokens.All(Backchannel.Contains)
            && IsInterrogativeFragment(text)
            && RefersBack(tokens);
    }

    /// <summary>
    /// How an incoming fragment relates to the question currently in progress — the relation
    /// half of <see cref="ClassifyRule(string, bool, string, double)"/>.
    /// </summary>
    public static QuestionRelation Classify(string incoming, bool newIsWorded, string live, double ageSeconds) =>
        ClassifyRule(incoming, newIsWorded, live, ageSeconds).Relation;

    /// <summary>
    /// The pure rule (no model): how an incoming fragment relates to the question currently
    /// in progress, with a language's word lists as data. Without a language the default
    /// rule applies.
    /// </summary>
    public static QuestionRelationResult ClassifyRule(
        string incoming, bool newIsWorded, string live, double ageSeconds, QuestionLexicon? language)
    {
        // Without a language, the default rule applies, including its connective and follow-up
        // tests.
        if (language is null)
        {
            return ClassifyRule(incoming, newIsWorded, live, ageSeconds);
        }

        var newTokens = TeleprompterText.MatchTokens(incoming, language);
        var liveTokens = TeleprompterText.MatchTokens(live, language);
        // An empty side on either end is always New, never a follow-up.
        if (newTokens.Length == 0 || liveTokens.Length == 0)
        {
            return new QuestionRelationResult(QuestionRelation.New, FollowUp: false);
        }

        // The language rule decides by overlap alone, so FollowUp is always false on this path.
        if (QuestionOverlap.ExtendsTokens(newTokens, liveTokens, language))
        {
            // A longer incoming fragment extends the live question; one of equal or shorter length
            // replays it.
            return new QuestionRelationResult(
                newTokens.Length > liveTokens.Length ? QuestionRelation.Extension : QuestionRelation.Replay,
                false);
        }

        return new QuestionRelationResult(QuestionRelation.New, false);
    }

    public static QuestionRelationResult ClassifyRule(string incoming, bool newIsWorded, string live, double ageSeconds)
    {
        // Overlapping words decide first (an extension or a replay of the live question), then a
        // connective continuation, then a short follow-up that refers back; otherwise the topic
        // words decide between an extension and a new question.
        var newTokens = TeleprompterText.MatchTokens(incoming);
        var liveTokens = TeleprompterText.MatchTokens(live);
        // An empty side on either end is always New.
        if (newTokens.Length == 0 || liveTokens.Length == 0)
        {
            return new QuestionRelationResult(QuestionRelation.New, FollowUp: false);
        }

        if (QuestionOverlap.ExtendsTokens(newTokens, liveTokens))
        {
            return new QuestionRelationResult(
                newTokens.Length > liveTokens.Length ? QuestionRelation.Extension : QuestionRelation.Replay,
                false);
        }

        var endsAsked = EndsAsked(incoming);
        // Connective continuation only applies to unworded fragments at most 8 seconds after the
        // live question.
        if (!newIsWorded && ageSeconds <= 8.0 && ConnectiveFragment(newTokens, endsAsked))
        {
            return new QuestionRelationResult(QuestionRelation.Extension, false);
        }

        // At most six tokens and within the 45-second window; longer fragments fall through to the
        // topic test.
        if (newTokens.Length <= 6 && ageSeconds <= FollowUpWindowSeconds && RefersBack(newTokens))
        {
            // A bare acknowledgement ("Right?") is no follow-up. A fragment with a subject of its
            // own ("I", "we") is a statement unless it was worded or marked as a question.
            if (!newTokens.All(Backchannel.Contains)
                && (newIsWorded || endsAsked || !newTokens.Any(Subjects.Contains)))
            {
                return new QuestionRelationResult(QuestionRelation.Extension, FollowUp: true);
            }
        }

        var newTopic = TopicTokens(newTokens);
        var liveTopic = TopicTokens(liveTokens);
        // An empty topic set is a subset of anything, so Overlaps keeps a topic-free fragment from
        // becoming an extension. A live question with no topic words always yields New here.
        var extension = newTopic.Overlaps(liveTopic) && newTopic.IsSubsetOf(liveTopic);
        return new QuestionRelationResult(extension ? QuestionRelation.Extension : QuestionRelation.New, false);
    }

    /// <summary>
    /// Trailing whitespace is ignored, so "why? " still counts as asked.
    /// </summary>
    private static bool EndsAsked(string text) => text.TrimEnd().EndsWith('?');

    private static bool Starts(string[] tokens, IEnumerable<string> phrases)
    {
        // The trailing space keeps a phrase from matching a word prefix: "and " does not match
        // "android ".
        var padded = string.Join(' ', tokens) + " ";
        return phrases.Any(p => padded.StartsWith(p + " ", StringComparison.Ordinal));
    }

    /// <summary>
    /// The connective test, shared by the rule and the fragment classifier so the two cannot
    /// disagree about what "connective" means: the fragment opens with a connective and,
    /// unless it was marked as a question, names no subject of its own.
    /// </summary>
    private static bool ConnectiveFragment(string[] tokens, bool asked) =>
        Starts(tokens, Connectives) && (asked || !tokens.Any(Subjects.Contains));

    /// <summary>
    /// Whether a standalone question refers back to its predecessor rather than naming
    /// its own topic — a pronoun, or an ellipsis opener followed by at most one topic word.
    /// The pronoun table is deliberately short: `what`/`why`/`how` are left out on purpose —
    /// they only ever open a question, and counting them as pronouns would make every
    /// standalone "what is the difference between X and Y?" link to the one before it.
    /// </summary>
    internal static bool RefersBack(string[] tokens)
    {
        // An ellipsis opens one clause; that clause alone is classified here.
        var padded = string.Join(' ', tokens) + " ";
        // The first matching opener wins. "and why" is listed before "why", so the longer opener
        // is consumed.
        var ellipsis = EllipsisStarts.FirstOrDefault(e => padded.StartsWith(e + " ", StringComparison.Ordinal));
        if (ellipsis is not null)
        {
            // Skips the opener's word count; for example, "and why not" leaves the tail ["not"].
            var tail = tokens.Skip(ellipsis.Split(' ').Length).ToArray();
            // "not" is Generic, so that tail has zero topic words and refers back. "and why kafka"
            // (one topic word) also refers back.
            if (tail.Any(Pronouns.Contains) || TopicTokens(tail).Count <= 1)
            {
                return true;
            }
        }

        // The first pronoun that survives both exclusions decides; later ones are not examined.
        for (int i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];
            if (!Pronouns.Contains(token))
            {
                continue;
            }

            // A DEMONSTRATIVE that determines the next full noun names a subject of its own —
            // "what is this merger?", "what is that approach?" — and must not be swallowed as a
            // follow-up. Deictic "that"/"this" (bare, or before "of"/"where …") still binds.
            // `it` is exempt: "what is it about?" genuinely refers back to the preceding topic.
            if (Demonstratives.Contains(token) && i + 1 < tokens.Length
                && !TeleprompterText.IsStopWord(tokens[i + 1])
                && (tokens[i + 1] == "approach" || !Generic.Contains(tokens[i + 1])))
            {
                continue;
            }

            // Existential "is there"/"are there" introduces a new subject rather than pointing
            // back.
            if (token == "there" && i > 0 && (tokens[i - 1] is "is" or "are" or "was" or "were"))
            {
                continue;
            }

            return true;
        }

        return false;
    }
}
