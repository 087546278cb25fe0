using System.Globalization;
using System.Text.RegularExpressions;

namespace ValneLio.Live.Profile;

/// Person names for the meeting language-ID prior, pulled from text such as a pasted
/// job post or a contacts list.
public static class LiveRoleNames
{
    // A surname particle (van, von, de, da, ...) may sit between the capitalized words.
    // Capped at four words total.
    private const string Name = @"([A-Z][\p{L}'’\-]+(?:[ \t]+(?:(?:van|von|de|der|den|da|di|du|le|la)[ \t]+)*[A-Z][\p{L}'’\-]+){1,3})";

    // (?i:...) makes only the label case-insensitive; the name part keeps its capitalized shape.
    private static readonly Regex LabelRx = new(
        @"(?i:\b(?:recruiter|recruiting partner|talent partner|contact person|hiring manager|supervisors?|supervised by|advisor|adviser))[ \t]*[:\-–—,]?[ \t]*(?:(?:Prof|Dr|Mr|Mrs|Ms|Mx)\.?[ \t]+)?" + Name,
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Names after an honorific anywhere in the text, with or without a label; overlaps with
    /// LabelRx are removed by the dedupe in Add.
    /// </summary>
    private static readonly Regex TitleRx = new(
        @"\b(?:Prof|Dr|Mr|Mrs|Ms|Mx)\.?[ \t]+" + Name,
        RegexOptions.CultureInvariant);

    private static readonly char[] Punctuation =
    [
        '.', ',', ';', ':', '!', '?', '\'', '’', '"', '-',
        '(', ')'
    ];

    public static IReadOnlyList<string> PersonNames(string text)
    {
        var captured = new List<string>();
        // Group 1 is the Name capture in both patterns.
        foreach (var rx in new[] { LabelRx, TitleRx })
            foreach (Match m in rx.Matches(text))
                if (m.Groups[1].Success)
                    captured.Add(m.Groups[1].Value);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var output = new List<string>();
        foreach (var name in captured)
        {
            Add(name);
            // Each capitalized word of three or more letters is also kept on its own, so "Anna van
            // Berg" also yields "Anna" and "Berg" but not "van".
            foreach (var w in name.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
                if (w.Length >= 3 && char.IsUpper(w[0]))
                    Add(w);
        }
        // Longest first, with an ordinal tiebreak so the order is the same on every run.
        return output.OrderByDescending(s => s.Length).ThenBy(s => s, StringComparer.Ordinal).ToArray();
        void Add(string s)
        {
            var trimmed = s.Trim().Trim(Punctuation);
            // Dedupe ignores case and keeps the first spelling seen; entries under three text
            // elements are dropped.
            if (new StringInfo(trimmed).LengthInTextElements < 3 || !seen.Add(trimmed.ToLowerInvariant()))
                return;
            output.Add(trimmed);
        }
    }
}
