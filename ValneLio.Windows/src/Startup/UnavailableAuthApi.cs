using ValneLio.Core.Auth;

namespace ValneLio.Windows.Startup;

/// <summary>
/// Placeholder <see cref="IAuthApi"/> for the tray host test hook's origin-only block, exactly as
/// the Swift <c>ServiceUnavailableAuthAPI</c>. The host never builds an <see cref="AuthController"/>
/// for that invocation and exits before touching real auth, so this is never contacted: it exists
/// only to keep the endpoint ladder loop-proof on a value that cannot make a request.
/// </summary>
public sealed class UnavailableAuthApi : IAuthApi
{
    /// <summary>An origin whose host cannot resolve, should anything ever ask.</summary>
    public static readonly Uri PlaceholderOrigin = new("https://service-unavailable.invalid/");

    /// <summary>
    /// Returns a faulted task rather than throwing, so callers see AuthUnavailableException only
    /// when they await the result.
    /// </summary>
    private static Task<T> Fail<T>() =>
        Task.FromException<T>(new AuthUnavailableException());

    /// <summary>
    /// The same for members that return a plain Task, such as revoke and logout.
    /// </summary>
    private static Task Fail() => Task.FromException(new AuthUnavailableException());

    public Task<ProvidersResponse> ProvidersAsync(CancellationToken ct) => Fail<ProvidersResponse>();

    public Task<bool> CheckInviteAsync(string code, CancellationToken ct) => Fail<bool>();

    /// <summary>
    /// Every argument, including tokens and the invite code, is ignored, so null or empty values
    /// fail in the same way.
    /// </summary>
    public Task<TransactionResponse> StartTransactionAsync(
        AuthProvider provider, AuthIntent intent, string pkceChallenge,
        string? inviteCode, string? bearer, CancellationToken ct) => Fail<TransactionResponse>();

    public Task<CompleteOutcome> CompleteAsync(
        string transactionId, string handoffCode, string? verifier,
        DeviceDescriptor device, CancellationToken ct) => Fail<CompleteOutcome>();

    public Task<TokenResponse> TakeoverAsync(string ticket, DeviceDescriptor device, CancellationToken ct) =>
        Fail<TokenResponse>();

    public Task<TokenResponse> RefreshAsync(string refreshToken, string? operationId, CancellationToken ct) =>
        Fail<TokenResponse>();

    public Task RevokeAsync(string refreshToken, CancellationToken ct) => Fail();

    public Task LogoutAsync(string bearer, CancellationToken ct) => Fail();

    public Task<UserSummary> MeAsync(string bearer, CancellationToken ct) => Fail<UserSummary>();

    public Task<UserSummary> UpdateProfileAsync(string? handle, string? displayName, string bearer, CancellationToken ct) =>
        Fail<UserSummary>();

    public Task<HandleAvailabilityResult> HandleAvailabilityAsync(string handle, string bearer, CancellationToken ct) =>
        Fail<HandleAvailabilityResult>();

    public Task<HandleFilterOutcome> HandleFilterAsync(string? etag, string bearer, CancellationToken ct) =>
        Fail<HandleFilterOutcome>();

    public Task<UserSummary> UnlinkIdentityAsync(AuthProvider provider, string bearer, CancellationToken ct) =>
        Fail<UserSummary>();
}
