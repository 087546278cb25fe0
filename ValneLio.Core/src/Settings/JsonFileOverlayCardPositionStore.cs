using System.Text.Json;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Settings;

/// <summary>IOverlayCardPositionStore over one small per-device record.
/// Missing or undecodable content reads as no anchor (the default), because a corrupt
/// placement record must never stop the card from appearing. Save and Reset are best-effort:
/// a file that cannot be written or deleted is ignored, and Changed is raised either way.</summary>
public sealed class JsonFileOverlayCardPositionStore : IOverlayCardPositionStore
{
    private readonly string _filePath;

    public JsonFileOverlayCardPositionStore(string filePath)
    {
        _filePath = filePath;
        Sleep = Thread.Sleep;
    }

    internal Action<TimeSpan> Sleep { get; init; }
    public event Action? Changed;

    public OverlayCardAnchor? Anchor
    {
        get
        {
            try
            {
                string? json = DataFile.ReadWithRetry(_filePath, Sleep);
                // Decode throws JsonException on malformed text. That exception and any read
                // failure are caught below, so the getter returns null instead.
                return json is null ? null : Decode(json);
            }
            catch (Exception e) when (e is JsonException || DataFile.IsReadFailure(e)) { return null; }
        }
    }

    public void Save(OverlayCardAnchor anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        // IsReadFailure serves as the filter here: IO and access errors on write are swallowed,
        // while other exceptions still propagate.
        try { DataFile.WriteAtomically(_filePath, Encode(anchor)); }
        catch (Exception e) when (DataFile.IsReadFailure(e)) { }
        // Changed fires even when the write failed. Listeners that re-read Anchor then get
        // whatever the file holds.
        Changed?.Invoke();
    }

    public void Reset()
    {
        try { if (File.Exists(_filePath)) File.Delete(_filePath); }
        catch (Exception e) when (DataFile.IsReadFailure(e)) { }
        Changed?.Invoke();
    }

    /// <summary>The on-disk shape, exposed so tests can assert the documented format.</summary>
    public static string Encode(OverlayCardAnchor anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        var root = new System.Text.Json.Nodes.JsonObject
        {
            ["corner"] = OverlayCardAnchor.Raw(anchor.Corner),
            ["x"] = anchor.X,
            ["y"] = anchor.Y,
        };
        // The record is a single object holding a corner string and x and y as JSON numbers.
        return root.ToJsonString();
    }

    /// <summary>null for anything that is not a valid anchor inside the unit square.</summary>
    public static OverlayCardAnchor? Decode(string json)
    {
        // A root that parses to a literal null, an array or a scalar gives null here. Malformed
        // text throws instead.
        if (System.Text.Json.Nodes.JsonNode.Parse(json) is not System.Text.Json.Nodes.JsonObject root)
            return null;
        if (root["corner"] is not System.Text.Json.Nodes.JsonValue cornerValue
            || !cornerValue.TryGetValue<string>(out string? cornerRaw)
            || OverlayCardAnchor.Parse(cornerRaw) is not { } corner)
            return null;
        // Only JSON numbers are accepted. An x written as the string "0.5" makes the whole anchor
        // null rather than being converted.
        if (!Number(root["x"], out double x) || !Number(root["y"], out double y))
            return null;
        // The bounds are inclusive: 0 and 1 are kept, while -0.01 or 1.01 reads as no anchor.
        if (!double.IsFinite(x) || !double.IsFinite(y) || x < 0 || x > 1 || y < 0 || y > 1)
            return null;
        return new OverlayCardAnchor(corner, x, y);
    }

    private static bool Number(System.Text.Json.Nodes.JsonNode? node, out double value)
    {
        // value is given 0 first because an out parameter must be set on every path, including the
        // ones that return false.
        value = 0;
        return node is System.Text.Json.Nodes.JsonValue v
            && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
            && v.TryGetValue(out value);
    }
}
