/*
 * Turns final transcript segments into recap topics by recording a timestamp each time a glossary
 * phrase or a tech-looking token (CamelCase, short all-caps acronym, dotted name) appears. Ingest
 * picks one of two tokenizers: a simple one built on TeleprompterText.Words, or, when Unicode is
 * set, a grapheme path that also pulls Latin and katakana runs out of CJK text. Both paths feed
 * Add, which appends to the per-topic timestamp lists in _mentions. TopTopics ranks those lists by
 * a half-life decayed sum, and Prune drops timestamps older than a cutoff.
 */
namespace ValneLio.Live.Transcript;

using System.Globalization;
using System.Text;

using ValneLio.Live.Teleprompter;

/// <summary>
/// Layer 4: running-session topic tracker for the recap (REQ-15).
/// Glossary phrase matching + case heuristics deliberately: no word censor list.
/// </summary>
public sealed class TopicTracker
{
    /// <summary>
    /// Topic to mention times in nanoseconds, appended in call order. Keys are case-sensitive, so
    /// "LangChain" and "Langchain" are separate topics, while glossary hits are always stored
    /// lowercased.
    /// </summary>
    private readonly Dictionary<string, List<ulong>> _mentions = new(StringComparer.Ordinal);
    private readonly HashSet<string> _glossary;
    private readonly int _maxWords;
    private readonly double _halfLifeSeconds;

    /// <summary>
    /// True: grapheme-based tokenizing with CJK runs split into Latin and katakana parts.
    /// </summary>
    public bool Unicode { get; }

    public TopicTracker(
        IEnumerable<string>? glossary = null,
        double halfLifeSeconds = 300.0,
        bool unicode = false)
    {
        Unicode = unicode;
        if (double.IsNaN(halfLifeSeconds) || double.IsPositiveInfinity(halfLifeSeconds) || halfLifeSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(halfLifeSeconds));
        }

