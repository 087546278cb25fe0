/*
 * Encodes and decodes companion cloud events, each a flat JSON object whose "type" field picks the
 * case. Decoding reads "type" first, then hands the same whole object to the matching payload
 * type's decoder, so payload fields sit beside "type" rather than nested under it. Encoding
 * reverses this by taking the payload's own object and adding "type". Names missing from the
 * switch become Unknown, which keeps only the name.
 */
using ValneLio.Core.Models;

namespace ValneLio.Core.Companion;

public abstract record CompanionCloudEvent : ICompanionJsonCodable<CompanionCloudEvent>
{
    /// <summary>
    /// Private, so only the nested records below can derive, keeping the set of cases closed within
    /// this type.
    /// </summary>
    private CompanionCloudEvent()
    {
    }

    public abstract string Type { get; }

    protected abstract ICompanionJsonEncodable? Payload { get; }

    /// <summary>
    /// With a null Payload, as for Unknown, the result is just {"type": Type}; otherwise a payload
    /// object {"a":1} under "live_line" gives {"a":1,"type":"live_line"}.
    /// </summary>
    public CompanionJsonValue ToJsonValue() =>
        CompanionJsonValue.FromObject(
            (Payload?.ToJsonValue().AsObject ?? new Dictionary<string, CompanionJsonValue>())
            .Append(new KeyValuePair<string, CompanionJsonValue>("type", CompanionJsonValue.FromString(Type))));

    public static CompanionCloudEvent FromJsonValue(CompanionJsonValue value)
    {
        var type = new CompanionJsonObjectReader(value).String("type");
        // Matching is exact and case-sensitive; any other string, including one differing only in
        // case, falls to Unknown instead of throwing.
        return type switch
        {
            "capture_started" => new CaptureStarted(CompanionCaptureStarted.FromJsonValue(value)),
            "capture_result" => new CaptureResult(CompanionCaptureResult.FromJsonValue(value)),
            "capture_failed" => new CaptureFailed(CompanionCaptureFailed.FromJsonValue(value)),
            "companion_revoked" => new CompanionRevoked(CompanionUnpair.FromJsonValue(value)),
            "live_started" => new LiveStarted(CompanionLiveStarted.FromJsonValue(value)),
            "live_line" => new LiveLine(CompanionLiveLineEvent.FromJsonValue(value)),
            "live_state" => new LiveState(CompanionLiveStateEvent.FromJsonValue(value)),
            _ => new Unknown(type),
        };
    }

    /// <summary>
    /// Sealing this in the base stops each derived record from generating its own ToString, so
    /// every case prints only its Type and never its payload.
    /// </summary>
    public sealed override string ToString() => "CompanionCloudEvent { Type = " + Type + " }";

    public sealed record CaptureStarted(CompanionCaptureStarted Value) : CompanionCloudEvent
    {
        public override string Type => "capture_started";

        protected override ICompanionJsonEncodable Payload => Value;
    }

    public sealed record CaptureResult(CompanionCaptureResult Value) : CompanionCloudEvent
    {
        public override string Type => "capture_result";

        protected override ICompanionJsonEncodable Payload => Value;
    }

    public sealed record CaptureFailed(CompanionCaptureFailed Value) : CompanionCloudEvent
    {
        public override string Type => "capture_failed";

        protected override ICompanionJsonEncodable Payload => Value;
    }

    public sealed record CompanionRevoked(CompanionUnpair Value) : CompanionCloudEvent
    {
        public override string Type => "companion_revoked";

        protected override ICompanionJsonEncodable Payload => Value;
    }

    public sealed record LiveStarted(CompanionLiveStarted Value) : CompanionCloudEvent
    {
        public override string Type => "live_started";

        protected override ICompanionJsonEncodable Payload => Value;
    }

    public sealed record LiveLine(CompanionLiveLineEvent Value) : CompanionCloudEvent
    {
        public override string Type => "live_line";

        protected override ICompanionJsonEncodable Payload => Value;
    }

    public sealed record LiveState(CompanionLiveStateEvent Value) : CompanionCloudEvent
    {
        public override string Type => "live_state";

        protected override ICompanionJsonEncodable Payload => Value;
    }

    /// <summary>
    /// Re-encoding an Unknown yields only its type, since no other field read in was kept.
    /// </summary>
    public sealed record Unknown(string TypeName) : CompanionCloudEvent
    {
        public override string Type => TypeName;

        protected override ICompanionJsonEncodable? Payload => null;
    }
}
