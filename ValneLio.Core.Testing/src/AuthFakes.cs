using ValneLio.Core.Auth;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// One `HandleFilterAsync` call as the client sent it; either value may be null.
/// </summary>
public sealed record HandleFilterCall(string? Etag, string? Bearer);

/// <summary>
/// A scriptable <see cref="IAuthApi"/> (TS-021). Every endpoint has a
/// <see cref="Scripted{T}"/> queue; the request log records exactly what the
/// client sent so a test can prove what the app did (and did not) transmit.
/// Tokens are synthesized from the injected clock and the scripted
/// <see cref="AccessLifetime"/> / <see cref="RefreshLifetime"/>.
/// </summary>
public sealed class FakeAuthApi : IAuthApi
{
    /// <summary>
    /// Default destination for the scripted transaction `AuthUrl`s
    /// (TS-022). Tests that assert where a browser opened should assert
    /// against the request one of these calls recorded.
    /// </summary>
    public static readonly Uri DefaultBaseUrl = new("https://api.example.test");

    private readonly IClock _clock;
    /// <summary>
    /// One lock guards every recording list, so calls from several threads cannot interleave a list
    /// mid-append.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<TransactionCall> _transactions = [];
    private readonly List<CompleteCall> _completions = [];
    private readonly List<TakeoverCall> _takeovers = [];
    private readonly List<RefreshCall> _refreshes = [];
    private readonly List<string> _revokes = [];
    private readonly List<string?> _logouts = [];
    private readonly List<ProfileCall> _profileUpdates = [];
    private readonly List<string> _availabilityChecks = [];
    private readonly List<HandleFilterCall> _filterFetches = [];
    private readonly List<AuthProvider> _unlinks = [];
    private readonly List<string> _inviteChecks = [];

    /// <summary>
    /// With no base URL given, `DefaultBaseUrl` is used. The clock is kept for every timestamp this
    /// fake produces.
    /// </summary>
    public FakeAuthApi(IClock clock, Uri? baseUrl = null)
    {
        _clock = clock;
        var origin = baseUrl ?? DefaultBaseUrl;

        Providers = new Scripted<ProvidersResponse>(
            _ => Task.FromResult(new ProvidersResponse(
                [AuthProvider.Github, AuthProvider.Google, AuthProvider.Facebook],
                SignupMode.Open)));
        CheckInvite = new Scripted<bool>(_ => Task.FromResult(true));
        // `ExpiresAt` is read from the clock when the answer is produced. With the clock at 00:00,
        // a call yields 00:10.
        Transaction = new Scripted<TransactionResponse>(_ => Task.FromResult(new TransactionResponse(
            TransactionId: "transaction-1",
            AuthorizationUrl: new Uri(origin, "v1/auth/oauth/start?t=transaction-1"),
            ExpiresAt: clock.UtcNow.AddMinutes(10))));
        // `Tokens` runs inside the lambda, so each answered call stamps expiries from the clock
        // and lifetimes current at that moment.
        Complete = new Scripted<CompleteOutcome>(_ =>
            Task.FromResult(CompleteOutcome.Session(Tokens("access-token", "refresh-token"))));
        Takeover = new Scripted<TokenResponse>(_ =>
            Task.FromResult(Tokens("takeover-access", "takeover-refresh")));
        Refresh = new Scripted<TokenResponse>(_ =>
            Task.FromResult(Tokens("refreshed-access", "refreshed-refresh")));
        Revoke = new Scripted<bool>(_ => Task.FromResult(true));
        Logout = new Scripted<bool>(_ => Task.FromResult(true));
        // Reads the `User` property at call time, so reassigning `User` in a test changes later
        // answers.
        Me = new Scripted<UserSummary>(_ => Task.FromResult(User));
        UpdateProfile = new Scripted<UserSummary>(_ => Task.FromResult(User));
        HandleAvailability = new Scripted<HandleAvailabilityResult>(_ =>
            Task.FromResult(new HandleAvailabilityResult("ada", Available: true, Reason: null)));
        // No scripted response = an "unavailable" answer: no filter travels
        // unless a test scripts one.
        HandleFilter = new Scripted<HandleFilterOutcome>(_ =>
            Task.FromResult<HandleFilterOutcome>(new HandleFilterOutcome.Unavailable()));
        Unlink = new Scripted<UserSummary>(_ => Task.FromResult(User));
    }

