using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ValneLio.Core.Companion;

public sealed record CompanionAuthOk(string Sid) : ICompanionJsonCodable<CompanionAuthOk>
{
    public CompanionJsonValue ToJsonValue() => new CompanionJsonObjectBuilder().Add("sid", Sid).Build();

    public static CompanionAuthOk FromJsonValue(CompanionJsonValue value) =>
        new(new CompanionJsonObjectReader(value).String("sid"));
}

public sealed record CompanionAuthFailed(string Reason) : ICompanionJsonCodable<CompanionAuthFailed>
{
    public CompanionJsonValue ToJsonValue() => new CompanionJsonObjectBuilder().Add("reason", Reason).Build();

    public static CompanionAuthFailed FromJsonValue(CompanionJsonValue value) =>
        new(new CompanionJsonObjectReader(value).String("reason"));
}

/// <summary>
/// The result of a successful handshake: both encoding directions, plus the bytes the
/// responder owes the wire. The initiator gets keys but no frame — its Finish frame is
/// its own and it already has it.
///
/// Treat <c>Keys</c> and <c>Channel</c> like the transcript: do not log either, and do
/// not hold an <c>Initiator</c>-side channel past the host that opened it.
/// </summary>
public sealed class CompanionHandshakeResult : IDisposable
{
    internal CompanionHandshakeResult(
        string sessionId,
        string peerId,
        CompanionSessionKeys keys,
        CompanionSecureChannel channel,
        byte[] authOkFrame)
    {
        SessionId = sessionId;
        PeerId = peerId;
        Keys = keys;
        Channel = channel;
        AuthOkFrame = authOkFrame;
    }

    /// <summary>The id the Mac chose; the phone mints none.</summary>
    public string SessionId { get; }

    /// <summary>
    /// Responder: the phone's GUID from its pinned roster. Initiator: the mac_id the
    /// caller expected, which the server's signature was checked against.
    /// </summary>
    public string PeerId { get; }

    public CompanionSessionKeys Keys { get; }

    /// <summary>Created and keyed at exactly the transcript hash it was derived from.</summary>
    public CompanionSecureChannel Channel { get; }

    /// <summary><c>auth_ok</c> on the responder, empty on the initiator.</summary>
    public byte[] AuthOkFrame { get; }

    /// <summary>
    /// Disposes only the channel; Keys is not cleared here.
    /// </summary>
    public void Dispose() => Channel.Dispose();

    /// <summary>
    /// Only PeerId is printed; keys, channel and session id stay out of logs.
    /// </summary>
    public override string ToString() => $"CompanionHandshakeResult {{ PeerId = {PeerId} }}";
}

/// <summary>
/// Everything random in the handshake, behind one seam. Production uses
/// <see cref="System"/>; tests substitute fixed values to replay a vector and to
/// attack the handshake deterministically.
/// </summary>
internal class CompanionHandshakeEntropy
{
    public virtual X25519KeyPair EphemeralKeyPair(IX25519 x25519) => x25519.GenerateKeyPair();
    /// <summary>
    /// 32 bytes, matching HandshakeWire.NonceLength, which the receiving side enforces.
    /// </summary>
    public virtual byte[] Nonce() => RandomNumberGenerator.GetBytes(HandshakeWire.NonceLength);

    /// <summary>Uppercase — the same spelling the rest of the envelope traffic uses.</summary>
    public virtual string MessageId() => Guid.NewGuid().ToString().ToUpperInvariant();
    public virtual string SessionId() => Guid.NewGuid().ToString().ToUpperInvariant();
    public virtual DateTimeOffset Now() => DateTimeOffset.UtcNow;

    public static readonly CompanionHandshakeEntropy System = new();
}

/// <summary>
/// The wire rules of ENROLLMENT.md: framing, the signed statements, and the two
/// transcript hashes. Shared by both sides so the two implementations cannot drift —
/// a difference here would make a mismatch look like a bad signature.
/// </summary>
internal static partial class HandshakeWire
{
    /// <summary>Nonces and X25519 keys are both 32 bytes; the responder fails fast on either.</summary>
    public const int NonceLength = 32;
    public const int KeyLength = 32;

    /// <summary><c>"valnelio-companion v1 server_hello"</c>.</summary>
    private static readonly byte[] ServerSigLabel =
        Encoding.UTF8.GetBytes("valnelio-companion v1 server_hello");

