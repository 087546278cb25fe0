/*
 * Manages the app's sign-in session: it restores a persisted refresh token at launch, refreshes
 * access tokens on demand through one shared in-flight refresh, runs browser-based authorization
 * with an optional device-takeover step, and signs out. Every mutable field is guarded by _gate. A
 * change marks _stateDirty under the lock, and Notify, called after the lock is released, raises
 * StateChanged and releases capture waiters. Only the refresh token, its expiry and a pending
 * operation id are written to the secret store under SessionKey. Each clear bumps _generation and
 * replaces _sessionCts, and async paths compare the generation they captured before committing
 * results.
 */
using System.Runtime.ExceptionServices;
using ValneLio.Core.Analysis;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Auth;

/// <summary>
/// Events are raised only after _gate is released, so handlers run outside the lock.
/// </summary>
public sealed class AuthenticationService : ISessionTokenProvider
{
    public const string SessionKey = "session";
    public const string CallbackScheme = "com.ixvanor.valnelio.oauth";
    /// <summary>
    /// Overall deadline for AwaitCallbackAsync, measured once from the start of waiting, so ignored
    /// foreign callbacks do not extend it.
    /// </summary>
    public static readonly TimeSpan CallbackTimeout = TimeSpan.FromSeconds(600);
    /// <summary>
    /// Upper bound on how long RecoverSessionForCaptureAsync waits for a settling state before it
    /// reports what it sees.
    /// </summary>
    public static readonly TimeSpan SettleTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Margin LinkAsync demands, so the access token sent with a link transaction has more than 60
    /// seconds left.
    /// </summary>
    public static readonly TimeSpan DefaultMinimumValidity = TimeSpan.FromSeconds(60);
    public const string TakeoverExpiredMessage = "The confirmation window closed. Log in again to try.";
    public const string RestoreFailedMessage = "ValneLio could not restore your session. Try again when the service is available.";
    public const string RestoreInterruptedMessage = "Session restoration was interrupted. Retry when you’re ready.";
    public const string RevocationUnconfirmedMessage = "Signed out on this computer. Server revocation could not be confirmed; it will expire automatically.";
    public const string SignOutClearFailedMessage = "ValneLio signed out, but could not remove the saved session from this computer.";
    public const string ExpiredClearFailedMessage = "Your session ended, but ValneLio could not remove it from this computer.";
    public const string SaveFailedMessage = "ValneLio could not update its saved session on this computer.";

    /// <summary>
    /// Callback error values that end the flow as a user cancellation instead of a service failure.
    /// </summary>
    private static readonly string[] CancelledCallbackErrors =
        ["authorization_cancelled", "access_denied", "cancelled"];
    /// <summary>
    /// Used only to bound the device kind written to the log; any other value is logged as "other".
    /// </summary>
    private static readonly string[] KnownDeviceKinds =
        ["laptop", "desktop", "phone", "tablet"];

    private readonly IAuthApi _api;
    private readonly ISecretStore _secrets;
    private readonly DeviceIdentity _device;
    private readonly IBrowserLauncher _browser;
    private readonly IProtocolCallbackSource _callbacks;
    private readonly IClock _clock;
    private readonly ILogSink _log;
    private readonly Uri _baseUrl;
    /// <summary>
    /// Injected delay used by both the settle timeout and the takeover expiry timer; defaults to
    /// Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly object _gate = new();
    /// <summary>
    /// Set under the lock whenever observers should hear about a change; Notify reads and resets it
    /// and raises StateChanged only when it was set.
    /// </summary>
    private bool _stateDirty;
    private AuthenticationState _state = new AuthenticationState.Restoring();
    // Access token lives only here; disk holds the refresh token alone.
    private TokenResponse? _credentials;
    private SessionRecord? _stored;
    /// <summary>
    /// Shared in-flight refresh. It is non-null only while one runs and is cleared by
    /// RunRefreshAsync or ClearLocalSession, so later callers either join it or start a new one.
    /// </summary>
    private Task<TokenResponse>? _refreshTask;
    /// <summary>
    /// Completion sources of capture callers waiting for the state to leave its settling set;
    /// Notify completes and empties them.
    /// </summary>
    private readonly List<TaskCompletionSource> _settleWaiters = [];
    /// <summary>
    /// Task of the running user-triggered restore retry, so concurrent RetryRestoreAsync calls
    /// share one attempt.
    /// </summary>
    private Task? _restoreRetryTask;
    /// <summary>
    /// Cancels the pending takeover expiry timer; it is linked to _sessionCts, so a local clear
    /// also stops it.
    /// </summary>
    private CancellationTokenSource? _takeoverExpiryCts;
    /// <summary>
    /// Scope for session-bound work; it is cancelled and replaced on every clear, which cancels
    /// refreshes, authorizations and takeover timers started under it.
    /// </summary>
    private CancellationTokenSource _sessionCts = new();
    // Bumped whenever the local session is cleared; operations started
    // under an older generation must not resurrect state afterwards.
    private uint _generation;
    /// <summary>
    /// True while ConfirmTakeoverAsync awaits the server, which blocks a second confirm and
    /// CancelTakeover.
    /// </summary>
    private bool _takeoverInFlight;
    /// <summary>
    /// Marker object of the running authorization. It is compared by reference, so only the flow
    /// that set it releases it.
    /// </summary>
    private object? _authorizationToken;
    private string? _errorMessage;
    private InviteIssue? _inviteIssue;
    private SignOutReason? _lastSignOutReason;

    public AuthenticationService(
        IAuthApi api,
        ISecretStore secrets,
        DeviceIdentity device,
        IBrowserLauncher browser,
        IProtocolCallbackSource callbacks,
        IClock clock,
        ILogSink log,
        Uri baseUrl,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _api = api; _secrets = secrets; _device = device; _browser = browser;
        _callbacks = callbacks; _clock = clock; _log = log; _baseUrl = baseUrl;
        // Task.Delay matches the (TimeSpan, CancellationToken) signature, so it serves as the
        // production delay.
        _delay = delay ?? Task.Delay;
    }

    public event Action? StateChanged;
    public event Action<SignOutReason>? SessionCleared;
    public event Action? SessionEstablished;

    /// <summary>
    /// Returns a snapshot; the state may change as soon as the lock is released.
    /// </summary>
    public AuthenticationState State { get { lock (_gate) return _state; } }

    /// <summary>Identity for the shell (badges, drawer): the live session's
    /// user, falling back to the prior one while refresh is in flight.</summary>
    public UserSummary? PresentedUser
    {
        get
        {
            lock (_gate)
            {
                // During a refresh that started from a launch restore, _credentials is still null,
                // so no user is presented.
                return _state switch
                {
                    AuthenticationState.SignedIn si => si.User,
                    AuthenticationState.Refreshing => _credentials?.User,
                    _ => null
                };
            }
        }
    }
    public string? ErrorMessage { get { lock (_gate) return _errorMessage; } }
    public InviteIssue? InviteIssue { get { lock (_gate) return _inviteIssue; } }
    public bool TakeoverInFlight { get { lock (_gate) return _takeoverInFlight; } }
    /// <summary>
    /// A non-null marker means AuthorizeAsync holds the single authorization slot.
    /// </summary>
    public bool AuthorizationInFlight { get { lock (_gate) return _authorizationToken is not null; } }