    // ---- controls ------------------------------------------------------

    /// <summary>The user that tokens and profile reads report.</summary>
    public UserSummary User { get; set; } =
        new("Ada Lovelace", "ada@example.test", [AuthProvider.Facebook], Handle: "ada", CanChangeHandle: true, CanChangeDisplayName: true);

    /// <summary>When set, only this code activates an invite (TS-004).</summary>
    public string? ValidInviteCode { get; set; }

    /// <summary>
    /// Read by `Tokens` on every call. At 00:00 the defaults give an access expiry of 00:15 and a
    /// refresh expiry 30 days later.
    /// </summary>
    public TimeSpan AccessLifetime { get; set; } = TimeSpan.FromMinutes(15);
    public TimeSpan RefreshLifetime { get; set; } = TimeSpan.FromDays(30);

    // ---- scripting slots (anything unscripted has a safe default) ------

    public Scripted<ProvidersResponse> Providers { get; }
    public Scripted<bool> CheckInvite { get; }
    public Scripted<TransactionResponse> Transaction { get; }
    public Scripted<CompleteOutcome> Complete { get; }
    public Scripted<TokenResponse> Takeover { get; }
    public Scripted<TokenResponse> Refresh { get; }
    public Scripted<bool> Revoke { get; }
    public Scripted<bool> Logout { get; }
    public Scripted<UserSummary> Me { get; }
    public Scripted<UserSummary> UpdateProfile { get; }
    public Scripted<HandleAvailabilityResult> HandleAvailability { get; }
    public Scripted<HandleFilterOutcome> HandleFilter { get; }
    public Scripted<UserSummary> Unlink { get; }

    // ---- inspection ----------------------------------------------------

    public IReadOnlyList<TransactionCall> Transactions { get { lock (_gate) return [.. _transactions]; } }
    /// <summary>
    /// Each inspection property copies its list under the lock, so a test gets a stable snapshot
    /// even while calls are still arriving.
    /// </summary>
    public IReadOnlyList<CompleteCall> Completions { get { lock (_gate) return [.. _completions]; } }
    public IReadOnlyList<TakeoverCall> Takeovers { get { lock (_gate) return [.. _takeovers]; } }
    public IReadOnlyList<RefreshCall> Refreshes { get { lock (_gate) return [.. _refreshes]; } }
    public IReadOnlyList<string> Revokes { get { lock (_gate) return [.. _revokes]; } }
    public IReadOnlyList<ProfileCall> ProfileUpdates { get { lock (_gate) return [.. _profileUpdates]; } }
    public IReadOnlyList<string> AvailabilityChecks { get { lock (_gate) return [.. _availabilityChecks]; } }
    public IReadOnlyList<HandleFilterCall> FilterFetches { get { lock (_gate) return [.. _filterFetches]; } }
    public IReadOnlyList<AuthProvider> Unlinks { get { lock (_gate) return [.. _unlinks]; } }
    public IReadOnlyList<string> InviteChecks { get { lock (_gate) return [.. _inviteChecks]; } }
    public IReadOnlyList<string?> Logouts { get { lock (_gate) return [.. _logouts]; } }

    /// <summary>Builds a token response with the scripted lifetimes.</summary>
    public TokenResponse Tokens(string access, string refresh) => new(
        AccessToken: access,
        RefreshToken: refresh,
        AccessExpiresAt: _clock.UtcNow + AccessLifetime,
        RefreshExpiresAt: _clock.UtcNow + RefreshLifetime,
        User: User);

    /// <summary>Builds a takeover prompt about the current device (TS-013).</summary>
    public TakeoverPrompt Prompt(string ticket = "tk_TICKET", TimeSpan? validFor = null)
        => new(
            Ticket: ticket,
            ExpiresAt: _clock.UtcNow + (validFor ?? TimeSpan.FromMinutes(5)),
            Device: new CurrentDevice(
                Name: "Studio PC", Kind: "desktop",
                OsVersion: "Windows 11 (26100)",
                LastSeenAt: _clock.UtcNow.AddHours(-1)));

    // ---- IAuthApi ------------------------------------------------------

    public Task<ProvidersResponse> ProvidersAsync(CancellationToken ct)
        => Providers.Next(ct);

