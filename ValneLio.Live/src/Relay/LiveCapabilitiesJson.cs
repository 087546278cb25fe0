using System.Text.Json;
using ValneLio.Live.Answer;

namespace ValneLio.Live.Relay;

/// <summary>
/// Reads <c>GET v1/live/capabilities</c>:
/// <c>{"available":bool, "max_tokens":{purpose:int}, "max_body_bytes":int?, "events":bool?, "max_system_chars":int?}</c>.
/// Fields of the wrong kind count as absent; a body that is not a JSON object is a transport error.
/// </summary>
public static class LiveCapabilitiesJson
{
    public static LiveCapabilities Parse(byte[] body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // An array or scalar root is thrown as JsonException, so it takes the same
            // invalid_capabilities_response path as malformed JSON.
            if (root.ValueKind != JsonValueKind.Object) throw new JsonException();
            // Stays null when max_tokens is absent or not an object; an empty object gives an
            // empty dictionary.
            Dictionary<string, int>? maxTokens = null;
            if (root.TryGetProperty("max_tokens", out var mt) && mt.ValueKind == JsonValueKind.Object)
            {
                maxTokens = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var p in mt.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out var n)) maxTokens[p.Name] = n;
            }
            return new LiveCapabilities(
                root.TryGetProperty("available", out var a) && a.ValueKind == JsonValueKind.True,
                maxTokens, Int(root, "max_body_bytes"), Bool(root, "events"))
            {
                MaxSystemChars = Int(root, "max_system_chars"),
            };
        }
        catch (JsonException)
        {
            throw new AnswerStreamException(StreamErrorKind.Transport, code: "invalid_capabilities_response");
        }
    }

    private static int? Int(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    private static bool? Bool(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
}
