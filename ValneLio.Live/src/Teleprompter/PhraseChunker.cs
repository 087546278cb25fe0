using ValneLio.Live.Config;
using ValneLio.Live.Detection;

namespace ValneLio.Live.Teleprompter;

public sealed record PhraseSize(int Min, int Max)
{
    public static PhraseSize Short { get; } = new(3, 5);
    public static PhraseSize Normal { get; } = new(4, 7);
    public static PhraseSize Long { get; } = new(6, 9);
}

/// A deliverable idea: a few words along one of the script's breaks. <c>EndsSentence</c> means a period
/// lands on its last word.
/// Tokens are loan-matched against the session language's lexicon when one is attached — the loan
/// rides on the phrase, never a global (see <see cref="Language"/>).
public sealed record Phrase(IReadOnlyList<string> Words, bool EndsSentence, PhrasePart Part, int FirstWord)
{
    string[]? _tokens;
    int[]? _tokenWords;
    /// ISO language tag this phrase was chunked under — the lexicon scope of its tokens. Setting it
    /// clears the cached tokens; null uses the standard rules.
    public string? Language { get => _language; init { _language = value; _tokens = null; _tokenWords = null; } }
    readonly string? _language;
    QuestionLexicon? Lexicon => Language is null ? null : QuestionLexicon.ForLocale(Language);
    public string Text => TeleprompterText.JoinWords(Words);

    public IReadOnlyList<string> Tokens => _tokens ??= TeleprompterText.MatchTokens(Text, Lexicon);

    /// Phrase index of each token.
    public IReadOnlyList<int> TokenWords => _tokenWords ??= TokenWordsOf(Lexicon);

    int[] TokenWordsOf(QuestionLexicon? lexicon) =>
        Words.SelectMany((w, i) => Enumerable.Repeat(i, TeleprompterText.MatchTokens(w, lexicon).Length)).ToArray();

    /// <summary>
    /// Words are compared by content rather than by list reference, and cached tokens are ignored.
    /// The hash uses only Words.Count, so equal phrases hash alike.
    /// </summary>
    public bool Equals(Phrase? other) =>
        other is not null && EndsSentence == other.EndsSentence && Part == other.Part && FirstWord == other.FirstWord
        && Language == other.Language && Words.SequenceEqual(other.Words);

    public override int GetHashCode() => HashCode.Combine(EndsSentence, Part, FirstWord, Words.Count);

    public override string ToString() => $"Phrase {{ Words = {Words.Count}, Part = {Part}, FirstWord = {FirstWord} }}";
}

/// Breaks the word stream at the speaker's own pauses:
///   1. pause (sentence end, clause break, dash) → after at least <see cref="PhraseSize.Min"/> words
///   2. hard break                               → always
///   3. no pause at all                          → past <see cref="PhraseSize.Max"/> words, on a safe word
/// Never paused after determiners, prepositions or conjunctions, nor before "us"/"it" and similar,
/// nor inside code spans.
public static class PhraseChunker
{
    internal static readonly HashSet<string> Keywords =
        ["and", "but", "or", "so", "because", "since", "although", "though", "while", "that", "whereas", "which", "who", "where", "when", "if", "unless", "until", "then", "yet", "plus", "instead"];
    internal static readonly HashSet<string> Prepositions =
        ["to", "for", "with", "in", "on", "at", "from", "by", "into", "through", "over", "without", "about"];
    internal static readonly HashSet<string> Dangling =
        ["a", "an", "the", "this", "that", "these", "those", "my", "our", "your", "their", "its", "his", "her", "some", "any", "each", "every", "no", "of", "to", "for", "with", "in", "on", "at", "from", "by", "into", "over", "through", "without", "about", "and", "or", "but", "so", "because", "which", "while", "where", "when", "if", "as", "than", "who", "whereas", "unless", "until", "yet", "plus", "since"];
    internal static readonly HashSet<string> BindsBack = ["us", "it", "them", "me", "him", "too", "than"];
    // Partitives bind to the word after them ("most of the hour", "some of us") — splitting between
    // the two reads as amputated instead of paused.
    internal static readonly HashSet<string> Quantifiers =
        ["most", "some", "all", "many", "much", "one", "each", "none", "any", "part", "few", "both", "several", "lot", "rest", "half"];
    internal static readonly HashSet<string> Determiners = ["a", "an", "the", "this", "these", "those", "my", "our", "your", "their", "its"];
    internal static readonly HashSet<string> Abbreviations = ["e.g.", "i.e.", "vs.", "etc.", "mr.", "mrs.", "ms.", "dr.", "approx.", "a.k.a.", "e.g.,", "i.e.,"];
    static readonly HashSet<string> NoWords = [];

