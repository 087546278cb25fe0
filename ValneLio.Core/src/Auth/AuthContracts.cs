namespace ValneLio.Core.Auth;

/// <summary>The service's auth routes (AuthApiClient in production).</summary>
public interface IAuthApi
{
  Task<ProvidersResponse> ProvidersAsync(CancellationToken ct);
  Task<bool> CheckInviteAsync(string code, CancellationToken ct);
  Task<TransactionResponse> StartTransactionAsync(
    AuthProvider provider, AuthIntent intent, string pkceChallenge, string? inviteCode, string? bearer, CancellationToken ct);
  /// <summary>
  /// The outcome carries either a takeover prompt or tokens. The service treats a result with
  /// neither as an invalid response.
  /// </summary>
  Task<CompleteOutcome> CompleteAsync(
    string transactionId, string handoffCode, string verifier, DeviceDescriptor device, CancellationToken ct);
  Task<TokenResponse> TakeoverAsync(string ticket, DeviceDescriptor device, CancellationToken ct);
  /// <summary>
  /// operationId is an idempotency key. The service reuses a persisted one after an interrupted
  /// refresh, so the server can replay that attempt's outcome.
  /// </summary>
  Task<TokenResponse> RefreshAsync(string refreshToken, string operationId, CancellationToken ct);
  Task RevokeAsync(string refreshToken, CancellationToken ct);
  Task LogoutAsync(string bearer, CancellationToken ct);
  Task<UserSummary> MeAsync(string bearer, CancellationToken ct);
  Task<UserSummary> UpdateProfileAsync(string? handle, string? displayName, string bearer, CancellationToken ct);
  Task<HandleAvailabilityResult> HandleAvailabilityAsync(string handle, string bearer, CancellationToken ct);
  Task<HandleFilterOutcome> HandleFilterAsync(string? etag, string bearer, CancellationToken ct);
  Task<UserSummary> UnlinkIdentityAsync(AuthProvider provider, string bearer, CancellationToken ct);
}

/// <summary>What the sign-in request tells the service about this computer.</summary>
public interface IDeviceInfo
{
  string MachineName { get; }
  string OsVersionString { get; }
  bool HasBattery { get; }
}

/// <summary>Delivers the browser's sign-in callback URI for one transaction.</summary>
public interface IProtocolCallbackSource
{
  /// <summary>
  /// The returned URI may belong to another transaction. The caller ignores it and waits again with
  /// only the time still left.
  /// </summary>
  Task<Uri> WaitForCallbackAsync(string transactionId, TimeSpan timeout, CancellationToken ct);
}

public enum AuthProvider
{
  Google,
  Facebook,
  Github,
}

public enum AuthIntent
{
  SignIn,
  Link,
}

public enum SignupMode
{
  Open,
  Invite,
  Closed,
}

public enum InviteIssue
{
  Required,
  Invalid,
  TooManyAttempts,
  SignupClosed,
}

public enum SignOutReason
{
  UserRequested,
  Expired,
  Evicted,
  AccountDisabled,
}

public enum HandleCheck
{
  Unknown,
  Available,
  Taken,
  Reserved,
  Invalid,
}

public enum AuthFailure
{
  Unavailable,
  SessionExpired,
  InvalidCallback,
  InvalidResponse,
  Cancelled,
  TimedOut,
  DeviceTakeoverRequired,
  DeviceEvicted,
  DeviceRequired,
  InsufficientScope,
  SignupClosed,
  AccountBlocked,
  AccountDisabled,
  IdentityAlreadyLinked,
  ProviderAlreadyLinked,
  HandleChangeUsed,
  NameChangeUsed,
  HandleReserved,
  HandleTaken,
  LastIdentity,
  InviteRequired,
  InviteInvalid,
  InviteRateLimited,
}
