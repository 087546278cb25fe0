namespace ValneLio.Core.Orchestration;

/// <summary>
/// What the operator has asked since the last capture, for the next screen analysis to
/// take into account.
/// </summary>
/// <param name="Lines">
/// Newest-first. Nothing of the conversation before the capture it was typed against is
/// here: that answer was forgotten, the screen underneath it has gone.
/// </param>
/// <param name="CodingContext">
/// True when any of the lines is a request to write code. Keeps the carried text sticky:
/// a coding request followed by "why does this help?" talks about the same screen, and
/// letting the on-screen text decide would lose the addendum at exactly that point.
/// </param>
public sealed record LiveConversation(IReadOnlyList<string> Lines, bool CodingContext = false)
{
    /// <summary>Compares the lines by content, not by list identity.</summary>
    public bool Equals(LiveConversation? other) =>
        other is not null && CodingContext == other.CodingContext && Lines.SequenceEqual(other.Lines);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Lines.Count, CodingContext);

    /// <summary>Names how many lines there are, never what they say.</summary>
    public override string ToString() =>
        $"LiveConversation {{ Lines = {Lines.Count}, CodingContext = {CodingContext} }}";
}
