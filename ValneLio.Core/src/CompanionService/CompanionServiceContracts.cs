using ValneLio.Core.Models;

namespace ValneLio.Core.CompanionService;

/// <summary>Mints the bearer for companion calls; <c>forceRefresh</c> asks for a fresh token.</summary>
public delegate Task<string> CompanionTokenSource(bool forceRefresh, CancellationToken ct);

/// <summary>The service's pairing and device routes.</summary>
public interface ICompanionApi
{
    Task<CompanionClaimedPhone> ClaimAsync(string code, string macIdentityPubkey, CancellationToken ct);
    Task<CompanionPairingStatus> PairingStatusAsync(CancellationToken ct);
    Task<IReadOnlyList<CompanionDeviceSummary>> DevicesAsync(CancellationToken ct);
    Task DisconnectDeviceAsync(string id, CancellationToken ct);
}

/// <summary>The service's cloud relay of capture and Live events to the phone.</summary>
public interface ICompanionRelay
{
    Task CaptureStartedAsync(string triggerId, string preset, bool localLink, CancellationToken ct);
    Task CaptureFailedAsync(string triggerId, string code, string message, CancellationToken ct);
    Task LiveEventAsync(LiveForwardEvent liveEvent, CancellationToken ct);
    Task<string> CurrentMacDeviceIdAsync(CancellationToken ct);
}

/// <summary>What the app tells the paired phone (CompanionDeviceService in production).</summary>
public interface ICompanionDelivery
{
    bool IsPaired { get; }
    bool HasLocalLink { get; }
    event Action? Changed;
    event Action<string>? PhoneEndedPairing;
    string NewTriggerId();
    void Activate();
    void PairingDidChange(bool phoneConnected);
    void OutputTargetDidChange(OutputTarget target);
    void SendStarted(string triggerId, string preset);
    void SendFailed(string triggerId, string code, string message);
    void Forward(CompanionForwardPayload payload);
    void SendLive(LiveForwardEvent liveEvent);
    void LiveSessionEnded();
    void Disconnect(CompanionPairingEndReason reason);
}

/// <summary>Announces the local companion service on the network (DNS-SD on Windows).</summary>
public interface ICompanionServiceAdvertiser
{
    void Advertise(int port);
    void Withdraw();
}

/// <summary>The account WebSocket, text frames only; a close frame reads as null.</summary>
public interface ICompanionSocket : IDisposable
{
    int? CloseCode { get; }
    Task ConnectAsync(Uri uri, CancellationToken ct);
    Task SendTextAsync(string text, CancellationToken ct);
    Task<string?> ReceiveTextAsync(CancellationToken ct);
    void Abort();
}

public static class CompanionFraming
{
    /// <summary>The largest payload of one sealed frame after the handshake.</summary>
    public const int MaxPayload = 64 * 1024;
}

public enum CompanionApiFailureKind
{
    Unavailable,
    SignedOut,
    InvalidCode,
    AlreadyPaired,
    NotFound,
    NotOffered,
    RateLimited,
    ServerError,
    Service,
    InvalidResponse,
}

/// <summary>Where the service delivered a companion capture.</summary>
public enum CompanionDeliveryKind
{
    NotReached,
    Cloud,
    Local,
    Queued,
}

public enum CompanionAnswerHandling
{
    Nothing,
    ForwardLocally,
    ShowOnThisComputer,
    Unavailable,
}

public enum CompanionOutputRoute
{
    Computer,
    Phone,
}

/// <summary>How the account socket ended (close codes 4401, 4403, 4409, 1013; anything else is a drop).</summary>
public enum CompanionEventLinkEnd
{
    Dropped,
    BadToken,
    Revoked,
    Replaced,
    TryLater,
}

public enum CompanionKeyStoreFailure
{
    Store,
    CorruptItem,
    InvalidPublicKey,
}

public enum CompanionPeerEndReason
{
    Closed,
    ConnectionLost,
    HandshakeFailed,
    ChannelError,
    Idle,
}

public enum CompanionSocketMessage
{
    AuthOk,
    CompanionChanged,
}
