using System.Text;
using ValneLio.Live.Detection;

namespace ValneLio.Live.Teleprompter;

/// <summary>
/// Brings recognizer words and the operator's text to the same surface, by language.
/// </summary>
/// <remarks>
/// Tokens are folded (for German: umlauts and ß written out, number words to digits),
/// adjacent recognizer words are joined when the join is a vocabulary word or a near
/// match for one, a closed compound is split into the two words the text holds, and a
/// long unknown word is snapped to its single near match.
/// </remarks>
internal sealed class FollowNormalizer
{
    /// <summary>The fewest graphemes a joined word must have.</summary>
    public const int MinJoined = 6;

    /// <summary>The fewest graphemes a word must have to be snapped to a near match.</summary>
    public const int MinNear = 8;

    /// <summary>
    /// Instances come only from For, which refuses unspaced writing.
    /// </summary>
    private FollowNormalizer(string code) => Code = code;

    /// <summary>The language this normalizes, so the vocabulary can be folded the same way.</summary>
    public string Code { get; }

    /// <summary>The normalizer for an entry's language, or null when its writing is not spaced.</summary>
    public static FollowNormalizer? For(QuestionLexicon? lexicon)
        => lexicon is { Spaced: true } ? new(lexicon.Code) : null;

    /// <summary>
    /// Folds a token the way the vocabulary is folded; only German has folds. One token
    /// stays one token, so the arrays stay parallel.
    /// </summary>
    public string Fold(string t) => Code == "de" ? FoldGerman(t) : t;

    /// <summary>
    /// The non-German branch still copies, so the result never aliases the caller's list.
    /// </summary>
    public string[] Fold(IReadOnlyList<string> ts) => Code == "de" ? [.. ts.Select(FoldGerman)] : [.. ts];

    /// <summary>
    /// Writes out umlauts and ß, then turns a whole German number word into its digits.
    /// </summary>
    internal static string FoldGerman(string t)
    {
        // Allocates only when a lowercase umlaut or ß is present; uppercase umlauts are left as
        // they are.
        string folded = t.AsSpan().IndexOfAny("ßäöü") >= 0
            ? t.Replace("ß", "ss", StringComparison.Ordinal)
               .Replace("ä", "ae", StringComparison.Ordinal)
               .Replace("ö", "oe", StringComparison.Ordinal)
               .Replace("ü", "ue", StringComparison.Ordinal)
            : t;

        // Runs after the umlaut writings, so the number tables only need their folded forms.
        return GermanNumber(folded) is { } n ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : folded;
    }

    /// <summary>
    /// A whole German number written as one lowercase word, below a million, or null.
    /// </summary>
    internal static int? GermanNumber(string s)
    {
        // Anything with uppercase, digits or leftover non-ASCII is not a number. "elf" is the
        // shortest word that can pass.
        if (s.Length is < 3 or > 60 || !s.All(c => c is >= 'a' and <= 'z')) return null;

        // Takes the first "tausend". "zweitausendundfuenf" splits into "zwei" (2) and "undfuenf",
        // gives 5, and makes 2005.
        if (s.IndexOf("tausend", StringComparison.Ordinal) is var k && k >= 0)
        {
            string prefix = s[..k];
            string rest = s[(k + "tausend".Length)..];
            // thousands is at most 999, so the result stays below a million.
            var thousands = prefix.Length == 0 || prefix == "ein" ? 1 : GermanBelow1000(prefix);
            // Rejects both null and zero, such as "nulltausend".
            if (thousands is not ( >= 1)) return null;
            if (rest.Length == 0) return thousands.Value * 1000;

            if (rest.StartsWith("und", StringComparison.Ordinal)) rest = rest[3..];
            var under = GermanBelow1000(rest);
            if (under is null) return null;
            return thousands.Value * 1000 + under.Value;
        }

        return GermanBelow1000(s);
    }

