using System.Text.Json;
using ValneLio.Core.Companion;
using ValneLio.Core.Models;

namespace ValneLio.Core.CompanionService;

/// <summary>The paired phone the portal names only when claiming.</summary>
public sealed record CompanionClaimedPhone(string Id, string Name, string PhoneIdentityPubkey)
{
    /// <summary>
    /// Never leaks a public key or name through an accidental log or binding.
    /// </summary>
    public override string ToString() => "CompanionClaimedPhone { <redacted> }";
    /// <summary>
    /// Throws when "companion" is absent or is not an object, or when any of its three strings is
    /// missing; a partial phone is never built.
    /// </summary>
    public static CompanionClaimedPhone Parse(string json)
    {
        // GetString returns new strings, so the values read stay valid after the document is
        // disposed.
        using var d = JsonDocument.Parse(json);
        var c = d.RootElement.GetProperty("companion");
        return new(
            CompanionResponseJson.RequiredString(c, "id"),
            CompanionResponseJson.RequiredString(c, "name"),
            CompanionResponseJson.RequiredString(c, "phone_identity_pubkey"));
    }
}

/// <summary>Whether this copy is paired.</summary>
public sealed record CompanionPairingStatus(string? MacDeviceId)
{
    public static CompanionPairingStatus Parse(string json)
    {
        using var d = JsonDocument.Parse(json);
        // Without this check an array or a bare literal would read as unpaired, because
        // OptionalString returns null for non-objects.
        if (d.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException("Expected an object.");
        return new(CompanionResponseJson.OptionalString(d.RootElement, "mac_device_id"));
    }

    /// <summary>
    /// Shows only whether an id is present, never the id itself.
    /// </summary>
    public override string ToString() => $"CompanionPairingStatus {{ HasMacDeviceId = {MacDeviceId is not null} }}";
}

/// <summary>
/// One paired phone or browser. JSON reading tolerates extra members and reads only the fields
/// below. Every date goes through <see cref="CompanionResponseJson.OptionalDate"/>: null means
/// absent or unparseable, never fabricated.
/// </summary>
public sealed record CompanionDeviceSummary(
    string Id,
    string Name,
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? LastSeenAt = null,
    string? PhoneIdentityPubkey = null,
    DateTimeOffset? RevokedAt = null)
{
    public static IReadOnlyList<CompanionDeviceSummary> ParseList(string json)
    {
        using var d = JsonDocument.Parse(json);
        var root = d.RootElement;
        // Companion devices use a `devices` array. Error/boards responses have distinct shapes and are rejected by this parser.
        var array = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("devices", out var inner) ? inner : root;
        if (array.ValueKind != JsonValueKind.Array) throw new FormatException("Expected a device list.");
        var items = new List<CompanionDeviceSummary>();
        // A single item missing its id or name fails the whole list, and no partial list is
        // returned. An empty array gives an empty list.
        foreach (var item in array.EnumerateArray())
        {
            items.Add(new CompanionDeviceSummary(
                CompanionResponseJson.RequiredString(item, "id"),
                CompanionResponseJson.RequiredString(item, "name"),
                CompanionResponseJson.OptionalDate(item, "created_at"),
                CompanionResponseJson.OptionalDate(item, "last_seen_at"),
                CompanionResponseJson.OptionalString(item, "phone_identity_pubkey"),
                CompanionResponseJson.OptionalDate(item, "revoked_at")));
        }
        return items;
    }
}

/// <summary>
/// Why a companion API call failed, collapsed to one redacted kind rather than exposing raw
/// HTTP status, body, URL, server name, or port. Callers consume only these labels and match
/// helpers. The service's <c>code</c> enters only through the
/// <see cref="CompanionApiFailureKind.Service"/> label.
/// </summary>
public sealed class CompanionApiException(
    CompanionApiFailureKind kind,
    string? code = null,
    int? statusCode = null,
    int? retryAfterSeconds = null) : Exception(Label(kind, code))
{
    /// <summary>
    /// Code, StatusCode and RetryAfterSeconds stay on the exception, but only Label decides the
    /// message text.
    /// </summary>
    public CompanionApiFailureKind Kind { get; } = kind;
    public string? Code { get; } = code;
    public int? StatusCode { get; } = statusCode;
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;

    /// <summary>
    /// The short diagnostic label; <c>Service</c> carries its code.
    /// </summary>
    public string LogKind => Label(Kind, Code);

    /// <summary>
    /// Any kind not listed, such as a cast integer, maps to "invalid_response". A Service failure
    /// without a code gives "service:unknown".
    /// </summary>
    private static string Label(CompanionApiFailureKind kind, string? code)
        => kind switch
        {
            CompanionApiFailureKind.InvalidCode => "invalid_code",
            CompanionApiFailureKind.RateLimited => "rate_limited",
            CompanionApiFailureKind.AlreadyPaired => "companion_already_paired",
            CompanionApiFailureKind.NotFound => "not_found",
            CompanionApiFailureKind.SignedOut => "signed_out",
            CompanionApiFailureKind.NotOffered => "not_offered",
            CompanionApiFailureKind.Service => "service:" + (code ?? "unknown"),
            CompanionApiFailureKind.Unavailable => "unavailable",
            _ => "invalid_response",
        };

    /// <summary>
    /// The one redacted log kind for any failure an outcome mapper catches: API and key-store
    /// failures give their own <see cref="LogKind"/>, cancellation gives <c>"cancelled"</c>,
    /// and anything else is <c>"other"</c>.
    /// </summary>
    public static string KindOf(Exception e) => e switch
    {
        CompanionApiException api => api.LogKind,
        CompanionKeyStoreException key => key.LogKind,
        OperationCanceledException => "cancelled",
        _ => "other",
    };
}
