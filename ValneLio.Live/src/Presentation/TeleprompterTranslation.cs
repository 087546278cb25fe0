using System;
using System.Collections.Generic;
using System.Linq;
using ValneLio.Live.Answer;
using ValneLio.Live.Teleprompter;

namespace ValneLio.Live.Presentation;

/// <summary>
/// The part of the model's translation the teleprompter may SHOW.
/// </summary>
/// <remarks>
/// MEASURED BY WIDTH. The cap is on the WIDTH of what is drawn, so a CJK ideograph counts as
/// two columns.
///
/// DROP WHOLE SENTENCES, NEVER TRUNCATE MID-WORD. The excerpt follows the speech clock: sentences
/// at the front drop away and the caption keeps the sentence being spoken plus as many before it
/// as fit.
/// </remarks>
public sealed record TeleprompterTranslation
{
    /// <summary>
    /// Most of the teleprompter translation SHOWN, in width units.
    /// </summary>
    /// <remarks>
    /// Measured with <see cref="Width"/>, not by element count.
    /// </remarks>
    public const int ExcerptBudget = 240;

    public TeleprompterTranslation(string Text, string Locale, bool CutOff, PhrasePart Part)
    { this.Text = Text; this.Locale = Locale; this.CutOff = CutOff; this.Part = Part; }

    /// <summary>Which part this string belongs to.</summary>
    public PhrasePart Part { get; init; }

    public string Text { get; init; }
    public string Locale { get; init; }

    /// <summary>
    /// The model stopped before it was finished with this translation.
    /// </summary>
    public bool CutOff { get; init; }

    /// <summary>
    /// The part of the model's translation of <paramref name="card"/> that `part` should show —
    /// null when there is nothing worth showing.
    /// </summary>
    /// <remarks>
    /// Withheld when empty, unless the translation was cut off.
    /// </remarks>
    public static TeleprompterTranslation? Make(AnswerCard card, PhrasePart part, double progress)
    {
        // A continuation card only extends a pitch, so it always shows the second section's translation.
        var effective = card.ContinuesCardId is not null ? PhrasePart.Continuation : part;
        // Details and Continuation both read AdvancedTranslation.
        var translation = effective == PhrasePart.Summary
            ? card.ExpressTranslation
            : card.AdvancedTranslation;      // Details AND Continuation are the second section
        // The cut-off flag goes with the second section. It goes with the summary only when there
        // is no details text to carry it.
        var truncated = card.TranslationTruncated
                        && (effective == PhrasePart.Continuation || card.AdvancedTranslation.Length == 0);
        // Empty but cut-off text still yields a translation with empty Text, so the cut-off state
        // can be shown.
        if (translation.Length == 0 && !truncated) return null;

        // This carries the requested part, not the effective one.
        return new TeleprompterTranslation(
            Excerpt(translation, progress),
            card.TranslationLanguage,
            truncated,
            part);
    }

    /// <summary>
    /// The slice of <paramref name="text"/> worth showing when the clock is at
    /// <paramref name="progress"/>: whole sentences that fit in <paramref name="budget"/>, ending
    /// with the sentence being spoken, led by <c>… </c> when earlier sentences were dropped.
    /// </summary>
    public static string Excerpt(string text, double progress, int budget = ExcerptBudget)
    {
        var sentences = Sentences(text);
        if (sentences.Count == 0) return "";

        // Sentences are rejoined with single spaces, which is the spacing that WidthFrom and total
        // count.
        var whole = string.Join(" ", sentences);

        var widths = sentences.Select(Width).ToArray();

        // Widths [10, 20, 30] give WidthFrom(1, 2) = 50 + 1 space = 51.
        int WidthFrom(int k, int to) => widths.Skip(k).Take(to - k + 1).Sum() + to - k;   // + the joining spaces

        var total = widths.Sum() + sentences.Count - 1;
        // A single sentence is returned whole even over budget, because a sentence is never cut.
        if (total <= budget || sentences.Count == 1) return whole;   // fits, or a single sentence

        // A whole number of sentences: the position is only read at sentence granularity.
        var target = total * Math.Min(1.0, Math.Max(0.0, progress));
        // f becomes the first sentence whose end, plus its space, passes target, or the last
        // sentence if none does. For example, widths [100, 100, 100] give total 302, and progress
        // 0.5 gives target 151, so at reaches 101 and then 202, and f = 1.
        var f = 0; var at = 0;
        for (var i = 0; i < widths.Length; i++)
        {
            at += widths[i] + 1;                              // a space after every sentence
            if (at > target) { f = i; break; }
            f = i;
        }
        var last = f;                                         // the sentence being spoken
        while (f > 0 && WidthFrom(f - 1, last) + 2 <= budget) f--;   // the `… ` the join adds
        // The tail runs from sentence f to the sentence being spoken.
        var tail = string.Join(" ", sentences.Skip(f).Take(last - f + 1));
        return f > 0 ? "… " + tail : tail;
    }

