/*
 * Implements both the companion API and the relay with no state: every member returns an
 * already-faulted task carrying a CompanionApiException of kind Unavailable, whose LogKind is
 * "unavailable". Arguments and cancellation tokens are ignored.
 */
namespace ValneLio.Core.CompanionService;

/// <summary>
/// A companion API and relay with no endpoint behind it: every call fails with the redacted
/// <see cref="CompanionApiFailureKind.Unavailable"/> kind, so nothing here returns canned data.
/// </summary>
public sealed class UnavailableCompanionApi : ICompanionApi, ICompanionRelay
{
    /// <summary>
    /// Faults the returned task instead of throwing, so callers see the failure only when they
    /// await it; each call builds a fresh exception.
    /// </summary>
    private static Task Fail() =>
        Task.FromException(new CompanionApiException(CompanionApiFailureKind.Unavailable));

    /// <summary>
    /// Typed form of the same faulted task, for members that return a value.
    /// </summary>
    private static Task<T> Fail<T>() =>
        Task.FromException<T>(new CompanionApiException(CompanionApiFailureKind.Unavailable));

    public Task<CompanionClaimedPhone> ClaimAsync(string code, string macIdentityPubkey, CancellationToken ct) =>
        Fail<CompanionClaimedPhone>();

    public Task<CompanionPairingStatus> PairingStatusAsync(CancellationToken ct) => Fail<CompanionPairingStatus>();
    public Task<IReadOnlyList<CompanionDeviceSummary>> DevicesAsync(CancellationToken ct) =>
        Fail<IReadOnlyList<CompanionDeviceSummary>>();
    public Task DisconnectDeviceAsync(string id, CancellationToken ct) => Fail();
    public Task CaptureStartedAsync(string triggerId, string preset, bool localLink, CancellationToken ct) => Fail();
    public Task CaptureFailedAsync(string triggerId, string code, string message, CancellationToken ct) => Fail();
    public Task LiveEventAsync(LiveForwardEvent liveEvent, CancellationToken ct) => Fail();
    public Task<string> CurrentMacDeviceIdAsync(CancellationToken ct) => Fail<string>();
}