    internal static int? GermanBelow1000(string s)
    {
        if (s.IndexOf("hundert", StringComparison.Ordinal) is var h && h >= 0)
        {
            string prefix = s[..h];
            string rest = s[(h + "hundert".Length)..];
            // Hundreds come only from the units, so "zehnhundert" is not a number.
            int? hundreds = prefix.Length == 0 || prefix == "ein"
                ? 1
                : GermanUnits.TryGetValue(prefix, out var u) ? u : null;
            if (hundreds is not ( >= 1)) return null;
            if (rest.Length == 0) return hundreds.Value * 100;
            if (rest.StartsWith("und", StringComparison.Ordinal)) rest = rest[3..];
            var under = GermanBelow100(rest);
            if (under is not ( >= 0)) return null;
            return hundreds.Value * 100 + under.Value;
        }

        return GermanBelow100(s);
    }

    internal static int? GermanBelow100(string s)
    {
        if (GermanUnits.TryGetValue(s, out var n) || GermanTeens.TryGetValue(s, out n) || GermanTens.TryGetValue(s, out n))
            return n;
        // "ein" alone is no number here; it only counts as the head of a compound ("einundzwanzig").
        if (s == "ein") return null;
        // "einundzwanzig" splits into "ein" (1) and "zwanzig" (20), giving 21. "siebenundneunzig"
        // gives 97.
        if (s.IndexOf("und", StringComparison.Ordinal) is var k && k >= 0)
        {
            string head = s[..k];
            int? unit = head == "ein" ? 1 : GermanUnits.TryGetValue(head, out var u) ? u : null;
            if (unit is >= 1 && GermanTens.TryGetValue(s[(k + "und".Length)..], out var t))
                return t + unit.Value;
        }
        return null;
    }

    /// <summary>
    /// Re-splits recognizer tokens against the vocabulary: joins adjacent tokens into a
    /// vocabulary word, splits a closed compound into its parts, and snaps an unknown
    /// long word to its single near match. Unknown tokens otherwise pass through.
    /// </summary>
    public string[] Resegment(IReadOnlyList<string> ts, Vocabulary v)
    {
        // Nothing to match against, so the tokens pass through as a copy.
        if (v.Words.Count == 0) return [.. ts];

        var result = new List<string>(ts.Count);
        int i = 0;
        while (i < ts.Count)
        {
            // A join is tried before the single token is looked up, so two known words can still
            // merge into a known compound.
            if (Join(ts, i, v) is { } joined)
            {
                result.Add(joined.Word);
                i += joined.Count;
                continue;
            }

            string t = ts[i];
            // Only unknown tokens are split or snapped. A vocabulary word is always kept as is.
            if (!v.Words.Contains(t))
            {
                if (v.Glued.TryGetValue(t, out var parts))
                {
                    result.AddRange(parts);
                    i++;
                    continue;
                }

                if (Near(t, v) is { } near)
                {
                    result.Add(near);
                    i++;
                    continue;
                }
            }

            result.Add(t);
            i++;
        }

        return [.. result];
    }

    /// <summary>
    /// Three, then two tokens at <paramref name="i"/> joined into one vocabulary word or
    /// its near match, unless the text itself holds them side by side.
    /// </summary>
    private static (string Word, int Count)? Join(IReadOnlyList<string> ts, int i, Vocabulary v)
    {
        // Triples before pairs, so the longest join wins.
        ReadOnlySpan<int> widths = [3, 2];
        foreach (int n in widths)
        {
            if (i + n > ts.Count) continue;

            var parts = new string[n];
            for (int j = 0; j < n; j++) parts[j] = ts[i + j];

            // Skips when the text itself holds these words side by side; joining them would lose a
            // match.
            if (!parts.All(p => Graphemes.Count(p) >= Vocabulary.MinPart && StartsWithLetter(p))
                || v.Adjacent.Contains(Vocabulary.Key(parts)))
                continue;

            string joined = string.Concat(parts);
            if (Graphemes.Count(joined) < MinJoined) continue;
            if (v.Words.Contains(joined)) return (joined, n);
            // A near match is used only if some part is unknown. Known words stay apart unless the
            // exact join is a word.
            if (!parts.All(v.Words.Contains) && Near(joined, v) is { } near) return (near, n);
        }

        return null;
    }

