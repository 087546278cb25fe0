namespace ValneLio.Live.Answer;

/// <summary>
/// One routed piece of a streamed answer: lead text, the delimiter, or continuation text.
/// </summary>
public abstract record AnswerPiece
{
    /// <summary>
    /// Private, so only the three nested records can derive from it.
    /// </summary>
    private AnswerPiece()
    {
    }

    /// <summary>
    /// Sealed, so the nested records keep this output and never print their text.
    /// </summary>
    public sealed override string ToString() => "AnswerPiece { Kind = " + GetType().Name + " }";

    /// <summary>Text before the delimiter.</summary>
    public sealed record Lead(string Text) : AnswerPiece;

    /// <summary>The rule line that separates lead from continuation.</summary>
    public sealed record Delimiter : AnswerPiece;

    /// <summary>Text after the delimiter.</summary>
    public sealed record Continuation(string Text) : AnswerPiece;
}
