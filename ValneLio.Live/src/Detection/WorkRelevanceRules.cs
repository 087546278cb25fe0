using System.Text.RegularExpressions;
using ValneLio.Live.Answer;
using ValneLio.Live.Teleprompter;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Detection;

/// <summary>
/// Work / personal / unclear separation from lexical cues: word lists, small-talk phrases,
/// technology terms and acronym-shaped tokens.
/// </summary>
public static class WorkRelevanceRules
{
    // Words and the small-talk phrases that open a call and precede the first real question.
    // Words are matched as tokens, not substrings.
    static readonly HashSet<string> PersonalWords = new()
    {
        "weekend", "weekends", "holiday", "holidays", "vacation", "vacations", "trip", "kids", "kid",
        "children", "child", "son", "daughter", "wife", "husband", "boyfriend", "girlfriend", "family",
        "mom", "mum", "dad", "parents", "baby", "weather", "rain", "raining", "sunny", "snow", "lunch",
        "dinner", "breakfast", "coffee", "tea", "drinks", "beer", "wine", "movie", "movies", "film",
        "netflix", "match", "football", "soccer", "cricket", "tennis", "basketball", "gym", "workout",
        "birthday", "wedding", "sick", "doctor", "health", "hobby", "hobbies", "concert", "dog", "pets",
        "sleep", "slept", "evening", "tonight", "yesterday"
    };

    static readonly string[] PersonalPhrases =
    {
        "how are you", "how are things", "how's it going", "hows it going", "how have you been",
        "how you doing", "how was your", "can you hear me", "can everyone hear me", "can you all hear me",
        "hear me okay", "hear me ok", "see my screen", "you see my screen", "take a break", "quick break",
        "are you there", "you still there", "on mute", "you're muted", "youre muted", "nice to meet you",
        "good morning", "good afternoon", "good evening", "what are you up to", "any plans"
    };

    // "do you enjoy working here" names no weekend, no child and no hour off — the lexical lists never
    // see it. Questions about how someone feels about their work are personal, so these are checked
    // before the work words.
    static readonly string[] FeelingPhrases =
    {
        "do you enjoy", "do you like working", "do you like your job", "do you like it here",
        "are you happy", "happy in your role", "happy at work", "happy where you", "treating you",
        "how do you feel about working", "where you work", "your work life", "work life balance",
        "are you stressed", "burnt out", "burned out"
    };

    // Words that carry a topical answer on their own.
    static readonly HashSet<string> BusinessWords = new()
    {
        "sales", "revenue", "customer", "customers", "client", "clients", "account", "accounts",
        "marketing", "brand", "budget", "budgets", "p&l", "pricing", "growth", "strategy", "stakeholder",
        "stakeholders", "partnership", "partnerships", "negotiation", "negotiated", "contract",
        "contracts", "procurement", "finance", "financial", "forecast", "forecasting", "hiring", "recruiting",
        "recruitment", "hr", "people", "operations", "roadmap", "product", "launch", "go-to-market", "gtm",
        "campaign", "campaigns", "kpi", "kpis", "okr", "okrs", "quota", "pipeline", "deal", "deals",
        "retention", "churn", "margin", "profit", "compliance", "legal", "consulting", "management",
        "manager", "director", "executive", "vp", "head", "board", "investor", "investors", "vendor",
        "vendors", "supplier", "suppliers", "team", "teams", "training", "coaching", "presentation",
        "workshop", "deadline", "deadlines", "timeline", "timelines", "quarter", "q1", "q2", "q3", "q4",
        "project", "projects", "plan", "scope", "estimate", "estimates", "cost", "costs", "price",
        "prices", "invoice", "release", "delivery", "milestone", "milestones", "priority", "priorities",
        "risk", "risks", "sprint", "ticket", "report", "reports", "metric", "metrics", "numbers", "target",
        "targets", "process", "policy", "approval", "escalation", "proposal", "demo", "onboarding",
        "contractor", "contractors", "salary", "headcount", "company", "business", "market", "competitor",
        "competitors", "users", "feedback", "requirements"
    };

    /// <remarks>
    /// Feeling phrases make a line Personal first; then work words make it Work; then personal words
    /// and small-talk phrases make it Personal. Anything else is Unclear.
    /// </remarks>
    public static WorkRelevance Classify(string text)
    {
        var lower = " " + QuestionRules.Normalize(text) + " ";
        // Padding both ends lets a phrase at the very start or end match, and the surrounding
        // spaces keep a phrase from matching inside a longer word.
        if (FeelingPhrases.Any(p => lower.Contains(" " + p + " ", StringComparison.Ordinal)))
            return WorkRelevance.Personal;
        // Feeling phrases outrank work words, so "do you enjoy working with the sales team" is
        // Personal.
        if (HasWorkWords(text)) return WorkRelevance.Work;
        // Work words outrank personal ones, so "coffee with the client" is Work.
        if (lower.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(PersonalWords.Contains)
            || PersonalPhrases.Any(p => lower.Contains(" " + p + " ", StringComparison.Ordinal)))
        {
            return WorkRelevance.Personal;
        }
        return WorkRelevance.Unclear;
    }

