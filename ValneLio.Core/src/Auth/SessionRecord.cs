/*
 * Converts the stored session to a flat JSON object and back, with parsing returning null for any
 * malformed shape instead of throwing. The expiry is written in UTC round-trip form, which
 * TryParse reads back with RoundtripKind.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ValneLio.Core.Auth;

/// <summary>The account session at rest. It carries no access token.</summary>
public sealed record SessionRecord(
    string RefreshToken,
    DateTimeOffset RefreshExpiresAt,
    string? PendingRefreshOperationId = null)
{
    public string ToJson()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("refresh_token", RefreshToken);
            writer.WriteString(
                "refresh_expires_at",
                RefreshExpiresAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            // A missing pending id is written as an explicit null, so the key is always present;
            // TryParse accepts it either as null or as absent.
            if (PendingRefreshOperationId is null)
            {
                writer.WriteNull("pending_refresh_operation_id");
            }
            else
            {
                writer.WriteString("pending_refresh_operation_id", PendingRefreshOperationId);
            }

            writer.WriteEndObject();
        }

        // The writer has already been disposed here, which flushes its buffer into the stream;
        // reading the array earlier could return an incomplete object.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static SessionRecord? TryParse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // TryGetProperty throws on a top-level array, string or number, so anything that is
            // not an object is rejected first.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!root.TryGetProperty("refresh_token", out var tokenElement)
                || tokenElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            if (!root.TryGetProperty("refresh_expires_at", out var expiryElement)
                || expiryElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            if (!DateTimeOffset.TryParse(
                    expiryElement.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var expiry))
            {
                return null;
            }

            string? pendingId = null;
            // A non-string pending id, such as null or a number, is treated as no pending
            // operation rather than invalidating the record.
            if (root.TryGetProperty("pending_refresh_operation_id", out var pendingElement)
                && pendingElement.ValueKind == JsonValueKind.String)
            {
                pendingId = pendingElement.GetString();
            }

            var token = tokenElement.GetString();
            // An empty token rejects the record even when the JSON is otherwise well formed.
            return string.IsNullOrEmpty(token) ? null : new SessionRecord(token, expiry, pendingId);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Never echoes the token.</summary>
    public override string ToString() =>
        $"SessionRecord {{ RefreshExpiresAt = {RefreshExpiresAt:O}, HasPendingOperation = {PendingRefreshOperationId is not null} }}";
}