    static readonly char[] Closers = ['"', '\'', ')', ']', '}', '”', '’', '»', '*', '`', '_'];

    /// <summary>
    /// Closing quotes, brackets and emphasis marks are trimmed, so '"stop."' still ends on a
    /// period.
    /// </summary>
    internal static string Core(string w) => w.Trim(Closers);

    internal static bool IsSentenceEnd(string w)
    {
        string c = Core(w);
        return c.Length > 0 && (".!?…".Contains(c[^1]) || "。！？".Contains(c[^1])) && !Abbreviations.Contains(c.ToLowerInvariant());
    }

    /// The pause a word ends on: dash, sentence end, clause break or none.
    public static PhrasePause Pause(string w)
    {
        string c = Core(w);
        if (c.EndsWith('—') || c.EndsWith('–')) return PhrasePause.Dash;
        if (c.Length == 0) return PhrasePause.None;
        // "e.g.," gives a clause pause, while a bare "e.g." gives no pause at all.
        if (Abbreviations.Contains(c.ToLowerInvariant()))
            return c.EndsWith(',') ? PhrasePause.Clause : PhrasePause.None;
        // A colon pauses like a sentence end, but IsSentenceEnd does not treat it as one, so the
        // phrase gets EndsSentence false.
        return ".!?…:".Contains(c[^1]) || "。！？：".Contains(c[^1]) ? PhrasePause.Sentence
            : ",;".Contains(c[^1]) || "、，；".Contains(c[^1]) ? PhrasePause.Clause
            : PhrasePause.None;
    }

    /// The pause at the phrase's last word.
    public static PhrasePause Pause(Phrase p) => p.Words.Count is 0 ? PhrasePause.None : Pause(p.Words[^1]);

    /// Lowercase, surrounding punctuation removed ('word' from '"Word.') — for word-list lookups.
    internal static string Bare(string w)
    {
        string s = w.ToLowerInvariant();
        int a = 0, b = s.Length;
        while (a < b && char.IsPunctuation(s[a])) a++;
        while (b > a && char.IsPunctuation(s[b - 1])) b--;
        return s[a..b];
    }
    static int Ticks(string w) => w.Count(c => c == '`');

    /// A list item marker: "1." "2)" "-" "•".
    internal static bool LooksLikeListMarker(string w) =>
        w is "-" or "•" or "*" or "·"
        || (w.Length is >= 2 and <= 3 && (w[^1] is ')' or '.') && w[..^1].All(char.IsAsciiDigit));

    /// A word that ends on any pause: sentence end, clause break or dash.
    internal static bool IsSeparator(string w) => Pause(w) is not PhrasePause.None;

    /// <summary>
    /// Counts the characters plus one space between words: ["ab", "cde"] gives 6.
    /// </summary>
    static int Chars(IReadOnlyList<string> ws) => ws.Sum(w => w.Length) + Math.Max(0, ws.Count - 1);
    /// <summary>
    /// Normal allows 63 characters, Short 45 and Long 81.
    /// </summary>
    static int CharBudget(PhraseSize size) => size.Max * 9;