    /// <remarks>
    /// With a lexicon, only technology words make a line Work and anything else is <b>Unclear</b>.
    /// <see langword="null"/> falls back to the lexical rules of <see cref="Classify(string)"/>.
    /// <paramref name="text"/> is the current-speaker text this runs on.
    /// </remarks>
    public static WorkRelevance Classify(string text, QuestionLexicon? language)
    {
        // Without a lexicon, both the word lists and the acronym rule of HasWorkWords apply.
        if (language is null) return Classify(text);
        // BusinessWords and the personal lists play no part here, so a line about a budget or a
        // weekend is Unclear unless it names a technology.
        if (!HasTechWords(text)) return WorkRelevance.Unclear;
        return WorkRelevance.Work;
    }

    /// <remarks>
    /// Whether the text names a technology: a glossary skip-blocker word, a glossary term, or an
    /// acronym-shaped token. <paramref name="text"/> is the current-speaker text this runs on.
    /// </remarks>
    internal static bool HasTechWords(string text)
    {
        // Tokens keep `&`, `-` and `/`, so joined forms stay whole.
        var tokens = Graphemes.Split(text.ToLowerInvariant(), static e =>
            !(Graphemes.IsLetter(e) || Graphemes.IsNumber(e)) &&
            e is not ("&" or "-" or "/"));

        // Skip-blocker words count on a single whole-token match.
        if (tokens.Any(TechGlossary.SkipBlockerWords.Contains))
            return true;

        // Multi-word terms and terms of five graphemes or more match on the padded token text.
        var padded = " " + string.Join(' ', tokens) + " ";
        // A single-word term of four graphemes or fewer never matches here, so it counts only if
        // it passes the acronym test below.
        if (TechGlossary.Terms.Any(t => (t.Contains(' ') || Graphemes.Count(t) >= 5)
            && padded.Contains(" " + t.ToLowerInvariant() + " ", StringComparison.Ordinal)))
        {
            return true;
        }

        // Tokens keep their original case and are split only on whitespace, since the acronym test
        // needs the capitals.
        return Graphemes.SplitWhitespace(text).Any(token =>
        {
            // Surrounding punctuation is dropped, so "(CRM)," tests as "CRM".
            var w = TrimNonLetterScalars(token);
            // Graphemes are counted rather than chars, so each combining sequence counts once.
            var glyphs = Graphemes.Count(w);
            // Two to six ASCII capitals that are not a common capitalised word read as an acronym.
            return glyphs is >= 2 and <= 6 && Graphemes.Of(w).All(static c => c is [>= 'A' and <= 'Z'])
                && !TechGlossary.CommonCaps.Contains(w);
        });
    }

    /// <remarks>
    /// Peels everything that is not a letter or mark off both ends of a token, scalar by scalar.
    /// </remarks>
    private static string TrimNonLetterScalars(string token)
    {
        // Runes keep surrogate pairs whole while trimming.
        var runes = token.EnumerateRunes().ToArray();
        int start = 0, end = runes.Length;
        while (start < end && !QuestionLexicon.IsLetterOrMark(runes[start])) start++;
        while (end > start && !QuestionLexicon.IsLetterOrMark(runes[end - 1])) end--;
        // A token with no letters or marks comes back empty and fails the two-to-six test.
        return string.Concat(runes[start..end].Select(static r => r.ToString()));
    }

    /// <summary>
    /// Unlike HasTechWords, the acronym test here takes any Unicode uppercase char and measures
    /// length in UTF-16 chars.
    /// </summary>
    public static bool HasWorkWords(string text)
    {
        // Separators are runs of anything but letters, digits, `&`, `/` and `-`, so "p&l" and
        // "go-to-market" stay one token and "q3," becomes "q3".
        var tokens = Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}&/-]+")
            .Where(w => w.Length > 0).ToArray();
        // A glossary term that blocks a named-skip answer is itself a question about work (`forecasting'),
        // so word presence alone is enough even when nothing else scores up.
        if (tokens.Any(w => BusinessWords.Contains(w) || TechGlossary.SkipBlockerWords.Contains(w))) return true;
        // Multi-word glossary terms match inside the text; single ones match on tokens.
        var padded = " " + string.Join(' ', tokens) + " ";
        if (TechGlossary.Terms.Any(t => padded.Contains(" " + t + " ", StringComparison.Ordinal))) return true;
        // An all-capital token of two to six letters that is not a common capitalised word reads as
        // an acronym (ORM, CRM, EHR).
        return Teleprompter.TeleprompterText.Words(text).Select(AnswerModes.TrimNonLetters)
            .Any(t => t is { Length: >= 2 and <= 6 } && t.All(char.IsUpper)
                && !TechGlossary.CommonCaps.Contains(t));
    }

}
