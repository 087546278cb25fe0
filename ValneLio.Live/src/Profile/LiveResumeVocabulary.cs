using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValneLio.Live.Profile;

/// <summary>The shared 'this is one of YOURS' resume vocabulary.</summary>
/// <remarks>
/// The terms that anchor a deep dive to your experience, the ambiguous ones that get a stricter boundary check, and the
/// subset that is only ever practice-identity. Loaded from an embedded resource; a missing/torn resource yields null.
/// </remarks>
sealed class LiveResumeVocabulary
{
    public sealed record Term(string Text, string Lower, bool Practice, bool Ambiguous, Regex Regex);
    public readonly record struct Hit(int Start, int End, string Term, bool Ambiguous, int Index);
    /// <summary>
    /// Load runs once, on the first Shared access. A missing resource or unparsable JSON leaves the
    /// cached value null for the whole process.
    /// </summary>
    static readonly System.Lazy<LiveResumeVocabulary> s_shared = new(Load);

    static LiveResumeVocabulary? Load()
    {
        using var stream = typeof(LiveResumeVocabulary).Assembly.GetManifestResourceStream("ValneLio.Live.Profile.LiveResumeVocabulary.json");
        if (stream == null) return null;
        try { return Parse(JsonDocument.Parse(stream).RootElement); }
        catch (JsonException) { return null; }
    }

    /// <summary>Reads one vocabulary object. Null when it is not an object or lacks one of its three blocks.</summary>
    public static LiveResumeVocabulary? Parse(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty("terms", out var termsEl)
            || !o.TryGetProperty("ambiguous", out var ambEl) || !o.TryGetProperty("caseSensitive", out var csEl)) return null;
        // Both sets compare ordinally, so membership is exact-case. A null entry becomes "".
        var ambiguous = ambEl.EnumerateArray().Select(e => e.GetString() ?? "").ToHashSet(StringComparer.Ordinal);
        var cased = csEl.EnumerateArray().Select(e => e.GetString() ?? "").ToHashSet(StringComparer.Ordinal);
        var terms = new List<Term>();
        foreach (var t in termsEl.EnumerateArray())
        {
            // a malformed (non-pair) entry is skipped, not fatal
            if (t.ValueKind != JsonValueKind.Array || t.GetArrayLength() != 2) continue;
            var term = t[0].GetString() ?? "";
            if (term.Length == 0) continue;
            // A term with Py.Len of at most 2 is handled like an ambiguous one: strict boundaries
            // on both sides and case-sensitive matching.
            bool amb = ambiguous.Contains(term), letters = Py.Len(term) <= 2;
            // Short terms also refuse a preceding '.', '+', '#', '/', '&' or '-', so they are not
            // found inside joined tokens.
            string lead = letters ? @"(?<![A-Za-z0-9_.+#/&-])" : @"(?<![A-Za-z0-9_])", tail;
            if (amb || letters)
            {
                // ambiguous or short: strict boundaries on both sides
                tail = (letters ? @"(?![A-Za-z0-9_+#.\-])" : @"(?![A-Za-z0-9_+#\-])");
                // An ambiguous longer term also refuses a preceding hyphen.
                if (!letters) lead = @"(?<![A-Za-z0-9_\-])";
            }
            else
            {
                // A term ending in a letter may carry a version suffix, so "Python" also matches
                // "Python3.11", and the hit spans the digits. A term not ending in '+' or '#' does
                // not match where one of those follows it.
                tail = "" + (char.IsLetter(term[term.Length - 1]) ? @"(?:\d+(?:\.\d+)*)?" : "")
                    + @"(?![A-Za-z0-9_])" + ("+#".Contains(term[term.Length - 1]) ? "" : @"(?![+#])");
            }
            // Only plain terms longer than 2 that are not listed in caseSensitive match
            // case-insensitively.
            bool ignoreCase = !amb && Py.Len(term) > 2 && !cased.Contains(term);
            var regex = new Regex(lead + Regex.Escape(term) + tail,
                RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));
            // Term.Ambiguous is true for short terms as well, unlike the Ambiguous set, which
            // holds only the listed ones.
            terms.Add(new Term(term, term.ToLowerInvariant(), t[1].GetString() == "practice", amb || !(Py.Len(term) > 2), regex));
        }
        return new LiveResumeVocabulary(terms, ambiguous);
    }

    public IReadOnlyList<Term> Terms { get; }
    public IReadOnlySet<string> LowerSet { get; }
    public IReadOnlySet<string> Ambiguous { get; }
    public IReadOnlySet<string> PracticeTerms { get; }

    public LiveResumeVocabulary(IReadOnlyList<Term> terms, IReadOnlySet<string> ambiguous)
    {
        Terms = terms;
        LowerSet = terms.Select(t => t.Lower).ToHashSet(StringComparer.Ordinal);
        Ambiguous = ambiguous;
        PracticeTerms = terms.Where(t => t.Practice).Select(t => t.Text).ToHashSet(StringComparer.Ordinal);
    }

    public static LiveResumeVocabulary Shared => s_shared.Value;

    /// <summary>Every vocabulary term in `line`. The overlap rule: earlier start wins, then the longer span.</summary>
    /// <remarks>An overlapping hit that runs further and is longer than the last kept one replaces it.</remarks>
    public List<Hit> Hits(string line)
    {
        // Lowering both sides makes this a cheap, case-blind pre-check. The regex, which may be
        // case-sensitive, decides the actual hits.
        var lower = line.ToLowerInvariant();
        var found = new List<Hit>();
        for (int i = 0; i < Terms.Count; i++)
        {
            var term = Terms[i];
            if (!lower.Contains(term.Lower, StringComparison.Ordinal)) continue;
            foreach (System.Text.RegularExpressions.Match m in term.Regex.Matches(line))
                found.Add(new Hit(m.Index, m.Index + m.Length, term.Text, term.Ambiguous, i));
        }
        // The sort orders by start ascending, then longer span, then longer term, then vocabulary
        // order, so ties resolve the same way on every run.
        found.Sort((a, b) => a.Start != b.Start ? a.Start.CompareTo(b.Start)
            : a.End - a.Start != b.End - b.Start ? (b.End - b.Start).CompareTo(a.End - a.Start)
            : Py.Len(a.Term) != Py.Len(b.Term) ? Py.Len(b.Term).CompareTo(Py.Len(a.Term))
            : a.Index.CompareTo(b.Index));
        var kept = new List<Hit>();
        // End is exclusive, so a hit starting exactly where the last one ended is kept. The value
        // -1 lets the first hit through.
        int end = -1;
        // For example, with [0,5) kept, [3,12) overlaps, ends later and spans 9 > 5, so it
        // replaces it and end becomes 12. A later [4,8) would be dropped.
        foreach (var h in found)
            if (h.Start >= end) { kept.Add(h); end = h.End; }
            else if (h.End > end && kept.Count > 0)
                if (h.End - h.Start> kept[kept.Count - 1].End - kept[kept.Count - 1].Start) { kept[kept.Count - 1] = h; end = h.End; }
        return kept;
    }
}