    /// <summary>
    /// The text's sentences, in order — the unit <see cref="Excerpt"/> clips to. A sentence ends at a
    /// newline, at <c>。</c> <c>！</c> <c>？</c>, or at <c>.</c> <c>!</c> <c>?</c> followed by white space
    /// or the end of the text, so a decimal point is not a sentence boundary.
    /// </summary>
    internal static IReadOnlyList<string> Sentences(string text)
    {
        var output = new List<string>();
        var current = new System.Text.StringBuilder();
        void Flush()
        {
            // Trimming first lets a marker after leading spaces still match.
            var sentence = current.ToString().Trim();
            // A leading list marker is stripped.
            foreach (var marker in new[] { "- ", "• ", "* " })
                if (sentence.StartsWith(marker, StringComparison.Ordinal))
                    sentence = sentence[marker.Length..].Trim(' ', '\t');
            // Empty or marker-only pieces are dropped, so blank lines produce no sentences.
            if (sentence.Length > 0) output.Add(sentence);
            current.Clear();
        }

        // Each element is a grapheme string, so CRLF and a base with its combining marks stay
        // whole.
        var graphemes = ValneLio.Live.Teleprompter.Graphemes.Of(text);
        for (var i = 0; i < graphemes.Length; i++)
        {
            var ch = graphemes[i];
            // The newline itself is not appended.
            if (IsNewline(ch)) { Flush(); continue; }      // a line is a sentence of its own
            current.Append(ch);
            // Full-width terminators end a sentence at once, since CJK text often has no following
            // space.
            if (ch == "。" || ch == "！" || ch == "？") { Flush(); continue; }
            if (ch == "." || ch == "!" || ch == "?")
            {
                // At the end of the text, or ahead of white space — never a decimal point.
                if (i + 1 == graphemes.Length || ValneLio.Live.Teleprompter.Graphemes.IsWhiteSpace(graphemes[i + 1]))
                    Flush();
            }
        }
        // This catches a final sentence with no terminator.
        Flush();
        return output;
    }

    /// <summary>Any newline — must not survive into a sentence.</summary>
    /// <remarks>CRLF is ONE grapheme, so it is listed rather than left to fall through.</remarks>
    private static bool IsNewline(string ch) => ch is
        "\r\n" or "\n" or "\u000B" or "\u000C" or "\r" or "\u0085" or "\u2028" or "\u2029";

    /// <summary>
    /// Columns a string takes on screen: 1 for most of what a teleprompter sees, 2 for a
    /// CJK ideograph, kana, Hangul, or full-width form. What makes the clamp script-neutral.
    /// </summary>
    public static int Width(string s)
    {
        var w = 0;
        // Runes count a surrogate pair once, and anything above U+FFFF counts as 1. For example,
        // "日本 ok" is 2+2+1+1+1 = 7.
        foreach (var rune in s.EnumerateRunes())
            w += rune.Value is >= 0x1100 and <= 0x11FF        // Hangul Jamo
                or >= 0x2E80 and <= 0x9FFF                    // CJK radicals, kana, compatibility Jamo, ideographs
                or >= 0xAC00 and <= 0xD7AF                    // Hangul syllables
                or >= 0xF900 and <= 0xFAFF                    // CJK compatibility
                or >= 0xFF00 and <= 0xFF60                    // full-width forms
                ? 2 : 1;
        return w;
    }

    /// <summary>The state only — never the translated text.</summary>
    public override string ToString() => $"TeleprompterTranslation {{ Part = {Part}, CutOff = {CutOff} }}";

    /// <summary>
    /// The record has an explicit constructor, so no positional Deconstruct is generated, and this
    /// one supplies it.
    /// </summary>
    public void Deconstruct(out string Text, out string Locale, out bool CutOff, out PhrasePart Part)
    {
        Text = this.Text;
        Locale = this.Locale;
        CutOff = this.CutOff;
        Part = this.Part;
    }
}
