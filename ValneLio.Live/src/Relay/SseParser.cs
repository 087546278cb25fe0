using System.Text;
using System.Text.Json;
using ValneLio.Core.Analysis;

namespace ValneLio.Live.Relay;

/// <summary>A typed server event parsed from the SSE stream.</summary>
public abstract record LiveServerEvent
{
    /// <summary>
    /// The private constructor keeps the event set closed to the nested records.
    /// </summary>
    private LiveServerEvent()
    {
    }

    /// <summary>The session was revoked.</summary>
    public sealed record Revoked(string Reason) : LiveServerEvent;

    /// <summary>Usage hit the limit for the given window.</summary>
    public sealed record LimitReached(UsageWindow Window, DateTimeOffset? ResetsAt) : LiveServerEvent;

    /// <summary>The service is in maintenance — show the message.</summary>
    public sealed record Maintenance(string? Message) : LiveServerEvent
    {
        /// <summary>
        /// Only reports whether a message exists, keeping its text out of logs.
        /// </summary>
        public override string ToString() => $"Maintenance {{ HasMessage = {Message is not null} }}";
    }

    /// <summary>Parses one mapped SSE event into its typed record, or null for an unknown event.</summary>
    public static LiveServerEvent? Parse(string name, string data)
    {
        // Malformed JSON or a non-object root leaves root null, so each known event still parses
        // using its defaults instead of throwing.
        JsonDocument? doc = null;
        JsonElement? root = null;
        try
        {
            doc = JsonDocument.Parse(data);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                root = doc.RootElement;
            }
        }
        catch (JsonException)
        {
        }

        // The borrowed root reads from the document's memory, so the document is disposed only
        // after every field is read. A null document from a failed parse is allowed here.
        using (doc)
        {
            // Any window other than "day", even a missing one, maps to Weekly. A reset time
            // without an offset is read as UTC, and an unparseable one becomes null.
            return name switch
            {
                "revoked" => new Revoked(ReadString(root, "reason") ?? "signed_out"),
                "limit_reached" => new LimitReached(
                    ReadString(root, "window") == "day" ? UsageWindow.Day : UsageWindow.Month,
                    ReadString(root, "resets_at") is { } r
                    && DateTimeOffset.TryParse(r, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var dto)
                        ? dto : null),
                "maintenance" => new Maintenance(ReadString(root, "message")),
                _ => null,
            };
        }
    }

    private static string? ReadString(JsonElement? root, string key) =>
        root is { } el && el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}

/// <summary>The live session was not found.</summary>
public sealed class LiveSessionNotFoundException : Exception
{
    public LiveSessionNotFoundException() : base("live_session_not_found")
    {
    }
}

/// <summary>The live session record is unavailable.</summary>
public sealed class LiveSessionRecordUnavailableException : Exception
{
    public LiveSessionRecordUnavailableException() : base("live_session_record_unavailable")
    {
    }
}
