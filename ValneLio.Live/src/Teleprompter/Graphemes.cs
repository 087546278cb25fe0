using System.Text;

namespace ValneLio.Live.Teleprompter;

/// <summary>Helpers over text-element (grapheme-cluster) boundaries, so a cluster is counted and compared as one element.</summary>
internal static class Graphemes
{
    public static string[] Of(string s)
    {
        if (s.Length == 0) return [];
        // s.Length is an upper bound on the element count.
        var list = new List<string>(s.Length);
        var en = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        while (en.MoveNext())
            list.Add((string)en.Current);
        return [.. list];
    }

    public static int Count(string s) =>
        s.Length == 0 ? 0 : new System.Globalization.StringInfo(s).LengthInTextElements;

    /// <summary>The first scalar of a grapheme. DecodeFromUtf16, never one code unit: every
    /// predicate below is a property of a scalar, and a surrogate half is none of them.</summary>
    public static Rune First(string element) =>
        Rune.DecodeFromUtf16(element, out var rune, out _) == System.Buffers.OperationStatus.Done
            ? rune
            : Rune.ReplacementChar;

    public static bool IsLetter(string element) => element.Length > 0 && Rune.IsLetter(First(element));

    public static bool IsNumber(string element) => element.Length > 0 && Rune.IsNumber(First(element));

    public static bool IsUpper(string element) => element.Length > 0 && Rune.IsUpper(First(element));

    public static bool IsLower(string element) => element.Length > 0 && Rune.IsLower(First(element));

    public static bool IsWhiteSpace(string element) => element.Length > 0 && Rune.IsWhiteSpace(First(element));

    /// <summary>Splits on every grapheme <paramref name="separator"/> accepts, never through
    /// one: a non-ASCII space separates words like any other.</summary>
    public static List<string> Split(string s, Func<string, bool> separator)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        foreach (var element in Of(s))
        {
            if (separator(element))
            {
                // Consecutive, leading or trailing separators yield no empty words.
                if (current.Length > 0)
                {
                    words.Add(current.ToString());
                    current.Clear();
                }
            }
            else
            {
                current.Append(element);
            }
        }

        // Adds the last word, which no separator follows.
        if (current.Length > 0) words.Add(current.ToString());
        return words;
    }

    public static List<string> SplitWhitespace(string s) => Split(s, IsWhiteSpace);
}