    /// Everything spoken since the last chunk, broken down. <paramref name="final"/> flushes to the end of the line.
    /// <paramref name="hardBreaks"/> are positions that must end a phrase (blank lines inside code fences).
    public static IReadOnlyList<Phrase> Chunk(IReadOnlyList<string> words, int from, PhrasePart part, PhraseSize size,
        bool final, IReadOnlySet<int>? hardBreaks, string? language)
    {
        bool english = LiveLanguages.IsEnglish(language);
        var phrases = Chunk(words, from, part, size, final, hardBreaks, english);
        // English phrases keep Language null and so use the standard token rules.
        return english ? phrases : [.. phrases.Select(p => p with { Language = language })];
    }

    public static IReadOnlyList<Phrase> Chunk(IReadOnlyList<string> words, int from, PhrasePart part, PhraseSize size,
        bool final, IReadOnlySet<int>? hardBreaks = null) =>
        Chunk(words, from, part, size, final, hardBreaks, english: true);

    static IReadOnlyList<Phrase> Chunk(IReadOnlyList<string> words, int from, PhrasePart part, PhraseSize size,
        bool final, IReadOnlySet<int>? hardBreaks, bool english)
    {
        hardBreaks ??= new HashSet<int>();
        // A negative start is treated as 0.
        int cur0 = Math.Max(0, from);
        if (cur0 >= words.Count) return [];

        var output = new List<Phrase>();
        var hardAfter = new List<bool>();
        var cur = new List<string>();
        int curStart = cur0;
        bool inCode = false;
        var codeAt = new List<bool>();
        int? sealAt = null;

        void Emit(bool sentence, bool hard = false)
        {
            if (cur.Count == 0) return;
            // Copies the words, because cur is cleared and reused.
            output.Add(new Phrase([.. cur], sentence, part, curStart));
            hardAfter.Add(hard);
            curStart += cur.Count;
            cur.Clear(); codeAt.Clear(); sealAt = null;
        }

        void EmitAt(int k)
        {
            var tail = cur.Skip(k).ToList();
            var tailCode = codeAt.Skip(k).ToList();
            cur.RemoveRange(k, cur.Count - k);
            Emit(false);
            cur.AddRange(tail); codeAt.AddRange(tailCode);
        }

        // Unless this is the final pass, the last word is held back because it may still change;
        // it and anything after it are appended without any break decision.
        int limit = final ? words.Count : words.Count - 1;
        for (int i = cur0; i < words.Count; i++)
        {
            string w = words[i];
            if (i >= limit) { cur.Add(w); codeAt.Add(inCode); continue; }

            // A list marker after a pause or a hard break starts a new phrase, and the phrase
            // before it counts as hard-ended.
            if (LooksLikeListMarker(w) && !inCode && cur.Count > 0 && (IsSeparator(cur[^1]) || hardBreaks.Contains(i - 1)))
                Emit(IsSentenceEnd(cur[^1]), hard: true);

            cur.Add(w);
            // An odd number of backticks opens or closes a code span. codeAt records the state
            // after each word.
            if (Ticks(w) % 2 == 1) inCode = !inCode;
            codeAt.Add(inCode);

            // A hard break also closes any open code span, so the next phrase starts outside code.
            if (hardBreaks.Contains(i)) { inCode = false; codeAt[^1] = false; Emit(IsSentenceEnd(w), hard: true); continue; }
            if (inCode) continue;
            // A marker such as "1." ends on a period, so it must not be taken as a pause or be cut
            // by size.
            if (LooksLikeListMarker(w) && cur.Count == 1) continue; // marker line is its own phrase
            if (IsSeparator(w) && cur.Count >= size.Min) { Emit(IsSentenceEnd(w), hard: false); continue; }
            // A cut chosen on a look-ahead word is kept here and fires once the phrase reaches
            // that many words.
            if (sealAt is int seal && cur.Count >= seal) { Emit(false); continue; }

            if (cur.Count > size.Max && sealAt is null)
            {
                // Look up to two words ahead, stopping at a pause, and pick the best scored cut.
                var ahead = new List<string>();
                bool foundSep = false;
                // Looks at most two words ahead and never reaches the held-back word.
                for (int j = i + 1; j < Math.Min(i + 3, words.Count) && j < limit; j++)
                {
                    ahead.Add(words[j]);
                    if (hardBreaks.Contains(j) || IsSeparator(words[j])) { foundSep = true; break; }
                }
                if (ahead.Count >= Math.Min(2, words.Count - i - 1) || foundSep)
                {
                    // A run one word over Max whose next word closes a pause and still fits the
                    // line waits for that word instead of being cut.
                    bool waitForPause = cur.Count == size.Max + 1 && ahead.Count > 0 && Ticks(ahead[0]) == 0
                        && (IsSeparator(ahead[0]) || hardBreaks.Contains(i + 1))
                        && !(Chars(cur) + 1 + ahead[0].Length > CharBudget(size));
                    if (!waitForPause)
                    {
                        var k = Choose(cur, codeAt, inCode, ahead, size, english);
                        if (k is int cut)
                        {
                            // A cut within the current words emits now and carries the rest over.
                            // A cut on a look-ahead word is deferred.
                            if (cut <= cur.Count)
                                EmitAt(cut);
                            else
                                sealAt = cut; // break lands on an ahead word — Emit when that word is added
                            continue;
                        }
                        // No scored cut: fall back to a safe boundary.
                        int? fb = Fallback(cur, codeAt, size, english);
                        if (fb is int f) EmitAt(f);
                    }
                }
            }
        }

        // A partial pass returns the leftover words as an open phrase, without merging and without
        // a sentence end.
        if (!final)
        {
            if (cur.Count > 0) output.Add(new Phrase(cur.ToArray(), false, part, curStart));
            return output;
        }
        // A final tail shorter than Min joins the previous phrase, unless a hard break ended that
        // phrase or the total would pass Max + 2. With Normal (4, 7), a 6-word phrase and a 2-word
        // tail make one 8-word phrase.
        if (cur.Count > 0 && cur.Count < size.Min && output.Count > 0 && !hardAfter[^1] && output[^1].Words.Count + cur.Count <= size.Max + 2)
        {
            var o = output[^1]; output.RemoveAt(output.Count - 1); hardAfter.RemoveAt(hardAfter.Count - 1);
            cur.InsertRange(0, o.Words); curStart = o.FirstWord;
        }
        // The final flush always marks the phrase as ending a sentence, even without a period.
        Emit(true);
        return output;
    }

