/*
 * Carries one protocol message as a versioned JSON object with an id, a type, a timestamp, an
 * optional sid and an optional payload p, and converts it to and from JSON and UTF-8 bytes. Encode
 * and Decode hand the work to CompanionJson, which goes through ToJsonValue and FromJsonValue.
 */
namespace ValneLio.Core.Companion;

public sealed record CompanionEnvelope : ICompanionJsonCodable<CompanionEnvelope>
{
    /// <summary>
    /// v defaults to 1 when the caller omits it, whereas FromJsonValue always passes the value it
    /// read from the message.
    /// </summary>
    public CompanionEnvelope(
        string id,
        CompanionMessageType type,
        DateTimeOffset ts,
        string? sid = null,
        CompanionJsonValue? p = null,
        int v = 1)
    {
        V = v;
        Id = id;
        Type = type;
        Sid = sid;
        Ts = ts;
        P = p;
    }

    public int V { get; init; }
    public string Id { get; init; }
    public CompanionMessageType Type { get; init; }
    public string? Sid { get; init; }
    public DateTimeOffset Ts { get; init; }
    public CompanionJsonValue? P { get; init; }

    public CompanionJsonValue ToJsonValue()
        => new CompanionJsonObjectBuilder()
            .Add("v", V)
            .Add("id", Id)
            .Add("type", CompanionMessageTypes.ToWire(Type))
            .AddIfPresent("sid", Sid)
            .Add("ts", Ts)
            .AddIfPresent("p", P)
            .Build();

    public static CompanionEnvelope FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        // The type is checked before any other field is read, so a message with an unrecognised
        // type string fails here with CompanionJsonException.
        if (!CompanionMessageTypes.TryParse(reader.String("type"), out var type))
            throw new CompanionJsonException("Unknown envelope type.");
        // A p whose Kind is Null is stored as a null P rather than as a JSON-null value.
        var payload = reader.Raw("p");
        return new CompanionEnvelope(
            reader.String("id"),
            type,
            reader.Date("ts"),
            reader.OptionalString("sid"),
            payload is { Kind: not CompanionJsonKind.Null } ? payload : null,
            reader.Int("v"));
    }

    public byte[] Encode() => CompanionJson.Encode(this);
    public static CompanionEnvelope Decode(ReadOnlySpan<byte> utf8) => CompanionJson.Decode<CompanionEnvelope>(utf8);

    /// <summary>
    /// Shows only whether Sid and P are present, not their contents.
    /// </summary>
    public override string ToString()
        => $"CompanionEnvelope {{ V = {V}, Id = {Id}, Type = {Type}, HasSid = {Sid is not null}, Ts = {CompanionJson.FormatDate(Ts)}, HasPayload = {P is not null} }}";
}
