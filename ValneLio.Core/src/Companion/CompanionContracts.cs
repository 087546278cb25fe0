namespace ValneLio.Core.Companion;

/// <summary>A value that writes itself as canonical companion JSON.</summary>
public interface ICompanionJsonEncodable
{
    CompanionJsonValue ToJsonValue();
}

/// <summary>A value that also reads itself back from companion JSON.</summary>
public interface ICompanionJsonCodable<T> : ICompanionJsonEncodable where T : ICompanionJsonCodable<T>
{
    /// <summary>
    /// Static abstract lets generic callers such as HandshakeWire.Payload&lt;T&gt; decode through
    /// the type parameter alone. The self-referencing constraint makes FromJsonValue return the
    /// concrete record rather than the interface.
    /// </summary>
    static abstract T FromJsonValue(CompanionJsonValue value);
}

/// <summary>The Mac's long-term Ed25519 signing identity.</summary>
public interface ICompanionIdentity
{
    byte[] PublicKeyRaw { get; }
    byte[] Sign(ReadOnlySpan<byte> data);
}

/// <summary>X25519 key agreement (CNG on Windows).</summary>
public interface IX25519
{
    X25519KeyPair GenerateKeyPair();
    X25519KeyPair KeyPairFromPrivateKey(ReadOnlySpan<byte> privateKey);
    byte[] Agree(ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> peerPublicKey);
}

public static class CompanionEquality
{
    /// <summary>Element-wise equality of two lists; two nulls are equal.</summary>
    public static bool Sequence<T>(IReadOnlyList<T>? left, IReadOnlyList<T>? right)
    {
        // This covers two nulls and the same instance, so neither reaches the Count check below.
        if (ReferenceEquals(left, right)) return true;
        // A length mismatch fails here without enumerating either list.
        if (left is null || right is null || left.Count != right.Count) return false;
        return left.SequenceEqual(right);
    }
}

/// <summary><c>capture_started</c>: the Mac began a capture the phone will receive.</summary>
public sealed record CompanionCaptureStarted(
    CompanionTriggerId TriggerId,
    string Preset,
    string ComputerName,
    DateTimeOffset StartedAt) : ICompanionJsonCodable<CompanionCaptureStarted>
{
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("trigger_id", TriggerId)
            .Add("preset", Preset)
            .Add("computer_name", ComputerName)
            .Add("started_at", StartedAt)
            .Build();

    public static CompanionCaptureStarted FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        return new CompanionCaptureStarted(
            reader.Decode<CompanionTriggerId>("trigger_id"),
            reader.String("preset"),
            reader.String("computer_name"),
            reader.Date("started_at"));
    }
}

/// <summary><c>capture_result</c>: one revision of a capture's answer, with its structured detail.</summary>
public sealed record CompanionCaptureResult(
    CompanionTriggerId TriggerId,
    int Revision,
    CompanionResultKind Kind,
    string Text,
    string? QuestionTitle = null,
    CompanionMcqDetail? Mcq = null,
    CompanionLeetCodeDetail? Leetcode = null) : ICompanionJsonCodable<CompanionCaptureResult>
{
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("trigger_id", TriggerId)
            .Add("revision", Revision)
            .Add("kind", Kind.ToWire())
            .Add("text", Text)
            .AddIfPresent("question_title", QuestionTitle)
            .AddIfPresent("mcq", Mcq)
            .AddIfPresent("leetcode", Leetcode)
            .Build();

    public static CompanionCaptureResult FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        return new CompanionCaptureResult(
            reader.Decode<CompanionTriggerId>("trigger_id"),
            reader.Int("revision"),
            CompanionWireNames.ParseResultKind(reader.String("kind")),
            reader.OptionalString("text") ?? string.Empty,
            reader.OptionalString("question_title"),
            reader.OptionalDecode<CompanionMcqDetail>("mcq"),
            reader.OptionalDecode<CompanionLeetCodeDetail>("leetcode"));
    }

    /// <summary>Leaves the answer text out of logs.</summary>
    public override string ToString() => $"CompanionCaptureResult {{ TriggerId = {TriggerId}, Revision = {Revision}, Kind = {Kind} }}";
}

public enum CompanionMessageType
{
    ServerHello,
    ClientHello,
    ClientFinish,
    AuthOk,
    AuthFailed,
    Ping,
    Pong,
    ProtocolError,
    Unpair,
    CaptureStarted,
    CaptureResult,
    CaptureFailed,
    Ack,
    SyncRequest,
    LiveStarted,
    LiveLine,
    LiveState,
}

public enum CompanionJsonKind
{
    Null,
    Bool,
    Number,
    String,
    Array,
    Object,
}

public enum CompanionHandshakeError
{
    FrameTooLarge,
    MalformedMessage,
    UnsupportedVersion,
    UnexpectedMessage,
    InvalidState,
    UnknownPeer,
    InvalidPinnedKey,
    KeyAgreementFailed,
    SigningFailed,
    BadSignature,
    Rejected,
}

public enum CompanionChannelError
{
    FrameTooLarge,
    Truncated,
    SealFailed,
    AuthenticationFailed,
    UnexpectedCounter,
    CounterExhausted,
}

public enum CompanionChannelRole
{
    Initiator,
    Responder,
}

public enum CompanionFrameError
{
    EmptyFrame,
    FrameTooLarge,
}

public enum CompanionLiveSpeaker
{
    You,
    Interviewer,
    Suggestion,
}

public enum CompanionLiveState
{
    Transcribing,
    Listening,
    Ended,
}

public enum CompanionApnsEnvironment
{
    Production,
    Sandbox,
}

public enum CompanionPairingRequestState
{
    Pending,
    Paired,
    Expired,
}

public enum CompanionResultKind
{
    Choice,
    Answers,
    Text,
    Leetcode,
    Live,
}

public enum CompanionUnpairReason
{
    MacDisconnected,
    PhoneDisconnected,
    SignedOut,
    MacReplaced,
    AccountDeleted,
    RemovedBySupport,
    Other,
}

internal static partial class HandshakeWire
{
    /// <summary>
    /// The envelope's payload as <typeparamref name="T"/>; a missing or mis-shaped payload is a
    /// <see cref="CompanionHandshakeError.MalformedMessage"/>, never a decoder exception.
    /// </summary>
    public static T Payload<T>(CompanionEnvelope envelope) where T : ICompanionJsonCodable<T>
    {
        // Decoding already turns an explicit JSON null in "p" into a null P, so a missing payload
        // and a null payload both end here.
        if (envelope.P is null) throw new CompanionHandshakeException(CompanionHandshakeError.MalformedMessage);
        try
        {
            return T.FromJsonValue(envelope.P);
        }
        catch (CompanionJsonException)
        {
            throw new CompanionHandshakeException(CompanionHandshakeError.MalformedMessage);
        }
    }
}