    /// Size-driven break positions up to Max + 2, scored (lower score = more preferred):
    /// before a conjunction > before a preposition > before a determiner > any safe word;
    /// ties go to the cut nearest Max. Returns null when nothing safe fits (the caller falls back).
    static int? Choose(List<string> cur, List<bool> codeAt, bool inCode, List<string> ahead, PhraseSize size, bool english)
    {
        // Other languages use empty word lists, so only pauses, code spans, size and the character
        // budget steer the cut.
        var keywords = english ? Keywords : NoWords;
        var preps = english ? Prepositions : NoWords;
        var dets = english ? Determiners : NoWords;
        var dangling = english ? Dangling : NoWords;
        var bindsBack = english ? BindsBack : NoWords;
        var quantifiers = english ? Quantifiers : NoWords;
        var words = new List<string>(cur); var code = new List<bool>(codeAt); bool inC = inCode;
        foreach (var w in ahead)
        {
            words.Add(w);
            if (Ticks(w) % 2 == 1) inC = !inC;
            code.Add(inC);
        }
        (int Score, int Dist, int K)? best = null;
        // k is the number of words kept before the cut. With Normal (4, 7), k runs from 3 to 9.
        for (int k = Math.Max(2, size.Min - 1); k <= size.Max + 2 && k < words.Count; k++)
        {
            string prev = words[k - 1], next = Bare(words[k]);
            if (code[k - 1] || dangling.Contains(Bare(prev)) || bindsBack.Contains(next)) continue;
            if (next == "of" && quantifiers.Contains(Bare(prev))) continue; // partitive binds back
            if (next == "as" && k >= 2 && Bare(words[k - 2]) == "as") continue; // "as … as" binds back
            if (k > size.Max && Chars(words.Take(k).ToList()) > CharBudget(size)) continue; // a kept break must fit the line
            // A cut below Min is allowed only right after a pause. A cut before a conjunction or
            // preposition that already follows a pause is rejected.
            var score = k < size.Min ? (IsSeparator(prev) ? 3 : 9)
                : keywords.Contains(next) ? (IsSeparator(prev) ? 9 : 0)
                : preps.Contains(next) ? (IsSeparator(prev) ? 9 : 1)
                : dets.Contains(next) ? 2
                : k > size.Max ? 9 : 4;
            if (score >= 9) continue;
            // Tuples compare by score, then by distance from Max, then by k. At equal score and
            // distance, the shorter phrase wins.
            var cand = (score, Math.Abs(k - size.Max), k);
            if (best is null || cand.CompareTo(best.Value) < 0) best = cand;
        }
        return best?.K;
    }

