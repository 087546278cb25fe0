using System.Text.Json;
using ValneLio.Core.Companion;

namespace ValneLio.Core.CompanionService;

/// <summary>
/// A forward element kept as opaque raw JSON, validated only for a parseable
/// <c>trigger_id</c> and an integer <c>revision</c>. Its text is never printed.
/// </summary>
public sealed class CompanionForwardPayload
{
    /// <summary>
    /// The constructor is private, so every instance comes from From with an already validated id
    /// and revision.
    /// </summary>
    private CompanionForwardPayload(string json, string triggerId, int revision)
    {
        Json = json;
        TriggerId = triggerId;
        Revision = revision;
    }

    public string Json { get; }
    public string TriggerId { get; }
    public int Revision { get; }

    /// <summary>
    /// Returns null, never throws, for a non-object, or a missing or unparseable trigger_id, or a
    /// revision that is absent, non-numeric, fractional or outside Int32.
    /// </summary>
    public static CompanionForwardPayload? From(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        var id = CompanionResponseJson.OptionalString(element, "trigger_id");
        JsonElement rev;
        if (id is null || !CompanionTriggerId.TryParse(id, out _)) return null;
        if (!element.TryGetProperty("revision", out rev)
            || rev.ValueKind != JsonValueKind.Number
            || !rev.TryGetInt32(out var parsedRevision))
            return null;
        // The raw text is kept verbatim, including members that were not validated here.
        return new(element.GetRawText(), id, parsedRevision);
    }

    public override string ToString() => "CompanionForwardPayload { <redacted> }";
}
