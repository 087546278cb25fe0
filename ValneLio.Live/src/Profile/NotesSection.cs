namespace ValneLio.Live.Profile;

/// <summary>
/// One presented notes section: a label (often empty for the first of several) and
/// its items. <paramref name="Chips"/> is decided once, by label, so a section's
/// items all read the same way whatever the generator happened to separate them with.
/// </summary>
public sealed record NotesSection(string Label, IReadOnlyList<string> Items, bool Chips)
{
    /// <summary>Sections compare by their items' contents, not by list identity.</summary>
    public bool Equals(NotesSection? other) =>
        other is not null && Label == other.Label && Chips == other.Chips
        && Items.SequenceEqual(other.Items);

    /// <summary>
    /// Hashing only the count stays consistent with Equals, because sections with equal item
    /// sequences always have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Label, Chips, Items.Count);
}
