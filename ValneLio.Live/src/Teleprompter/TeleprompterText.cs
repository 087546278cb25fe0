/*
 * Turns teleprompter script text into display words with line-end markers, and into normalised
 * tokens for comparing speech against the script. DisplayWords splits the text into lines, then
 * into whitespace words, then at dashes between letters, and for unspaced languages into short CJK
 * pieces, moving each line-end index at every stage. MatchTokens lowercases, maps digits to ASCII,
 * joins thousands groups and spells integers in English, while the language overload goes through
 * BaseTokens instead. Lcs scores how much two token lists share, and JoinWords and Separator put
 * display words back together. The static tables are read-only, and the Replace helper and the
 * explicit match calls share one regex timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ValneLio.Live.Detection;

namespace ValneLio.Live.Teleprompter;

/// <summary>
/// Pure helpers the teleprompter uses to lay script text out as words and
/// judge what was said against it. No UI, no window.
///
/// Entry points:
///  - <see cref="Words"/>/<see cref="IsStopWord"/>: tokenise a line on whitespace
///    and tell filler-like stop words apart from content.
///  - <see cref="DisplayWords(string)"/>: split script lines into display words and
///    record the last word of each line; for unspaced scripts, CJK runs are broken
///    into short pieces.
///  - <see cref="MatchTokens(string)"/>: normalise text for matching — lower case,
///    numbers spelled out, thousand separators removed, fillers dropped.
///  - <see cref="SpokenPlain"/>: strip markdown so the overlay shows plain text
///    rather than the raw `#`/`**`/`-`.
/// </summary>
public static class TeleprompterText
{
    /// <summary>
    /// An empty separator array splits on any Unicode whitespace, and RemoveEmptyEntries collapses
    /// runs of it, so "a  b" gives two words and a blank string gives none.
    /// </summary>
    public static string[] Words(string text) => text.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Lookups are exact and case-sensitive, so callers pass lowercase tokens such as those
    /// MatchTokens produces.
    /// </summary>
    private static readonly HashSet<string> Stop = new()
    {
        "the", "a", "an", "to", "of", "and", "or", "in", "on", "it", "is",
        "i", "we", "that", "this", "so", "for", "with", "be", "was", "are",
        "at", "as", "but", "my", "you", "just",
    };

    /// <summary>English fillers a speaker utters mid-phrase; they are dropped
    /// from match tokens.</summary>
    private static readonly HashSet<string> Fillers = new() { "um", "uh", "erm", "er", "hmm", "mm", "ah", "uhm", "umm" };

    /// <summary>
    /// Exposes the same set read-only, so it can be passed to the ContentWordCount overload that
    /// takes a set.
    /// </summary>
    internal static IReadOnlySet<string> StopWords => Stop;

    public static bool IsStopWord(string token)
    {
        return Stop.Contains(token);
    }

    /// <summary>Tokens that carry meaning once stop words are set aside —
    /// "just a moment" → 1, so a 6-word budget holds content rather than filler.</summary>
    public static int ContentWordCount(IEnumerable<string> tokens)
    {
        return tokens.Count(t => !Stop.Contains(t));
    }

    /// <summary>
    /// Counts against a set the caller supplies; with an empty set every token counts.
    /// </summary>
    public static int ContentWordCount(IEnumerable<string> tokens, IReadOnlySet<string> stop)
    {
        return tokens.Count(t => !stop.Contains(t));
    }

    /// <summary>
    /// Indexed directly by value for 0–19, and by digit when fraction digits are spelled one at a
    /// time.
    /// </summary>
    private static readonly string[] Ones =
    [
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
        "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen",
        "eighteen", "nineteen",
    ];

    /// <summary>
    /// Indexed by n / 10 for 20–99; the first two entries are never reached because Spell handles n
    /// &lt; 20 with Ones.
    /// </summary>
    private static readonly string[] Tens = ["", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];

    /// <summary>
    /// How many CJK characters a display piece holds before the next CJK character
    /// starts a new piece.
    /// </summary>
    public const int CjkPieceChars = 3;

    /// <summary>
    /// Full-width punctuation that sits tight against CJK text. A piece ends after
    /// such a mark when ordinary text follows it.
    /// </summary>
    private static readonly HashSet<string> CjkPunctuation = ["、", "。", "，", "！", "？", "：", "；", "」", "「", "）", "（", "・", "『", "』"];

    /// <summary>
    /// A match running longer than this throws RegexMatchTimeoutException instead of stalling the
    /// caller.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    public static (IReadOnlyList<string> Words, IReadOnlySet<int> LineEnds) DisplayWords(string text)
    {
        // CRLF is tried first so it counts as a single break, then a lone CR, LF, NEL, LS or PS.
        // Blank lines are dropped before layout, so they never add a line end.
        return DisplayWords(Regex.Split(text, @"\r\n|[\r\n\u0085\u2028\u2029]").Where(l => !string.IsNullOrWhiteSpace(l)).ToArray());
    }

    public static (IReadOnlyList<string> Words, IReadOnlySet<int> LineEnds) DisplayWords(IReadOnlyList<string> lines)
    {
        // lineEnds holds indexes into words of the last word of each line except the final one;
        // for lines "a b" and "c" the words are [a, b, c] and lineEnds is {1}.
        List<string> words = [];
        HashSet<int> lineEnds = [];
        for (int i = 0; i < lines.Count; i++)
        {
            foreach (string raw in Words(lines[i]))
            {
                words.AddRange(SplitDashes(raw));
            }

            // A leading line with no words adds nothing, and a later empty line re-adds the
            // previous index, which the set absorbs.
            if (i < lines.Count - 1 && words.Count > 0)
            {
                lineEnds.Add(words.Count - 1);
            }
        }
        return (words.AsReadOnly(), lineEnds);
    }

    public static (IReadOnlyList<string> Words, IReadOnlySet<int> LineEnds) DisplayWords(string text, QuestionLexicon? language)
    {
        return DisplayWords(Regex.Split(text, @"\r\n|[\r\n\u0085\u2028\u2029]").Where(l => !string.IsNullOrWhiteSpace(l)).ToArray(), language);
    }

    public static (IReadOnlyList<string> Words, IReadOnlySet<int> LineEnds) DisplayWords(IReadOnlyList<string> lines, QuestionLexicon? language)
    {
        var (words, lineEnds) = DisplayWords(lines);
        // A null or spaced language keeps the word layout unchanged.
        if (language == null || language.Spaced)
        {
            return (words, lineEnds);
        }
        List<string> pieces = [];
        HashSet<int> pieceLineEnds = [];
        for (int i = 0; i < words.Count; i++)
        {
            // A line end moves to the last piece of its word; a seven-character CJK word ending a
            // line at index 0 becomes pieces of 3, 3 and 1, so the line end becomes 2.
            pieces.AddRange(CjkPieces(words[i]));
            if (lineEnds.Contains(i) && pieces.Count > 0)
            {
                pieceLineEnds.Add(pieces.Count - 1);
            }
        }
        return (pieces.AsReadOnly(), pieceLineEnds);
    }

    // Splits a word after an en or em dash that stands between two letters; the dash
    // stays with the part before it.
    private static IEnumerable<string> SplitDashes(string word)
    {
        // Works on runes so a surrogate pair counts as one character when the neighbours are
        // checked. "well–known" gives "well–" and "known", while a dash at either end or beside a
        // digit stays inside the word.
        Rune[] runes = word.EnumerateRunes().ToArray();
        var current = new StringBuilder();
        for (int i = 0; i < runes.Length; i++)
        {
            current.Append(runes[i].ToString());
            bool isDash = runes[i].Value is 0x2013 or 0x2014;
            if (isDash && i > 0 && i + 1 < runes.Length && Rune.IsLetter(runes[i - 1]) && Rune.IsLetter(runes[i + 1]))
            {
                yield return current.ToString();
                current.Clear();
            }
        }
        if (current.Length > 0)
        {
            yield return current.ToString();
        }
    }

    private static List<string> CjkPieces(string word)
    {
        string[] graphemes = Graphemes.Of(word);
        // A word with no CJK element is returned whole as a single piece.
        if (!graphemes.Any(IsCjk))
        {
            return [word];
        }
        List<string> pieces = [];
        var current = new StringBuilder();
        int cjkCount = 0;
        for (int i = 0; i < graphemes.Length; i++)
        {
            current.Append(graphemes[i]);
            if (IsCjk(graphemes[i]))
            {
                cjkCount++;
            }
            string? next = i + 1 < graphemes.Length ? graphemes[i + 1] : null;
            // A piece closes after full-width punctuation only when the next element is not
            // punctuation too, so adjacent marks stay together. It also closes after CjkPieceChars
            // CJK elements when another CJK element follows, so five CJK characters give 3 + 2.
            // Non-CJK elements do not count toward the limit.
            bool afterPunctuation = CjkPunctuation.Contains(graphemes[i]) && next != null && !CjkPunctuation.Contains(next);
            bool full = cjkCount >= CjkPieceChars && next != null && IsCjk(next);
            if (afterPunctuation | full)
            {
                pieces.Add(current.ToString());
                current.Clear();
                cjkCount = 0;
            }
        }
        if (current.Length > 0)
        {
            pieces.Add(current.ToString());
        }
        return pieces;
    }

    public static string[] MatchTokens(string text)
    {
        // Decimal digits of any script become ASCII before the digit patterns run, and "%" becomes
        // a separate "percent" word.
        text = AsciiDigits(text.ToLowerInvariant()).Replace("%", " percent ", StringComparison.Ordinal);
        // Repeated because one pass cannot reuse a digit it already consumed: "1,234,567" becomes
        // "1234,567" and then "1234567".
        while (Regex.IsMatch(text, "([0-9]),([0-9]{3})", RegexOptions.CultureInvariant, RegexTimeout))
        {
            text = Replace(text, "([0-9]),([0-9]{3})", "$1$2");
        }
        // Splits an ASCII letter from a following digit, e.g. "mp3" becomes "mp 3", so the number
        // is spelled on its own.
        text = Replace(text, "([a-z])([0-9])", "$1 $2");
        List<string> tokens = [];
        foreach (string part in Regex.Split(text, @"[\s/-]+", RegexOptions.CultureInvariant, RegexTimeout))
        {
            // Outer punctuation is trimmed first, so "3.14," is still recognised as a decimal.
            string trimmed = Replace(part, @"^[^\p{L}\p{N}]+|[^\p{L}\p{N}]+$", "");
            if (Regex.IsMatch(trimmed, @"^[0-9]+\.[0-9]+$", RegexOptions.CultureInvariant, RegexTimeout))
            {
                // "2.50" gives "two point five zero": the integer part goes through IntegerTokens
                // and each fraction digit is spelled separately.
                string[] halves = trimmed.Split('.');
                tokens.AddRange(IntegerTokens(halves[0]));
                tokens.Add("point");
                foreach (char digit in halves[1])
                {
                    tokens.Add(Ones[digit - '0']);
                }
            }
            else
            {
                // Every non-letter, non-number rune is removed, so "don't" becomes "dont". Fillers
                // are checked after stripping, so "um," is dropped as well.
                string word = string.Concat(part.EnumerateRunes().Where(r => Rune.IsLetter(r) || Rune.IsNumber(r)).Select(r => r.ToString()));
                if (word.Length > 0 && !Fillers.Contains(word))
                {
                    tokens.AddRange(IntegerTokens(word));
                }
            }
        }
        return tokens.ToArray();
    }

    public static string[] MatchTokens(string text, QuestionLexicon? language)
    {
        // Without a language this is the English path with number spelling; the language path
        // keeps digits and drops only that language's own fillers, if it has any.
        if (language == null)
        {
            return MatchTokens(text);
        }
        string[] tokens = BaseTokens(text, language.Code, language.Spaced);
        if (language.FillerTokens.Count != 0)
        {
            return tokens.Where(t => !language.FillerTokens.Contains(t)).ToArray();
        }
        return tokens;
    }

    internal static string[] BaseTokens(string s, string code, bool spaced)
    {
        // NFC normalisation makes composed and decomposed forms compare equal before the
        // per-language lowercasing and the digit mapping run.
        string text = AsciiDigits(QuestionLexicon.Lowercase(s.Normalize(NormalizationForm.FormC), code));
        // For Arabic, runes that IsArabicDropped reports are removed and every other rune passes
        // through FoldArabic.
        if (code == "ar")
        {
            var folded = new StringBuilder(text.Length);
            foreach (Rune r in text.EnumerateRunes())
            {
                if (!QuestionLexicon.IsArabicDropped(r.Value))
                {
                    folded.Append(QuestionLexicon.FoldArabic(r).ToString());
                }
            }
            text = folded.ToString();
        }
        // Removes one separator per pass and rescans from the start, so "1,234,567" takes two
        // passes.
        while (true)
        {
            Match match = Regex.Match(text, "([0-9]),([0-9]{3})", RegexOptions.CultureInvariant, RegexTimeout);
            if (!match.Success)
            {
                break;
            }
            text = string.Concat(
                text.Substring(0, match.Index),
                match.Value.Replace(",", "", StringComparison.Ordinal),
                text.Substring(match.Index + match.Length));
        }
        // \p{L} matches a letter of any script here, unlike the ASCII-only pattern used by
        // MatchTokens.
        text = Replace(text, @"(\p{L})([0-9])", "$1 $2");
        List<string> tokens = [];
        foreach (string chunk in Graphemes.Split(text, g => Graphemes.IsWhiteSpace(g) || g == "-" || g == "/"))
        {
            string word = string.Concat(Graphemes.Of(chunk).Where(g => Graphemes.IsLetter(g) || Graphemes.IsNumber(g)));
            if (word.Length == 0)
            {
                continue;
            }
            string[] graphemes = Graphemes.Of(word);
            // In unspaced text, each CJK element becomes its own token and non-CJK runs between
            // them stay whole: "abc日本" gives "abc", "日" and "本".
            if (spaced || !graphemes.Any(IsCjk))
            {
                tokens.Add(word);
                continue;
            }
            var run = new StringBuilder();
            foreach (string g in graphemes)
            {
                if (IsCjk(g))
                {
                    if (run.Length > 0)
                    {
                        tokens.Add(run.ToString());
                        run.Clear();
                    }
                    tokens.Add(g);
                }
                else
                {
                    run.Append(g);
                }
            }
            if (run.Length > 0)
            {
                tokens.Add(run.ToString());
            }
        }
        return tokens.ToArray();
    }

    /// <summary>Han ideographs, kana, 々 and half-width katakana.</summary>
    public static bool IsCjk(string character)
    {
        if (character.Length == 0)
        {
            return false;
        }
        // Judged by the first code point only, so a cluster is classified by its base character.
        // The ranges are the iteration mark, hiragana and katakana, the katakana extensions, CJK
        // extension A, the unified and compatibility ideographs, half-width katakana, and the
        // supplementary ideograph planes.
        int cp = Graphemes.First(character).Value;
        return cp is 0x3005
            or (>= 0x3040 and <= 0x30FF)
            or (>= 0x31F0 and <= 0x31FF)
            or (>= 0x3400 and <= 0x4DBF)
            or (>= 0x4E00 and <= 0x9FFF)
            or (>= 0xF900 and <= 0xFAFF)
            or (>= 0xFF66 and <= 0xFF9F)
            or (>= 0x20000 and <= 0x2FA1F);
    }

    private static bool JoinsTight(string character)
    {
        return IsCjk(character) || CjkPunctuation.Contains(character);
    }

    /// <summary>
    /// Reverses the CJK piece split for display: pieces rejoin with no space, while Latin words get
    /// a single space between them.
    /// </summary>
    public static string JoinWords(IEnumerable<string> words)
    {
        var sb = new StringBuilder();
        string? previous = null;
        foreach (string word in words)
        {
            if (previous != null)
            {
                sb.Append(Separator(previous, word));
            }
            sb.Append(word);
            previous = word;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns no space when the boundary touches CJK or full-width punctuation, so "hello" before
    /// "日" gives "". Two Latin words, or an empty side, get a space.
    /// </summary>
    public static string Separator(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0)
        {
            return " ";
        }
        string[] left = Graphemes.Of(a);
        string last = left[left.Length - 1];
        string first = Graphemes.Of(b)[0];
        if (!JoinsTight(last) && !JoinsTight(first))
        {
            return " ";
        }
        return "";
    }

    private static string AsciiDigits(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (Rune r in text.EnumerateRunes())
        {
            if (Rune.GetUnicodeCategory(r) == UnicodeCategory.DecimalDigitNumber)
            {
                // Category Nd runes always have a numeric value of 0–9, so an Arabic-Indic or
                // full-width four becomes '4'.
                sb.Append((char)('0' + (int)Rune.GetNumericValue(r)));
            }
            else
            {
                sb.Append(r.ToString());
            }
        }
        return sb.ToString();
    }

    private static IEnumerable<string> IntegerTokens(string token)
    {
        // Only pure ASCII digit strings of one to six characters are spelled, so the value stays
        // below 1,000,000. Anything else is returned as it is, and leading zeros are lost: "007"
        // spells "seven".
        if (token.Length > 6 || token.Length <= 0
            || !token.All(c => c >= '0' && c <= '9')
            || !int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out int value))
        {
            return [token];
        }
        return Spell(value);
    }

    /// <summary>
    /// Recursive, with no "and": 1205 gives one thousand, two hundred five.
    /// </summary>
    private static IEnumerable<string> Spell(int n)
    {
        if (n < 20)
        {
            return [Ones[n]];
        }
        if (n < 100)
        {
            if (n % 10 != 0)
            {
                return [Tens[n / 10], Ones[n % 10]];
            }
            return [Tens[n / 10]];
        }
        if (n < 1000)
        {
            string[] hundreds = [Ones[n / 100], "hundred"];
            return hundreds.Concat(n % 100 != 0 ? Spell(n % 100) : Array.Empty<string>());
        }
        return Spell(n / 1000).Append("thousand").Concat(n % 1000 != 0 ? Spell(n % 1000) : Array.Empty<string>());
    }

    public static int Lcs<T>(IReadOnlyList<T> a, IReadOnlyList<T> b)
    {
        if (a.Count == 0 || b.Count == 0)
        {
            return 0;
        }
        // Keeps two rows of length b.Count + 1 and swaps them after each row, so previous holds
        // the last computed row at the end. It runs in O(a·b) time and O(b) memory, and [a, b, c]
        // against [a, c] gives 2.
        int[] previous = new int[b.Count + 1];
        int[] current = new int[b.Count + 1];
        for (int i = 0; i < a.Count; i++)
        {
            current[0] = 0;
            for (int j = 0; j < b.Count; j++)
            {
                current[j + 1] = EqualityComparer<T>.Default.Equals(a[i], b[j])
                    ? previous[j] + 1
                    : Math.Max(previous[j + 1], current[j]);
            }
            (previous, current) = (current, previous);
        }
        return previous[b.Count];
    }

    public static string SpokenPlain(string markdown)
    {
        // Lines are joined with single spaces; SpokenLines has already ended each of them with
        // punctuation.
        return string.Join(' ', SpokenLines(markdown));
    }

    public static IReadOnlyList<string> SpokenLines(string markdown)
    {
        List<string> lines = [];
        foreach (string raw in Regex.Split(markdown, @"\r\n|[\r\n\u0085\u2028\u2029]"))
        {
            string line = raw.Trim();
            // Fence marker lines and lines made only of -, *, _ or backticks, such as horizontal
            // rules, are dropped.
            if (line.Length == 0 || line.StartsWith("```", StringComparison.Ordinal))
            {
                continue;
            }
            if (line.All(c => "-*_`".Contains(c)))
            {
                continue;
            }
            // Strips nested quote markers, then one heading, bullet or numbered-list prefix, then
            // replaces each link with its text.
            line = Replace(line, @"^(>\s?)+", "");
            line = Replace(line, @"^(#+\s*|[-*•]\s+|[0-9]+[.)]\s+)", "");
            line = Replace(line, @"\[([^\]]*)\]\([^)]*\)", "$1");
            // "**" is removed before the single-asterisk pattern runs, so "**x**" is not read as
            // italics with stray stars.
            line = line.Replace("**", "", StringComparison.Ordinal).Replace("`", "", StringComparison.Ordinal);
            // Underscore and asterisk emphasis is unwrapped only at word boundaries, so snake_case
            // names keep their underscores.
            line = Replace(line, @"(?<!\w)__([^_]+)__(?!\w)", "$1");
            line = Replace(line, @"(?<![\w*])\*([^*\n]+)\*(?![\w*])", "$1");
            line = Replace(line, @"(?<!\w)_([^_\n]+)_(?!\w)", "$1").Trim();
            if (line.Length == 0)
            {
                continue;
            }
            // Closing quotes and brackets are ignored when the last character is checked. A line
            // with no ASCII or full-width ending punctuation gets a period, so "Welcome back"
            // becomes "Welcome back.".
            string bare = line.Trim('"', '\'', ')', ']', '”', '’');
            if (bare.Length > 0 && !".!?:;,…".Contains(bare[bare.Length - 1]) && !"。！？：；、，".Contains(bare[bare.Length - 1]))
            {
                line += ".";
            }
            lines.Add(line);
        }
        return lines.AsReadOnly();
    }

    private static string Replace(string text, string pattern, string replacement)
    {
        return Regex.Replace(text, pattern, replacement, RegexOptions.CultureInvariant, RegexTimeout);
    }
}
