using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using ValneLio.Live.Config;
using ValneLio.Live.Teleprompter;

namespace ValneLio.Live.Detection;

/// <summary>
/// Recognises a question in speech, a locale at a time. English has no lexicon of its own;
/// every other language reads its word and character lists from <see cref="QuestionLexiconData"/>.
/// </summary>
public sealed class QuestionLexicon
{
    private readonly int _minWords;
    private readonly bool _whAnywhere;
    private readonly bool _requestAnywhere;
    private readonly string[][] _wh;
    private readonly string[][] _helper;
    private readonly string[][] _request;
    private readonly string[][] _fillers;
    private readonly string[][] _speechFillers;
    private readonly string[][] _conjunctions;
    private readonly string[][] _tags;
    private readonly string[][] _startParticles;
    private readonly string[][] _anyParticles;
    private readonly string[][] _endWords;
    private readonly string[][] _endWh;
    private readonly string[][] _anyPhrases;
    private readonly string[][] _notStarts;
    private readonly string[][] _exceptPhrases;
    private readonly string[][] _followUp;
    private readonly string[][] _negative;
    private readonly HashSet<string> _v1Subjects;
    private readonly HashSet<string> _asWords;
    private readonly HashSet<string> _whNotBefore;
    private readonly string[][] _notVerbs;
    private readonly string[][] _suffixes;
    private readonly string[] _hyphenSuffixes;
    private readonly HashSet<string> _hyphenExceptions;
    private readonly HashSet<string> _addressee;
    private readonly HashSet<string> _cues;
    private readonly string[] _cueSuffixes;
    private readonly string[] _cuePrefixes;
    private readonly string[][] _asNext;
    private readonly string[][] _relWh;
    private readonly string[][] _whyBecause;
    private readonly bool _verbSecond;
    private readonly bool _cased;
    private readonly string[][] _indirectC;
    private readonly string[][] _indirect;
    private readonly string[][] _ynStarts;
    private readonly string[][] _leadIns;
    private readonly string[][] _whC;
    private readonly string[][] _helperC;
    private readonly string[][] _requestC;
    private readonly string[][] _fillersC;
    private readonly string[][] _anyPhrasesC;
    private readonly string[][] _followUpC;
    private readonly string[][] _negativeC;
    private readonly string[][] _blockAfterC;
    private readonly HashSet<string> _blockBeforeC;
    private readonly string[][] _looseLeads;
    private readonly string[][] _speechLeads;

    private static readonly string[] KoreanWhEndings = ["요", "까", "나", "니", "냐", "지"];
    private static readonly HashSet<string> KoreanWhSkip = ["뭐"];
    /// <summary>
    /// GetOrAdd may run the factory more than once under contention, but only one lexicon is kept
    /// per code.
    /// </summary>
    private static readonly ConcurrentDictionary<string, QuestionLexicon> Cache = new(StringComparer.Ordinal);
    internal static readonly HashSet<string> Terminators = [".", "!", "?", "؟", "？", "。", "！"];
    internal static readonly HashSet<string> QuestionMarks = ["?", "؟", "？"];
    private static readonly HashSet<string> Commas = [",", "،", "、", "，"];
    /// <summary>
    /// « and “ are listed too, so either quote convention trailing a question mark is skipped.
    /// </summary>
    private static readonly HashSet<string> Closers = ["\"", "'", ")", "]", "}", "”", "’", "»", "«", "“"];
    private static readonly HashSet<string> CommaSkip = BuildCommaSkip();
    private static readonly char[] HyphenTrim = ".,!?;:\"'()«»“”¿¡…".ToCharArray();

    public string Code { get; }

    public bool Spaced { get; }

    public IReadOnlySet<string> FillerTokens { get; }

    public IReadOnlySet<string> StopTokens { get; }

    internal IReadOnlySet<string> AskTokens { get; }

    internal IEnumerable<string[]> QuestionWordSequences =>
        _wh.Concat(_helper).Concat(_request).Concat(_fillers).Concat(_speechFillers)
            .Concat(_conjunctions).Concat(_startParticles).Concat(_tags);

