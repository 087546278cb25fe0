using System;
using System.Linq;
using ValneLio.Core.Text;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// The words the LeetCode card speaks, kept apart from the view so that what is
/// shown and what a screen reader announces cannot drift, and so every one of
/// them is testable without a window.
/// </summary>
public static class CodingCardCopy
{
    public const string Copy = "Copy";
    public const string Copied = "Copied";
    public const string WritingLabel = "Writing";
    public const string AnswerLabel = "Answer";

    // The placeholder a step shows before the model has text.
    public const string NotWrittenYet = "Not written yet";

    /// <summary>
    /// The question's name when the question has not streamed yet.
    /// </summary>
    public const string DefaultTitle = "LeetCode solution";

    public const string CutOff = "The answer was cut off. Try again.";

    /// <summary>The hint line in full, and the short form on a card too narrow for it.</summary>
    public const string StepHint = "← → to move between steps · Shift+↑ Shift+↓ to scroll";
    public const string StepHintShort = "← → to move between steps";

    public const string StillBeingWritten = "This step is still being written";

    public const string PreviousStepName = "Previous step";
    public const string NextStepName = "Next step";

    /// <summary>"2 / 5".</summary>
    public static string StepCount(int index, int count)
        => $"{index + 1} / {count}";

    /// <summary>The step's own name: "Step 3 of 5".</summary>
    public static string StepName(int index, int count)
        => $"Step {index + 1} of {count}";

    /// <summary>
    /// What a step knows about itself, spoken in order: which step of how many, its
    /// label, its title, then a code step's size or an explanation step's first sentence.
    /// </summary>
    public static string StepAnnouncement(int index, int count, string label)
        => StepName(index, count) + ", " + label;

    public static string StepAnnouncement(int index, int count, CodingStep step)
    {
        ArgumentNullException.ThrowIfNull(step);

        // The prefix reads "Step 3 of 5, Label" for zero-based index 2.
        var heard = StepAnnouncement(index, count, step.Label);
        if (step.Kind == CodingStepKind.Code)
        {
            var lines = LineCount(step.Code);
            // Singular for exactly one line, as in "1 line".
            return $"{heard}: {step.Title}, {lines} line{(lines == 1 ? "" : "s")}";
        }

        var sentence = FirstSentence(step.Body);
        // With no sentence, the title ends the announcement and no trailing period is added.
        return sentence.Length > 0 ? $"{heard}: {step.Title}. {sentence}" : $"{heard}: {step.Title}";
    }

    /// <summary>How many lines a block of code has, and so how many numbers a gutter needs.</summary>
    public static int LineCount(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // Counts the pieces between '\n', so "" is 1 line and "a\nb\n" is 3, because the trailing
        // newline leaves an empty last piece.
        return code.Split('\n').Length;
    }

    /// <summary>
    /// The first sentence of an explanation's prose, or the first non-empty line when
    /// there is no punctuation to end on. Markdown bold and code markers are stripped,
    /// so a screen reader does not hear them.
    /// </summary>
    public static string FirstSentence(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Markers are stripped before the line search, so a line holding only "**" counts as
        // empty. Only spaces and tabs are trimmed. The sentence comes from the first non-empty
        // line alone and never runs across lines.
        var plain = text.Replace("**", "", StringComparison.Ordinal).Replace("`", "", StringComparison.Ordinal).Split('\n')
            .Select(l => l.Trim(' ', '\t')).FirstOrDefault(l => l.Length > 0) ?? "";
        var end = plain.Length;
        // A stop needs a following space, so the period ending the line never cuts it. The
        // earliest of the three stops wins: "Use a map. Then scan." gives "Use a map."
        foreach (var stop in new[] { ". ", "! ", "? " })
        {
            var at = plain.IndexOf(stop, StringComparison.Ordinal);
            // at + 1 keeps the punctuation mark and drops the space after it.
            if (at >= 0 && at < end) end = at + 1;
        }
        return plain[..end];
    }

    /// <summary>How the card says it takes keyboard input, for the announcement.</summary>
    public static string AccessibilityHint(bool arrowKeys, bool escape)
    {
        var steps = arrowKeys
            ? "Use the arrow keys or the step buttons to move between steps."
            : "Use the step buttons to move between steps.";
        var close = escape ? "Press Escape to close." : "Use the close button to close.";
        return steps + " " + close;
    }

    /// <summary>The card's name in the automation tree, including the title because
    /// more than one card can be open at once.</summary>
    public static string CardName(string title) => "LeetCode solution, " + title;

    /// <summary>A copy button's announcement, naming the code it copies.</summary>
    public static string CopyCodeName(string title) => "Copy " + title;
    public static string CopiedCodeName(string title) => "Copied " + title + " to clipboard";

    /// <summary>A code viewer's name, saying how much is there before its content is heard.</summary>
    public static string CodeName(string title, int lines) => $"{title}, {lines} lines of code";
}
