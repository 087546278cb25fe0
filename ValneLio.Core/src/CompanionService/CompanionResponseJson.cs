using System.Globalization;
using System.Text.Json;

namespace ValneLio.Core.CompanionService;

/// <summary>Small strict-for-fields JSON reading helpers shared by the companion response records.</summary>
public static class CompanionResponseJson
{
    /// <summary>
    /// A present value that is not a string counts as missing, so "id": 5 or "id": null throws.
    /// </summary>
    public static string RequiredString(JsonElement o, string name)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()!
            : throw new FormatException("Missing " + name + ".");

    /// <summary>
    /// JSON null, a number, or a non-object container all give null, the same as an absent member.
    /// </summary>
    public static string? OptionalString(JsonElement o, string name)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    public static DateTimeOffset? OptionalDate(JsonElement o, string name)
    {
        // Parsed with the invariant culture, assuming UTC when no offset is given; an absent or
        // unparseable value returns null and never invents a date.
        var s = OptionalString(o, name);
        // Text with an explicit offset keeps that offset. Only text without an offset is read as
        // UTC.
        return s is not null
            && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d
            : null;
    }
}
