using System.Text.Json.Nodes;
using ValneLio.Core.Settings;

namespace ValneLio.Core.Notices;

/// <summary>
/// <see cref="INoticeLedgerStore"/> that persists the ledger as JSON in a file.
///
/// Updating a notice's state is a read-merge-write cycle. A lost update only means a notice
/// may show once more, because the ledger is only de-duplication.
/// </summary>
public sealed class JsonFileNoticeLedgerStore(string filePath)
    : INoticeLedgerStore
{
    private string path = filePath;

    /// <summary>Pause between attempts at reading a store another process is rewriting. A
    /// parameter rather than a constant so tests need not wait real time for a read that is
    /// going to fail.</summary>
    internal Action<TimeSpan> Sleep { get; init; } = Thread.Sleep;

    public NoticeLedger Load()
    {
        try {
            var json = DataFile.ReadWithRetry(path, Sleep);
            return json is null ? NoticeLedger.Empty : Decode(json);
        } catch (Exception ex)
            when (ex is System.Text.Json.JsonException or FormatException
                     or InvalidOperationException
                  ||DataFile.IsReadFailure(ex))
            {
            // An unreadable ledger - or a file mid-rewrite by another copy for longer than we
            // are willing to wait - means no state: show the notice again rather than hide it
            // forever.
            return NoticeLedger.Empty;
        }
    }

    public void Save(NoticeLedger ledger)
    {
        try {
            // Only failures DataFile.IsReadFailure recognises are swallowed; anything else reaches
            // the caller.
            DataFile.WriteAtomically(path, Encode(ledger));
        } catch (Exception ex) when (DataFile.IsReadFailure(ex)) {
            // A ledger that cannot be written just means a notice may show once more; the
            // notice still displays.
        }
    }

    /// <summary>The stored envelope. Entries are keyed by notice id; time is stored as Unix
    /// seconds, which survives a round trip exactly.</summary>
    public static string Encode(NoticeLedger ledger)
    {
        // A null ledger throws here instead of being written as an empty envelope.
        ArgumentNullException.ThrowIfNull(ledger);
        var entries = new JsonObject();
        // Sorting keys ordinally makes the output independent of dictionary order, so an unchanged
        // ledger always encodes to the same text.
        foreach (var (key, entry) in ledger.Entries.OrderBy(kv=> kv.Key, StringComparer.Ordinal))
            entries[key] =
                new JsonObject
                    {
                             ["firstSeen"] = entry.FirstSeen.ToUnixTimeSeconds(),
                             ["cleared"] = entry.Cleared,
                           };
        return new JsonObject { ["entries"] = entries }.ToJsonString();
    }

    /// <summary>
    /// Tolerant read: an envelope that is not an object, a missing entries map, or an entry
    /// that is malformed each degrade to <em>no state for that notice</em> rather than
    /// discarding the whole ledger.
    /// </summary>
    public static NoticeLedger Decode(string json)
    {
        // Malformed JSON throws from Parse here; Load catches it, but direct callers of Decode see
        // the exception.
        if (JsonNode.Parse(json) is not JsonObject root ||
            root["entries"] is not JsonObject entries)
            return NoticeLedger.Empty;

        var result =
            new System.Collections.Generic.Dictionary<string, NoticeLedger.Entry>(StringComparer
                .Ordinal);
        // An entry without an integer firstSeen is skipped, so that notice counts as never seen.
        foreach (var (key, node) in entries)
            if (node is JsonObject entry &&
                entry["firstSeen"] is JsonValue seen &&
                seen.TryGetValue<long>(out var firstSeen)) {
                // A missing or non-boolean cleared reads as false, so the notice shows again.
                var cleared =
                    entry["cleared"] is JsonValue c && c.TryGetValue<bool>(out var flag) && flag;
                result[key] =
                    new NoticeLedger.Entry(DateTimeOffset.FromUnixTimeSeconds(firstSeen), cleared);
            }

        return NoticeLedger.Empty.With(result);
    }
}
