/*
 * Turns a server error body into its code, message and request id, and returns null rather than
 * throwing for any body that is not in that shape.
 */
using System.Text;
using System.Text.Json;

namespace ValneLio.Core.Analysis;

/// <summary>Server error envelope: { "error": { "code", "message", "request_id" } }.</summary>
public sealed record ApiErrorEnvelope(string Code, string Message, string? RequestId)
{
    public static ApiErrorEnvelope? TryParse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that is not an object, a missing error object, or a code that is not a string
            // each gives null.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("error", out var err)
                || err.ValueKind != JsonValueKind.Object
                || !err.TryGetProperty("code", out var code)
                || code.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var codeStr = code.GetString();
            // An empty code string also counts as no envelope.
            if (string.IsNullOrEmpty(codeStr)) return null;
            return new ApiErrorEnvelope(codeStr, Str(err, "message")!, Str(err, "request_id"));
        }
        catch (JsonException)
        {
            // Malformed JSON is handled the same way, so callers only need to check for null.
            return null;
        }
    }

    /// <summary>
    /// Gives null when the property is missing or is not a JSON string.
    /// </summary>
    private static string? Str(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