    /// <summary>The one vocabulary word similar to <paramref name="t"/>, or null when none or several are.</summary>
    private static string? Near(string t, Vocabulary v)
    {
        // Short words are too easily similar to several vocabulary words.
        if (Graphemes.Count(t) < MinNear || !StartsWithLetter(t)) return null;

        string? match = null;
        foreach (var w in v.Words)
        {
            if (Graphemes.Count(w) < MinJoined || !SpeechFollower.Similar(w, t)) continue;
            // A second match makes the result ambiguous, so nothing is snapped.
            if (match is not null) return null;
            match = w;
        }

        return match;
    }

    private static bool StartsWithLetter(string s) => s.Length > 0 && Rune.IsLetter(Rune.GetRuneAt(s, 0));

    internal static readonly IReadOnlyDictionary<string, int> GermanUnits =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["null"] = 0, ["eins"] = 1, ["zwei"] = 2, ["zwo"] = 2, ["drei"] = 3, ["vier"] = 4,
            ["fuenf"] = 5, ["sechs"] = 6, ["sieben"] = 7, ["acht"] = 8, ["neun"] = 9,
        };

    internal static readonly IReadOnlyDictionary<string, int> GermanTeens =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["zehn"] = 10, ["elf"] = 11, ["zwoelf"] = 12, ["dreizehn"] = 13, ["vierzehn"] = 14,
            ["fuenfzehn"] = 15, ["sechzehn"] = 16, ["siebzehn"] = 17, ["achtzehn"] = 18, ["neunzehn"] = 19,
        };

    internal static readonly IReadOnlyDictionary<string, int> GermanTens =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["zwanzig"] = 20, ["dreissig"] = 30, ["vierzig"] = 40, ["fuenfzig"] = 50,
            ["sechzig"] = 60, ["siebzig"] = 70, ["achtzig"] = 80, ["neunzig"] = 90,
        };

    /// <summary>
    /// What the target's phrases hold: their words, the adjacent pairs and triples, and
    /// two-word compounds written closed.
    /// </summary>
    internal sealed class Vocabulary
    {
        /// <summary>The fewest graphemes each part of a join or compound must have.</summary>
        public const int MinPart = 2;

        public HashSet<string> Words { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Two adjacent words keyed by their closed writing, holding the parts. A closed
        /// writing that is itself a word of the text is left out.
        /// </summary>
        public Dictionary<string, string[]> Glued { get; } = new(StringComparer.Ordinal);

        public HashSet<string> Adjacent { get; } = new(StringComparer.Ordinal);

        public Vocabulary(IEnumerable<IReadOnlyList<string>> phrases)
        {
            // Pairs and triples within one phrase, so none spans two lines.
            foreach (var ts in phrases)
            {
                Words.UnionWith(ts);
                for (int i = 0; i + 1 < ts.Count; i++)
                {
                    Adjacent.Add(Key([ts[i], ts[i + 1]]));
                    if (i + 2 < ts.Count) Adjacent.Add(Key([ts[i], ts[i + 1], ts[i + 2]]));

                    // Only where each part is long enough and starts with a letter; a later
                    // pair with the same closed writing replaces an earlier one.
                    if (Graphemes.Count(ts[i]) >= MinPart && Graphemes.Count(ts[i + 1]) >= MinPart
                        && StartsWithLetter(ts[i]) && StartsWithLetter(ts[i + 1]))
                    {
                        Glued[ts[i] + ts[i + 1]] = [ts[i], ts[i + 1]];
                    }
                }
            }

            // A closed writing that is itself in the text is never split.
            foreach (var w in Glued.Keys.Where(Words.Contains).ToList()) Glued.Remove(w);
        }

        /// <summary>
        /// Must match the keys built in the constructor; Join looks them up with the same function.
        /// </summary>
        internal static string Key(IEnumerable<string> parts) => string.Join('\u0001', parts);

        public static Vocabulary Empty { get; } = new([]);
    }
}
