/*
 * Defines the immutable wire records used for companion pairing, credential delivery, token pairs
 * and API errors. Each record converts to a CompanionJsonValue with a builder and back with a
 * reader, using snake_case keys. Optional members are written with AddIfPresent and read with the
 * Optional reader calls. Several records override ToString so that log output keeps identifiers
 * but leaves out codes and tokens. CompanionApiError can also decode raw UTF-8 bytes through an
 * error envelope.
 */
namespace ValneLio.Core.Companion;

/// <summary>
/// The 300 default applies only when the ticket is built directly in code; FromJsonValue always
/// passes the value read from ttl_seconds, so decoding never falls back to it.
/// </summary>
public sealed record CompanionPairingTicket(
    string PairingId,
    string Code,
    string PollToken,
    DateTimeOffset ExpiresAt,
    int TtlSeconds = 300) : ICompanionJsonCodable<CompanionPairingTicket>
{
    public CompanionJsonValue ToJsonValue()
    {
        return new CompanionJsonObjectBuilder()
            .Add("pairing_id", PairingId)
            .Add("code", Code)
            .Add("poll_token", PollToken)
            .Add("expires_at", ExpiresAt)
            .Add("ttl_seconds", TtlSeconds)
            .Build();
    }

    public static CompanionPairingTicket FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        return new CompanionPairingTicket(
            reader.String("pairing_id"),
            reader.String("code"),
            reader.String("poll_token"),
            reader.Date("expires_at"),
            reader.Int("ttl_seconds"));
    }

    /// <summary>
    /// Code and PollToken are printed as &lt;redacted&gt;, while PairingId, the expiry formatted by
    /// CompanionJson.FormatDate, and the TTL stay visible.
    /// </summary>
    public override string ToString()
    {
        return $"CompanionPairingTicket {{ PairingId = {PairingId}, Code = <redacted>, PollToken = <redacted>, ExpiresAt = {CompanionJson.FormatDate(ExpiresAt)}, TtlSeconds = {TtlSeconds} }}";
    }
}

public sealed record CompanionPairingRequestPoll(
    CompanionPairingRequestState State,
    DateTimeOffset ExpiresAt,
    CompanionCredentialsPayload? Credentials = null) : ICompanionJsonCodable<CompanionPairingRequestPoll>
{
    /// <summary>
    /// State is written as its wire string from CompanionWireNames, not as the enum name.
    /// </summary>
    public CompanionJsonValue ToJsonValue()
    {
        return new CompanionJsonObjectBuilder()
            .Add("state", CompanionWireNames.ToWire(State))
            .Add("expires_at", ExpiresAt)
            .AddIfPresent("credentials", Credentials)
            .Build();
    }

    /// <summary>
    /// The state string is mapped back through ParsePairingRequestState, the counterpart of the
    /// ToWire call used when writing. Credentials are decoded as a nested
    /// CompanionCredentialsPayload only when the key is read as present.
    /// </summary>
    public static CompanionPairingRequestPoll FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        return new CompanionPairingRequestPoll(
            CompanionWireNames.ParsePairingRequestState(reader.String("state")),
            reader.Date("expires_at"),
            reader.OptionalDecode<CompanionCredentialsPayload>("credentials"));
    }

    /// <summary>
    /// Only a presence flag is shown for Credentials, so the tokens inside the nested payload do
    /// not appear through this record's text.
    /// </summary>
    public override string ToString()
    {
        return $"CompanionPairingRequestPoll {{ State = {State}, HasCredentials = {Credentials is not null} }}";
    }
}

