using ValneLio.Live.Config;

namespace ValneLio.Live.Answer;

/// <summary>
/// The captured screen context: the screen-detail block plus prepared explanations of it, so a
/// repeated question is answered from what is already in hand. Also carries the answer language the
/// context was captured in (<see cref="Language"/>).
/// </summary>
/// <param name="Block">The captured screen-detail block.</param>
/// <param name="WalkthroughAnswer">The prepared walk-through explanation of <see cref="Block"/>,
/// returned for questions classified as a walk-through; null when none was prepared.</param>
/// <param name="ComplexityAnswer">The prepared complexity/efficiency analysis, returned for questions
/// classified as about complexity; null when none was prepared.</param>
/// <param name="Language">The answer language when the screen was captured: <see langword="null"/>
/// for English, the language id otherwise.</param>
public sealed record CaptureContext(
    string Block,
    string? WalkthroughAnswer = null,
    string? ComplexityAnswer = null,
    string? Language = null)
{
    /// <summary>
    /// The prepared explanation for a question classified with the English rule.
    /// </summary>
    public string? PreparedAnswer(string? question)
    {
        // Skips classifying the question when there is nothing prepared to return.
        if (WalkthroughAnswer is null && ComplexityAnswer is null)
        {
            return null;
        }
        return CaptureQuestionRule.Classify(question) switch
        {
            CaptureQuestionKind.Walkthrough => WalkthroughAnswer,
            CaptureQuestionKind.Complexity => ComplexityAnswer,
            _ => null,
        };
    }

    /// <summary>
    /// The prepared explanation for <paramref name="question"/> in <paramref name="replyLanguage"/>:
    /// the stored language must match the reply language; English replies use the English
    /// classifier, others classify under the reply language.
    /// </summary>
    /// <param name="question">The typed question.</param>
    /// <param name="replyLanguage">The reply language (<see langword="null"/> = English).</param>
    public string? PreparedAnswer(string? question, string? replyLanguage)
    {
        // A context captured in another language never answers. Both sides go through the same
        // mapping, so two ids that Resolve cannot map both become null and count as the same.
        if (!SameLanguage(Language, replyLanguage))
        {
            return null;
        }
        // English replies take the one-argument overload, which does its own empty check.
        if (LiveLanguages.IsEnglish(replyLanguage))
        {
            return PreparedAnswer(question);
        }
        if (WalkthroughAnswer is null && ComplexityAnswer is null)
        {
            return null;
        }
        return CaptureQuestionRule.Classify(question, replyLanguage) switch
        {
            CaptureQuestionKind.Walkthrough => WalkthroughAnswer,
            CaptureQuestionKind.Complexity => ComplexityAnswer,
            _ => null,
        };
    }

    /// <summary>Same-language test on two reply-language locales (null = English).</summary>
    internal static bool SameLanguage(string? a, string? b)
        => (LiveLanguages.IsEnglish(a) ? "en" : LiveLanguages.Resolve(a)?.Id)
            == (LiveLanguages.IsEnglish(b) ? "en" : LiveLanguages.Resolve(b)?.Id);

    /// <summary>The text before the translation marker, trimmed; the whole text when there is no
    /// marker.</summary>
    public static string WithoutTranslation(string text)
    {
        // Ordinal search matches the marker character for character, whatever the current culture.
        var marker = text.IndexOf("===TRANSLATION===", StringComparison.Ordinal);
        return marker >= 0 ? text[..marker].Trim() : text;
    }

    /// <summary>The card text for an answer with an optional translation: the answer's card text,
    /// then — when a translation exists — the translation marker with the translation's
    /// <c>Summary</c> and <c>Details</c>, each cut by its own lead cap.</summary>
    public static string CardText(string text, string? translation)
    {
        var card = CardText(text, DefaultLeadMaxChars);
        var translated = translation?.Trim();
        // No translation block is added to an empty answer card, so a translation never stands
        // alone.
        if (string.IsNullOrEmpty(translated) || card.Length == 0)
        {
            return card;
        }
        // The translation gets its own lead and divider. The part before the first divider is the
        // Summary and the rest is joined as Details.
        var twoNotes = CardText(translated, DefaultLeadMaxChars).Split("\n---\n");
        var block = "\n===TRANSLATION===\nSummary: " + twoNotes[0];
        if (twoNotes.Length > 1)
        {
            block += "\nDetails: " + string.Join("\n", twoNotes.Skip(1));
        }
        return card + block;
    }

    /// <summary>Lead-cap default, in text elements.</summary>
    public const int DefaultLeadMaxChars = 240;

    /// <summary>
    /// The card text for an answer: a lead (up to the first line break, or the first sentence
    /// ending in <c>.</c>/<c>!</c>/<c>?</c> followed by a space, line break or the end) that fits
    /// <paramref name="leadMaxChars"/>, then — when more text follows — a divider and the rest.
    /// </summary>
    public static string CardText(string text, int leadMaxChars = DefaultLeadMaxChars)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return trimmed;
        }
        int? cut = null;
        // Scans for the first cut: a line break cuts before itself, and a sentence end cuts after
        // the mark. "Sorted once. Then scanned." cuts at 12, giving "Sorted once." then "Then
        // scanned.".
        for (var i = 0; i < trimmed.Length; i++)
        {
            var ch = trimmed[i];
            if (ch == '\n')
            {
                cut = i;
                break;
            }
            // A mark followed by another character, as in "3.5", does not end the lead.
            if (ch is '.' or '!' or '?' &&
                (i + 1 == trimmed.Length || trimmed[i + 1] is '\n' or ' '))
            {
                cut = i + 1;
                break;
            }
        }
        // Counting text elements lets an emoji or a combining sequence count as one toward the
        // cap.
        if (cut is { } c && new System.Globalization.StringInfo(trimmed[..c]).LengthInTextElements <= leadMaxChars)
        {
            var lead = trimmed[..c].Trim();
            // Trim drops the line break left at the start of the rest by a line-break cut.
            var rest = trimmed[c..].Trim();
            return rest.Length != 0 ? lead + "\n---\n" + rest : lead;
        }
        // No lead short enough: the card shows the whole trimmed answer, without a divider.
        return trimmed;
    }

    /// <summary>
    /// Shows only which answers exist, never the block or the answer text.
    /// </summary>
    public override string ToString()
        => $"CaptureContext {{ Walkthrough = {WalkthroughAnswer is not null}, Complexity = {ComplexityAnswer is not null}, English = {Language is null} }}";
}
