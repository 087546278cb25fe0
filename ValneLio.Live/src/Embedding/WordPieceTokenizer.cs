namespace ValneLio.Live.Embedding;

using System.Globalization;
using System.Text;

/// <summary>
/// WordPiece tokenisation for BERT-family models.
///
/// The algorithm is BertNormalizer (clean text, pad CJK, lower-case and strip accents)
/// + BertPreTokenizer (split on whitespace, then on punctuation) + greedy longest-match
/// WordPiece with the <c>##</c> continuation prefix.
/// </summary>
public sealed class WordPieceTokenizer
{
    /// <summary>BERT's default sequence budget.</summary>
    public const int DefaultMaxTokens = 128;

    /// <summary>
    /// Longer words become [UNK] outright instead of being expanded.
    /// BERT's max_input_chars_per_word, counted in CODEPOINTS so a supplementary
    /// character is one unit rather than two.
    /// </summary>
    public const int MaxCharsPerWord = 100;

    /// <summary>HuggingFace WordPiece continuation prefix.</summary>
    public const string ContinuingPrefix = "##";

    readonly Dictionary<string, int> _vocab;

    /// <summary>[CLS] id.</summary>
    public int ClsId { get; }

    /// <summary>[SEP] id.</summary>
    public int SepId { get; }
    public int UnknownId { get; }

    public int Count => _vocab.Count;

    /// <summary>
    /// One token per line; the line number is the id.
    /// </summary>
    public WordPieceTokenizer(IEnumerable<string> vocabLines)
    {
        _vocab = new Dictionary<string, int>(StringComparer.Ordinal);
        int id = 0;
        foreach (var line in vocabLines)
        {
            // Duplicate lines keep their first id, but id still advances so every later token
            // keeps its line number: lines a, b, a, c give a=0, b=1, c=3. The trim handles CRLF
            // files.
            _vocab.TryAdd(line.TrimEnd('\r', '\n'), id);
            id++;
        }

        // Any missing special token throws InvalidDataException, so a tokenizer never exists
        // without all three.
        ClsId = Required("[CLS]");
        SepId = Required("[SEP]");
        UnknownId = Required("[UNK]");
    }

    public static WordPieceTokenizer Load(string vocabPath) =>
        new WordPieceTokenizer(File.ReadLines(vocabPath, Encoding.UTF8));

    int Required(string token) =>
        _vocab.TryGetValue(token, out var id)
            ? id
            : throw new InvalidDataException("The vocabulary has no special tokens.");

    /// <summary>
    /// The vocabulary id of a token, or null.
    /// </summary>
    public int? IdOf(string token) => _vocab.TryGetValue(token, out var id) ? id : null;

    /// <summary>
    /// [CLS] + pieces + [SEP], truncated to <paramref name="maxTokens"/>.
    /// Pieces beyond the budget are dropped, even part-way through a word.
    /// </summary>
    public int[] Encode(string text, int maxTokens = DefaultMaxTokens)
    {
        // [CLS] and [SEP] alone need two slots.
        if (maxTokens < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(maxTokens));
        }

        var ids = new List<int>(maxTokens) { ClsId };
        int budget = maxTokens - 2;            // [SEP] must fit
        var pieces = new List<int>();

        foreach (var word in BasicTokens(text))
        {
            pieces.Clear();
            WordPieces(word, pieces);
            foreach (var id in pieces)
            {
                // ids.Count - 1 is the piece count without [CLS]; with maxTokens 4 the budget is
                // 2, giving [CLS] p1 p2 [SEP].
                if (ids.Count - 1 >= budget)
                {
                    break;
                }
                ids.Add(id);
            }

            // Stops tokenizing the remaining words once the budget is spent.
            if (ids.Count - 1 >= budget)
            {
                break;
            }
        }

