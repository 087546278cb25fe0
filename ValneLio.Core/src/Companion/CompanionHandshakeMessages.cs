/*
 * Defines the three handshake messages as records that convert themselves to and from JSON
 * objects: a client hello, a server hello and a client finish. It also defines the exception
 * raised when a handshake fails. Byte fields are written through CompanionJson.BytesValue and read
 * back with the reader's Bytes method, and each record's ToString leaves out its byte arrays.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;

namespace ValneLio.Core.Companion;

public sealed class CompanionHandshakeException : Exception
{
    /// <summary>
    /// actualBytes and actualVersion are exposed as FrameLength and Version. The message names only
    /// the error, and the other details are kept in the properties.
    /// </summary>
    public CompanionHandshakeException(
        CompanionHandshakeError error,
        int actualBytes = 0,
        int actualVersion = 0,
        CompanionMessageType? type = null,
        string? rejectionReason = null)
        : base($"Companion handshake failed: {error}.")
    {
        Error = error;
        FrameLength = actualBytes;
        Version = actualVersion;
        UnexpectedType = type;
        Reason = rejectionReason;
    }

    public CompanionHandshakeError Error { get; }
    public int FrameLength { get; }
    public int Version { get; }
    public CompanionMessageType? UnexpectedType { get; }
    public string? Reason { get; }
}

/// <summary>
/// Because this is a record with byte[] members, equality compares the arrays by reference, not by
/// content.
/// </summary>
public sealed record CompanionClientHello(byte[] EphPub, byte[] Nonce, string PhoneId)
    : ICompanionJsonCodable<CompanionClientHello>
{
    public CompanionJsonValue ToJsonValue()
        => new CompanionJsonObjectBuilder()
            .Add("eph_pub", CompanionJson.BytesValue(EphPub))
            .Add("nonce", CompanionJson.BytesValue(Nonce))
            .Add("phone_id", PhoneId)
            .Build();

    public static CompanionClientHello FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        return new CompanionClientHello(reader.Bytes("eph_pub"), reader.Bytes("nonce"), reader.String("phone_id"));
    }

    public override string ToString() => $"CompanionClientHello {{ PhoneId = {PhoneId} }}";
}

public sealed record CompanionServerHello(byte[] EphPub, byte[] Nonce, string MacId, byte[] Sig)
    : ICompanionJsonCodable<CompanionServerHello>
{
    public CompanionJsonValue ToJsonValue()
        => new CompanionJsonObjectBuilder()
            .Add("eph_pub", CompanionJson.BytesValue(EphPub))
            .Add("nonce", CompanionJson.BytesValue(Nonce))
            .Add("mac_id", MacId)
            .Add("sig", CompanionJson.BytesValue(Sig))
            .Build();

    /// <summary>
    /// Reads the same four keys that ToJsonValue writes, so a renamed key has to change in both
    /// methods.
    /// </summary>
    public static CompanionServerHello FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        return new CompanionServerHello(
            reader.Bytes("eph_pub"), reader.Bytes("nonce"), reader.String("mac_id"), reader.Bytes("sig"));
    }

    public override string ToString() => $"CompanionServerHello {{ MacId = {MacId} }}";
}

/// <summary>The initiator's proof.</summary>
public sealed record CompanionClientFinish(byte[] Sig) : ICompanionJsonCodable<CompanionClientFinish>
{
    public CompanionJsonValue ToJsonValue()
        => new CompanionJsonObjectBuilder().Add("sig", CompanionJson.BytesValue(Sig)).Build();

    public static CompanionClientFinish FromJsonValue(CompanionJsonValue value)
        => new(new CompanionJsonObjectReader(value).Bytes("sig"));

    public override string ToString() => "CompanionClientFinish";
}
