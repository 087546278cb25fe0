using System;
using System.Collections.Generic;
using System.Linq;

namespace ValneLio.Core.Notices;

public sealed record NoticeLedger
{
    /// <summary>Entries by notice id.</summary>
    public IReadOnlyDictionary<string, Entry> Entries { get; init; }
        = new Dictionary<string, Entry>(StringComparer.Ordinal);

    public NoticeLedger With(Dictionary<string, Entry> entries) => new() { Entries = entries };

    // A record would compare the Entries dictionaries by reference, so two
    // ledgers holding the same entries would compare unequal. This compares
    // them entry by entry instead.

    public bool Equals(NoticeLedger other) =>
        other is not null && Entries.Count == other.Entries.Count
        && Entries.All(kv => other.Entries.TryGetValue(kv.Key, out var entry) && entry == kv.Value);

    /// <summary>
    /// Equal ledgers always hold the same number of entries, so hashing by count stays consistent
    /// with the entry-by-entry Equals, though ledgers of equal size share a hash.
    /// </summary>
    public override int GetHashCode() => Entries.Count;

    public static NoticeLedger Empty { get; } = new();

    public sealed record Entry(DateTimeOffset FirstSeen, bool Cleared = false);
}
