namespace ValneLio.Live.Detection;

/// <summary>
/// The card left read-but-unfinished when a trigger is announced: how much of it was
/// already said and the splice phrase to join at.
/// </summary>
public sealed record Bridge(int CardId, string SaidSoFar, int SplicePhrase)
{
    /// <summary>
    /// Leaves the SaidSoFar text out of the printed form.
    /// </summary>
    public override string ToString() => $"Bridge {{ CardId = {CardId}, SplicePhrase = {SplicePhrase} }}";
}