    /// <summary><c>"valnelio-companion v1 client_finish"</c>.</summary>
    private static readonly byte[] ClientSigLabel =
        Encoding.UTF8.GetBytes("valnelio-companion v1 client_finish");

    /// <summary>4-byte big-endian (SPEC §2.2). Callers hold the length at 32 bits.</summary>
    public static byte[] Length32(int n)
    {
        byte[] bytes = GC.AllocateUninitializedArray<byte>(4);
        BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)n);
        return bytes;
    }

    /// <summary>Length-prefix the frame exactly as it appeared on the wire (SPEC §2.1) and add it.</summary>
    public static void AppendEntry(List<byte> transcript, ReadOnlySpan<byte> frame)
    {
        transcript.AddRange(Length32(frame.Length));
        transcript.AddRange(frame.ToArray());
    }

    /// <summary>
    /// Copies the whole list on each call; with at most four frames of up to 8192 bytes each, the
    /// cost stays bounded.
    /// </summary>
    public static byte[] Hash(List<byte> transcript) => SHA256.HashData(transcript.ToArray());

    /// <summary>
    /// What the Mac signs in ServerHello: <c>"valnelio-companion v1 server_hello" ∥
    /// SHA256(ClientHello) ∥ eph_pub ∥ nonce ∥ len32(mac_id) ∥ mac_id</c> (SPEC §4.1).
    /// The session id is deliberately not here — the signature must not depend on what
    /// it signs (ENROLLMENT §4).
    /// </summary>
    public static byte[] ServerSignedData(byte[] clientHelloHash, byte[] ephPub, byte[] nonce, string macId)
    {
        byte[] macIdBytes = Encoding.UTF8.GetBytes(macId);
        var data = new List<byte>();
        data.AddRange(ServerSigLabel);
        data.AddRange(clientHelloHash);
        data.AddRange(ephPub);
        // The responder's ephemeral key and nonce come from its own generator and the initiator
        // checks both at 32 bytes before calling this, so the fixed fields have known offsets.
        // Only mac_id varies in length, so it is length-prefixed to keep the boundaries
        // unambiguous. Example: 34-byte label + 32 + 32 + 32 + 4 + n gives 134 + n bytes.
        data.AddRange(nonce);
        data.AddRange(Length32(macIdBytes.Length));
        data.AddRange(macIdBytes);
        return data.ToArray();
    }

    /// <summary><c>"valnelio-companion v1 client_finish" ∥ SHA256(H_S)</c> (SPEC §4.3).</summary>
    public static byte[] ClientSignedData(byte[] helloTranscriptHash)
    {
        // Example: a 35-byte label plus a 32-byte hash makes a 67-byte statement.
        byte[] result = new byte[ClientSigLabel.Length + helloTranscriptHash.Length];
        var span = new ReadOnlySpan<byte>(ClientSigLabel);
        span.CopyTo(result.AsSpan(0, span.Length));
        span = helloTranscriptHash;
        span.CopyTo(result.AsSpan(ClientSigLabel.Length, span.Length));
        return result;
    }

    /// <summary>
    /// Serialise as the SPEC wants — <c>JSON_a</c>, whitespace-free, keys sorted —
    /// and reject an oversized handshake frame here, where the limit is known, rather
    /// than sending something the peer will drop.
    /// </summary>
    public static byte[] Encode(
        CompanionHandshakeEntropy entropy, CompanionMessageType type, ICompanionJsonEncodable payload, string? sid = null)
    {
        // Message id and timestamp come from the entropy seam, so a test can reproduce a frame
        // byte for byte. The trailing 1 is the version that Envelope accepts.
        var envelope = new CompanionEnvelope(
            entropy.MessageId(), type, entropy.Now(), sid, payload.ToJsonValue(), 1);
        byte[] frame = envelope.Encode();
        // This is the same 8192-byte ceiling Envelope enforces on receipt.
        if (frame.Length > 8192)
        {
            throw new CompanionHandshakeException(
                CompanionHandshakeError.FrameTooLarge, actualBytes: frame.Length);
        }
        return frame;
    }

    /// <summary>
    /// Decode a received handshake frame, failing fast on oversize or a version we do
    /// not speak — before anything is looked up or allocated. Malformed JSON surfaces
    /// as <see cref="CompanionHandshakeError.MalformedMessage"/> rather than a decoder
    /// exception, which would read as a crash of the stream.
    /// </summary>
    public static CompanionEnvelope Envelope(ReadOnlySpan<byte> frame)
    {
        // Size is checked before decoding, so an oversized frame costs no parse.
        if (frame.Length > 8192)
        {
            throw new CompanionHandshakeException(
                CompanionHandshakeError.FrameTooLarge, actualBytes: frame.Length);
        }
        CompanionEnvelope envelope;
        try
        {
            envelope = CompanionEnvelope.Decode(frame);
        }
        catch (CompanionJsonException)
        {
            throw new CompanionHandshakeException(CompanionHandshakeError.MalformedMessage);
        }
        // The version is checked only after decoding, since it lives inside the envelope.
        if (envelope.V != 1)
        {
            throw new CompanionHandshakeException(CompanionHandshakeError.UnsupportedVersion, actualVersion: envelope.V);
        }
        return envelope;
    }

    /// <summary>
    /// The rejection text in an AuthFailed payload, if the payload has the right shape.
    /// Only ever carried in diagnostics — policy branches on the enum, never the string
    /// (SPEC §3.4, ENROLLMENT §3 step 2).
    /// </summary>
    public static string? RejectionReason(CompanionEnvelope envelope)
    {
        try
        {
            return envelope.P is null ? null : CompanionAuthFailed.FromJsonValue(envelope.P).Reason;
        }
        catch (CompanionJsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// X25519 with low-order points and all-zero shared secrets rejected — a forbidden
    /// result is a failed handshake, never a session keyed from it (SPEC §8.3).
    /// Private material is scrubbed at the call site.
    /// </summary>
    public static byte[] Agree(IX25519 x25519, byte[] privateKey, byte[] peer)
    {
        try
        {
            return X25519.AgreeChecked(x25519, privateKey, peer);
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            throw new CompanionHandshakeException(CompanionHandshakeError.KeyAgreementFailed);
        }
    }

    /// <summary>
    /// Sign on the known identity, translating whatever the signer does into a typed
    /// failure. Private identity material never appears in a diagnostic — the signer
    /// reads it from its own storage and the inputs here are opaque bytes.
    /// </summary>
    public static byte[] Sign(ICompanionIdentity identity, byte[] data)
    {
        try
        {
            return identity.Sign(data);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw new CompanionHandshakeException(CompanionHandshakeError.SigningFailed);
        }
    }

    public static void RequireSupported()
    {
        if (!CompanionSecureChannel.IsSupported)
        {
            throw new PlatformNotSupportedException("ChaCha20-Poly1305 is not available on this system.");
        }
    }
}

/// <summary>
/// Receives exactly one <c>ClientHello</c> — a v1 Mac serves one session at a time
/// (ENROLLMENT §6) — and answers one <c>ClientFinish</c>.
///
/// <code>
/// var responder = new CompanionHandshakeResponder(identity, macId, pinnedPhoneKeys, x25519);
/// byte[] serverHello = responder.ReceiveClientHello(frame);
///
/// CompanionHandshakeResult result;
/// try { result = responder.ReceiveClientFinish(frame); }
/// catch (CompanionHandshakeException ex)
/// {
///     byte[] rejection = CompanionHandshakeResponder.AuthFailedFrame(ex.Kind.ReasonString());
///     // close the stream; never retry on the same one
/// }
/// </code>
/// </summary>
public sealed class CompanionHandshakeResponder
{
    private readonly ICompanionIdentity _identity;
    private readonly string _macId;
    private readonly IReadOnlyDictionary<string, byte[]> _pinnedPhoneKeys;
    private readonly IX25519 _x25519;
    private readonly CompanionHandshakeEntropy _entropy;
    private readonly X25519KeyPair _ephemeral;
    private readonly List<byte> _transcript = new();

    private State _state = State.Idle;
    private string? _peerId;
    private byte[]? _secret;

    public CompanionHandshakeResponder(
        ICompanionIdentity identity,
        string macId,
        IReadOnlyDictionary<string, byte[]> pinnedPhoneKeys,
        IX25519 x25519)
        : this(identity, macId, pinnedPhoneKeys, x25519, CompanionHandshakeEntropy.System)
    {
    }

    internal CompanionHandshakeResponder(
        ICompanionIdentity identity,
        string macId,
        IReadOnlyDictionary<string, byte[]> pinnedPhoneKeys,
        IX25519 x25519,
        CompanionHandshakeEntropy entropy)
    {
        // Fails before any key is generated when the channel cipher is unavailable.
        HandshakeWire.RequireSupported();
        _identity = identity;
        _macId = macId;
        _pinnedPhoneKeys = pinnedPhoneKeys;
        _x25519 = x25519;
        _entropy = entropy;
        // One ephemeral key pair per instance, generated up front, so a responder can serve only
        // one handshake.
        _ephemeral = entropy.EphemeralKeyPair(x25519);
    }

    /// <summary>
    /// Consume <c>ClientHello</c> and return the exact <c>ServerHello</c> frame the
    /// caller must write — the same bytes that feed the transcript here, so the two
    /// sides cannot disagree about them.
    /// </summary>
    public byte[] ReceiveClientHello(ReadOnlySpan<byte> frame)
    {
        if (_state != State.Idle)
        {
            throw Fail(CompanionHandshakeError.InvalidState);
        }
        try
        {
            CompanionEnvelope envelope = HandshakeWire.Envelope(frame);
            if (envelope.Type != CompanionMessageType.ClientHello)
            {
                throw Unexpected(envelope.Type);
            }
            CompanionClientHello hello = HandshakeWire.Payload<CompanionClientHello>(envelope);
            // Lengths are checked before the roster lookup and before agreement, so X25519 only
            // ever sees 32-byte peer keys.
            if (hello.EphPub.Length != HandshakeWire.KeyLength || hello.Nonce.Length != HandshakeWire.NonceLength)
            {
                throw new CompanionHandshakeException(CompanionHandshakeError.MalformedMessage);
            }
            // PhoneId is unauthenticated at this point. It only selects which pinned key the
            // ClientFinish signature must later verify against.
            if (!_pinnedPhoneKeys.TryGetValue(hello.PhoneId, out byte[]? phoneKey))
            {
                throw new CompanionHandshakeException(CompanionHandshakeError.UnknownPeer);
            }
            // The pinned key is validated on every hello rather than trusted from the roster.
            if (!CompanionService.CompanionIdentityKey.IsValidPublicKey(phoneKey))
            {
                throw new CompanionHandshakeException(CompanionHandshakeError.InvalidPinnedKey);
            }

            // Agreement and the signature both run on secrets that must not outlive
            // a failure — Fail() clears what is recorded so far.
            byte[] secret = HandshakeWire.Agree(_x25519, _ephemeral.PrivateKey, hello.EphPub);

            // The ClientHello must be appended before the hash on the next lines and the
            // ServerHello only after signing. The signed hash therefore covers exactly the
            // length-prefixed ClientHello.
            HandshakeWire.AppendEntry(_transcript, frame);
            byte[] nonce = _entropy.Nonce();
            byte[] signed = HandshakeWire.ServerSignedData(
                HandshakeWire.Hash(_transcript), _ephemeral.PublicKey, nonce, _macId);
            byte[] signature = HandshakeWire.Sign(_identity, signed);

            byte[] serverHello = HandshakeWire.Encode(_entropy, CompanionMessageType.ServerHello,
                new CompanionServerHello(_ephemeral.PublicKey, nonce, _macId, signature));
            // With the ServerHello appended, the transcript is the hello transcript that the
            // phone's ClientFinish signature must cover.
            HandshakeWire.AppendEntry(_transcript, serverHello);

            _peerId = hello.PhoneId;
            _secret = secret;
            // The private half has done its one job; the Idle check keeps it from being used for a
            // second ClientHello.
            _ephemeral.Clear();
            _state = State.SentHello;
            return serverHello;
        }
        catch (CompanionHandshakeException exception)
        {
            throw Fail(exception);
        }
    }

    /// <summary>
    /// Consume the phone's <c>ClientFinish</c>; on success derive the session keys and
    /// return the channel plus the <c>auth_ok</c> frame the caller must write.
    /// </summary>
    public CompanionHandshakeResult ReceiveClientFinish(ReadOnlySpan<byte> frame)
    {
        // The phone's key is looked up again at this point, so a roster entry removed since the
        // hello shows up as InvalidState.
        if (_state != State.SentHello || _peerId is null || _secret is null
            || !_pinnedPhoneKeys.TryGetValue(_peerId, out byte[]? phoneKey))
        {
            throw Fail(CompanionHandshakeError.InvalidState);
        }
        try
        {
            CompanionEnvelope envelope = HandshakeWire.Envelope(frame);
            if (envelope.Type != CompanionMessageType.ClientFinish)
            {
                throw Unexpected(envelope.Type);
            }
            CompanionClientFinish finish = HandshakeWire.Payload<CompanionClientFinish>(envelope);

            // The signature covers the transcript before ClientFinish is appended, since a frame
            // cannot sign itself. This is the same hash the initiator signed at 596.
            byte[] signed = HandshakeWire.ClientSignedData(HandshakeWire.Hash(_transcript));
            if (!CompanionIdentityVerifier.IsValidSignature(finish.Sig, signed, phoneKey))
            {
                throw new CompanionHandshakeException(CompanionHandshakeError.BadSignature);
            }

            HandshakeWire.AppendEntry(_transcript, frame);
            // The keys come from the transcript that includes ClientFinish. The initiator derives
            // at 600 over the same four entries, so both sides key from one identical hash.
            var keys = CompanionSessionKeys.Derive(_secret, HandshakeWire.Hash(_transcript));
            // The session id is drawn only after the signature checks, so it never enters any
            // signed statement.
            string sessionId = _entropy.SessionId();
            byte[] authOk = HandshakeWire.Encode(_entropy, CompanionMessageType.AuthOk,
                new CompanionAuthOk(sessionId), sid: sessionId);

            // The state becomes Done and the shared secret is zeroed before the result leaves; the
            // returned keys are the only session material left.
            _state = State.Done;
            ClearSecret();
            return new CompanionHandshakeResult(
                sessionId, _peerId, keys, new CompanionSecureChannel(keys, CompanionChannelRole.Responder), authOk);
        }
        catch (CompanionHandshakeException exception)
        {
            throw Fail(exception);
        }
    }

    /// <summary>The one <c>auth_failed</c> frame the Mac is allowed to send (SPEC §8.4): no sid, no nonce.</summary>
    public static byte[] AuthFailedFrame(string reason = "auth_failed") =>
        AuthFailedFrame(CompanionHandshakeEntropy.System, reason);

    internal static byte[] AuthFailedFrame(CompanionHandshakeEntropy entropy, string reason)
    {
        try
        {
            // No sid is passed, so the frame carries none.
            return HandshakeWire.Encode(entropy, CompanionMessageType.AuthFailed, new CompanionAuthFailed(reason));
        }
        catch (CompanionHandshakeException)
        {
            // The reason is fixed text in practice; fall back to emitting nothing over shaping an oversize frame.
            return Array.Empty<byte>();
        }
    }

    public override string ToString() => $"CompanionHandshakeResponder {{ State = {_state} }}";

    private static CompanionHandshakeException Unexpected(CompanionMessageType type) =>
        new(CompanionHandshakeError.UnexpectedMessage, type: type);

    private CompanionHandshakeException Fail(CompanionHandshakeError error) => Fail(new CompanionHandshakeException(error));

    /// <summary>
    /// Failed is terminal, since every public method checks its state first. The method returns the
    /// exception so callers write "throw Fail(...)" and keep the original error kind.
    /// </summary>
    private CompanionHandshakeException Fail(CompanionHandshakeException error)
    {
        _state = State.Failed;
        _ephemeral.Clear();
        ClearSecret();
        return error;
    }

    /// <summary>
    /// Nulling the field after zeroing makes a second call harmless; Fail and the success path can
    /// both reach it.
    /// </summary>
    private void ClearSecret()
    {
        if (_secret is not null)
        {
            CryptographicOperations.ZeroMemory(_secret);
        }
        _secret = null;
    }

    private enum State { Idle, SentHello, Done, Failed }
}

/// <summary>
/// Initiates and completes the handshake against an already-known Mac identity (the
/// host checks the key pinned from the QR first; a mac_id impersonation is rejected inside).
///
/// <code>
/// var initiator = new CompanionHandshakeInitiator(phoneIdentity, phoneId,
///     expectedMacId: "…", pinnedMacPublicKey: scannedKeyBytes, x25519);
/// await WriteFrame(connection, initiator.MakeClientHello());
///
/// ReadOnlyMemory&lt;byte&gt; serverHello = await ReadFrame(connection);
/// byte[] finish = initiator.ReceiveServerHello(serverHello.Span); // throws Categorized
/// await WriteFrame(connection, finish);
///
/// ReadOnlyMemory&lt;byte&gt; authOk = await ReadFrame(connection);
/// using var result = initiator.ReceiveAuthResult(authOk.Span);
/// var (inbound, outbound) = (result.Channel.Inbound, result.Channel.Outbound);
/// </code>
/// </summary>
public sealed class CompanionHandshakeInitiator
{
    private readonly ICompanionIdentity _identity;
    private readonly string _phoneId;
    private readonly string _expectedMacId;
    private readonly byte[] _pinnedMacPublicKey;
    private readonly IX25519 _x25519;
    private readonly CompanionHandshakeEntropy _entropy;
    private readonly X25519KeyPair _ephemeral;
    private readonly List<byte> _transcript = new();

    private State _state = State.Idle;
    private CompanionSessionKeys? _keys;

    public CompanionHandshakeInitiator(
        ICompanionIdentity identity,
        string phoneId,
        string expectedMacId,
        byte[] pinnedMacPublicKey,
        IX25519 x25519)
        : this(identity, phoneId, expectedMacId, pinnedMacPublicKey, x25519, CompanionHandshakeEntropy.System)
    {
    }

    internal CompanionHandshakeInitiator(
        ICompanionIdentity identity,
        string phoneId,
        string expectedMacId,
        byte[] pinnedMacPublicKey,
        IX25519 x25519,
        CompanionHandshakeEntropy entropy)
    {
        HandshakeWire.RequireSupported();
        _identity = identity;
        _phoneId = phoneId;
        _expectedMacId = expectedMacId;
        _pinnedMacPublicKey = pinnedMacPublicKey;
        _x25519 = x25519;
        _entropy = entropy;
        _ephemeral = entropy.EphemeralKeyPair(x25519);
    }

    /// <summary>Build the <c>ClientHello</c> to send.</summary>
    public byte[] MakeClientHello()
    {
        if (_state != State.Idle)
        {
            throw Fail(new CompanionHandshakeException(CompanionHandshakeError.InvalidState));
        }
        try
        {
            byte[] hello = HandshakeWire.Encode(_entropy, CompanionMessageType.ClientHello,
                new CompanionClientHello(_ephemeral.PublicKey, _entropy.Nonce(), _phoneId));
            HandshakeWire.AppendEntry(_transcript, hello);
            _state = State.SentHello;
            return hello;
        }
        catch (CompanionHandshakeException exception)
        {
            throw Fail(exception);
        }
    }

    /// <summary>
    /// Consume <c>ServerHello</c> (or a rejection) and return the <c>ClientFinish</c>
    /// frame the caller must write, freezing the hello transcript first.
    /// </summary>
    public byte[] ReceiveServerHello(ReadOnlySpan<byte> frame)
    {
        if (_state != State.SentHello)
        {
            throw Fail(new CompanionHandshakeException(CompanionHandshakeError.InvalidState));
        }
        try
        {
            CompanionEnvelope envelope = HandshakeWire.Envelope(frame);
            // The Mac may answer a ClientHello with auth_failed in place of a ServerHello; this
            // surfaces as Rejected, not UnexpectedMessage.
            if (envelope.Type == CompanionMessageType.AuthFailed)
            {
                throw new CompanionHandshakeException(
                    CompanionHandshakeError.Rejected, rejectionReason: HandshakeWire.RejectionReason(envelope));
            }
            if (envelope.Type != CompanionMessageType.ServerHello)
            {
                throw new CompanionHandshakeException(CompanionHandshakeError.UnexpectedMessage, type: envelope.Type);
            }
            CompanionServerHello server = HandshakeWire.Payload<CompanionServerHello>(envelope);
            if (server.EphPub.Length != HandshakeWire.KeyLength || server.Nonce.Length != HandshakeWire.NonceLength)
            {
                throw new CompanionHandshakeException(CompanionHandshakeError.MalformedMessage);
            }
            // The host names the Mac it meant to reach; anything else is an impostor
            // regardless of how valid its signature is.
            if (server.MacId != _expectedMacId)
            {
                throw new CompanionHandshakeException(CompanionHandshakeError.UnknownPeer);
            }
            if (!CompanionService.CompanionIdentityKey.IsValidPublicKey(_pinnedMacPublicKey))
            {
                throw new CompanionHandshakeException(CompanionHandshakeError.InvalidPinnedKey);
            }
            // server.MacId equals _expectedMacId by now, so the statement verified is the one the
            // expected Mac would have signed.
            byte[] signed = HandshakeWire.ServerSignedData(
                HandshakeWire.Hash(_transcript), server.EphPub, server.Nonce, server.MacId);
            if (!CompanionIdentityVerifier.IsValidSignature(server.Sig, signed, _pinnedMacPublicKey))
            {
                throw new CompanionHandshakeException(CompanionHandshakeError.BadSignature);
            }

            // Agreement runs only after the signature over the server's ephemeral key has been
            // verified, so no secret is ever computed from an unauthenticated key.
            byte[] secret = HandshakeWire.Agree(_x25519, _ephemeral.PrivateKey, server.EphPub);
            // The finally block zeroes the shared secret on success and failure alike; only the
            // derived keys outlive this call.
            try
            {
                // ServerHello is appended only after the signature over the ClientHello-only hash
                // has been checked.
                HandshakeWire.AppendEntry(_transcript, frame);
                byte[] signature = HandshakeWire.Sign(
                    _identity, HandshakeWire.ClientSignedData(HandshakeWire.Hash(_transcript)));
                byte[] finish = HandshakeWire.Encode(
                    _entropy, CompanionMessageType.ClientFinish, new CompanionClientFinish(signature));
                HandshakeWire.AppendEntry(_transcript, finish);
                _keys = CompanionSessionKeys.Derive(secret, HandshakeWire.Hash(_transcript));
                _ephemeral.Clear();
                _state = State.SentFinish;
                return finish;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(secret);
            }
        }
        catch (CompanionHandshakeException exception)
        {
            throw Fail(exception);
        }
    }

    /// <summary>
    /// Consume the Mac's answer to our Finish: the <c>auth_ok</c> (whose session id
    /// names the new channel) or its <c>auth_failed</c>.
    /// </summary>
    public CompanionHandshakeResult ReceiveAuthResult(ReadOnlySpan<byte> frame)
    {
        if (_state != State.SentFinish || _keys is null)
        {
            throw Fail(new CompanionHandshakeException(CompanionHandshakeError.InvalidState));
        }
        try
        {
            CompanionEnvelope envelope = HandshakeWire.Envelope(frame);
            switch (envelope.Type)
            {
                case CompanionMessageType.AuthOk:
                    CompanionAuthOk ok = HandshakeWire.Payload<CompanionAuthOk>(envelope);
                    // An empty sid is the only shape check here; the sid is not bound to anything
                    // signed.
                    if (ok.Sid.Length == 0)
                    {
                        throw new CompanionHandshakeException(CompanionHandshakeError.MalformedMessage);
                    }
                    // Done is set before returning, so a second auth frame is refused with
                    // InvalidState.
                    _state = State.Done;
                    // The new channel keys from the transcript hash already held; the
                    // auth_ok this returns is no frame of its own.
                    return new CompanionHandshakeResult(
                        ok.Sid, _expectedMacId, _keys, new CompanionSecureChannel(_keys, CompanionChannelRole.Initiator),
                        Array.Empty<byte>());
                case CompanionMessageType.AuthFailed:
                    throw new CompanionHandshakeException(
                        CompanionHandshakeError.Rejected, rejectionReason: HandshakeWire.RejectionReason(envelope));
                default:
                    throw new CompanionHandshakeException(CompanionHandshakeError.UnexpectedMessage, type: envelope.Type);
            }
        }
        catch (CompanionHandshakeException exception)
        {
            throw Fail(exception);
        }
    }

    public override string ToString() => $"CompanionHandshakeInitiator {{ State = {_state} }}";

    /// <summary>
    /// Clearing _keys makes ReceiveAuthResult refuse any call after a failure, even if one arrives
    /// out of order.
    /// </summary>
    private CompanionHandshakeException Fail(CompanionHandshakeException error)
    {
        _state = State.Failed;
        _keys = null;
        _ephemeral.Clear();
        return error;
    }

    private enum State { Idle, SentHello, SentFinish, Done, Failed }
}