public sealed record CompanionCredentialsPayload(
    string CompanionId,
    string AccessToken,
    string RefreshToken,
    string MacDeviceId,
    string MacName,
    string MacIdentityPubkey,
    DateTimeOffset? AccessExpiresAt = null,
    string? UserFirstName = null,
    string? UserHandle = null) : ICompanionJsonCodable<CompanionCredentialsPayload>
{
    /// <summary>
    /// Six members are always written; the access expiry and both user fields are added only when
    /// present.
    /// </summary>
    public CompanionJsonValue ToJsonValue()
    {
        return new CompanionJsonObjectBuilder()
            .Add("companion_id", CompanionId)
            .Add("access_token", AccessToken)
            .Add("refresh_token", RefreshToken)
            .AddIfPresent("access_expires_at", AccessExpiresAt)
            .Add("mac_device_id", MacDeviceId)
            .Add("mac_name", MacName)
            .Add("mac_identity_pubkey", MacIdentityPubkey)
            .AddIfPresent("user_first_name", UserFirstName)
            .AddIfPresent("user_handle", UserHandle)
            .Build();
    }

    /// <summary>
    /// Argument order follows the constructor, not the JSON key order used in ToJsonValue, where
    /// access_expires_at sits between the tokens and the mac fields.
    /// </summary>
    public static CompanionCredentialsPayload FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        return new CompanionCredentialsPayload(
            reader.String("companion_id"),
            reader.String("access_token"),
            reader.String("refresh_token"),
            reader.String("mac_device_id"),
            reader.String("mac_name"),
            reader.String("mac_identity_pubkey"),
            reader.OptionalDate("access_expires_at"),
            reader.OptionalString("user_first_name"),
            reader.OptionalString("user_handle"));
    }

    /// <summary>
    /// The output shows only the two ids and leaves out the tokens, the mac name, the public key
    /// and the user fields.
    /// </summary>
    public override string ToString()
    {
        return $"CompanionCredentialsPayload {{ CompanionId = {CompanionId}, MacDeviceId = {MacDeviceId} }}";
    }
}

public sealed record CompanionTokenPair(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset? AccessExpiresAt = null) : ICompanionJsonCodable<CompanionTokenPair>
{
    /// <summary>
    /// The access expiry is optional, so a pair can hold tokens with no known expiry time.
    /// </summary>
    public CompanionJsonValue ToJsonValue()
    {
        return new CompanionJsonObjectBuilder()
            .Add("access_token", AccessToken)
            .Add("refresh_token", RefreshToken)
            .AddIfPresent("access_expires_at", AccessExpiresAt)
            .Build();
    }

    public static CompanionTokenPair FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        return new CompanionTokenPair(
            reader.String("access_token"),
            reader.String("refresh_token"),
            reader.OptionalDate("access_expires_at"));
    }
}

public sealed record CompanionApiError(
    string Code,
    string Message,
    string? RequestId = null,
    int? RetryAfterSeconds = null) : ICompanionJsonCodable<CompanionApiError>
{
    public CompanionJsonValue ToJsonValue()
    {
        return new CompanionJsonObjectBuilder()
            .Add("code", Code)
            .Add("message", Message)
            .AddIfPresent("request_id", RequestId)
            .AddIfPresent("retry_after_seconds", RetryAfterSeconds)
            .Build();
    }

    /// <summary>
    /// RetryAfterSeconds is read as an optional int, so an error body without retry_after_seconds
    /// decodes to null rather than zero.
    /// </summary>
    public static CompanionApiError FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        return new CompanionApiError(
            reader.String("code"),
            reader.String("message"),
            reader.OptionalString("request_id"),
            reader.OptionalInt("retry_after_seconds"));
    }

    /// <summary>
    /// Parses the bytes as a CompanionApiErrorEnvelope and returns its Error member. When
    /// CompanionJsonException is thrown, for example because the body is not the expected error
    /// shape, the method returns null. Callers can therefore try any response body and treat null
    /// as having no usable error.
    /// </summary>
    public static CompanionApiError? Decode(ReadOnlySpan<byte> utf8)
    {
        try
        {
            return CompanionJson.Decode<CompanionApiErrorEnvelope>(utf8).Error;
        }
        catch (CompanionJsonException)
        {
            return null;
        }
    }

    public override string ToString()
    {
        return $"CompanionApiError {{ Code = {Code}, RequestId = {RequestId}, RetryAfterSeconds = {RetryAfterSeconds} }}";
    }
}
