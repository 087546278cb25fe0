using System.Text.Json;
using ValneLio.Core.Analysis; // internal by design; SseEvent/SseReader are Core's event-block machinery.
using ValneLio.Live.Answer;

namespace ValneLio.Live.Relay;

/// <summary>
/// Decodes the relay's own SSE feed into <see cref="AnswerStreamEvent"/>. The relay emits five
/// shapes: <c>message_start</c> (its <c>message.usage</c> carries the input-side token counts),
/// <c>content_block_delta</c> (<c>delta.type == "text_delta"</c>), <c>message_delta</c> (a nested
/// <c>delta.stop_reason</c> and a top-level <c>usage.output_tokens</c>), <c>message_stop</c>, and
/// <c>error</c> (its <c>error.type</c> is carried verbatim as the exception's provider code).
/// Any other type, such as <c>ping</c>, returns <c>null</c>.
/// </summary>
public sealed class RelayStreamDecoder
{
    /// <summary>
    /// Usage and stop reason build up across Decode calls, so one instance serves one stream's
    /// frames in order.
    /// </summary>
    private TokenUsage _usage = new(null, null, null, null);
    private string? _stopReason;

    /// <summary>
    /// Decodes one SSE event — its <c>data:</c> payload is discriminated by its own JSON
    /// <c>type</c> field. Unknown <c>type</c> values and undecodable payloads return
    /// <c>null</c> so a future kind never breaks this client.
    /// </summary>
    /// <exception cref="AnswerStreamException">Thrown for an <c>error</c> frame.</exception>
    public AnswerStreamEvent? Decode(SseEvent e)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(e.Data);
        }
        catch (JsonException)
        {
            return null;
        }

        // The document is disposed on every exit, including the error throw. Only strings copied
        // out by GetString leave this block.
        using (doc)
        {
            var root = doc.RootElement;
            // A JSON array, a missing type or a numeric type all yield null, the same as an
            // unknown kind.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("type", out var typeProp) ||
                typeProp.ValueKind != JsonValueKind.String) return null;

            switch (typeProp.GetString())
            {
                case "content_block_delta":
                    // An empty text string still yields a TextDelta; only a missing or non-string
                    // text yields null.
                    if (root.TryGetProperty("delta", out var delta) &&
                        delta.ValueKind == JsonValueKind.Object &&
                        Str(delta, "type") == "text_delta" && Str(delta, "text") is { } text)
                        return new AnswerStreamEvent.TextDelta(text);
                    return null;
                case "message_start":
                    if (root.TryGetProperty("message", out var msg) &&
                        msg.ValueKind == JsonValueKind.Object &&
                        msg.TryGetProperty("usage", out var u) &&
                        u.ValueKind == JsonValueKind.Object)
                    {
                        // Output tokens are taken from message_delta only.
                        var usage = ParseUsage(u) with { OutputTokens = null };
                        if (!usage.HasInput) return null; // nothing useful to merge — dropped
                        _usage = _usage.Merge(usage);
                        return new AnswerStreamEvent.Usage(_usage);
                    }
                    return null;
                case "message_delta":
                    // A missing or JSON-null stop_reason leaves the earlier value in place, so the
                    // last string seen wins.
                    if (root.TryGetProperty("delta", out var md) &&
                        md.ValueKind == JsonValueKind.Object &&
                        Str(md, "stop_reason") is { } stop) _stopReason = stop;
                    // A usage block without output_tokens is dropped.
                    if (root.TryGetProperty("usage", out var tu) &&
                        tu.ValueKind == JsonValueKind.Object &&
                        ParseUsage(tu) is { OutputTokens: not null } deltaUsage)
                    {
                        // The event carries the merged running total, not just this frame's
                        // counts.
                        _usage = _usage.Merge(deltaUsage);
                        return new AnswerStreamEvent.Usage(_usage);
                    }
                    return null;
                case "message_stop":
                    // Null when no message_delta carried a stop_reason. State is not reset here.
                    return new AnswerStreamEvent.MessageStop(_stopReason);
                case "error":
                    var providerCode = root.TryGetProperty("error", out var error) &&
                        error.ValueKind == JsonValueKind.Object ? Str(error, "type") : null;
                    // The status code is null here. providerCode is null when error is absent or
                    // not an object, or when its type is not a string.
                    throw new AnswerStreamException(StreamErrorKind.ApiError, null, null, null, providerCode);
                default:
                    return null;
            }
        }
    }

    private static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A count that does not fit Int32 reads as missing: 3000000000 or 12.5 gives null rather than
    /// throwing.
    /// </summary>
    private static int? Int(JsonElement o, string name) =>
        o.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt32(out var number)
            ? number
            : null;

    private static TokenUsage ParseUsage(JsonElement u) =>
        new(Int(u, "input_tokens"), Int(u, "output_tokens"),
            Int(u, "cache_read_input_tokens"), Int(u, "cache_creation_input_tokens"));
}