    /// The first safe boundary past Max; otherwise the last safe one below Min. Null when there is none.
    static int? Fallback(List<string> cur, List<bool> codeAt, PhraseSize size, bool english)
    {
        var dangling = english ? Dangling : NoWords;
        var bindsBack = english ? BindsBack : NoWords;
        var quantifiers = english ? Quantifiers : NoWords;
        bool Valid(int k)
        {
            string w = Bare(cur[k]);
            return !codeAt[k - 1] && !dangling.Contains(Bare(cur[k - 1])) && !bindsBack.Contains(w)
                && !(w == "of" && quantifiers.Contains(Bare(cur[k - 1])));
        }
        // Unlike Choose, this ignores the character budget.
        for (int k = size.Max + 1; k < cur.Count; k++)
            if (Valid(k)) return k;
        if (size.Min > 2)
            for (int k = Math.Min(size.Min, cur.Count) - 1; k >= 2; k--)
                if (Valid(k)) return k;
        return null;
    }
}

/// A speaker's rolling pace over the last <see cref="WindowS"/> seconds, from the words and speaking
/// time of each sample. Fast, filler-free speech gets long phrases; slow or filler-heavy speech gets
/// short ones.
public sealed class FluencyMeter
{
    public const double WindowS = 20;
    readonly List<(double End, int Words, int SpeakingMs, int Fillers)> _samples = [];

    public void Add(int words, int speakingMs, int fillers, double atS)
    {
        // A sample with no words or no speaking time is dropped.
        if (words <= 0 || speakingMs <= 0) return;
        _samples.Add((atS, words, speakingMs, fillers));
        // Samples are kept for 200 s, but only the last WindowS seconds count toward the pace.
        _samples.RemoveAll(s => atS - s.End > 200);
    }

    List<(double End, int Words, int SpeakingMs, int Fillers)> Window(double now) =>
        _samples.Where(s => now - s.End <= WindowS).ToList();

    public double? Wpm(double nowS)
    {
        var w = Window(nowS);
        int words = w.Sum(s => s.Words), spokenMs = w.Sum(s => s.SpeakingMs);
        // Gives no pace until the window holds at least 12 words. For example, 30 words in 10,000
        // ms of speech gives 180 wpm.
        return words < 12 || spokenMs <= 0 ? null : words / (spokenMs / 60000.0);
    }

    public PhraseSize Size(double nowS)
    {
        if (Wpm(nowS) is not double wpm) return PhraseSize.Normal;
        var w = Window(nowS);
        // A non-null Wpm already means at least 12 words, so the Max guard only keeps the division
        // defined.
        double fillerRate = w.Sum(s => s.Fillers) / (double)Math.Max(1, w.Sum(s => s.Words));
        // Long is checked first, so a fast speaker with 5–10% fillers gets Normal, and one above
        // 10% gets Short.
        if (wpm >= 160 && fillerRate < 0.05) return PhraseSize.Long;
        if (wpm < 120 || fillerRate > 0.10) return PhraseSize.Short;
        return PhraseSize.Normal;
    }

    public void Clear() => _samples.Clear();

    public override string ToString() => $"FluencyMeter {{ Samples = {_samples.Count} }}";
}