        ids.Add(SepId);
        return ids.ToArray();
    }

    /// <summary>
    /// Word level: normalise first, then split on whitespace,
    /// and split every punctuation character into its own word.
    /// </summary>
    public static List<string> BasicTokens(string text)
    {
        // Null is treated as empty, which encodes to [CLS] [SEP].
        var normalized = Normalize(text ?? "");
        var words = new List<string>();
        var current = new StringBuilder();

        foreach (var rune in normalized.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune))
            {
                Flush(current, words);
            }
            else if (IsPunctuation(rune))
            {
                Flush(current, words);
                // Consecutive punctuation splits per character: "?!" gives "?" and "!".
                words.Add(rune.ToString());
            }
            else
            {
                current.Append(rune.ToString());
            }
        }

        Flush(current, words);
        return words;
    }

    static void Flush(StringBuilder current, List<string> words)
    {
        if (current.Length == 0)
        {
            return;
        }
        words.Add(current.ToString());
        current.Clear();
    }

    /// <summary>
    /// BertNormalizer with clean_text, lower-case, CJK padding and accent strip.
    /// The whole input is normalised before it is split, so CJK characters
    /// arrive already space-padded at the word level.
    /// </summary>
    internal static string Normalize(string text)
    {
        var cleaned = new StringBuilder(text.Length + 8);
        foreach (var rune in text.EnumerateRunes())
        {
            int value = rune.Value;
            // NUL and U+FFFD are dropped along with control-class characters.
            if (value == 0 || value == 0xFFFD || IsControl(rune))
            {
                continue;
            }

            if (IsWhitespace(rune))
            {
                cleaned.Append(' ');
            }
            else if (IsCjk(value))
            {
                // Padding makes each CJK character its own word after the whitespace split.
                cleaned.Append(' ').Append(rune.ToString()).Append(' ');
            }
            else
            {
                cleaned.Append(rune.ToString());
            }
        }

        // Decomposition removes diacritics: "é" -> "e" + U+0301, and the mark is
        // then dropped.
        var decomposed = cleaned.ToString().Normalize(NormalizationForm.FormD);
        var unaccented = new StringBuilder(decomposed.Length);
        foreach (var rune in decomposed.EnumerateRunes())
        {
            if (Rune.GetUnicodeCategory(rune) != UnicodeCategory.NonSpacingMark)
            {
                unaccented.Append(rune.ToString());
            }
        }

        return unaccented.ToString().ToLowerInvariant();
    }

    // Tab, line feed, carriage return and space, plus every Unicode space separator.
    static bool IsWhitespace(Rune r) =>
        r.Value is 0x09 or 0x0A or 0x0D or 0x20
        || Rune.GetUnicodeCategory(r) == UnicodeCategory.SpaceSeparator;

    // Control and format characters, private use and unassigned code points are
    // dropped; tab, line feed and carriage return are whitespace instead.
    static bool IsControl(Rune r)
    {
        // These three are in the Control category, so they must be excluded here to survive as
        // whitespace.
        if (r.Value is 0x09 or 0x0A or 0x0D)
        {
            return false;
        }

        var category = Rune.GetUnicodeCategory(r);
        return category is UnicodeCategory.Control
            or UnicodeCategory.Format
            or UnicodeCategory.PrivateUse
            or UnicodeCategory.OtherNotAssigned;
    }

    // All four ASCII symbol ranges count as punctuation regardless of category,
    // which is why "$", "^" and "`" are separate words.
    static bool IsPunctuation(Rune r)
    {
        int v = r.Value;
        if ((v is >= 33 and <= 47) || (v is >= 58 and <= 64) ||
            (v is >= 91 and <= 96) || (v is >= 123 and <= 126))
        {
            return true;
        }
        var category = Rune.GetUnicodeCategory(r);
        // Covers the seven punctuation categories, which are contiguous in UnicodeCategory from
        // ConnectorPunctuation to OtherPunctuation.
        return category is >= UnicodeCategory.ConnectorPunctuation
            and <= UnicodeCategory.OtherPunctuation;
    }

    // HuggingFace _is_chinese_char ranges.
    static bool IsCjk(int cp) =>
        (cp is >= 0x4E00 and <= 0x9FFF) ||
        (cp is >= 0x3400 and <= 0x4DBF) ||
        (cp is >= 0x20000 and <= 0x2A6DF) ||
        (cp is >= 0x2A700 and <= 0x2B73F) ||
        (cp is >= 0x2B740 and <= 0x2B81F) ||
        (cp is >= 0x2B820 and <= 0x2CEAF) ||
        (cp is >= 0xF900 and <= 0xFAFF) ||
        (cp is >= 0x2F800 and <= 0x2FA1F);

    /// <summary>
    /// Greedy longest-match-first. An unmatchable span yields one [UNK] for the
    /// whole word (HuggingFace behaviour), not one per remaining character.
    /// </summary>
    internal void WordPieces(string word, List<int> into)
    {
        // Code-point boundaries, not char indices, so a surrogate pair counts
        // once against the cap and is never split.
        var boundaries = new List<int>();
        for (int i = 0; i < word.Length;)
        {
            boundaries.Add(i);
            // IsSurrogatePair is false for a lone surrogate or at the last index, so those count
            // as one unit.
            i += char.IsSurrogatePair(word, i) ? 2 : 1;
        }
        int count = boundaries.Count;
        // A word of 101 code points becomes a single [UNK].
        if (count > MaxCharsPerWord)
        {
            into.Add(UnknownId);
            return;
        }

        // Sentinel so boundaries[end] is valid when end equals count.
        boundaries.Add(word.Length);
        // Pieces are buffered locally so a later failure leaves nothing partial in into.
        var pieces = new List<int>();
        int start = 0;
        // With a vocabulary holding un, ##aff and ##able, unaffable gives those three ids.
        while (start < count)
        {
            int end = count;
            int match = -1;
            // Shrinks end one code point at a time, so the first hit is the longest match.
            for (; start < end; end--)
            {
                // Only the word's first piece is looked up without the ## prefix.
                string piece = start == 0
                    ? word[boundaries[start]..boundaries[end]]
                    : ContinuingPrefix + word[boundaries[start]..boundaries[end]];
                if (_vocab.TryGetValue(piece, out int id))
                {
                    match = id;
                    break;
                }
            }

            if (match < 0)
            {
                into.Add(UnknownId);
                return;
            }

            pieces.Add(match);
            start = end;
        }

        into.AddRange(pieces);
    }
}