    /// <summary>Why the current session is gone, for the welcome surface
    /// after a revocation. Null until a signed-in session ends.</summary>
    public SignOutReason? LastSignOutReason { get { lock (_gate) return _lastSignOutReason; } }

    /// <summary>
    /// Startup restore: reads the saved record, drops it when missing, unreadable or expired, and
    /// otherwise settles it through a refresh.
    /// </summary>
    public async Task RestoreAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            // Acts only from the initial Restoring state, so repeated calls are no-ops;
            // PerformRestoreRetryAsync sets Restoring again before calling back in.
            if (_state is not AuthenticationState.Restoring) return;
        }

        string? persisted;
        // A read failure keeps whatever is stored and moves to RestoreFailed, from which
        // RetryRestoreAsync can try again.
        try { persisted = _secrets.Read(SessionKey); }
        catch (Exception)
        {
            Log(LogLevel.Error, "auth_restore_failed code=secret_read");
            SetState(new AuthenticationState.RestoreFailed(RestoreFailedMessage));
            return;
        }
        // An unparseable record counts as no session. An expiry equal to the current instant also
        // counts as expired, because the test is <=.
        var record = persisted is null ? null : SessionRecord.TryParse(persisted);
        if (record is null || record.RefreshExpiresAt <= _clock.UtcNow)
        {
            // Deletes only when something was read. If that delete throws, the state becomes
            // Failed instead of SignedOut.
            try { if (persisted is not null) _secrets.Delete(SessionKey); SetState(new AuthenticationState.SignedOut()); }
            catch (Exception) { SetState(new AuthenticationState.Failed(ExpiredClearFailedMessage)); }
            return;
        }
        // Loading the record before settling lets ValidAccessTokenAsync find its refresh token and
        // pending operation id.
        lock (_gate) _stored = record;
        await SettleRestoreAsync(ct).ConfigureAwait(false);
    }

    /// <summary>User-triggered retry after restore could not settle. Coalesces
    /// concurrent activations, preserves the persisted refresh token, and never
    /// auto-loops or discards an unexpired session without a network verdict.</summary>
    public async Task RetryRestoreAsync(CancellationToken ct)
    {
        // Either joins the retry already running or starts one; with no retry running and a state
        // other than RestoreFailed it returns at once.
        Task run;
        TaskCompletionSource? owned = null;
        lock (_gate)
        {
            if (_restoreRetryTask is Task inFlight)
            {
                run = inFlight;
            }
            else
            {
                if (_state is not AuthenticationState.RestoreFailed) return;
                // Continuations run asynchronously, so completing this source in
                // RunRestoreRetryAsync's finally does not run joined callers inline.
                owned = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _restoreRetryTask = run = owned.Task;
            }
        }

        // Not awaited and not given the caller's token, so a caller that cancels only stops its
        // own wait at the next line while the retry continues.
        if (owned is not null) _ = RunRestoreRetryAsync(owned);
        await run.WaitAsync(ct).ConfigureAwait(false);
    }

    private async Task RunRestoreRetryAsync(TaskCompletionSource done)
    {
        // Failures are not rethrown here; PerformRestoreRetryAsync and the code it calls record
        // the outcome in the state.
        try { await PerformRestoreRetryAsync().ConfigureAwait(false); }
        catch (Exception) { /* surfaced through state */ }
        finally
        {
            // Clears the slot only if it still holds this retry, then completes the shared task
            // for every waiting caller.
            lock (_gate) if (_restoreRetryTask == done.Task) _restoreRetryTask = null;
            done.TrySetResult();
        }
    }

    private async Task PerformRestoreRetryAsync()
    {
        bool hadCache;
        lock (_gate)
        {
            if (_state is not AuthenticationState.RestoreFailed) return;
            // With a record or credentials already cached, the store read already succeeded, so
            // only the settle step is repeated; otherwise the full RestoreAsync runs again.
            hadCache = _stored is not null || _credentials is not null;
            SetStateLocked(new AuthenticationState.Restoring());
        }
        Notify();

        // RestoreAsync requires the Restoring state set just above. CancellationToken.None keeps
        // the retry independent of any caller.
        if (!hadCache) await RestoreAsync(CancellationToken.None).ConfigureAwait(false);
        else await SettleRestoreAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Settles a persisted session after launch: refresh when the cached
    /// access token is missing or inside its validity margin. No-ops unless
    /// the service still owns the stored record.
    /// </summary>
    private async Task SettleRestoreAsync(CancellationToken ct)
    {
        try
        {
            // A zero margin accepts any remaining validity. At launch _credentials is null, so
            // this always starts a refresh using the stored refresh token.
            _ = await ValidAccessTokenAsync(TimeSpan.Zero, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (AuthenticationException ex) when (ex.Failure == AuthFailure.SessionExpired)
        {
            bool stillRestoring;
            lock (_gate) stillRestoring = _state is AuthenticationState.Restoring;
            // A SessionExpired thrown before any request, such as a missing refresh token, leaves
            // the state at Restoring and is cleared here. A refresh that hit a 401 has already
            // cleared and left Restoring, so it is not cleared twice.
            if (stillRestoring && !ClearLocalSession(SignOutReason.Expired)) SetFailed(ExpiredClearFailedMessage);
            return;
        }
        catch (Exception) { return; }
    }

    /// <summary>
    /// Returns an access token with more than minimumValidity left. It reuses the live token, joins
    /// a running refresh, or becomes the refresh owner. An owner first persists the record with an
    /// operation id, then calls RunRefreshAsync. A caller that joins gets one retry when the shared
    /// refresh is cancelled on someone else's behalf.
    /// </summary>
    public async Task<string> ValidAccessTokenAsync(TimeSpan minimumValidity, CancellationToken ct)
    {
        Task<TokenResponse> run;
        string? reusedToken = null;
        RefreshPlan? plan = null;
        TaskCompletionSource<TokenResponse>? sharedTcs = null;
        lock (_gate)
        {
            // The comparison is strict: with a 60-second margin, a token expiring in exactly 60
            // seconds is not reused and triggers a refresh.
            if (_credentials is { } live && live.AccessExpiresAt - _clock.UtcNow > minimumValidity)
            {
                // Promotes a restoring or refreshing state to SignedIn. An Authorizing state is
                // left untouched so a running link flow keeps its display.
                if (_state is not AuthenticationState.SignedIn and not AuthenticationState.Authorizing)
                    SetStateLocked(new AuthenticationState.SignedIn(live.User));
                reusedToken = live.AccessToken;
                run = Task.FromResult(live);
            }
            else if (_refreshTask is { } inFlight)
            {
                // Joins the refresh another caller already owns instead of sending a second
                // request with the same refresh token.
                run = inFlight;
            }
            else
            {
                // The stored record takes precedence over live credentials, because a finished
                // refresh updates both and the stored record is the persisted one.
                var refreshToken = _stored?.RefreshToken ?? _credentials?.RefreshToken;
                var storedExpiry = _stored?.RefreshExpiresAt ?? _credentials?.RefreshExpiresAt;
                if (refreshToken is null || storedExpiry is null || storedExpiry <= _clock.UtcNow)
                    throw AuthenticationException.SessionExpired;
                // Reuse an interrupted attempt's idempotency key (durably
                // stored as SessionRecord.PendingRefreshOperationId) so a
                // process death between persisting the record and finishing
                // still lets the server replay its stored outcome. A fresh
                // key is only allocated when the stored record carries none
                // — e.g. the refresh token came from live credentials whose
                // record never round-tripped.
                var operationId = _stored?.PendingRefreshOperationId ?? Guid.NewGuid().ToString("D");
                // The record carrying the operation id is persisted before the network call, so
                // the id survives a restart that happens while the request is outstanding.
                var record = new SessionRecord(refreshToken, storedExpiry.Value, operationId);
                Exception? writeFailure = null;
                try { _secrets.Write(SessionKey, record.ToJson()); }
                catch (Exception ex) { writeFailure = ex; }
                if (writeFailure is not null)
                {
                    // When the write fails, no request is sent. A signed-in user stays SignedIn
                    // with an Unavailable error; without credentials the state becomes Failed.
                    SetStateLocked(_credentials is null
                        ? new AuthenticationState.Failed(SaveFailedMessage)
                        : new AuthenticationState.SignedIn(_credentials.User));
                    run = Task.FromException<TokenResponse>(
                        new AuthenticationException(AuthFailure.Unavailable, "secret_write", writeFailure));
                }
                else
                {
                    _stored = record;
                    SetStateLocked(new AuthenticationState.Refreshing());
                    var tcs = new TaskCompletionSource<TokenResponse>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    _refreshTask = run = tcs.Task;
                    // The plan captures the generation, the prior credentials and the session
                    // token. RefreshCoreAsync uses them to discard stale results and to choose the
                    // fallback state.
                    plan = new RefreshPlan(refreshToken, operationId, _generation, _credentials, _sessionCts.Token);
                    sharedTcs = tcs;
                }
            }
        }
        // Called after the lock is released so StateChanged handlers and settle waiters never run
        // under _gate.
        Notify();
        if (reusedToken is not null) return reusedToken;

        // The owner's token is linked into the request, so an owner that cancels also cancels the
        // shared refresh; joiners then see a cancellation that is not their own.
        if (sharedTcs is not null && plan is not null)
            return (await RunRefreshAsync(plan, sharedTcs, ct).ConfigureAwait(false)).AccessToken;

        // Another caller owns the refresh; a caller that cancels on its own
        // must not tear the shared refresh down. When the shared refresh was
        // cancelled rather than this caller, retry once and reclaim ownership.
        var retried = false;
        // Runs at most twice: the first wait, and one retry after a shared cancellation that this
        // caller did not request.
        while (true)
        {
            try
            {
                return (await run.WaitAsync(ct).ConfigureAwait(false)).AccessToken;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && !retried)
            {
                // The retry re-evaluates from scratch under the lock. Another caller may have
                // produced a fresh token or a new refresh in the meantime, or this caller may
                // become the new owner.
                retried = true;
                Task<TokenResponse> retryRun; RefreshPlan? retryPlan = null; TaskCompletionSource<TokenResponse>? retryShared = null;
                lock (_gate)
                {
                    // Mirrors the first pass: reuse, join, or persist and take ownership.
                    // Ownership reuses any pending operation id still in the stored record.
                    if (_credentials is { } now && now.AccessExpiresAt - _clock.UtcNow > minimumValidity)
                    {
                        if (_state is not AuthenticationState.SignedIn and not AuthenticationState.Authorizing)
                            SetStateLocked(new AuthenticationState.SignedIn(now.User));
                        retryRun = Task.FromResult(now);
                    }
                    else if (_refreshTask is { } inFlight) retryRun = inFlight;
                    else
                    {
                        var sharedRefreshToken = _stored?.RefreshToken ?? _credentials?.RefreshToken;
                        var sharedStoredExpiry = _stored?.RefreshExpiresAt ?? _credentials?.RefreshExpiresAt;
                        if (sharedRefreshToken is null || sharedStoredExpiry is null || sharedStoredExpiry <= _clock.UtcNow)
                            throw AuthenticationException.SessionExpired;
                        var reclaimedOperationId = _stored?.PendingRefreshOperationId ?? Guid.NewGuid().ToString("D");
                        var newRecord = new SessionRecord(sharedRefreshToken, sharedStoredExpiry.Value, reclaimedOperationId);
                        Exception? reclaimedWriteFailure = null;
                        try { _secrets.Write(SessionKey, newRecord.ToJson()); }
                        catch (Exception ex) { reclaimedWriteFailure = ex; }
                        if (reclaimedWriteFailure is not null)
                        {
                            SetStateLocked(_credentials is null
                                ? new AuthenticationState.Failed(SaveFailedMessage)
                                : new AuthenticationState.SignedIn(_credentials.User));
                            retryRun = Task.FromException<TokenResponse>(
                                new AuthenticationException(AuthFailure.Unavailable, "secret_write", reclaimedWriteFailure));
                        }
                        else
                        {
                            _stored = newRecord;
                            SetStateLocked(new AuthenticationState.Refreshing());
                            var next = new TaskCompletionSource<TokenResponse>(
                                TaskCreationOptions.RunContinuationsAsynchronously);
                            _refreshTask = retryRun = next.Task;
                            retryPlan = new RefreshPlan(sharedRefreshToken, reclaimedOperationId,
                                _generation, _credentials, _sessionCts.Token);
                            retryShared = next;
                        }
                    }
                }
                Notify();
                if (retryPlan is not null && retryShared is not null)
                    return (await RunRefreshAsync(retryPlan, retryShared, ct).ConfigureAwait(false)).AccessToken;
                // A reused or joined task, or a failed write, is awaited on the next loop pass;
                // with retried set, a second cancellation propagates.
                run = retryRun;
            }
        }
    }

    /// <summary>
    /// Runs the refresh for its owner and publishes the outcome to joiners through the shared
    /// completion source, then rethrows any error to the owner.
    /// </summary>
    private async Task<TokenResponse> RunRefreshAsync(RefreshPlan plan, TaskCompletionSource<TokenResponse> shared, CancellationToken ct)
    {
        TokenResponse? result = null;
        Exception? error = null;
        try { result = await RefreshCoreAsync(plan, ct).ConfigureAwait(false); }
        catch (Exception ex) { error = ex; }
        // The slot is cleared before the shared task completes, so a joiner retrying after a
        // cancellation sees no in-flight refresh and can reclaim ownership.
        lock (_gate) { if (_refreshTask == shared.Task) _refreshTask = null; }
        Notify();
        // Cancellation is published as a cancelled task, which is what the joiner's retry filter
        // catches.
        if (error is OperationCanceledException) shared.TrySetCanceled();
        else if (error is not null)
        {
            shared.TrySetException(error);
            // Reading Exception marks the fault as observed, so it is not reported as unobserved
            // when no joiner awaited it.
            _ = shared.Task.Exception;
        }
        else shared.TrySetResult(result!);
        // Rethrows the original exception with its stack trace intact instead of wrapping it.
        if (error is not null) ExceptionDispatchInfo.Throw(error);
        return result!;
    }

    private async Task<TokenResponse> RefreshCoreAsync(RefreshPlan plan, CancellationToken ct)
    {
        // The request stops when either the owning caller cancels or ClearLocalSession cancels the
        // session scope.
        using var flight = CancellationTokenSource.CreateLinkedTokenSource(ct, plan.SessionToken);
        try
        {
            // The operation id is sent with the request; the stored record keeps it until a
            // successful response replaces the record.
            var response = await _api.RefreshAsync(plan.RefreshToken, plan.OperationId, flight.Token).ConfigureAwait(false);
            lock (_gate)
            {
                // A result that arrives after a clear, or after the state left Refreshing, is
                // discarded through the cancellation branch below, which resets the state only
                // when the generation is unchanged.
                if (_generation != plan.Generation || _state is not AuthenticationState.Refreshing)
                    throw new OperationCanceledException();
                // The new record is built without an operation id, so the next refresh gets a
                // fresh one unless this write fails.
                var record = new SessionRecord(response.RefreshToken, response.RefreshExpiresAt);
                // If this write throws, the response is not adopted; the general catch logs it as
                // secret_write and keeps the prior session.
                _secrets.Write(SessionKey, record.ToJson());
                _stored = record;
                _credentials = response;
                SetStateLocked(new AuthenticationState.SignedIn(response.User));
            }
            Log(LogLevel.Information, "auth_refresh_succeeded");
            return response;
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
            {
                // With prior credentials the user stays SignedIn; a refresh from launch restore
                // falls back to RestoreFailed with the interrupted message.
                if (_generation == plan.Generation)
                    SetStateLocked(plan.Previous is { } prior
                        ? new AuthenticationState.SignedIn(prior.User)
                        : new AuthenticationState.RestoreFailed(RestoreInterruptedMessage));
            }
            Log(LogLevel.Notice, "auth_refresh_interrupted");
            throw;
        }
        catch (AuthApiException ex) when (ex.Status == 401 || ex.Code == "account_disabled")
        {
            Log(LogLevel.Notice, $"auth_refresh_failed code={ex.Code}");
            // Example: a 401 with code "device_evicted" becomes SignOutReason.Evicted and
            // AuthFailure.DeviceEvicted; a 401 with any other code becomes Expired and
            // SessionExpired.
            var reason = ex.Code switch
            {
                "account_disabled" => SignOutReason.AccountDisabled,
                "device_evicted" => SignOutReason.Evicted,
                _ => SignOutReason.Expired
            };
            var failure = ex.Code switch
            {
                "account_disabled" => AuthFailure.AccountDisabled,
                "device_evicted" => AuthFailure.DeviceEvicted,
                _ => AuthFailure.SessionExpired
            };
            // Both endings clear locally; the contract distinction is the
            // welcome-surface text. Generation-guarded like every branch.
            bool current;
            // The generation is read under the lock, but the clear runs outside it because
            // ClearLocalSession takes _gate and raises events.
            lock (_gate) current = _generation == plan.Generation;
            if (current)
            {
                // An expired session ends silently; disabled or evicted sessions also set an
                // explanatory error. A failed delete replaces both with Failed.
                if (!ClearLocalSession(reason)) SetFailed(ExpiredClearFailedMessage);
                else if (reason != SignOutReason.Expired) SetError(AuthenticationException.MessageFor(failure));
            }
            throw new AuthenticationException(failure, ex.Code, ex);
        }
        catch (Exception ex)
        {
            // Any exception that is not one of the three API types gets the label secret_write,
            // which covers a failed write of the refreshed record.
            var codeName = ex is AuthApiException e ? e.Code
                : ex is AuthUnavailableException ? "unavailable"
                : ex is AuthInvalidResponseException ? "invalid_response" : "secret_write";
            Log(LogLevel.Notice, $"auth_refresh_failed code={codeName}");
            lock (_gate)
            {
                // Transient failures leave the session in place: prior credentials keep the user
                // SignedIn, and a restore with none becomes RestoreFailed.
                if (_generation == plan.Generation)
                    // Keep the prior presented user through transient failure;
                    // the session survives until expiry or a real 401.
                    SetStateLocked(plan.Previous is { } keep
                        ? new AuthenticationState.SignedIn(keep.User)
                        : new AuthenticationState.RestoreFailed(RestoreFailedMessage));
            }
            // Only an invalid response is reported as InvalidResponse; every other failure here is
            // reported as Unavailable.
            throw new AuthenticationException(
                ex is AuthInvalidResponseException ? AuthFailure.InvalidResponse : AuthFailure.Unavailable,
                codeName, ex);
        }
    }

    /// <summary>
    /// Capture recovery: waits out any in-flight restore or refresh so
    /// capture upload is accurate, without ever disclosing tokens. Reports
    /// signed-in, or unavailable/signed-out with the ending's reason.
    /// </summary>
    public async Task<SessionRecovery> RecoverSessionForCaptureAsync(CancellationToken ct)
    {
        // Waits up to SettleTimeout for a settling state to finish, retries a failed restore once,
        // then maps the state to a token-free recovery result.
        TaskCompletionSource? waiter = null;
        uint start;
        lock (_gate)
        {
            // The starting generation decides whether a sign-out reason belongs to this call: it
            // is reported only when a clear happened after this point.
            start = _generation;
            if (_state.IsSettling)
            {
                waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _settleWaiters.Add(waiter);
            }
        }
        if (waiter is not null)
        {
            // The linked source stops the delay either when the caller cancels or after the waiter
            // completes, through the Cancel call below.
            using var timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var delay = SafeDelay(SettleTimeout, timer.Token);
            // Returns on whichever finishes first, the state settling via Notify or the 5-second
            // timeout; SafeDelay absorbs cancellation, so neither path throws.
            await Task.WhenAny(waiter.Task, delay).ConfigureAwait(false);
            timer.Cancel();
            // Removes the waiter in case the timeout won and Notify never drained it.
            lock (_gate) _settleWaiters.Remove(waiter);
        }
        // Only one retry is attempted, and it is skipped when the caller has already cancelled.
        if (State is AuthenticationState.RestoreFailed && !ct.IsCancellationRequested)
        {
            try { await RetryRestoreAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        lock (_gate)
        {
            // State re-enters _gate, which C# lock allows. Authorizing with live credentials is a
            // link flow on a session that is still valid.
            return State switch
            {
                AuthenticationState.SignedIn => new SessionRecovery.SignedIn(),
                AuthenticationState.Authorizing when _credentials is not null => new SessionRecovery.SignedIn(),
                AuthenticationState.Restoring or AuthenticationState.Refreshing or AuthenticationState.RestoreFailed
                    => new SessionRecovery.Unavailable(),
                _ => new SessionRecovery.SignedOut(_generation == start ? null : _lastSignOutReason)
            };
        }
    }

    /// <summary>
    /// Turns a cancelled delay into normal completion, so callers can race it with Task.WhenAny or
    /// stop it early.
    /// </summary>
    private async Task SafeDelay(TimeSpan duration, CancellationToken ct)
    {
        try { await _delay(duration, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    // ---- protocol authorization + device confirmation ----

    public Task SignInAsync(AuthProvider provider, string? inviteCode, CancellationToken ct)
        => AuthorizeAsync(provider, AuthIntent.SignIn, inviteCode, ct);

    /// <summary>
    /// A link needs an access token from the current session, so without a refreshable session it
    /// fails as SessionExpired.
    /// </summary>
    public Task LinkAsync(AuthProvider provider, CancellationToken ct)
        => AuthorizeAsync(provider, AuthIntent.Link, null, ct);

    /// <summary>
    /// Claims the single authorization slot, runs the flow, and releases the slot in finally; a
    /// second call while one runs is logged and ignored.
    /// </summary>
    private async Task AuthorizeAsync(
        AuthProvider provider, AuthIntent intent, string? inviteCode, CancellationToken ct)
    {
        uint generation = 0; CancellationToken session = default;
        // A fresh object per call, so the finally block can tell whether the slot still belongs to
        // this call.
        var slot = new object();
        bool alreadyRunning = false;
        lock (_gate)
        {
            if (_authorizationToken is not null) { alreadyRunning = true; }
            else
            {
                _authorizationToken = slot;
                generation = _generation;
                session = _sessionCts.Token;
                // A new attempt drops any invite problem left by the previous one.
                _inviteIssue = null;
                SetStateLocked(new AuthenticationState.Authorizing(provider));
            }
        }
        if (alreadyRunning)
        {
            Log(LogLevel.Information, "auth_authorize_ignored reason=in_flight");
            return;
        }
        Notify();

        Log(LogLevel.Information, $"auth_authorize_started provider={AuthWire.Provider(provider)} intent={AuthWire.Intent(intent)}");
        try
        {
            await RunAuthorizationAsync(provider, intent, inviteCode, generation, session, ct)
                .ConfigureAwait(false);
        }
        finally
        {
            bool notify = false;
            lock (_gate)
            {
                // ClearLocalSession may already have released the slot, or a newer flow may hold
                // it; only this call's own marker is cleared.
                if (_authorizationToken == slot)
                {
                    _authorizationToken = null;
                    // Marked dirty so observers of AuthorizationInFlight hear that the slot was
                    // released.
                    _stateDirty = true;
                    notify = true;
                }
            }
            if (notify) Notify();
        }
    }

    /// <summary>
    /// Runs one authorization: start a server transaction, open the browser, wait for the matching
    /// callback, then complete it into either tokens or a takeover prompt. A generation check after
    /// each await drops results that arrive after a local clear.
    /// </summary>
    private async Task RunAuthorizationAsync(
        AuthProvider provider, AuthIntent intent, string? inviteCode,
        uint generation, CancellationToken session, CancellationToken ct)
    {
        // Cancelled either by the caller or by a local clear of the session scope.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, session);
        var token = linked.Token;
        // Set once the callback has arrived; MapFlowError treats rate limiting and 422 responses
        // differently before and after that point.
        bool completing = false;
        try
        {
            var pkce = Pkce.Generate();
            string? accessToken = null;
            if (intent == AuthIntent.Link)
            {
                accessToken = await ValidAccessTokenAsync(DefaultMinimumValidity, token).ConfigureAwait(false);
                // Fetching the token may have moved the state through Refreshing to SignedIn, so
                // Authorizing is set again.
                SetState(new AuthenticationState.Authorizing(provider));
            }
            // An invite is sent only for sign-in and only when it is not blank; linking never
            // sends one.
            var wireInvite = intent == AuthIntent.SignIn && !string.IsNullOrWhiteSpace(inviteCode)
                ? InviteCode.WireValue(inviteCode!) : null;
            var transaction = await _api.StartTransactionAsync(
                provider, intent, pkce.Challenge, wireInvite, accessToken, token).ConfigureAwait(false);
            // The browser is only opened on a URL whose origin matches the configured base URL.
            if (!EndpointPolicy.SameOrigin(transaction.AuthorizationUrl, _baseUrl))
                throw new AuthenticationException(AuthFailure.InvalidResponse, "authorization_url_origin");
            EnsureGeneration(generation);

            await _browser.OpenAsync(transaction.AuthorizationUrl, token).ConfigureAwait(false);
            var handoff = await AwaitCallbackAsync(transaction.TransactionId, token).ConfigureAwait(false);
            EnsureGeneration(generation);

            completing = true;
            var outcome = await _api.CompleteAsync(
                transaction.TransactionId, handoff, pkce.Verifier, DescribeDevice(), token)
                .ConfigureAwait(false);
            EnsureGeneration(generation);
            // Takeover applies only to sign-in. A link that receives a takeover prompt fails with
            // DeviceTakeoverRequired, and a prompt that has already expired fails as
            // InvalidResponse.
            if (outcome.Takeover is { } prompt)
            {
                if (prompt.ExpiresAt <= _clock.UtcNow)
                    throw new AuthenticationException(AuthFailure.InvalidResponse, "takeover_expired");
                if (intent == AuthIntent.Link)
                    throw new AuthenticationException(AuthFailure.DeviceTakeoverRequired, "device_takeover_required");
                // The flow ends here in DeviceTakeover; ConfirmTakeoverAsync or CancelTakeover
                // continues from that state.
                EnterTakeover(prompt);
                return;
            }
            // A completion that has neither a takeover prompt nor tokens is treated as an invalid
            // response.
            EstablishSession(outcome.Tokens
                ?? throw new AuthenticationException(AuthFailure.InvalidResponse));
            Log(LogLevel.Notice, $"auth_authorize_succeeded provider={AuthWire.Provider(provider)} intent={AuthWire.Intent(intent)}");
            SessionEstablished?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // After a clear, the generation differs and the clear's SignedOut state stands;
            // otherwise the user returns to SignedIn or SignedOut.
            lock (_gate) if (_generation == generation) SetStateLocked(SignedInOrOut());
            Notify();
            Log(LogLevel.Information, "auth_authorize_cancelled");
            return;
        }
        catch (Exception ex)
        {
            // Non-authentication exceptions are mapped; the invite flag only records whether an
            // invite string was passed, even a blank one.
            var error = ex as AuthenticationException ?? MapFlowError(ex, completing, inviteCode is not null);
            var codeName = error.Code ?? CodeName(error.Failure);
            lock (_gate)
            {
                // A clear while the flow was waiting supersedes its result.
                if (_generation != generation) return;
                if (error.Failure == AuthFailure.Cancelled) SetStateLocked(SignedInOrOut());
                else if (error.InviteIssue is { } issue && _credentials is null)
                {
                    _errorMessage = null;
                    _inviteIssue = issue;
                    SetStateLocked(new AuthenticationState.SignedOut());
                }
                else if (_credentials is { } keep)
                {
                    // Failed link/takeover keeps the existing session;
                    // the message lands on the shell account panel.
                    _errorMessage = error.Message;
                    SetStateLocked(new AuthenticationState.SignedIn(keep.User));
                }
                else SetStateLocked(new AuthenticationState.Failed(error.Message));
            }
            Notify();
            Log(error.Failure == AuthFailure.Cancelled ? LogLevel.Information : LogLevel.Notice,
                error.InviteIssue is { } issueLog
                    ? $"auth_authorize_refused reason={InviteIssueText.LogName(issueLog)} code={codeName}"
                    : $"auth_authorize_failed code={codeName}");
        }
    }

    /// <summary>
    /// Caller holds _gate; chooses SignedIn when live credentials exist, otherwise SignedOut.
    /// </summary>
    private AuthenticationState SignedInOrOut() =>
        _credentials is { } c ? new AuthenticationState.SignedIn(c.User) : new AuthenticationState.SignedOut();

    /// <summary>
    /// Throwing cancellation reuses the flow's cancellation path, which leaves the clear's state
    /// untouched.
    /// </summary>
    private void EnsureGeneration(uint generation)
    {
        lock (_gate) { if (_generation != generation) throw new OperationCanceledException(); }
    }

    /// <summary>
    /// Keeps waiting until a callback for this transaction arrives. For example, with 600 seconds
    /// allowed and a foreign callback at 100 seconds, the next wait gets the remaining 500.
    /// </summary>
    private async Task<string> AwaitCallbackAsync(string transactionId, CancellationToken ct)
    {
        var deadline = _clock.UtcNow + CallbackTimeout;
        while (true)
        {
            var remaining = deadline - _clock.UtcNow;
            if (remaining <= TimeSpan.Zero) throw new TimeoutException();
            var callback = await _callbacks.WaitForCallbackAsync(transactionId, remaining, ct).ConfigureAwait(false);
            // A null result means the callback belonged to another transaction; a malformed or
            // error callback for this one throws from ParseCallback.
            if (ParseCallback(callback, transactionId) is { } handoff) return handoff;
            Log(LogLevel.Notice, "auth_callback_ignored reason=not_this_transaction");
        }
    }

    /// <summary>
    /// Returns the handoff code for a well-formed callback of this transaction, null for a foreign
    /// or non-absolute one, and throws for anything else. For example,
    /// ?transaction_id=T&amp;handoff_code=H with the expected scheme and host returns H when T
    /// matches.
    /// </summary>
    internal static string? ParseCallback(Uri callback, string transactionId)
    {
        if (!callback.IsAbsoluteUri) return null;
        var items = ParseQuery(callback.Query);
        var matches = items.Where(i => i.Name == "transaction_id").ToList();
        // A foreign transaction id is ignorable, never this flow's result.
        if (matches.All(i => i.Value != transactionId)) return null;
        // Exactly two query items are allowed: one transaction_id and one result. Path, user info,
        // port and fragment must all be empty or default.
        var intact = string.Equals(callback.Scheme, CallbackScheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(callback.Host, "callback", StringComparison.OrdinalIgnoreCase)
            && callback.AbsolutePath is "" or "/"
            && callback.UserInfo.Length == 0
            && callback.IsDefaultPort
            && callback.Fragment.Length == 0
            && items.Count == 2 && matches.Count == 1;
        if (!intact) throw new AuthenticationException(AuthFailure.InvalidCallback, "callback_shape");
        // Count 2 with exactly one transaction_id guarantees a single other item.
        var other = items.Single(i => i.Name != "transaction_id");
        if (other.Value.Length == 0) throw new AuthenticationException(AuthFailure.InvalidCallback, "callback_shape");
        switch (other.Name)
        {
            case "handoff_code":
                return other.Value;
            case "error":
                // Listed cancellation codes become Cancelled; provider_failed keeps its own code,
                // and every other error value is logged as callback_error.
                if (CancelledCallbackErrors.Contains(other.Value))
                    throw new AuthenticationException(AuthFailure.Cancelled, "authorization_cancelled");
                throw new AuthenticationException(AuthFailure.Unavailable,
                    other.Value == "provider_failed" ? "provider_failed" : "callback_error");
            default:
                throw new AuthenticationException(AuthFailure.InvalidCallback, "callback_shape");
        }
    }

    /// <summary>
    /// Splits on '&amp;' and on the first '='. A pair without '=' gets an empty value, and
    /// duplicates and empty pairs are kept, so they count toward the shape check.
    /// </summary>
    private static List<(string Name, string Value)> ParseQuery(string query)
    {
        var items = new List<(string, string)>();
        var raw = query.StartsWith('?') ? query[1..] : query;
        if (raw.Length == 0) return items;
        foreach (var pair in raw.Split('&'))
        {
            var separator = pair.IndexOf('=');
            var name = separator < 0 ? pair : pair[..separator];
            var value = separator < 0 ? "" : pair[(separator + 1)..];
            items.Add((Uri.UnescapeDataString(name), Uri.UnescapeDataString(value)));
        }
        return items;
    }

    /// <summary>
    /// Turns a flow exception into an AuthenticationException. Any 401 means the session expired;
    /// otherwise the server code is mapped. For example, a 422 without a known code before
    /// completion, with an invite supplied, becomes InviteInvalid.
    /// </summary>
    private static AuthenticationException MapFlowError(Exception e, bool completing, bool hadInvite)
    {
        switch (e)
        {
            case AuthApiException api:
                if (api.Status == 401) return new AuthenticationException(AuthFailure.SessionExpired, api.Code, api);
                return new AuthenticationException(api.Code switch
                {
                    "invite_required" => AuthFailure.InviteRequired,
                    "invite_invalid" => AuthFailure.InviteInvalid,
                    "rate_limited" when completing => AuthFailure.InviteRateLimited,
                    "signup_closed" => AuthFailure.SignupClosed,
                    "account_blocked" => AuthFailure.AccountBlocked,
                    "account_disabled" => AuthFailure.AccountDisabled,
                    "device_required" => AuthFailure.DeviceRequired,
                    "identity_already_linked" => AuthFailure.IdentityAlreadyLinked,
                    "provider_already_linked" => AuthFailure.ProviderAlreadyLinked,
                    _ when api.Status == 422 && !completing && hadInvite => AuthFailure.InviteInvalid,
                    _ => AuthFailure.Unavailable
                }, api.Code, api);
            case AuthInvalidResponseException:
                return new AuthenticationException(AuthFailure.InvalidResponse, "invalid_response", e);
            case TimeoutException:
                return new AuthenticationException(AuthFailure.TimedOut, "callback_timeout", e);
            case AuthUnavailableException:
                return new AuthenticationException(AuthFailure.Unavailable, "unavailable", e);
            default:
                return new AuthenticationException(AuthFailure.Unavailable, "local_failure", e);
        }
    }

    /// <summary>
    /// Lower-cases the enum name, for example TimedOut becomes "timedout".
    /// </summary>
    private static string CodeName(AuthFailure failure) => failure.ToString().ToLowerInvariant();

    /// <summary>
    /// Stable device descriptor for the server's device record. A
    /// projection/write failure never blocks the flow — the descriptor is
    /// optional — but is observable by code rather than swallowed.
    /// </summary>
    private DeviceDescriptor? DescribeDevice()
    {
        // Any failure is logged and turns into a null descriptor; ConfirmTakeoverAsync refuses to
        // proceed without one.
        try { return _device.Describe(); }
        catch (Exception) { Log(LogLevel.Error, "auth_device_identity_unavailable"); return null; }
    }

    /// <summary>
    /// Persists the refresh token first, then publishes the session, so a
    /// crash never leaves a live session without its durable counterpart.
    /// </summary>
    private void EstablishSession(TokenResponse tokens)
    {
        // Written outside the lock. A failure throws before any state changes, and the caller's
        // catch reports it.
        var record = new SessionRecord(tokens.RefreshToken, tokens.RefreshExpiresAt);
        _secrets.Write(SessionKey, record.ToJson());
        lock (_gate)
        {
            _stored = record;
            _credentials = tokens;
            _errorMessage = null;
            _inviteIssue = null;
            // A completed session stops any takeover expiry timer that is still pending.
            _takeoverExpiryCts?.Cancel();
            _takeoverExpiryCts = null;
            SetStateLocked(new AuthenticationState.SignedIn(tokens.User));
        }
        Notify();
    }

    /// <summary>
    /// Shows the takeover prompt and starts a timer that ends it at the prompt's expiry unless it
    /// is confirmed, cancelled or cleared first.
    /// </summary>
    private void EnterTakeover(TakeoverPrompt prompt)
    {
        CancellationToken token;
        lock (_gate)
        {
            _errorMessage = null;
            _takeoverExpiryCts?.Cancel();
            // Any earlier timer is cancelled first, so only the newest prompt has a live timer.
            _takeoverExpiryCts = CancellationTokenSource.CreateLinkedTokenSource(_sessionCts.Token);
            token = _takeoverExpiryCts.Token;
            SetStateLocked(new AuthenticationState.DeviceTakeover(prompt));
        }
        Notify();
        var kind = KnownDeviceKinds.Contains(prompt.Device.Kind) ? prompt.Device.Kind : "other";
        Log(LogLevel.Notice, $"auth_takeover_required kind={kind}");
        // Started without awaiting; cancellation through the token ends it quietly.
        _ = ExpireTakeoverLaterAsync(prompt, token);
    }

    private async Task ExpireTakeoverLaterAsync(TakeoverPrompt prompt, CancellationToken ct)
    {
        try
        {
            var delay = prompt.ExpiresAt - _clock.UtcNow;
            if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
            // The wait is kept between zero and one day.
            if (delay > TimeSpan.FromDays(1)) delay = TimeSpan.FromDays(1);
            await _delay(delay, ct).ConfigureAwait(false);
            // The prompt is passed along, so ExpireTakeover ends only this prompt and not a newer
            // one.
            if (!ct.IsCancellationRequested) ExpireTakeover(prompt);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Sends the takeover ticket with this device's descriptor and establishes the session on
    /// success. Stale prompts, repeated confirms and results that arrive after a clear are ignored.
    /// </summary>
    public async Task ConfirmTakeoverAsync(CancellationToken ct)
    {
        TakeoverPrompt prompt;
        lock (_gate)
        {
            if (_state is not AuthenticationState.DeviceTakeover dt || _takeoverInFlight) return;
            prompt = dt.Prompt;
        }
        // An already expired prompt ends with the expiry message without contacting the server.
        if (prompt.ExpiresAt <= _clock.UtcNow)
        {
            ExpireTakeover(prompt);
            return;
        }
        var device = DescribeDevice();
        if (device is null)
        {
            FinishTakeover("ValneLio could not identify this computer. Try logging in again.");
            return;
        }
        uint generation;
        lock (_gate)
        {
            // The state is re-checked after DescribeDevice ran unlocked; a different prompt or a
            // confirm already in progress aborts.
            if (_state is not AuthenticationState.DeviceTakeover dt
                || !ReferenceEquals(dt.Prompt, prompt) || _takeoverInFlight) return;
            _takeoverInFlight = true;
            generation = _generation;
        }
        try
        {
            var tokens = await _api.TakeoverAsync(prompt.Ticket, device, ct).ConfigureAwait(false);
            lock (_gate)
            {
                // Sign-out or local clear during this await supersedes it.
                if (_generation != generation || _state is not AuthenticationState.DeviceTakeover) return;
            }
            // The session is established outside the lock, since EstablishSession takes _gate and
            // writes the secret store itself.
            EstablishSession(tokens);
            Log(LogLevel.Notice, "auth_takeover_confirmed");
            SessionEstablished?.Invoke();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The takeover surface left while confirming; the takeover
            // expiry timer handles the stale ticket.
        }
        catch (AuthApiException ex) when (ex.Status == 401)
        {
            Log(LogLevel.Notice, $"auth_takeover_failed code={ex.Code}");
            // A 401 means the ticket is no longer accepted, so it ends the same way as an expired
            // prompt.
            ExpireTakeover(prompt);
        }
        catch (Exception ex)
        {
            // Results that arrive after a clear are dropped without touching the state.
            lock (_gate) { if (_generation != generation) return; }
            var failure = ex is AuthApiException api
                ? api.Code switch
                {
                    "insufficient_scope" => AuthFailure.InsufficientScope,
                    "device_evicted" => AuthFailure.DeviceEvicted,
                    "device_required" => AuthFailure.DeviceRequired,
                    "account_disabled" => AuthFailure.AccountDisabled,
                    _ => AuthFailure.Unavailable
                }
                : ex is AuthInvalidResponseException ? AuthFailure.InvalidResponse : AuthFailure.Unavailable;
            Log(LogLevel.Notice, $"auth_takeover_failed code={(ex as AuthApiException)?.Code ?? CodeName(failure)}");
            FinishTakeover(AuthenticationException.MessageFor(failure));
        }
        finally
        {
            // Released on every path, including the early return inside the try.
            lock (_gate) _takeoverInFlight = false;
        }
    }

    /// <summary>
    /// Ignored unless a takeover prompt is showing and no confirm is in flight; it returns to
    /// SignedOut without a message.
    /// </summary>
    public void CancelTakeover()
    {
        lock (_gate)
        {
            if (_state is not AuthenticationState.DeviceTakeover || _takeoverInFlight) return;
        }
        FinishTakeover(null);
    }

    /// <summary>
    /// Does nothing unless this exact prompt is still showing, so an older timer cannot end a newer
    /// takeover.
    /// </summary>
    private void ExpireTakeover(TakeoverPrompt prompt)
    {
        lock (_gate)
        {
            if (_state is not AuthenticationState.DeviceTakeover dt
                || !ReferenceEquals(dt.Prompt, prompt)) return;
        }
        FinishTakeover(TakeoverExpiredMessage);
    }

    /// <summary>
    /// Ends the takeover in SignedOut, with an optional message for the welcome surface.
    /// </summary>
    private void FinishTakeover(string? message)
    {
        lock (_gate)
        {
            _takeoverExpiryCts?.Cancel();
            _takeoverExpiryCts = null;
            _takeoverInFlight = false;
            _errorMessage = message;
            SetStateLocked(new AuthenticationState.SignedOut());
        }
        Notify();
    }

    /// <summary>
    /// Explicit sign-out: always clears the local session, then attempts remote
    /// revocation as best effort. A revocation failure is logged as a notice
    /// and surfaced via ErrorMessage without blocking the local sign-out.
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct)
    {
        TokenResponse? credentials;
        string? refreshToken;
        lock (_gate)
        {
            credentials = _credentials;
            // The stored record takes precedence, matching the refresh path.
            refreshToken = _stored?.RefreshToken ?? credentials?.RefreshToken;
            SetStateLocked(new AuthenticationState.SigningOut());
        }
        Notify();
        Log(LogLevel.Information, "auth_sign_out_started");

        // Both remote calls start immediately, before the local clear, and use tokens captured
        // above. Logout is sent only while the access token is unexpired.
        var logout = credentials is not null && credentials.AccessExpiresAt > _clock.UtcNow
            ? BestEffort(() => _api.LogoutAsync(credentials.AccessToken, ct)) : null;
        var revoke = refreshToken is not null
            ? BestEffort(() => _api.RevokeAsync(refreshToken, ct)) : null;

        // Local clearing does not wait for the network. A failed delete shows the clear-failure
        // notice, which the later revocation outcome leaves unchanged.
        var cleared = ClearLocalSession(SignOutReason.UserRequested);
        if (!cleared) SetFailed(SignOutClearFailedMessage);

        bool confirmed = true;
        // Revocation counts as confirmed only if every call that was started succeeded.
        if (logout is not null) confirmed &= await logout.ConfigureAwait(false);
        if (revoke is not null) confirmed &= await revoke.ConfigureAwait(false);
        if (!confirmed)
            Log(LogLevel.Notice, "auth_revocation_unconfirmed");
        // Never replace a failed-clear notice with the generic revocation
        // line; the clear failure is the safety-relevant condition.
        if (cleared) SetError(confirmed ? null : RevocationUnconfirmedMessage);
    }

    /// <summary>Runs a revocation call, mapping any failure to false rather than throwing.</summary>
    private static async Task<bool> BestEffort(Func<Task> call)
    {
        // Invokes the call inside the try, so a synchronous throw is also reported as false.
        try
        {
            await call().ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false when there is no session to clear; otherwise clears and returns true, even
    /// when deleting the stored record failed.
    /// </summary>
    public bool HandleUnauthorized(SignOutReason reason = SignOutReason.Expired)
    {
        lock (_gate)
        {
            if (_credentials is null && _stored is null) return false;
        }
        if (!ClearLocalSession(reason)) { SetFailed(ExpiredClearFailedMessage); return true; }
        // Expired needs no explanation; the other two endings say why on
        // the welcome surface. Both detail lines are deliberate policy copy.
        SetError(reason switch
        {
            SignOutReason.Evicted => "You signed in on another computer. ValneLio is signed in there now.",
            SignOutReason.AccountDisabled => "This account has been disabled. If you think this is a mistake, contact support@app.example.",
            _ => null
        });
        return true;
    }

    /// <summary>Replaces the presented user on the live credentials;
    /// never touches the refresh token or persisted record.</summary>
    public void UpdateUser(UserSummary user)
    {
        lock (_gate)
        {
            if (_credentials is null) return;
            // The with expression copies the record and changes only User; the persisted refresh
            // record is untouched.
            _credentials = _credentials with { User = user };
            // Other states keep their own data; the new user appears when the state next becomes
            // SignedIn.
            if (_state is AuthenticationState.SignedIn)
                SetStateLocked(new AuthenticationState.SignedIn(user));
        }
        Notify();
    }

    /// <summary>
    /// Clears all session material and cancels the active session scope.
    /// The secret store is queried directly and the clear reported honestly,
    /// then a fresh token is installed so future work is not cancelled.
    /// </summary>
    private bool ClearLocalSession(SignOutReason reason)
    {
        // Ends the local session: bumps the generation, swaps the session scope, drops all session
        // material and deletes the stored record. It returns whether that delete succeeded.
        CancellationTokenSource oldScope;
        bool deleted = true;
        lock (_gate)
        {
            // Every async path compares this value before committing, so work started under the
            // old generation cannot restore state.
            _generation++;
            oldScope = _sessionCts;
            _sessionCts = new CancellationTokenSource();
            // The old refresh is cancelled through the old scope; dropping the slot lets the next
            // caller start fresh.
            _refreshTask = null;
            _takeoverExpiryCts?.Cancel();
            _takeoverExpiryCts = null;
            _takeoverInFlight = false;
            // The running authorization loses its slot here; its own finally then finds a
            // different marker and leaves the slot alone.
            _authorizationToken = null;
            // Memory is cleared even when the delete fails; the caller decides how to report the
            // failure.
            try { _secrets.Delete(SessionKey); } catch (Exception) { deleted = false; }
            _credentials = null;
            _stored = null;
            _lastSignOutReason = reason;
            SetStateLocked(new AuthenticationState.SignedOut());
        }
        // Cancelled after the lock is released, because cancellation callbacks run synchronously
        // on this thread.
        oldScope.Cancel();
        Notify();
        Log(LogLevel.Notice, $"auth_session_cleared reason={reason}");
        if (!deleted) Log(LogLevel.Error, "auth_session_clear_failed code=secret_delete");
        // Raised even when the delete failed, since the in-memory session is gone either way.
        SessionCleared?.Invoke(reason);
        return deleted;
    }

    // Caller holds _gate.
    private void SetStateLocked(AuthenticationState next)
    {
        // Caller must call Notify after releasing the lock to publish the change.
        _state = next;
        _stateDirty = true;
    }

    private void SetState(AuthenticationState next)
    {
        lock (_gate) SetStateLocked(next);
        Notify();
    }

    private void SetFailed(string message)
    {
        lock (_gate)
        {
            _errorMessage = message;
            SetStateLocked(new AuthenticationState.Failed(message));
        }
        Notify();
    }

    private void SetError(string? message)
    {
        lock (_gate)
        {
            // Leaves the dirty flag untouched when the message is unchanged, so no redundant
            // StateChanged is raised.
            if (_errorMessage == message) return;
            _errorMessage = message;
            _stateDirty = true;
        }
        Notify();
    }

    /// <summary>
    /// Immutable snapshot of what one refresh needs, taken under the lock when the refresh is
    /// claimed.
    /// </summary>
    private sealed record RefreshPlan(
        string RefreshToken, string OperationId, uint Generation,
        TokenResponse? Previous, CancellationToken SessionToken);

    /// <summary>
    /// Publishes pending changes: drains waiters once the state has settled and raises StateChanged
    /// only if something was marked dirty.
    /// </summary>
    private void Notify()
    {
        bool dirty;
        TaskCompletionSource[] waiters = [];
        lock (_gate)
        {
            dirty = _stateDirty;
            _stateDirty = false;
            // Releases waiters once the state leaves the settling set.
            if (!_state.IsSettling && _settleWaiters.Count > 0)
            {
                waiters = _settleWaiters.ToArray();
                _settleWaiters.Clear();
            }
        }
        // Waiters are completed outside the lock; their continuations run asynchronously.
        foreach (var waiter in waiters) waiter.TrySetResult();
        if (dirty) StateChanged?.Invoke();
    }

    /// <summary>
    /// All lifecycle messages here use the Lifecycle category.
    /// </summary>
    private void Log(LogLevel level, string message) =>
        _log.Log(LogCategory.Lifecycle, level, message);
}
