/*
 * Drives the companion pairing card: it restores pairing from the server's device list, claims a
 * typed pairing code, pins the claimed phone's key, waits for that phone to pick up, and
 * disconnects. Each async operation snapshots generation counters (session, view, pin, disconnect)
 * before awaiting and drops its result if any of them moved meanwhile, so a late reply cannot
 * overwrite newer state. After a successful claim, a pending pickup is kept in memory. A delayed
 * check then reruns RestoreAsync once the pickup window plus grace has passed. If the server still
 * lists no device at that point, the pin is removed and the pairing ends. State transitions mostly
 * go through Enter, which also refreshes Now for bound views.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Platform;

namespace ValneLio.Core.CompanionService;

public sealed class CompanionPairingManager : ObservableObject
{
    private readonly ICompanionApi _api;
    private readonly ICompanionKeyStore _keys;
    private readonly IClock _clock;
    /// <summary>
    /// Injected wait used only by the pickup check; defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ILogSink? _log;

    // The window after a claim inside which the phone is expected to dial. It must cover a genuine
    // pickup, or the resulting disconnect would erase the pin on a healthy pairing.
    public static readonly TimeSpan PickupWindow = TimeSpan.FromSeconds(300);
    // Client lateness allowance past the server's claim-time deadline.
    public static readonly TimeSpan PickupWindowGrace = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Used when a rate-limit reply carries no positive retry-after value.
    /// </summary>
    public const int DefaultRetryAfterSeconds = 60;

    public CompanionPairingState State
    {
        get => _state;
        private set => SetProperty(ref _state, value);
    }

    /// <summary>
    /// Refreshed by Enter on every state change, so views can recompute countdowns such as
    /// RemainingWaitSeconds against it.
    /// </summary>
    public DateTimeOffset Now
    {
        get => _now;
        private set => SetProperty(ref _now, value);
    }

    public string CodeEntry
    {
        get => _codeEntry;
        // Null is stored as an empty string, so CodeEntry is never null.
        set => SetProperty(ref _codeEntry, value ?? "");
    }

    public CompanionCodeEntryError? EntryError
    {
        get => _entryError;
        private set => SetProperty(ref _entryError, value);
    }

    public bool IsDisconnecting
    {
        get => _isDisconnecting;
        private set => SetProperty(ref _isDisconnecting, value);
    }

    public bool DisconnectFailed
    {
        get => _disconnectFailed;
        private set => SetProperty(ref _disconnectFailed, value);
    }

    public string? DisconnectedPhoneName
    {
        get => _disconnectedPhoneName;
        private set => SetProperty(ref _disconnectedPhoneName, value);
    }

    public bool IsAwaitingPickup
    {
        get => _isAwaitingPickup;
        private set => SetProperty(ref _isAwaitingPickup, value);
    }

    public event Action<CompanionPairingEndReason>? PairingEnded;

    /// <summary>
    /// Null in every state except Connected.
    /// </summary>
    public CompanionPhone? ConnectedPhone => (State as CompanionPairingState.Connected)?.Phone;

    public bool IsOffered => State is not CompanionPairingState.NotOffered;

    public bool HasRateLimit => EntryError is CompanionCodeEntryError.RateLimited;

    /// <summary>
    /// Replaced each time a pickup check is scheduled, so tests or callers can await the latest
    /// one.
    /// </summary>
    internal Task? PickupCheckTask { get; private set; }

    /// <summary>
    /// Bumped only by ResetForSessionEnd; a mismatch means the session that started an operation is
    /// gone.
    /// </summary>
    private int _sessionGeneration;
    /// <summary>
    /// Bumped when the card disappears and at session end.
    /// </summary>
    private int _viewGeneration;
    /// <summary>
    /// Bumped on each successful claim, so a restore that read devices before the claim discards
    /// its result.
    /// </summary>
    private int _pinGeneration;
    /// <summary>
    /// Bumped when the phone ends the pairing, and twice around a local disconnect.
    /// </summary>
    private int _disconnectGeneration;

    // In memory only; the pin is the durable half of this pair.
    private PendingPickup? _pendingPickup;
    private CancellationTokenSource? _pickupCheck;
    private CompanionPairingState _state = new CompanionPairingState.Idle();
    private string _codeEntry = "";

    private DateTimeOffset _now;
    private CompanionCodeEntryError? _entryError;
    private bool _isDisconnecting;
    private bool _disconnectFailed;
    private string? _disconnectedPhoneName;
    private bool _isAwaitingPickup;
    /// <summary>
    /// Ids of phones that ended pairing from their side. Restore ignores these in the device list
    /// until session end clears the set.
    /// </summary>
    private readonly HashSet<string> _endedByPhone = new(StringComparer.Ordinal);

    public CompanionPairingManager(
        ICompanionApi api,
        ICompanionKeyStore keys,
        IClock clock,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        ILogSink? log = null)
    {
        _api = api;
        _keys = keys;
        _clock = clock;
        _delay = delay ?? Task.Delay;
        _log = log;
        _now = clock.UtcNow;
    }

    /// <summary>
    /// Zero unless the current entry error is a rate limit.
    /// </summary>
    public int RemainingWaitSeconds(DateTimeOffset at) => EntryError is CompanionCodeEntryError.RateLimited rl
        ? RemainingWaitSeconds(rl.Until, at)
        : 0;

    /// <summary>
    /// Submitting needs the Idle state, a code that CompanionCodeFormat accepts as complete, and no
    /// remaining rate-limit wait.
    /// </summary>
    public bool CanSubmit(DateTimeOffset at) =>
        State is CompanionPairingState.Idle
        && CompanionCodeFormat.FullCode(CodeEntry) != null
        && RemainingWaitSeconds(at) == 0;

    // Whole seconds, rounded up, never negative.
    public static int RemainingWaitSeconds(DateTimeOffset until, DateTimeOffset now)
    {
        // With until 10.2s after now, Ceiling gives 11. A deadline at or before now gives 0.
        var seconds = (until - now).TotalSeconds;
        return seconds <= 0 ? 0 : (int)Math.Ceiling(seconds);
    }

    // The client aborts two seconds after the server's claim-time deadline; the delay is never
    // shorter than 1ms.
    public static TimeSpan? PickupDeadlineDelay(DateTimeOffset? claimedAt, DateTimeOffset now) =>
        claimedAt is { } at
            ? Clamp(at + PickupWindow + PickupWindowGrace - now)
            : null;

    /// <summary>
    /// A deadline already past still yields a short positive wait. For example, a claim at T
    /// checked at T+303s gives 300+2-303 = -1s, which becomes 1ms, so the check runs right away.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan delay) => delay < TimeSpan.FromMilliseconds(1)
        ? TimeSpan.FromMilliseconds(1)
        : delay;

    // ---- View lifecycle ----------------------------------------------------------------------

    public Task CardDidAppearAsync() => RestoreAsync();

    // Forget what this appearance showed; the next one restores fresh.
    public void CardDidDisappear()
    {
        // Bumping the view generation makes any in-flight restore or submit discard its result.
        _viewGeneration++;
        DisconnectedPhoneName = null;
        CodeEntry = "";
        // A rate limit survives the card hiding; a wrong-code message does not.
        if (EntryError is CompanionCodeEntryError.WrongCode) EntryError = null;
        // These states belong to operations whose results will now be ignored, so the card falls
        // back to Idle.
        if (State is CompanionPairingState.Submitting or CompanionPairingState.Restoring)
            State = new CompanionPairingState.Idle();
    }

    /// <summary>
    /// Editing clears a wrong-code error. A rate limit is cleared only once its wait has run out.
    /// </summary>
    public void CodeEntryDidChange() => EntryError = EntryError switch
    {
        CompanionCodeEntryError.WrongCode => null,
        CompanionCodeEntryError.RateLimited when RemainingWaitSeconds(_clock.UtcNow) == 0 => null,
        _ => EntryError,
    };

    // ---- Restore -----------------------------------------------------------------------------

    // A transient failure while connected keeps the pairing on screen; only a permanent one ends it.
    public async Task<bool> RestoreAsync()
    {
        // Snapshot every generation so any reset, hide, new claim or disconnect during the await
        // invalidates this run.
        var session = _sessionGeneration;
        var view = _viewGeneration;
        var pins = _pinGeneration;
        var disconnects = _disconnectGeneration;
        bool Current() => IsCurrent(session, view) && pins == _pinGeneration && disconnects == _disconnectGeneration;
        var wasConnected = State.IsConnected;
        // A connected card stays visible during a refresh, and NotOffered is left as is.
        if (!wasConnected && State is not CompanionPairingState.NotOffered)
            State = new CompanionPairingState.Restoring();

        try
        {
            var devices = await _api.DevicesAsync(CancellationToken.None);
            // Stale runs report true because they are not failures.
            if (!Current()) return true;

            // Takes the first device that is not revoked and was not ended from the phone side.
            var ours = devices.FirstOrDefault(d =>
                d.RevokedAt == null && !_endedByPhone.Contains(d.Id));

            if (ours is not null)
            {
                // The server now lists the phone, so the pending pickup and its scheduled check
                // are no longer needed.
                SetPendingPickup(null);
                // Keeps the pin only if it belongs to this device or no pin exists.
                ReconcilePin(ours);
                Enter(new CompanionPairingState.Connected(
                    new CompanionPhone(ours.Id, ours.Name, ours.LastSeenAt)));
                return true;
            }

            var pending = _pendingPickup;
            // The server does not list the phone yet, but a recent claim whose pin still matches
            // keeps the card connected until the window ends.
            if (pending != null && IsWithinPickupWindow(pending))
            {
                Enter(new CompanionPairingState.Connected(pending.Phone));
                return true;
            }
            SetPendingPickup(null);

            // Read before removal, so PairingEnded fires only when a pin actually existed.
            var pinned = TryReadPin() != null;
            // Remembers which phone dropped, so the card can name it.
            if (State is CompanionPairingState.Connected was) DisconnectedPhoneName = was.Phone.Name;
            RemovePin("no paired device");
            Enter(new CompanionPairingState.Idle());
            if (pinned) PairingEnded?.Invoke(CompanionPairingEndReason.PhoneDisconnected);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the state as it was and is not reported as a failure.
            return true;
        }
        catch (CompanionApiException e) when (e.Kind == CompanionApiFailureKind.NotOffered)
        {
            if (Current()) Enter(new CompanionPairingState.NotOffered());
            return true;
        }
        catch (Exception e)
        {
            if (!Current()) return true;
            Log(LogLevel.Error, $"Companion restore failed; kind={CompanionApiException.KindOf(e)}");
            if (wasConnected && State.IsConnected) return false;
            // Issue maps the exception to signed-out, key store, or unreachable.
            Enter(new CompanionPairingState.Error(Issue(e)));
            return false;
        }
    }

    // ---- Submit ------------------------------------------------------------------------------

    public async Task SubmitAsync()
    {
        // The second test also binds the parsed code; an invalid entry leaves everything
        // untouched.
        if (!CanSubmit(_clock.UtcNow) || CompanionCodeFormat.FullCode(CodeEntry) is not { } code) return;

        EntryError = null;
        DisconnectedPhoneName = null;
        State = new CompanionPairingState.Submitting();
        var session = _sessionGeneration;
        var view = _viewGeneration;

        string identity;
        try
        {
            // Reading the identity happens before any network call; a failure here ends as a
            // KeyStore error without contacting the server.
            identity = _keys.IdentityPublicKeyBase64();
        }
        catch (Exception e)
        {
            Log(LogLevel.Error, $"Companion identity unavailable; kind={CompanionApiException.KindOf(e)}");
            Enter(new CompanionPairingState.Error(CompanionPairingIssue.KeyStore));
            return;
        }

        try
        {
            var phone = await _api.ClaimAsync(code, identity, CancellationToken.None);
            // Only the session is checked, not the view, so a claim the server accepted is still
            // pinned and shown even if the card was hidden meanwhile.
            if (session != _sessionGeneration) return;
            CodeEntry = "";
            Connect(phone);
        }
        catch (CompanionApiException e) when (e.Kind == CompanionApiFailureKind.InvalidCode)
        {
            if (!IsCurrent(session, view)) return;
            Log(LogLevel.Notice, "Pairing code refused");
            EntryError = new CompanionCodeEntryError.WrongCode();
            Enter(new CompanionPairingState.Idle());
        }
        catch (CompanionApiException e) when (e.Kind == CompanionApiFailureKind.RateLimited)
        {
            if (!IsCurrent(session, view)) return;
            // A retry-after of 30 waits 30 seconds; a missing or zero value waits 60.
            var wait = e.RetryAfterSeconds is > 0 and int s ? s : DefaultRetryAfterSeconds;
            Log(LogLevel.Notice, $"Pairing tries limited; retryAfterSeconds={wait}");
            var now = _clock.UtcNow;
            // Stored as an absolute deadline so the countdown stays correct across re-renders.
            EntryError = new CompanionCodeEntryError.RateLimited(now.AddSeconds(wait));
            Enter(new CompanionPairingState.Idle());
        }
        catch (CompanionApiException e) when (e.Kind == CompanionApiFailureKind.AlreadyPaired)
        {
            if (!IsCurrent(session, view)) return;
            Log(LogLevel.Notice, "A companion is already paired; restoring");
            CodeEntry = "";
            // The server already holds a pairing, so restoring loads it instead of showing an
            // error.
            await RestoreAsync();
        }
        catch (CompanionApiException e) when (e.Kind == CompanionApiFailureKind.NotOffered)
        {
            if (IsCurrent(session, view)) Enter(new CompanionPairingState.NotOffered());
        }
        catch (OperationCanceledException)
        {
            // Only a still-submitting card returns to Idle; any other state set meanwhile is kept.
            if (IsCurrent(session, view) && State is CompanionPairingState.Submitting)
                Enter(new CompanionPairingState.Idle());
        }
        catch (Exception e)
        {
            if (!IsCurrent(session, view)) return;
            Log(LogLevel.Error, $"Pairing code claim failed; kind={CompanionApiException.KindOf(e)}");
            Enter(new CompanionPairingState.Error(Issue(e)));
        }
    }

    // ---- Pair / disconnect -------------------------------------------------------------------

    private void Connect(CompanionClaimedPhone phone)
    {
        // Invalidates any restore in flight that read the device list before this claim.
        _pinGeneration++;

        // The claim carries the phone's name and its key.
        try
        {
            // A pin failure is logged only; the pairing is still shown and tracked as awaiting
            // pickup.
            _keys.PinPhone(CompanionPinnedPhone.FromWire(phone.Id, phone.PhoneIdentityPubkey));
            Log(LogLevel.Notice, "Companion paired; phone key pinned");
        }
        catch (Exception e)
        {
            Log(LogLevel.Error, $"Companion paired but its key could not be pinned; kind={CompanionApiException.KindOf(e)}");
        }

        var info = new CompanionPhone(phone.Id, phone.Name, null);
        // The pickup window is measured from the moment the claim returns here.
        SetPendingPickup(new PendingPickup(info, _clock.UtcNow));
        Enter(new CompanionPairingState.Connected(info));
        SchedulePickupCheck();
    }

    /// <summary>
    /// All three must hold: inside the window, not ended by the phone, and the stored pin still
    /// names this phone.
    /// </summary>
    private bool IsWithinPickupWindow(PendingPickup pending) =>
        _clock.UtcNow - pending.ClaimedAt < PickupWindow
        && !_endedByPhone.Contains(pending.Phone.Id)
        && TryReadPin()?.CompanionId == pending.Phone.Id;

    private void SchedulePickupCheck()
    {
        // Only one check runs at a time; a new claim cancels the previous one.
        CancelPickupCheck();
        // Without a pending pickup there is no deadline, so nothing is scheduled.
        if (PickupDeadlineDelay(_pendingPickup?.ClaimedAt, _clock.UtcNow) is not { } delay) return;
        var cts = new CancellationTokenSource();
        _pickupCheck = cts;
        PickupCheckTask = RunPickupCheckAsync(delay, cts);
    }

    private async Task RunPickupCheckAsync(TimeSpan delay, CancellationTokenSource cts)
    {
        try
        {
            await _delay(delay, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Covers a delay that completed even though its token was cancelled.
        if (cts.IsCancellationRequested) return;
        // Clears the field only if a newer check has not replaced it.
        if (ReferenceEquals(_pickupCheck, cts)) _pickupCheck = null;
        // Restore decides the outcome: connected if the server lists the phone, otherwise the
        // pairing ends because the window has passed.
        await RestoreAsync();
    }

    private void CancelPickupCheck()
    {
        _pickupCheck?.Cancel();
        _pickupCheck = null;
    }

    private void SetPendingPickup(PendingPickup? pending)
    {
        _pendingPickup = pending;
        // IsAwaitingPickup always mirrors whether a pending pickup exists.
        IsAwaitingPickup = pending != null;
        if (pending == null) CancelPickupCheck();
    }

    private void ReconcilePin(CompanionDeviceSummary device)
    {
        var pin = TryReadPin();
        // A pin for a different phone than the server reports is removed.
        if (pin != null && pin.CompanionId != device.Id) RemovePin("pin belongs to another phone");
    }

    public void PhoneEndedPairing(string companionId)
    {
        // Recorded even if this phone is not the one shown, so later restores skip it.
        _endedByPhone.Add(companionId);
        // Discards any restore in flight that might otherwise reconnect this phone.
        _disconnectGeneration++;
        if (_pendingPickup?.Phone.Id == companionId) SetPendingPickup(null);
        // The card is cleared only when the ending phone is the one displayed.
        if (State is CompanionPairingState.Connected connected && connected.Phone.Id == companionId)
        {
            RemovePin("ended by the phone");
            DisconnectedPhoneName = connected.Phone.Name;
            Enter(new CompanionPairingState.Idle());
        }
        Log(LogLevel.Notice, "Companion ended by the phone; card cleared");
    }

    public async Task DisconnectAsync()
    {
        // Ignored unless connected, and ignored while a disconnect is already running.
        if (State is not CompanionPairingState.Connected connected || IsDisconnecting) return;

        // Bumped before the call so a restore already in flight cannot reconnect during the
        // request.
        _disconnectGeneration++;
        IsDisconnecting = true;
        DisconnectFailed = false;
        var session = _sessionGeneration;

        try
        {
            await _api.DisconnectDeviceAsync(connected.Phone.Id, CancellationToken.None);
        }
        catch (CompanionApiException e) when (e.Kind == CompanionApiFailureKind.NotFound)
        {
            // Already gone server-side; the local end is the same either way.
        }
        catch (Exception e)
        {
            // The session ended meanwhile, and ResetForSessionEnd has already cleared these flags.
            if (session != _sessionGeneration) return;
            Log(LogLevel.Error, $"Companion disconnect failed; kind={CompanionApiException.KindOf(e)}");
            IsDisconnecting = false;
            DisconnectFailed = true;
            return;
        }

        if (session != _sessionGeneration) return;
        // Bumped again so a restore started during the await also drops its result.
        _disconnectGeneration++;
        SetPendingPickup(null);
        RemovePin("disconnected");
        Log(LogLevel.Notice, "Companion disconnected from this computer");
        IsDisconnecting = false;
        DisconnectedPhoneName = connected.Phone.Name;
        Enter(new CompanionPairingState.Idle());
        // Raised for every successful local disconnect, whether or not a pin was present.
        PairingEnded?.Invoke(CompanionPairingEndReason.MacDisconnected);
    }

    // ---- Lifecycle ---------------------------------------------------------------------------

    public void ResetForSessionEnd()
    {
        // Both counters move, so every in-flight restore, submit and disconnect drops its result.
        _sessionGeneration++;
        _viewGeneration++;
        CodeEntry = "";
        EntryError = null;
        IsDisconnecting = false;
        DisconnectFailed = false;
        DisconnectedPhoneName = null;
        _endedByPhone.Clear();
        SetPendingPickup(null);
        State = new CompanionPairingState.Idle();
        RemovePin("session ended");
        // Raised on every session end, even when nothing was paired.
        PairingEnded?.Invoke(CompanionPairingEndReason.SignedOut);
        Log(LogLevel.Notice, "Companion state cleared for session end");
    }

    // ---- Helpers -----------------------------------------------------------------------------

    private bool IsCurrent(int session, int view) =>
        session == _sessionGeneration && view == _viewGeneration;

    /// <summary>
    /// Direct assignments to State (Submitting, Restoring, session reset) skip this, so Now is not
    /// refreshed for them.
    /// </summary>
    private void Enter(CompanionPairingState state)
    {
        State = state;
        Now = _clock.UtcNow;
    }

    /// <summary>
    /// A read failure is logged and treated as having no pin.
    /// </summary>
    private CompanionPinnedPhone? TryReadPin()
    {
        try
        {
            return _keys.PinnedPhone();
        }
        catch (Exception e)
        {
            Log(LogLevel.Error, $"Pinned phone unreadable; kind={CompanionApiException.KindOf(e)}");
            return null;
        }
    }

    /// <summary>
    /// A removal failure is logged only; callers continue as if the pin were gone.
    /// </summary>
    private void RemovePin(string reason)
    {
        try
        {
            _keys.RemovePinnedPhone();
            Log(LogLevel.Debug, $"Pinned phone key cleared; reason={reason}");
        }
        catch (Exception e)
        {
            Log(LogLevel.Error, $"Pinned phone key could not be removed; kind={CompanionApiException.KindOf(e)}");
        }
    }

    /// <summary>
    /// Any exception not matched here is reported as Unreachable.
    /// </summary>
    private static CompanionPairingIssue Issue(Exception e) => e switch
    {
        CompanionApiException { Kind: CompanionApiFailureKind.SignedOut } => CompanionPairingIssue.SignedOut,
        CompanionKeyStoreException => CompanionPairingIssue.KeyStore,
        _ => CompanionPairingIssue.Unreachable,
    };

    /// <summary>
    /// Everything is logged under the Network category; without a sink, logging is a no-op.
    /// </summary>
    private void Log(LogLevel level, string message) => _log?.Log(LogCategory.Network, level, message);

    private sealed record PendingPickup(CompanionPhone Phone, DateTimeOffset ClaimedAt);
}