    internal QuestionLexicon(string code, IReadOnlyDictionary<string, string> raw)
    {
        // A missing key yields an empty list, and empty entries between bars are dropped.
        string[] List(string key) =>
            raw.TryGetValue(key, out string? value) ? value.Split('|', StringSplitOptions.RemoveEmptyEntries) : [];

        string[][] Words(string key) => List(key)
            .Select(e => Normalize(e, code).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(x => x.Length != 0)
            .ToArray();

        string[][] Chars(string key) => List(key)
            .Select(e => Graphemes.Of(Normalize(e, code)).Where(c => c != " ").ToArray())
            .Where(x => x.Length != 0)
            .ToArray();

        // Only single-word entries enter a word set; longer entries are dropped.
        HashSet<string> WordSet(string key) => Words(key)
            .Where(x => x.Length == 1)
            .Select(x => x[0])
            .ToHashSet(StringComparer.Ordinal);

        HashSet<string> TokenSet(string key) => List(key)
            .Select(e => TeleprompterText.BaseTokens(e, code, !(code is "ja" or "zh")))
            .Where(t => t.Length == 1)
            .Select(t => t[0])
            .ToHashSet(StringComparer.Ordinal);

        Code = code;
        Spaced = !(code is "ja" or "zh");
        // Korean sentences need one word fewer before the word-order tests apply.
        _minWords = code == "ko" ? 2 : 3;
        _whAnywhere = code == "zh";
        _requestAnywhere = code is "ko" or "ja" or "zh";
        _wh = Words("wh");
        _helper = Words("helper");
        _request = Words("request");
        _fillers = Words("fillers");
        _speechFillers = Words("speechFillers");
        _conjunctions = Words("conj");
        _tags = Words("tags");
        _startParticles = Words("startParticles");
        _anyParticles = Words("anyParticles");
        _endWords = Words("endWords");
        _endWh = Words("endWh");
        _anyPhrases = Words("anyPhrases");
        _notStarts = Words("notStarts");
        _exceptPhrases = Words("exceptPhrases");
        _followUp = Words("followUp");
        _negative = Words("negative");
        _v1Subjects = WordSet("v1Subjects");
        _asWords = WordSet("asWords");
        _whNotBefore = WordSet("whNotBefore");
        // Subjects are included so that a sentence opening with its subject is not read as
        // verb-first.
        _notVerbs = [.. Words("stop"), .. _fillers, .. _wh, .. _conjunctions, .. _speechFillers, .. Words("v1Subjects")];
        _suffixes = Chars("suffixes");
        _hyphenSuffixes = List("hyphenSuffixes");
        _hyphenExceptions = List("hyphenExceptions").ToHashSet(StringComparer.Ordinal);
        _addressee = WordSet("addressee");
        _cues = WordSet("cues");
        // Every addressee word is also a cue. Cued and the later-wh test tell the two apart
        // through _addressee.
        _cues.UnionWith(_addressee);
        _cueSuffixes = List("cueSuffixes").Select(e => Normalize(e, code)).ToArray();
        _cuePrefixes = List("cuePrefixes").Select(e => Normalize(e, code)).ToArray();
        _asNext = Words("asNext");
        _relWh = Words("relWh");
        _whyBecause = Words("whyBecause");
        _verbSecond = code is "de" or "nl" or "sv";
        // These scripts have no letter case, so _cased is off and Sentences skips the period rule.
        _cased = !(code is "ja" or "zh" or "ar" or "ko");
        _indirectC = Chars("indirect");
        _indirect = Words("indirect");
        _ynStarts = Words("ynStarts");
        _leadIns = Words("leadIns");
        _whC = Chars("wh");
        _helperC = Chars("helper");
        _requestC = Chars("request");
        _fillersC = [.. Chars("fillers"), .. Chars("speechFillers")];
        _anyPhrasesC = Chars("anyPhrases");
        _followUpC = Chars("followUp");
        _negativeC = Chars("negative");
        _blockAfterC = Chars("whBlockAfter");
        _blockBeforeC = Chars("whBlockBefore")
            .Where(x => x.Length == 1)
            .Select(x => x[0])
            .ToHashSet(StringComparer.Ordinal);
        _looseLeads = [.. _fillers, .. _speechFillers, .. _conjunctions];
        _speechLeads = [.. _speechFillers, .. _conjunctions];

        FillerTokens = Spaced ? TokenSet("speechFillers") : new HashSet<string>(StringComparer.Ordinal);
        StopTokens = TokenSet("stop");
        if (Spaced)
        {
            HashSet<string> ask = TokenSet("wh");
            ask.UnionWith(TokenSet("helper"));
            ask.UnionWith(TokenSet("startParticles"));
            AskTokens = ask;
        }
        else
        {
            // Takes the first grapheme of each raw wh entry and keeps only CJK characters that are
            // not kana.
            AskTokens = List("wh")
                .Select(e => Graphemes.Of(e).FirstOrDefault())
                .OfType<string>()
                .Where(c => TeleprompterText.IsCjk(c) && !IsKana(c))
                .ToHashSet(StringComparer.Ordinal);
        }
    }

    private static HashSet<string> BuildCommaSkip()
    {
        HashSet<string> skip = [];
        foreach (string s in Closers)
            skip.Add(s);
        foreach (string s in QuestionMarks)
            skip.Add(s);
        skip.Add("¿");
        skip.Add(".");
        skip.Add("!");
        skip.Add("。");
        skip.Add("！");
        return skip;
    }

    /// <summary>Whether the first character is hiragana, katakana or half-width katakana.</summary>
    internal static bool IsKana(string c)
    {
        if (c.Length == 0)
            return false;
        int u = Graphemes.First(c).Value;
        return u is >= 0x3040 and <= 0x30FF or >= 0x31F0 and <= 0x31FF or >= 0xFF66 and <= 0xFF9F;
    }

    /// <summary>
    /// The lexicon for a locale, or null when the locale has none of its own (English). Lexicons
    /// are built once per language and shared.
    /// </summary>
    public static QuestionLexicon? ForLocale(string? locale)
    {
        string? id = LiveLanguages.Resolve(locale)?.Id;
        // English, and any locale without a raw list, gives null.
        return id is null || id == "en" || !QuestionLexiconData.RawLists.TryGetValue(id, out var raw)
            ? null
            : Cache.GetOrAdd(id, code => new QuestionLexicon(code, raw));
    }

    /// <summary>
    /// Lowercases, folds curly apostrophes to ASCII and turns every run of characters that is not
    /// a letter, mark, digit or apostrophe into a single space. Arabic additionally drops tatweel
    /// and the harakat and unifies the alef forms.
    /// </summary>
    public static string Normalize(string text, string code)
    {
        StringBuilder sb = new(text.Length);
        bool gap = true;
        // Converts to NFC first so that precomposed and decomposed spellings of a letter compare
        // equal, ordinally, against list entries.
        foreach (Rune u in Lowercase(text.Normalize(NormalizationForm.FormC), code).EnumerateRunes())
        {
            // The modifier-letter apostrophe and the curly single quotes fold to ASCII so they
            // match list entries that end in an apostrophe.
            Rune r = u.Value is 0x02BC or 0x2018 or 0x2019 ? new Rune('\'') : u;
            if (code == "ar")
            {
                if (IsArabicDropped(r.Value))
                    continue;
                r = FoldArabic(r);
            }

            if (IsLetterOrMark(r) || Rune.GetUnicodeCategory(r) == UnicodeCategory.DecimalDigitNumber || r.Value == '\'')
            {
                sb.Append(r.ToString());
                gap = false;
            }
            else if (!gap)
            {
                sb.Append(' ');
                gap = true;
            }
        }

        // gap starts true, so a leading space is never written and only a trailing one needs
        // trimming. "¿Qué, tal?" gives "qué tal".
        if (sb.Length > 0 && sb[^1] == ' ')
            sb.Length--;
        return sb.ToString();
    }

    /// <summary>
    /// A letter OR A MARK: combining marks (the Thai tone marks, for one) are not letters, so a
    /// letter-only test would tear words apart.
    /// </summary>
    internal static bool IsLetterOrMark(Rune u)
    {
        UnicodeCategory c = Rune.GetUnicodeCategory(u);
        // Relies on the order of UnicodeCategory: the five letter categories come first, then
        // NonSpacingMark, SpacingCombiningMark and EnclosingMark, so "<= EnclosingMark" means
        // letter or mark.
        return c <= UnicodeCategory.EnclosingMark;
    }

    /// <summary>
    /// Culture-invariant for every code; the code argument does not change the result.
    /// </summary>
    internal static string Lowercase(string s, string code) => s.ToLowerInvariant();

    internal static bool IsArabicDropped(int u) => u is 0x0640 or >= 0x064B and <= 0x065F or 0x0670;

    /// <summary>
    /// The hamza and madda alef forms fold to bare alef, and alef maksura folds to yeh, so spelling
    /// variants of a word match.
    /// </summary>
    internal static Rune FoldArabic(Rune u) => u.Value switch
    {
        0x0623 or 0x0625 or 0x0622 or 0x0671 => new Rune(0x0627),
        0x0649 => new Rune(0x064A),
        _ => u,
    };

    private string Normalize(string text) => Normalize(text, Code);
    private string[] NormalizedWords(string text) => Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    private string[] NormalizedChars(string text) => [.. Graphemes.Of(Normalize(text)).Where(c => c != " ")];

    /// <summary>
    /// Sentence pieces keeping their ends, so any rejoin is lossless. In a cased language a '.'
    /// followed by whitespace and a lower-case letter does not end a sentence.
    /// </summary>
    public static IReadOnlyList<string> Sentences(string text, bool cased = false)
    {
        List<string> out_ = [];
        StringBuilder cur = new();
        string[] gs = Graphemes.Of(text);
        for (int g = 0; g < gs.Length; g++)
        {
            string c = gs[g];
            cur.Append(c);
            if (!Terminators.Contains(c))
                continue;
            if (c == "." && cased)
            {
                int j = g + 1;
                while (j < gs.Length && Graphemes.IsWhiteSpace(gs[j]))
                    j++;
                // The period stays inside the sentence only when whitespace and then a lower-case
                // letter follow it. "Dr. smith" stays whole; "Done. Next" and "a.b" split.
                if (j > g + 1 && j < gs.Length && Graphemes.IsLetter(gs[j]) && Graphemes.IsLower(gs[j]))
                    continue;
            }

            out_.Add(cur.ToString());
            cur.Clear();
        }

        // A tail with no terminator is returned as a last piece unless it is whitespace only.
        if (!string.IsNullOrWhiteSpace(cur.ToString()))
            out_.Add(cur.ToString());
        return out_;
    }

    public IReadOnlyList<string> SentencesOf(string text) => Sentences(text, _cased);

    /// <summary>
    /// Whether the speaker ended a sentence with a literal question mark, skipping closing quotes
    /// and brackets, or used the Spanish inverted mark anywhere.
    /// </summary>
    public static bool Asked(string raw)
    {
        string[] s = Graphemes.Of(raw);
        int i = s.Length;
        // Closers are skipped, so a question mark followed by a closing quote or bracket still
        // counts.
        while (i > 0 && (Graphemes.IsWhiteSpace(s[i - 1]) || Closers.Contains(s[i - 1])))
            i--;
        if (i > 0 && QuestionMarks.Contains(s[i - 1]))
            return true;
        return raw.Contains('¿');
    }

    /// <summary>
    /// Tokens of a sentence, plus which slots end in a comma and which start capitalised.
    /// </summary>
    private (string[] Tokens, bool[] Comma, bool[] Upper) SpacedTokens(string raw)
    {
        List<string> tokens = [];
        List<bool> comma = [];
        List<bool> upper = [];
        foreach (string tok in Graphemes.SplitWhitespace(raw))
        {
            // One whitespace token can yield several words, because hyphens and other punctuation
            // become gaps. "so-called," gives ["so","called"] with comma [false,true] and upper
            // [head's case,false]. The three lists always stay the same length.
            string[] norms = NormalizedWords(tok);
            string[] g = Graphemes.Of(tok);
            int end = g.Length;
            // Trailing closers, question marks and full stops are skipped first, so `right,"`
            // still ends in a comma.
            while (end > 0 && (CommaSkip.Contains(g[end - 1]) || Graphemes.IsWhiteSpace(g[end - 1])))
                end--;
            bool endsComma = end > 0 && Commas.Contains(g[end - 1]);
            if (norms.Length == 0)
            {
                // A token with no word left in it: its comma belongs to the previous word.
                if (endsComma && comma.Count > 0)
                    comma[^1] = true;
                continue;
            }

            // Capitalisation is read from the token's original first letter.
            string? first = g.FirstOrDefault(Graphemes.IsLetter);
            bool isUpper = first is not null && Graphemes.IsUpper(first);
            tokens.AddRange(norms);
            for (int i = 0; i < norms.Length - 1; i++)
                comma.Add(false);
            comma.Add(endsComma);
            upper.Add(isUpper);
            for (int i = 0; i < norms.Length - 1; i++)
                upper.Add(false);     // only a norm STARTING a token can be its capitalised head
        }

        return ([.. tokens], [.. comma], [.. upper]);
    }

    /// <summary>An addressee token (names are undetectable, so cue words stand in for them).</summary>
    private bool IsCue(string t)
    {
        if (_cues.Contains(t))
            return true;
        int n = Graphemes.Count(t);
        // A suffix needs more than two graphemes in front of it and a prefix more than one, so a
        // bare affix or a very short word is never a cue.
        return _cueSuffixes.Any(s => n > Graphemes.Count(s) + 2 && t.EndsWith(s, StringComparison.Ordinal))
            || _cuePrefixes.Any(p => n > Graphemes.Count(p) + 1 && t.StartsWith(p, StringComparison.Ordinal));
    }

    /// <summary>
    /// Whether a matched construction has an addressee behind it. Verb-second languages (de nl sv)
    /// look right after the construction; in German a capitalised word there is not read as an
    /// addressed pronoun.
    /// </summary>
    private bool Cued(string[] seq, bool[] upper, int i, string[] e)
    {
        int end = i + e.Length;
        if (_verbSecond)
        {
            if (end < seq.Length && _cues.Contains(seq[end]) && !_addressee.Contains(seq[end]))
                return true;
            // The && order keeps upper[end] in range, since it is read only once end + 1 <
            // seq.Length. A capitalised German word after the construction is taken as a noun or
            // name, not an addressed pronoun.
            return end + 1 < seq.Length && _addressee.Contains(seq[end + 1]) && !(Code == "de" && upper[end]);
        }

        // Outside verb-second languages the window starts at the construction itself and runs two
        // words past its end.
        for (int j = i; j < Math.Min(seq.Length, end + 3); j++)
            if (IsCue(seq[j]))
                return true;
        return false;
    }

    /// <summary>Whether an indirect-question marker precedes position i.</summary>
    private bool IndirectBefore(string[] seq, int i) => _indirect.Any(e =>
        Enumerable.Range(0, Math.Max(0, i - e.Length) + 1).Any(at => Starts(seq, e, at) && at + e.Length <= i));

    /// <summary>
    /// Whether an "as"-type word at position i runs on into subordination rather than asking.
    /// </summary>
    private bool AsContinues(string[] seq, int i) =>
        _asWords.Contains(seq[i]) && _asNext.Any(e => Starts(seq, e, i + 1));

    // A list entry ending in an apostrophe (Catalan "qu'", French "m'") matches as a prefix.
    private static bool WordMatches(string t, string e) =>
        e.EndsWith('\'') ? t.StartsWith(e, StringComparison.Ordinal) : t == e;

    private static bool Starts(string[] ts, string[] e, int i = 0)
    {
        if (i < 0 || ts.Length - i < e.Length)
            return false;
        for (int j = 0; j < e.Length; j++)
            if (!WordMatches(ts[i + j], e[j]))
                return false;
        return true;
    }

    private static bool Contains(string[] ts, string[] e)
    {
        if (ts.Length < e.Length)
            return false;
        for (int i = 0; i + e.Length <= ts.Length; i++)
            if (Starts(ts, e, i))
                return true;
        return false;
    }

    private static bool Ends(string[] ts, string[] e) => ts.Length >= e.Length && Starts(ts, e, ts.Length - e.Length);

    /// <summary>Skips every leading filler/conjunction/speech-filler token and its comma.</summary>
    private static int Strip(string[] ts, bool[] comma, string[][] loose, string[][] beforeComma)
    {
        // Precondition: comma runs parallel to ts. At each step the longest matching entry wins. A
        // beforeComma entry is skipped only when its last word carries a comma.
        for (int i = 0; ;)
        {
            int advance = 0;
            foreach (string[] e in loose)
                if (Starts(ts, e, i))
                    advance = Math.Max(advance, e.Length);
            foreach (string[] e in beforeComma)
                if (Starts(ts, e, i) && comma[i + e.Length - 1])
                    advance = Math.Max(advance, e.Length);
            // Stops before a lead that would use up the rest of the sentence, so at least one
            // token always remains. For ["well","so"] with both words as leads the result is 1,
            // not 2. Empty input returns 0.
            if (advance == 0 || i + advance >= ts.Length)
                return i;
            i += advance;
        }
    }

    /// <summary>A question word at position i that is not followed by a word it must not precede.</summary>
    private bool WhAt(string[] seq, int i, string[] e) =>
        Starts(seq, e, i) && (i + e.Length >= seq.Length || !_whNotBefore.Contains(seq[i + e.Length]));

    private static bool HasPrefix(string[] c, string[] p, int i = 0)
    {
        if (i < 0 || c.Length - i < p.Length)
            return false;
        for (int j = 0; j < p.Length; j++)
            if (c[i + j] != p[j])
                return false;
        return true;
    }

    private static bool HasSuffix(string[] c, string[] p) => c.Length >= p.Length && HasPrefix(c, p, c.Length - p.Length);

    private static List<int> Positions(string[] c, string[] p)
    {
        List<int> at = [];
        // An empty pattern yields no positions instead of matching everywhere.
        if (p.Length == 0 || c.Length < p.Length)
            return at;
        for (int i = 0, end = c.Length - p.Length; i <= end; i++)
            if (HasPrefix(c, p, i))
                at.Add(i);
        return at;
    }

    /// <summary>Whether an indirect-question marker ends at or before character position j.</summary>
    private bool IndirectBeforeChars(string[] cc, int j) =>
        _indirectC.Any(p => Positions(cc, p).Any(at => at + p.Length <= j));

    /// <summary>Whether a question word at position j is neither blocked by what follows nor by what precedes it.</summary>
    private bool WhFree(string[] cc, int j, string[] e)
    {
        // Precondition: j + e.Length <= cc.Length. before is the single grapheme just ahead of the
        // match.
        string[] after = cc[(j + e.Length)..];
        string? before = j > 0 ? cc[j - 1] : null;
        return !_blockAfterC.Any(p => HasPrefix(after, p)) && (before is null || !_blockBeforeC.Contains(before));
    }

    /// <summary>Hangul syllables whose final consonant is ㅂ: the formal ending -ㅂ니까 ("합니까").</summary>
    private static bool HangulFinalB(string ch) =>
        ch.Length == 1 && ch[0] is >= '\uAC00' and <= '\uD7A3' && (ch[0] - '\uAC00') % 28 == 17;

    /// <summary>True when any sentence of the statement is a question.</summary>
    public bool IsCandidate(string text) => SentencesOf(text).Any(s => SentenceAsks(s));

    /// <summary>
    /// True when a sentence asks by its wording alone: question marks are neutralised first, so
    /// only the words decide.
    /// </summary>
    public bool IsWordedQuestion(string text)
    {
        // '?' becomes '.' rather than being removed, so sentence boundaries stay where the speaker
        // put them. '¿' becomes a space because Asked would accept it anywhere.
        string flat = text.Replace("?", ".", StringComparison.Ordinal)
            .Replace("？", "。", StringComparison.Ordinal)
            .Replace("؟", ".", StringComparison.Ordinal)
            .Replace("¿", " ", StringComparison.Ordinal);
        return SentencesOf(flat).Any(s => SentenceAsks(s, worded: true));
    }

    private bool SentenceAsks(string raw, bool worded = false) => Spaced ? SpacedAsks(raw, worded) : UnspacedAsks(raw, worded);

    private bool SpacedAsks(string raw, bool worded)
    {
        (string[] ts, bool[] comma, bool[] upper) = SpacedTokens(raw);
        int n = ts.Length;
        if (n == 0)
            return false;

        // Only an unworded check may trust the speaker's own mark.
        if (!worded && Asked(raw) && n >= _minWords)
            return true;

        string[][] leads = _looseLeads;
        int ia = Strip(ts, comma, leads, []);
        // ia drops every filler. ib drops a plain filler only when a comma follows it, so a
        // filler-like word with no comma stays at the head of b for the helper and verb-first
        // tests.
        int ib = Strip(ts, comma, _speechLeads, _fillers);
        string[] a = ts[ia..];
        string[] b = ts[ib..];
        bool[] upperA = upper[ia..];

        // Openings that are never questions themselves.
        bool notStart = _notStarts.Any(e => Starts(ts, e) || Starts(a, e) || Starts(b, e));

        // When true, the opening "as"-word is read as subordination and the wh-opening test is
        // skipped. That happens when an as-next pattern follows it, or when a comma falls after
        // the third or fourth word from ia with no addressee cue.
        bool asQuestion = a.Length > 0 && _asWords.Contains(a[0])
            && (AsContinues(a, 0)
                || (new[] { 2, 3 }.Any(d => ia + d < n && comma[ia + d])
                    && !Cued(a, upperA, 0, [a[0]])));
        // Computed for every language but read only for Korean. An ending in 요 or 지 counts only
        // with an honorific 시, 셨, 세 or 실 in the same token: "가세요" passes, "좋아요" does not.
        string koLast = ts[n - 1];
        bool koEnds = KoreanWhEndings.Any(s => koLast.EndsWith(s, StringComparison.Ordinal))
            && (!koLast.EndsWith('요') && !koLast.EndsWith('지')
                || new[] { "시", "셨", "세", "실" }.Any(t => koLast.Contains(t, StringComparison.Ordinal)));

        if (n >= _minWords && !notStart)
        {
            // A question word opening the sentence.
            if (!asQuestion && a.Length >= 2 && (Code != "ko" || koEnds)
                && _wh.Any(e => WhAt(a, 0, e) && (!_cased || upper[ia] || !_relWh.Any(r => r.SequenceEqual(e)) || Cued(a, upperA, 0, e))))
                return true;

            // A helper verb opening the sentence.
            if (b.Length >= 2 && _helper.Any(e => Starts(b, e)
                    && (!_verbSecond || e.Length > 1 || upper[ib] || _addressee.Contains(b[1]) || _v1Subjects.Contains(b[1]))))
                return true;

            // Verb-first order: a subject in second place behind a word that is no non-verb.
            if (b.Length >= 3 && _v1Subjects.Contains(b[1]) && !_notVerbs.Any(e => Starts(b, e)))
                return true;

            // A question opening the clause after a comma.
            for (int i = 0; i < n - 1; i++)
                if (comma[i])
                {
                    int cs = i + 1;
                    // Strip returns an offset into the clause slice, so cs is added back to get an
                    // index into ts.
                    int c = cs + Strip(ts[cs..], comma[cs..], leads, []);
                    string[] cl = ts[c..];
                    bool[] cu = upper[c..];
                    // After a comma, a question word counts only when it is non-relative and has
                    // an addressee cue. A start particle counts only in a clause of three or more
                    // words with no indirect marker before it.
                    if (cl.Length >= 2
                        && (!AsContinues(cl, 0) && _wh.Any(e => WhAt(cl, 0, e) && !_relWh.Any(r => r.SequenceEqual(e)) && Cued(cl, cu, 0, e))
                            || cl.Length >= 3 && !IndirectBefore(ts, c) && _startParticles.Any(e => Starts(cl, e))))
                        return true;
                }

            // A question word later in the sentence, directly followed by an addressee.
            if (!_verbSecond)
                for (int i = 1; i < n; i++)
                    if (!AsContinues(ts, i))
                        foreach (string[] e in _wh)
                            if (WhAt(ts, i, e) && !_relWh.Any(r => r.SequenceEqual(e)))
                            {
                                int end = i + e.Length;
                                // Only an addressee word, or a cue found through its suffix or
                                // prefix, counts here. A plain cue word within two words is not
                                // enough.
                                for (int k = end; k < Math.Min(n, end + 2); k++)
                                    if (_addressee.Contains(ts[k]) || IsCue(ts[k]) && !_cues.Contains(ts[k]))
                                        return true;
                            }
        }

        foreach (string[] e in _request)
        {
            if (_requestAnywhere)
            {
                if (Contains(ts, e))
                    return true;
                continue;
            }

            // A single-word request must open the sentence; multi-word ones may also open a
            // clause after a comma.
            if (e.Length == 1)
            {
                if (n >= 2 && Starts(a, e))
                    return true;
                continue;
            }

            // i <= ia is tested first, so comma[i - 1] is never read at i = 0. A multi-word
            // request counts at the start, inside the stripped leads, or right after a comma.
            for (int i = 0; i < n; i++)
                if (Starts(ts, e, i) && (i <= ia || comma[i - 1]))
                    return true;
        }

        if (n >= 2 && !notStart && _startParticles.Any(e => Starts(a, e)))
            return true;

        if (n >= 2 && _anyParticles.Any(e => Enumerable.Range(0, n).Any(i => Starts(ts, e, i) && !IndirectBefore(ts, i))))
            return true;

        if (n >= 2 && _anyPhrases.Any(e => Contains(ts, e)))
            return true;

        // Question words anywhere, for languages spoken without punctuation, unless an
        // exclamative phrase carries them.
        if (n >= 2 && _whAnywhere && !_exceptPhrases.Any(e => Contains(ts, e)) && _wh.Any(e => Enumerable.Range(0, n).Any(i => WhAt(ts, i, e))))
            return true;

        // n > e.Length, so the closing word on its own is not a question.
        if (_endWords.Any(e => Ends(ts, e) && n > e.Length))
            return true;

        foreach (string[] e in _endWh)
        {
            if (!Ends(ts, e) || n <= e.Length)
                continue;
            // A negation right before the closing word makes it a statement.
            int before = Math.Max(0, n - e.Length - 2);
            // Checks the two tokens before the closing word: with n = 5 and a one-word closer,
            // ts[2..4] is checked.
            if (!ts[before..(n - e.Length)].Contains("không"))
                return true;
        }

        // A Korean ending can carry the question on a single token; other languages need at least
        // two. For the formal ending, 합 is U+D569: its offset from U+AC00 is 10601, and 10601 % 28
        // = 17, the ㅂ final in the Unicode syllable layout.
        if (_suffixes.Length > 0 && n >= (Code == "ko" ? 1 : 2))
        {
            string[] last = Graphemes.Of(ts[^1]);
            if (_suffixes.Any(s => HasSuffix(last, s)))
                return true;
            // The formal -ㅂ니까 ending: the syllable before 니까 carries the final ㅂ.
            if (Code == "ko" && HasSuffix(last, ["니", "까"]) && last.Length >= 3 && HangulFinalB(last[^3]))
                return true;
        }

        // Korean: a question ending together with a single-word question word opening any token.
        if (Code == "ko" && n >= 2 && koEnds)
        {
            string[] single = _wh.Where(e => e.Length == 1 && !KoreanWhSkip.Contains(e[0])).Select(e => e[0]).ToArray();
            if (ts.Any(t => single.Any(w => t.StartsWith(w, StringComparison.Ordinal))))
                return true;
        }

        // A tag question after a comma.
        if (!worded)
            foreach (string[] e in _tags)
            {
                // at >= 2 requires two words before the tag, and the comma must sit on the word
                // right before it. Worded checks skip this test.
                int at = n - e.Length;
                if (at >= 2 && Ends(ts, e) && comma[at - 1])
                    return true;
            }

        // A question particle joined to its word with a hyphen.
        if (_hyphenSuffixes.Length > 0)
            foreach (string raw2 in Graphemes.SplitWhitespace(raw))
            {
                // Uses the raw token rather than Normalize, which would split it at the hyphen.
                // len must exceed the suffix length so a bare particle does not match.
                string low = Lowercase(raw2, Code).Trim(HyphenTrim);
                if (_hyphenExceptions.Contains(low))
                    continue;
                int len = Graphemes.Count(low);
                if (_hyphenSuffixes.Any(s => low.EndsWith(s, StringComparison.Ordinal) && len > Graphemes.Count(s)))
                    return true;
            }

        return false;
    }

    private bool UnspacedAsks(string raw, bool worded)
    {
        string[] c = NormalizedChars(raw);
        int n = c.Length;
        if (n == 0)
            return false;

        if (!worded && Asked(raw) && n >= 4)
            return true;

        // Skip every leading filler.
        int i = 0;
        while (true)
        {
            // As in Strip, the longest filler wins, and a filler that would reach the end is left
            // in place.
            int advance = _fillersC.Where(f => HasPrefix(c, f, i)).Select(f => f.Length).DefaultIfEmpty(0).Max();
            if (advance == 0 || i + advance >= n)
                break;
            i += advance;
        }

        if (n >= 4)
        {
            if (_whC.Any(e => HasPrefix(c, e, i) && WhFree(c, i, e)))
                return true;
            if (_helperC.Any(e => HasPrefix(c, e, i)))
                return true;
        }

        if (_requestC.Any(e => Positions(c, e).Count > 0))
            return true;

        List<string> seqs = Graphemes.Split(raw, Commas.Contains);
        string[] last = NormalizedChars(seqs.Count > 0 ? seqs[^1] : "");
        // For zh, a 没 or 没有 ending (in either script) counts only when 了, 过 or 過 appears earlier
        // in the last comma clause. So "你吃饭了没有" asks. n > s.Length + 1 leaves at least two
        // characters before the suffix.
        foreach (string[] s in _suffixes)
            if (HasSuffix(c, s) && n > s.Length + 1
                && (Code != "zh" || s is not ["没", "有"] and not ["沒", "有"] and not ["没"] and not ["沒"] || last.Take(Math.Max(0, last.Length - s.Length)).Any(x => x is "了" or "过" or "過")))
                return true;

        // Each comma clause is checked on its own, so an indirect marker in one clause does not
        // block a phrase in another.
        foreach (string seq in seqs)
        {
            string[] cc = NormalizedChars(seq);
            if (_anyPhrasesC.Any(e => Positions(cc, e).Any(at => !IndirectBeforeChars(cc, at))))
                return true;
            if (_whAnywhere && _whC.Any(e => Positions(cc, e).Any(at => !IndirectBeforeChars(cc, at) && WhFree(cc, at, e))))
                return true;
        }

        return false;
    }

    /// <summary>
    /// How strongly the last sentence of the text hedges toward a question: a lead-in counts one,
    /// a yes/no opener or a why-because opening counts two, and very long sentences lose two.
    /// </summary>
    public int MaybeScore(string text)
    {
        if (!Spaced)
            return 0;
        IReadOnlyList<string> ss = SentencesOf(text);
        if (ss is null || ss.Count == 0)
            return 0;

        (string[] ts, bool[] comma, bool[] upper) = SpacedTokens(ss[^1]);
        int n = ts.Length;
        if (n < 4)
            return 0;
        int i0 = Strip(ts, comma, _looseLeads, []);
        bool lead = _leadIns.Any(e => Starts(ts, e, i0));
        int r = lead ? 1 : 0;
        // Only a clause opener counts as a yes/no start on its own.
        if (Enumerable.Range(0, n).Any(i =>
            (i == i0 || i > 0 && comma[i - 1]) && _ynStarts.Any(e => Starts(ts, e, i))))
            r += 2;
        else if (lead && Enumerable.Range(0, n).Any(i => _ynStarts.Any(e => Starts(ts, e, i))))
            r += 2;
        else if (_cased && !upper[i0] && n <= 30 && _whyBecause.Any(e => Starts(ts, e, i0)))
            r += 2;
        // Scores range from -2 to 3. A lead-in with a yes/no opener gives 3; past 45 tokens that
        // drops to 1, below IsMaybeQuestion's threshold of 2.
        return n > 45 ? r - 2 : r;
    }

    public bool IsMaybeQuestion(string text) => MaybeScore(text) >= 2;

    /// <summary>Whether the text holds one of the language's explicit follow-up requests.</summary>
    internal bool IsExplicitFollowUp(string text)
    {
        if (Spaced)
        {
            string[] ts = NormalizedWords(text);
            return _followUp.Any(e => Contains(ts, e));
        }

        var c = NormalizedChars(text);
        return _followUpC.Any(e => Positions(c, e).Count > 0);
    }

    /// <summary>Whether the text opens with one of the language's negations.</summary>
    internal bool OpensNegative(string text)
    {
        if (Spaced)
        {
            string[] ts = NormalizedWords(text);
            return _negative.Any(e => Starts(ts, e));
        }

        var c = NormalizedChars(text);
        return _negativeC.Any(e => HasPrefix(c, e));
    }

    internal int LengthUnits(string text)
    {
        // Two characters make one unit, rounded up: 5 characters give 3.
        return Spaced ? NormalizedWords(text).Length : (NormalizedChars(text).Length + 1) / 2;
    }

    public override string ToString() => "QuestionLexicon { Code = " + Code + " }";
}
