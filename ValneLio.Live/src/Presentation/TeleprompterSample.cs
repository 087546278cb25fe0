namespace ValneLio.Live.Presentation;

/// <summary>
/// Side-panel sample pipeline text: <see cref="Before"/> / <see cref="Said"/> (dim), then <see cref="Word"/>
/// and <see cref="ToSay"/> highlighted in the same colour, then <see cref="After"/> (dim).
/// </summary>
public sealed record TeleprompterSample(
    IReadOnlyList<string> Before,
    string Said,
    string Word,
    string ToSay,
    IReadOnlyList<string> After)
{
    /// <inheritdoc />
    public bool Equals(TeleprompterSample? other) =>
        other is not null
        && Said == other.Said && Word == other.Word && ToSay == other.ToSay
        && Before.SequenceEqual(other.Before) && After.SequenceEqual(other.After);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Said, Word, ToSay, Before.Count, After.Count);
}
