using System.Collections.Generic;
using System.Linq;
using ValneLio.Live.Teleprompter;

namespace ValneLio.Live.Presentation;

/// <summary>
/// The teleprompter's section rule, as colours and text only.
/// </summary>
/// <remarks>
/// Pure so renderers agree and so it is testable.
/// </remarks>
public static class TeleprompterStyle
{
    /// <summary>The warm amber of the spoken-word highlight.</summary>
    public const uint AmberHex = 0xFFB340;

    /// <summary>Outline width of the spoken glyphs.</summary>
    public const double OutlineWidth = 1.5;

    /// <summary>
    /// The colour of a section's name and border: blue for the summary, purple for the details.
    /// </summary>
    public static uint SectionHex(PhrasePart p) => p == PhrasePart.Summary ? 0x5AC8FAu : 0xBF5AF2u;

    /// <summary>The name the teleprompter shows inline before each section's own text.</summary>
    public static string SectionName(PhrasePart p) => p == PhrasePart.Summary ? "Summary" : "Details";

    /// <summary>
    /// Pens the ONE word at the clock's position in amber and leaves the rest white.
    ///
    /// One word, NOT a run of them: <c>currentWord</c> is the first of the words STILL TO SAY,
    /// which is the caret's position, not the span toward it.
    /// </summary>
    public static IReadOnlyList<Segment> Segments(IReadOnlyList<string> words, int? currentWord)
    {
        // With no words there are no segments, so Highlighted yields empty text and no amber.
        if (words.Count == 0)
            return System.Array.Empty<Segment>();
        // A null or out-of-range position (for example Count, once every word is said) draws
        // everything white as one run.
        if (currentWord is not { } i || i < 0 || i >= words.Count)
            return new[] { new Segment(TeleprompterText.JoinWords(words), false) };
        var segments = new List<Segment>();
        // The separator before the current word stays in the leading white run, so the amber run
        // holds the word alone.
        if (i > 0)
            segments.Add(new Segment(
                TeleprompterText.JoinWords(words.Take(i)) + TeleprompterText.Separator(words[i - 1], words[i]),
                false));
        segments.Add(new Segment(words[i], true));
        if (i < words.Count - 1)
            segments.Add(new Segment(
                TeleprompterText.Separator(words[i], words[i + 1]) + TeleprompterText.JoinWords(words.Skip(i + 1)),
                false));
        return segments;
    }

    /// <summary>
    /// The text with ONE word highlighted, and where that word falls — so a test can pin the mark
    /// rather than paint and hope. Returns the word's start and length in the joined text.
    /// </summary>
    public static (string Text, (int Start, int Length)? Amber) Highlighted(
        IReadOnlyList<string> words, int? currentWord)
    {
        var builder = new System.Text.StringBuilder();
        (int Start, int Length)? amber = null;
        // Segments yields at most one amber run, so amber is set at most once.
        foreach (var (text, isAmber) in Segments(words, currentWord))
        {
            // The start is the length built so far. For example, runs "Hello " and "world" give an
            // amber of (6, 5).
            if (isAmber) amber = (builder.Length, text.Length);
            builder.Append(text);
        }
        return (builder.ToString(), amber);
    }

    /// <summary>A run of the teleprompter text and whether it is the spoken highlight.</summary>
    public sealed record Segment(string Text, bool Amber);
}
