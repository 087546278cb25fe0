using System.Linq;

namespace ValneLio.Core.Overlay;

/// <summary>
/// Every word the overlay confirmation shows or announces, in one place so the screen and the announcement cannot drift apart.
/// </summary>
public static class LiveCodingConfirmCopy
{
    public const string Title = "Write code for this?";

    public const string Code = "Code";
    public const string Ignore = "Ignore";

    /// <summary>What the <see cref="Code"/> button says it does.</summary>
    public const string CodeHint = "Shows the code ValneLio prepared";
    public const string IgnoreHint = "Keeps the spoken answer only";

    /// <summary>The hover shows the same word with the key spelled out.</summary>
    public const string IgnoreTooltip = "Ignore (Esc)";

    /// <summary>What is announced when the card appears.</summary>
    public const string Announcement = "ValneLio: Write code for this? Code or Ignore.";

    /// <summary>More text elements than this are cut from the front, behind an ellipsis.</summary>
    public const int QuoteLimit = 90;

    /// <summary>A space within this many text elements of the cut moves the cut to just after it, so no partial word leads.</summary>
    private const int WordCutWithin = 20;

    /// <summary>The user's own words for the sentence — single-spaced, and clamped with a leading ellipsis.
    /// Grapheme-aware (<see cref="System.Globalization.StringInfo"/>) and word-aware: a long single token falls back to a grapheme cut.</summary>
    public static string Quote(string request)
    {
        // A null separator splits on any whitespace, so "  fix \n this " becomes "fix this". A
        // null request becomes "".
        var single = string.Join(' ', (request ?? "").Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries));
        var g = TextElements(single);
        if (g.Count <= QuoteLimit) return single;

        // Keeps QuoteLimit - 1 elements, so with the ellipsis the result is exactly QuoteLimit.
        // For example, 120 elements skip 31 and keep 89.
        var tail = g.Skip(g.Count - (QuoteLimit - 1)).ToList();
        // The text is single-spaced, so a space is its own text element. A space at index 0 drops
        // only that space.
        var cut = tail.IndexOf(" ");
        // With no space in the first WordCutWithin elements, the cut falls mid-word.
        return cut >= 0 && cut < WordCutWithin
            ? "…" + string.Concat(tail.Skip(cut + 1))
            : "…" + string.Concat(tail);
    }

    /// <summary>Compact countdown words in whole seconds, never negative.</summary>
    public static string Remaining(int seconds) => System.Math.Max(0, seconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + " s";

    /// <summary>The spoken form of the countdown.</summary>
    public static string RemainingName(int seconds) => System.Math.Max(0, seconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + " seconds left";

    /// <summary>Grapheme clusters, so an emoji or combining sequence is never split by the clip.</summary>
    private static System.Collections.Generic.List<string> TextElements(string text)
    {
        // Each text element is at least one char, so the length is an upper bound for the
        // capacity.
        var result = new System.Collections.Generic.List<string>(text.Length);
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (e.MoveNext()) result.Add(e.GetTextElement());
        return result;
    }
}
