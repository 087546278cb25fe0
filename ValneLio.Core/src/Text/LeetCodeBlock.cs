namespace ValneLio.Core.Text;

/// <summary>
/// A semantic unit of an answer. AVALONIA-NATIVE: theory-02 §8.4 parsed answers to
/// blocks precisely so a UI framework â€” YOUR framework â€” can render a heading, a
/// complexity line, a code block. The block model is the contract between the core's
/// answer text and however it is displayed.
/// </summary>
public abstract record LeetCodeBlock
{
    public sealed record Heading(int Level, string Text) : LeetCodeBlock;
    public sealed record Paragraph(string Text) : LeetCodeBlock;
    /// <summary>
    /// Language is lowercase, or empty when neither the fence nor a preceding code heading names
    /// one; Source keeps its lines untrimmed, joined by newlines.
    /// </summary>
    public sealed record Code(string Language, string Source) : LeetCodeBlock;
    public sealed record List(IReadOnlyList<string> Items) : LeetCodeBlock;
    public sealed record Complexity(string Label, string Text) : LeetCodeBlock;
}