    /// <summary>
    /// Two modes: if `ValidInviteCode` is set, the answer is a comparison against it and the
    /// `CheckInvite` slot is never consulted; otherwise the slot answers.
    /// </summary>
    public Task<bool> CheckInviteAsync(string code, CancellationToken ct)
    {
        // The code is logged before either branch, so `InviteChecks` shows every attempt
        // regardless of outcome.
        lock (_gate) _inviteChecks.Add(code);
        // Normalize both sides so the grouped presentation form
        // ("BLUE-PH9C-L7SK-JFEM-CLHE") matches too (TS-004).
        if (ValidInviteCode is { } valid)
            return Task.FromResult(InviteCode.Normalize(code) == InviteCode.Normalize(valid));
        // Reached only when `ValidInviteCode` is null; the default script answers true for any
        // code.
        return CheckInvite.Next(ct);
    }

    public Task<TransactionResponse> StartTransactionAsync(
        AuthProvider provider, AuthIntent intent, string pkceChallenge,
        string? inviteCode, string? bearer, CancellationToken ct)
    {
        // Records the invite code and bearer exactly as passed, null included, so a test can show
        // they were or were not sent.
        lock (_gate) _transactions.Add(new TransactionCall(provider, intent, pkceChallenge, inviteCode, bearer));
        return Transaction.Next(ct);
    }

    public Task<CompleteOutcome> CompleteAsync(
        string transactionId, string handoffCode, string verifier, DeviceDescriptor device, CancellationToken ct)
    {
        // The verifier is logged alongside the handoff code so a test can match it against the
        // challenge recorded by `StartTransactionAsync`.
        lock (_gate) _completions.Add(new CompleteCall(transactionId, handoffCode, verifier, device));
        return Complete.Next(ct);
    }

    public Task<TokenResponse> TakeoverAsync(string ticket, DeviceDescriptor device, CancellationToken ct)
    {
        lock (_gate) _takeovers.Add(new TakeoverCall(ticket, device));
        return Takeover.Next(ct);
    }

    public Task<TokenResponse> RefreshAsync(string refreshToken, string operationId, CancellationToken ct)
    {
        // The operation id is kept with the refresh token so tests can tell retried refreshes from
        // new ones.
        lock (_gate) _refreshes.Add(new RefreshCall(refreshToken, operationId));
        return Refresh.Next(ct);
    }

    public Task RevokeAsync(string refreshToken, CancellationToken ct)
    {
        lock (_gate) _revokes.Add(refreshToken);
        // The scripted bool is ignored by callers, because `Task<bool>` is returned as a plain
        // `Task`; only a fault or cancellation of that task matters here.
        return Revoke.Next(ct);
    }

    public Task LogoutAsync(string? bearer, CancellationToken ct)
    {
        // A null bearer is still recorded, so `Logouts` distinguishes a logout sent without a
        // bearer from no logout at all.
        lock (_gate) _logouts.Add(bearer);
        return Logout.Next(ct);
    }

    /// <summary>
    /// Unlike the other endpoints, this one records nothing, so the bearer passed here cannot be
    /// inspected.
    /// </summary>
    public Task<UserSummary> MeAsync(string bearer, CancellationToken ct)
        => Me.Next(ct);

    public Task<UserSummary> UpdateProfileAsync(
        string? handle, string? displayName, string bearer, CancellationToken ct)
    {
        // Both fields are nullable; the record shows which of handle and display name the client
        // actually included.
        lock (_gate) _profileUpdates.Add(new ProfileCall(handle, displayName, bearer));
        return UpdateProfile.Next(ct);
    }

    public Task<HandleAvailabilityResult> HandleAvailabilityAsync(
        string handle, string bearer, CancellationToken ct)
    {
        // Only the handle is logged; the bearer is not kept.
        lock (_gate) _availabilityChecks.Add(handle);
        return HandleAvailability.Next(ct);
    }

    public Task<HandleFilterOutcome> HandleFilterAsync(string? etag, string? bearer, CancellationToken ct)
    {
        // The etag is logged so a test can check that a cached filter's etag is sent back. By
        // default the answer is `Unavailable`.
        lock (_gate) _filterFetches.Add(new HandleFilterCall(etag, bearer));
        return HandleFilter.Next(ct);
    }

    public Task<UserSummary> UnlinkIdentityAsync(AuthProvider provider, string bearer, CancellationToken ct)
    {
        // Only the provider is kept; the returned user comes from `User` at call time unless
        // scripted.
        lock (_gate) _unlinks.Add(provider);
        return Unlink.Next(ct);
    }
}
