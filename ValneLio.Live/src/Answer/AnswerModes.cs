using System.Linq;
using System.Text.RegularExpressions;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Answer;

/// <summary>
/// The wire vocabulary for the modes. "technical" / "business" is what the sidecar expects in
/// `--mode` and that persisted session notes are keyed by; an unknown string parses to null.
/// </summary>
public static class AnswerModes
{
    /// <summary>
    /// The split in Recommend keeps '&amp;' and '-' inside words, so "p&amp;l" and "go-to-market"
    /// arrive as single entries and can match here.
    /// </summary>
    internal static readonly HashSet<string> BusinessWords = new()
    { // stay lowercase — compared against an already-lowercased word list
        "sales", "revenue", "customer", "customers", "client", "clients", "account", "accounts",
        "marketing", "brand", "budget", "budgets", "p&l", "pricing", "growth",
        "strategy", "stakeholder", "stakeholders", "partnership", "partnerships",
        "negotiation", "negotiated", "contract", "contracts", "procurement",
        "finance", "financial", "forecast", "forecasting",
        "hiring", "recruiting", "recruitment", "hr", "people", "operations",
        "roadmap", "product", "launch", "go-to-market", "gtm",
        "campaign", "campaigns", "kpi", "kpis", "okr", "okrs", "quota", "pipeline",
        "deal", "deals", "retention", "churn", "margin", "profit", "compliance", "legal",
        "consulting", "management", "manager", "director", "executive", "vp", "head",
        "board", "investor", "investors", "vendor", "vendors", "supplier", "suppliers",
        "team", "teams", "training", "coaching", "presentation", "workshop",
    };

    /// <summary>
    /// Any other value, such as an integer cast to the enum, throws instead of producing a wire
    /// name.
    /// </summary>
    public static string WireName(this AnswerMode mode) => mode switch
    {
        AnswerMode.Technical => "technical",
        AnswerMode.Business => "business",
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>
    /// Null gives null, and case and surrounding whitespace are ignored, so " Technical " parses.
    /// </summary>
    public static AnswerMode? Parse(string? text) =>
        text?.ToLowerInvariant().Trim() switch
        {
            "technical" => AnswerMode.Technical,
            "business" => AnswerMode.Business,
            _ => null,
        };

    /// <summary>
    /// Recognises a question's mode without being told, or null when the question does not
    /// clearly belong to either skill. Called per ask (MD-8): a session that drifts
    /// from sales interview into an architecture spec follows the question rather than keeping
    /// the stale launch flag. Conservative by construction — anything it cannot place returns
    /// null so the momentum mode holds (which is exactly what the pre-detection code did for
    /// every question, so null never regresses).
    /// </summary>
    public static AnswerMode? Recommend(string text)
    {
        // Word split rather than EndsWith per blocker: "I work for sales." or "early days,
        // growth." must not read as a question extension.
        var words = Regex.Split(text.ToLowerInvariant(), @"[^\p{L}&-]+")
            .Where(w => w.Length > 0)
            .ToArray();
        // Digits count as separators, so text made only of digits or punctuation yields no words.
        if (words.Length == 0)
            return null;

        var technicalHits = words.Count(w =>
            TechGlossary.SkipBlockerWords.Contains(w) || TechGlossary.Terms.Contains(w));
        // Acronyms must arrive CAPITALISED as acronyms: "ci/cd" lower-cased is not a question
        // mark, but a spoken "SQL" / "API" is unambiguous (T-5, T-6).
        technicalHits += text.Split(' ').Count(t =>
        {
            // Tokens are split on spaces and punctuation is stripped, so "SQL?" still counts.
            var letters = t.Where(char.IsLetter).ToArray();
            // Two to six letters keeps a lone "I" or "A" out, but "OK" or any short shouted word
            // still counts.
            return letters.Length is >= 2 and <= 6 && letters.All(char.IsUpper);
        });

        var businessHits = words.Count(BusinessWords.Contains);

        if (technicalHits == 0 && businessHits == 0)
            return null;
        // A tie goes to Technical, so one hit on each side gives Technical.
        return technicalHits >= businessHits ? AnswerMode.Technical : AnswerMode.Business;
    }

    internal static string TrimNonLetters(string text)
    {
        var start = 0;
        var end = text.Length;
        // Inner punctuation survives, so "(p&l)." becomes "p&l". Input with no letters returns an
        // empty string.
        while (start < end && !char.IsLetter(text[start]))
            start++;
        while (end > start && !char.IsLetter(text[end - 1]))
            end--;
        return text[start..end];
    }
}
