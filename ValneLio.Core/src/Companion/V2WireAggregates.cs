/*
 * Defines the JSON wire records of the companion API. Each record builds a JSON object with
 * CompanionJsonObjectBuilder and reads one back with CompanionJsonObjectReader, using snake_case
 * keys. Enum fields pass through CompanionWireNames in both directions. The two list-holding
 * records replace record equality with an element-by-element comparison. Pending responses decode
 * leniently, counting the items that fail to parse rather than rejecting the whole response.
 */
namespace ValneLio.Core.Companion;


public sealed record CompanionApiErrorEnvelope(CompanionApiError Error) :
    ICompanionJsonCodable<CompanionApiErrorEnvelope>
{
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("error", Error)
            .Build();

    public static CompanionApiErrorEnvelope FromJsonValue(CompanionJsonValue value)
    {
        return new CompanionApiErrorEnvelope(
            new CompanionJsonObjectReader(value).Decode<CompanionApiError>("error"));
    }
}

public sealed record CompanionAckItem(
    CompanionTriggerId TriggerId,
    int Revision) :
    ICompanionJsonCodable<CompanionAckItem>
{
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("trigger_id", TriggerId)
            .Add("revision", Revision)
            .Build();

    public static CompanionAckItem FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);

        return new CompanionAckItem(
            reader.Decode<CompanionTriggerId>("trigger_id"),
            reader.Int("revision"));
    }
}

public sealed record CompanionAckRequest(IReadOnlyList<CompanionAckItem> Items) :
    ICompanionJsonCodable<CompanionAckRequest>,
    IEquatable<CompanionAckRequest>
{
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("items", Items)
            .Build();

    /// <summary>
    /// Each element goes through CompanionAckItem.FromJsonValue via reader.Array, with none of the
    /// per-item skipping that the pending response does.
    /// </summary>
    public static CompanionAckRequest FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);

        return new CompanionAckRequest(
            reader.Array("items", CompanionAckItem.FromJsonValue));
    }

    /// <summary>
    /// A record's generated equality would compare the list references, so equality here compares
    /// the items in order through CompanionEquality.Sequence.
    /// </summary>
    public bool Equals(CompanionAckRequest? other) =>
        other is not null &&
        CompanionEquality.Sequence(Items, other.Items);

    /// <summary>
    /// The hash uses only the item count. This stays consistent with Equals as long as equal
    /// sequences have equal lengths, and requests of the same size simply collide.
    /// </summary>
    public override int GetHashCode() => Items.Count;

    public override string ToString() =>
        $"{nameof(CompanionAckRequest)} {{ Items = {Items.Count} }}";
}

public sealed record CompanionPendingResponse(
    IReadOnlyList<CompanionCaptureResult> Items,
    int SkippedCount = 0) :
    ICompanionJsonCodable<CompanionPendingResponse>,
    IEquatable<CompanionPendingResponse>
{
    /// <summary>
    /// SkippedCount is not written out. It exists only on the decoding side, where FromJsonValue
    /// recomputes it from the items that fail to parse.
    /// </summary>
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("items", Items)
            .Build();

    public static CompanionPendingResponse FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        var itemsValue = reader.Required("items");

        // A missing or non-array "items" fails the whole decode. Only individual elements are
        // tolerated.
        if (itemsValue.Kind != CompanionJsonKind.Array)
            throw new CompanionJsonException("Key 'items' should be an array.");

        var items = new List<CompanionCaptureResult>();
        var skippedCount = 0;

        foreach (var itemValue in itemsValue.AsArray)
        {
            // Example: for an array of three items where the second lacks a required key, Items
            // holds two results and SkippedCount is 1. Only CompanionJsonException is caught, so
            // any other exception from an item still propagates.
            try
            {
                items.Add(CompanionCaptureResult.FromJsonValue(itemValue));
            }
            catch (CompanionJsonException)
            {
                skippedCount++;
            }
        }

        return new CompanionPendingResponse(items, skippedCount);
    }

    /// <summary>
    /// SkippedCount takes part in equality, so two responses with the same items but different skip
    /// counts are unequal.
    /// </summary>
    public bool Equals(CompanionPendingResponse? other) =>
        other is not null &&
        SkippedCount == other.SkippedCount &&
        CompanionEquality.Sequence(Items, other.Items);

    public override int GetHashCode() =>
        HashCode.Combine(Items.Count, SkippedCount);

    public override string ToString() =>
        $"{nameof(CompanionPendingResponse)} {{ Items = {Items.Count}, SkippedCount = {SkippedCount} }}";
}

public sealed record CompanionPushTokenRequest(
    string Token,
    CompanionApnsEnvironment ApnsEnvironment) :
    ICompanionJsonCodable<CompanionPushTokenRequest>
{
    /// <summary>
    /// The environment is written with ToWire and read with ParseApnsEnvironment, so the two
    /// mappings in CompanionWireNames must stay in agreement.
    /// </summary>
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("token", Token)
            .Add("apns_environment", CompanionWireNames.ToWire(ApnsEnvironment))
            .Build();

    public static CompanionPushTokenRequest FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);

        return new CompanionPushTokenRequest(
            reader.String("token"),
            CompanionWireNames.ParseApnsEnvironment(reader.String("apns_environment")));
    }

    /// <summary>
    /// Token is left out, so logging this record does not print the token value.
    /// </summary>
    public override string ToString() =>
        $"{nameof(CompanionPushTokenRequest)} {{ ApnsEnvironment = {ApnsEnvironment} }}";
}

public sealed record CompanionUnpair(
    CompanionUnpairReason Reason) :
    ICompanionJsonCodable<CompanionUnpair>
{
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("reason", CompanionWireNames.ToWire(Reason))
            .Build();

    public static CompanionUnpair FromJsonValue(CompanionJsonValue value) =>
        new(CompanionWireNames.ParseUnpairReason(
            new CompanionJsonObjectReader(value).String("reason")));
}

public sealed record CompanionCloudAuth(
    string AccessToken,
    string Type = "auth") :
    ICompanionJsonCodable<CompanionCloudAuth>
{
    /// <summary>
    /// FromJsonValue passes the decoded "type" explicitly, so the "auth" default applies only to
    /// records built in code.
    /// </summary>
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("type", Type)
            .Add("access_token", AccessToken)
            .Build();

    public static CompanionCloudAuth FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);

        return new CompanionCloudAuth(
            reader.String("access_token"),
            reader.String("type"));
    }

    /// <summary>
    /// AccessToken is left out, so only the message type appears in logs.
    /// </summary>
    public override string ToString() =>
        $"{nameof(CompanionCloudAuth)} {{ Type = {Type} }}";
}
