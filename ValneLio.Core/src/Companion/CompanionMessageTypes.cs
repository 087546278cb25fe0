/*
 * Maps each message type to its wire type string and back, with the reverse table built from the
 * forward one so the two directions cannot disagree.
 */
namespace ValneLio.Core.Companion;

/// <summary>Wire <c>type</c> strings.</summary>
public static class CompanionMessageTypes
{
    /// <summary>
    /// A new message type needs an entry here, because ToWire throws KeyNotFoundException for a
    /// type that has none.
    /// </summary>
    private static readonly Dictionary<CompanionMessageType, string> Wire = new()
    {
        [CompanionMessageType.ServerHello] = "server_hello",
        [CompanionMessageType.ClientHello] = "client_hello",
        [CompanionMessageType.ClientFinish] = "client_finish",
        [CompanionMessageType.AuthOk] = "auth_ok",
        [CompanionMessageType.AuthFailed] = "auth_failed",
        [CompanionMessageType.Ping] = "ping",
        [CompanionMessageType.Pong] = "pong",
        [CompanionMessageType.ProtocolError] = "protocol_error",
        [CompanionMessageType.Unpair] = "unpair",
        [CompanionMessageType.CaptureStarted] = "capture_started",
        [CompanionMessageType.CaptureResult] = "capture_result",
        [CompanionMessageType.CaptureFailed] = "capture_failed",
        [CompanionMessageType.Ack] = "ack",
        [CompanionMessageType.SyncRequest] = "sync_request",
        [CompanionMessageType.LiveStarted] = "live_started",
        [CompanionMessageType.LiveLine] = "live_line",
        [CompanionMessageType.LiveState] = "live_state",
    };

    /// <summary>
    /// This must stay declared after Wire, because static field initializers run in textual order
    /// and this one reads Wire. Duplicate wire strings in Wire would make ToDictionary throw during
    /// type initialization. The ordinal comparer makes matching exact and case-sensitive, so "Ping"
    /// does not parse.
    /// </summary>
    private static readonly Dictionary<string, CompanionMessageType> FromWire =
        Wire.ToDictionary(p => p.Value, p => p.Key, StringComparer.Ordinal);

    public static string ToWire(this CompanionMessageType type) => Wire[type];
    public static bool TryParse(string wire, out CompanionMessageType type) => FromWire.TryGetValue(wire, out type);
}