        // Lowercased once here so ingest can match lowercased n-grams with ordinal lookups;
        // entries differing only in case collapse into one.
        _glossary = (glossary ?? TechGlossary.Terms)
            .Select(s => s.ToLowerInvariant())
            .ToHashSet(StringComparer.Ordinal);
        // Longest glossary entry in words, which bounds the n-gram length tried during ingest;
        // with the default list this is 2, and an empty glossary falls back to 1.
        _maxWords = _glossary.Select(s => s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length).DefaultIfEmpty(1).Max();
        _halfLifeSeconds = halfLifeSeconds;
    }

    private enum RunKind
    {
        Latin,
        Katakana,
        Other,
    }

    /// <summary>
    /// Number of distinct topics with at least one retained mention, since Prune removes emptied
    /// keys.
    /// </summary>
    public int Count => _mentions.Count;

    public void Clear() => _mentions.Clear();

    /// <param name="atNs">Samples-based monotonic time of the final transcript.</param>
    public void Ingest(string finalText, ulong atNs)
    {
        if (Unicode)
        {
            IngestUnicode(finalText, atNs);
            return;
        }

        var tokens = TeleprompterText.Words(finalText)
            .Select(t => t.Trim(".,;:!?\"'()[]".ToCharArray()))
            .Where(t => t.Length > 0)
            .ToArray();
        var lower = tokens.Select(t => t.ToLowerInvariant()).ToArray();
        // Longest phrases are tried first, but shorter matches are still added, so "azure
        // functions" records both "azure functions" and "azure".
        for (int len = Math.Min(_maxWords, tokens.Length); len >= 1; len--)
        {
            for (int i = 0; i + len <= tokens.Length; i++)
            {
                var phrase = string.Join(' ', lower, i, len);
                if (_glossary.Contains(phrase))
                {
                    Add(phrase, atNs);
                }
            }
        }

        // Glossary terms are skipped because the phrase loop already counted them. The heuristics
        // use the original casing, and && binds tighter than ||, so the dot test needs a leading
        // letter only for dotted tokens.
        foreach (var tok in tokens.Where(t => t.Length >= 2 && !_glossary.Contains(t.ToLowerInvariant())))
        {
            bool capRun = tok.Skip(1).Any(char.IsUpper) && tok.Any(char.IsLower);
            bool acronym = tok.Length <= 6 && tok.All(char.IsUpper);
            if (capRun || acronym || tok.Contains('.') && char.IsLetter(tok[0]))
            {
                Add(tok, atNs);
            }
        }
    }

    /// <summary>Drops mentions older than <paramref name="maxAgeNs"/>.</summary>
    public void Prune(ulong nowNs, ulong maxAgeNs = 600_000_000_000UL)
    {
        // With nowNs at or below maxAgeNs the cutoff would be zero or underflow, and no mention
        // can be older than that.
        if (nowNs <= maxAgeNs)
        {
            return;
        }

        ulong cutoff = nowNs - maxAgeNs;
        // Keys are copied first because removing an entry while enumerating the dictionary would
        // throw.
        foreach (var key in _mentions.Keys.ToArray())
        {
            // Strictly older than the cutoff: with now 700 s and the default 600 s age, the cutoff
            // is 100 s, a mention at 99 s goes and one at 100 s stays.
            _mentions[key].RemoveAll(t => t < cutoff);
            if (_mentions[key].Count == 0)
            {
                _mentions.Remove(key);
            }
        }
    }

    /// <summary>
    /// Topics ordered by recency-weighted mention score (half-life decay), ties by name.
    /// </summary>
    public IReadOnlyList<string> TopTopics(ulong nowNs, int limit = 15)
    {
        if (limit < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        // Each mention contributes 0.5 raised to age over half-life; with a 300 s half-life, two
        // fresh mentions and one 600 s old score 1 + 1 + 0.25 = 2.25. Math.Min clamps future
        // timestamps to age zero so the unsigned subtraction cannot wrap.
        return _mentions
            .Select(p => (Topic: p.Key, Score: p.Value.Sum(t =>
                Math.Pow(0.5, (nowNs - Math.Min(t, nowNs)) / 1e9 / _halfLifeSeconds))))
            .OrderByDescending(p => p.Score)
            .ThenBy(p => p.Topic, StringComparer.Ordinal)
            .Take(limit)
            .Select(p => p.Topic)
            .ToArray();
    }

    private static bool IsEdgePunctuation(Rune u)
    {
        // '#' stays part of the token (C#, F#).
        return u.Value is not '#' &&
            Rune.GetUnicodeCategory(u) is
                UnicodeCategory.OpenPunctuation or UnicodeCategory.ClosePunctuation
                or UnicodeCategory.InitialQuotePunctuation or UnicodeCategory.FinalQuotePunctuation
                or UnicodeCategory.OtherPunctuation or UnicodeCategory.ConnectorPunctuation or UnicodeCategory.DashPunctuation;
    }

    private static bool IsCjk(Rune u) => u.Value is
        (>= 0x1100 and <= 0x11FF)       // Hangul Jamo
        or (>= 0x3000 and <= 0x303F)    // CJK symbols and punctuation
        or (>= 0x3040 and <= 0x309F)    // Hiragana
        or (>= 0x30A0 and <= 0x30FF)    // Katakana
        or (>= 0x3130 and <= 0x318F)    // Hangul compatibility Jamo
        or (>= 0x31F0 and <= 0x31FF)    // Katakana phonetic extensions
        or (>= 0x3400 and <= 0x4DBF)    // CJK extension A
        or (>= 0x4E00 and <= 0x9FFF)    // CJK unified ideographs
        or (>= 0xAC00 and <= 0xD7AF)    // Hangul syllables
        or (>= 0xF900 and <= 0xFAFF)    // CJK compatibility ideographs
        or (>= 0xFF00 and <= 0xFF0F)    // full-width punctuation
        or (>= 0xFF1A and <= 0xFF20)    // full-width punctuation
        or (>= 0xFF66 and <= 0xFF9F)    // half-width katakana
        or (>= 0x20000 and <= 0x2FFFF); // CJK extensions B+

    private static bool IsKatakana(Rune u) => u.Value is
        (>= 0x30A1 and <= 0x30FA)
        or 0x30FC
        or (>= 0x31F0 and <= 0x31FF)
        or (>= 0xFF66 and <= 0xFF9F);

    private static bool IsLatin(Rune u)
    {
        if (u.IsAscii)
        {
            return Rune.IsLetterOrDigit(u);
        }

        // Non-ASCII letters count only within U+00C0 to U+024F, the Latin-1 Supplement through
        // Latin Extended-B blocks.
        return u.Value >= 0xC0 && u.Value <= 0x24F && Rune.IsLetter(u);
    }

    /// <summary>
    /// Splits a CJK token into its Latin runs (at least two letters) and its
    /// katakana runs (at least two characters, not only prolonged-sound marks).
    /// </summary>
    private static (List<string> Latin, List<string> Katakana) CjkRuns(string token)
    {
        var latin = new List<string>();
        var kata = new List<string>();
        var current = new List<Rune>();
        var kind = RunKind.Other;

        // Emits the pending run if it qualifies and always empties the buffer; it reads kind, so
        // it must run before kind changes.
        void Flush()
        {
            switch (kind)
            {
                case RunKind.Latin:
                    // Continuation characters are trimmed from both ends, so a run needs two
                    // letters after trimming.
                    string run = string.Concat(current.Select(r => r.ToString())).Trim('.', '+', '-');
                    if (run.EnumerateRunes().Count(Rune.IsLetter) >= 2)
                    {
                        latin.Add(run);
                    }

                    break;
                case RunKind.Katakana:
                    // Runs of only U+30FC, the prolonged sound mark, carry no word and are
                    // dropped.
                    if (current.Count >= 2 && current.Any(r => r.Value != 0x30FC))
                    {
                        kata.Add(string.Concat(current.Select(r => r.ToString())));
                    }

                    break;
            }

            current.Clear();
        }

        foreach (Rune r in token.EnumerateRunes())
        {
            // Inside a Latin run, '#', '+', '-' and '.' continue it (C#, C++, node.js).
            bool latinLike = IsLatin(r) || kind == RunKind.Latin && r.Value is '#' or '+' or '-' or '.';
            // Runes of any other kind end the current run and are discarded; for example
            // "Pythonで機械学習" yields the Latin run "Python" and nothing else.
            var next = latinLike ? RunKind.Latin : IsKatakana(r) ? RunKind.Katakana : RunKind.Other;
            if (next != kind)
            {
                Flush();
                kind = next;
            }

            if (next != RunKind.Other)
            {
                current.Add(r);
            }
        }

        // Flushes a run that reaches the end of the token.
        Flush();
        return (latin, kata);
    }

    private static bool IsDottedName(string token)
    {
        string[] graphemes = Graphemes.Of(token);
        if (graphemes.Length == 0 || !Graphemes.IsLetter(graphemes[0]))
        {
            return false;
        }

        int lastDot = Array.LastIndexOf(graphemes, ".");
        // Needs at least two letters after the last dot: "node.js" passes, "v1.0" and "e.g" do
        // not.
        return lastDot >= 0 && graphemes.Skip(lastDot + 1).Count(Graphemes.IsLetter) >= 2;
    }

    private static string TrimEdgePunctuation(string token)
    {
        Rune[] runes = token.EnumerateRunes().ToArray();
        int start = 0;
        int end = runes.Length;
        while (start < end && IsEdgePunctuation(runes[start]))
        {
            start++;
        }

        while (end > start && IsEdgePunctuation(runes[end - 1]))
        {
            end--;
        }

        // Returns an empty string when every rune is punctuation, which the caller skips.
        return string.Concat(runes[start..end].Select(r => r.ToString()));
    }

    private void IngestUnicode(string finalText, ulong atNs)
    {
        var candidates = new List<(string Text, bool FromCjk)>();
        var topics = new List<string>();
        foreach (string raw in Graphemes.SplitWhitespace(finalText))
        {
            string tok = TrimEdgePunctuation(raw);
            if (tok.Length == 0)
            {
                continue;
            }

            // Katakana runs become topics directly, with no glossary or casing test; Latin runs
            // from the same token are flagged so the casing checks below are waived for them.
            if (tok.EnumerateRunes().Any(IsCjk))
            {
                var (latin, kata) = CjkRuns(tok);
                candidates.AddRange(latin.Select(t => (t, true)));
                topics.AddRange(kata);
            }
            else
            {
                candidates.Add((tok, false));
            }
        }

        string[] lower = candidates.Select(t => t.Text.ToLowerInvariant()).ToArray();
        // Phrases span adjacent candidates, including Latin runs cut from CJK tokens; lengths
        // above the candidate count are skipped.
        for (int len = _maxWords; len >= 1; len--)
        {
            if (lower.Length < len)
            {
                continue;
            }

            for (int i = 0; i + len <= lower.Length; i++)
            {
                var phrase = string.Join(' ', lower, i, len);
                if (_glossary.Contains(phrase))
                {
                    topics.Add(phrase);
                }
            }
        }

        foreach (var (text, fromCjk) in candidates)
        {
            // Glossary terms were counted by the phrase loop, and single-grapheme tokens are never
            // topics.
            if (_glossary.Contains(text.ToLowerInvariant()) || Graphemes.Count(text) < 2)
            {
                continue;
            }

            if (fromCjk)
            {
                topics.Add(text);
                continue;
            }

            string[] g = Graphemes.Of(text);
            // Stricter than the ASCII path: a CamelCase token must consist only of letters and
            // numbers, and an acronym may not contain digits.
            bool capRun = g.All(c => Graphemes.IsLetter(c) || Graphemes.IsNumber(c))
                && g.Skip(1).Any(Graphemes.IsUpper)
                && g.Any(Graphemes.IsLower);
            bool acronym = g.Length <= 6 && g.All(c => Graphemes.IsLetter(c) && Graphemes.IsUpper(c));
            if (capRun || acronym || IsDottedName(text))
            {
                topics.Add(text);
            }
        }

        foreach (string topic in topics)
        {
            // All topics found in one segment share the same timestamp.
            Add(topic, atNs);
        }
    }

    private void Add(string topic, ulong atNs)
    {
        if (!_mentions.TryGetValue(topic, out var times))
        {
            times = _mentions[topic] = new List<ulong>();
        }

        // A topic repeated within one segment gets one entry per occurrence and scores higher.
        times.Add(atNs);
    }
}
