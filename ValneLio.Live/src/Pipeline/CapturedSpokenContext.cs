namespace ValneLio.Live.Pipeline;

/// <summary>The spoken lines captured around a question, and whether they came from a coding context. Immutable.</summary>
public sealed record CapturedSpokenContext(IReadOnlyList<string> Lines, bool CodingContext = false)
{
    /// <summary>
    /// One shared instance, with no lines and CodingContext false.
    /// </summary>
    public static CapturedSpokenContext Empty { get; } = new(Array.Empty<string>());

    // Compared by content: the same lines in the same order.
    public bool Equals(CapturedSpokenContext? other)
        => other is not null && CodingContext == other.CodingContext && Lines.SequenceEqual(other.Lines);

    /// <summary>
    /// Uses only the count and the flag, so equal contexts hash alike; different lines of the same
    /// count collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Lines.Count, CodingContext);

    public override string ToString() => $"CapturedSpokenContext {{ Lines = {Lines.Count}, CodingContext = {CodingContext} }}";
}
