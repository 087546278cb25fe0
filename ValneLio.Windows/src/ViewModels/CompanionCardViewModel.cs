using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Auth;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Platform;
using ValneLio.Windows.Overlay;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// Which piece of the card should hold focus after a rebuild. Raised by the model —
/// never read from whatever happens to be focused, which is invalid by the time the
/// tree has been replaced (lifecycle.md §3.6, §3.10).
/// </summary>
public enum CompanionCardFocus
{
    /// <summary>Failure rows: the next action. Never the close glyph (§3.10).</summary>
    Retry,
    /// <summary>Connecting: the field.</summary>
    CodeField,
    /// <summary>Cancelling a disconnect: focus back on the trigger (§3.7).</summary>
    Disconnect,
    /// <summary>Confirming disconnect: initial focus on Cancel (§3.10).</summary>
    CancelDisconnect,
}

/// <summary>
/// The three-state card's presentation model, above the shared room. Drives the
/// inline field and the connected detail the way lifecycle.md §3.5.1 and §3.7
/// specify.
///
/// Field state (code entry, rate wait) lives in the room, not here — moving to the
/// detail step and back keeps the typed code and, critically, the cooldown
/// (lifecycle.md §3.5.2: "A disabled Pair alone would lose the wait").
/// </summary>
public sealed class CompanionCardViewModel : ObservableObject, IDisposable
{
    public const string CodeLabel = "Device Code";

    /// <summary>Once a second while a wait runs: updates the countdown line and, at
    /// 0, the button. Never pop the window or caret (lifecycle.md §3.5.2).</summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);

    private readonly CompanionPairingManager _pairing;
    private readonly IClock _clock;
    private readonly IOverlayScheduler _scheduler;

    /// <summary>
    /// The last state StateDidChange handled. Comparing against it, not the manager's live state,
    /// is what tells a submit from a disconnect.
    /// </summary>
    private CompanionPairingState _shownState;
    private bool _onScreen;
    private bool _confirming;
    private IDisposable? _tick;
    private bool _disposed;
    /// <summary>
    /// In-flight work for SettleAsync. Completed tasks are pruned on each Track, so the list stays
    /// small.
    /// </summary>
    private readonly List<Task> _work = new();

    public CompanionCardViewModel(
        CompanionPairingManager pairing, IClock clock, IOverlayScheduler scheduler)
    {
        _pairing = pairing ?? throw new ArgumentNullException(nameof(pairing));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        // Seeded from the state at construction, so the first change is compared against what the
        // card already showed.
        _shownState = pairing.State;

        _pairing.PropertyChanged += OnPairingChanged;
    }

    /// <summary>Text to speak to assistive technology.</summary>
    public event Action<string>? Announcement;

    /// <summary>Where focus should go after the card rebuilds.</summary>
    public event Action<CompanionCardFocus>? FocusRequested;

    /// <summary>
    /// "Phone not offered when the pairing room is closed" (lifecycle.md §3.5.1).
    /// </summary>
    public bool IsShown => _pairing.IsOffered;

    /// <summary>What a closed stack says (§3.5.1).</summary>
    public string PhoneStatus =>
        AccountPassCopy.PhoneStatus(_pairing.State, _pairing.IsAwaitingPickup);

    /// <summary>The user sees the card (lifecycle.md §5.2, §5.5).</summary>
    public bool IsOnScreen => _onScreen;

    /// <summary>
    /// The current state's <b>own</b> view — pairing state owns which content
    /// shows, the container owns frame and height (lifecycle.md §3.5.2).
    /// </summary>
    public CompanionCardView View => _pairing.State switch
    {
        CompanionPairingState.Idle or CompanionPairingState.Submitting => CompanionCardView.CodeEntry,
        CompanionPairingState.Connected => CompanionCardView.Connected,
        CompanionPairingState.Error => CompanionCardView.Error,
        _ => CompanionCardView.Restoring,
    };

    /// <summary>
    /// The three connection-strength states from lifecycle.md §3.7 / companion.md §9.1:
    /// "No phone paired", "Phone connected", and "Phone connected, finishing
    /// secure connection."
    /// </summary>
    public CompanionDotStatus Dot
    {
        get
        {
            // Every state other than Connected, including Submitting and Error, shows the dot as
            // disconnected.
            if (!(_pairing.State is CompanionPairingState.Connected)) return CompanionDotStatus.Disconnected;
            return _pairing.IsAwaitingPickup ? CompanionDotStatus.Finishing : CompanionDotStatus.Connected;
        }
    }

    public string DotLabel => Dot switch
    {
        CompanionDotStatus.Connected => "Phone connected",
        CompanionDotStatus.Finishing => "Waiting for your phone to finish connecting…",
        _ => "No phone paired",
    };

    /// <summary>Bound by the room's code field (§6.3): the manager owns the
    /// formatted filter, so a pasted code settles to one state.</summary>
    public string Code
    {
        get => _pairing.CodeEntry;
        set
        {
            var filtered = CompanionCodeFormat.Editable(value);
            // The property is raised even when nothing changed, so the bound field redraws with
            // the filtered text instead of keeping characters the filter dropped.
            if (filtered == _pairing.CodeEntry) { OnPropertyChanged(nameof(Code)); return; }
            _pairing.CodeEntry = filtered;
            // The entry is assigned before the manager is told, so it reacts to the new code.
            _pairing.CodeEntryDidChange();
            RaiseCodeEntry();
        }
    }

    public bool IsSubmitting => _pairing.State is CompanionPairingState.Submitting;

    /// <summary>Field and Paste lock during Submitting; the button's spinner alone
    /// would be easy to miss on a card whose width does not move (lifecycle.md §3.6).</summary>
    public bool CodeFieldLocked => IsSubmitting;

    public bool CanPair => _pairing.CanSubmit(_clock.UtcNow);

    /// <summary>Remaining wait in whole seconds (lifecycle.md §3.4).</summary>
    public int RemainingWaitSeconds => _pairing.RemainingWaitSeconds(_clock.UtcNow);

    /// <summary>Only rejections and the rate wait sit under the field. A disabled
    /// button, never a popup, for too few digits (lifecycle.md §3.5.2).</summary>
    public bool CodeFieldIsError
    {
        get
        {
            if (_pairing.EntryError is null) return false;
            // Rate-limit copy retires with the wait it describes (§3.5.2): at
            // 0 a leftover countdown tells the user to wait for nothing.
            return !_pairing.HasRateLimit || RemainingWaitSeconds != 0;
        }
    }

    /// <summary>
    /// At 0 seconds this is null even while the error is still RateLimited. That matches
    /// CodeFieldIsError turning false.
    /// </summary>
    public string? CodeErrorText => _pairing.EntryError switch
    {
        // lifecycle.md §3.5.2: "That code didn't work. Check your phone and try again."
        CompanionCodeEntryError.WrongCode => "That code didn't work. Check your phone and try again.",
        // The countdown line disappears at 0 and the button returns.
        CompanionCodeEntryError.RateLimited when RemainingWaitSeconds > 0
            => CompanionPairingCopy.RateLimited(RemainingWaitSeconds),
        _ => null,
    };

    /// <summary>What the announcement says when the error lands — the spinner
    /// confirmation a sighted user sees must not be silence for everyone else.</summary>
    public string? CodeErrorSpoken => _pairing.EntryError switch
    {
        CompanionCodeEntryError.WrongCode => "That code didn't work. Check your phone and try again.",
        CompanionCodeEntryError.RateLimited when RemainingWaitSeconds > 0
            => CompanionPairingCopy.SpokenRateLimited(RemainingWaitSeconds),
        _ => null,
    };

    public string? DisconnectedNotice
    {
        get => _pairing.DisconnectedPhoneName is { } name
            ? CompanionPairingCopy.Disconnected(name)
            : null;
    }

    public string? PhoneName => _pairing.ConnectedPhone?.Name;

    public bool IsAwaitingPickup => _pairing.State is CompanionPairingState.Connected && _pairing.IsAwaitingPickup;

    /// <summary>sharing.md §5.2 / lifecycle.md §3.4: before the phone finishes
    /// connecting, the row says so instead of showing presence.</summary>
    public string? PresenceText
    {
        get
        {
            if (_pairing.ConnectedPhone is not { } phone) return null;
            return IsAwaitingPickup ? "Waiting for your phone to finish connecting…"
                : CompanionPairingCopy.Presence(phone.LastSeenAt, _pairing.Now);
        }
    }

    /// <summary>§6.4 blocking state: storage cleanup in flight (lifecycle.md §3.5.2).</summary>
    public bool IsDisconnecting => _pairing.IsDisconnecting;

    /// <summary>
    /// Also requires a live, untorn-down connection. A prompt left open across a drop or teardown
    /// reads as not confirming without waiting for _confirming to be cleared.
    /// </summary>
    public bool IsConfirmingDisconnect => _confirming && !_pairing.IsDisconnecting && _pairing.State.IsConnected;

    /// <summary>No overlap with a pending teardown (lifecycle.md §3.6).</summary>
    public bool CanDisconnect => _pairing.State.IsConnected && !_pairing.IsDisconnecting;

    public string? DisconnectLabel => PhoneName is { } n ? CompanionPairingCopy.DisconnectLabel(n) : null;
    public string? DisconnectingLabel => PhoneName is { } n ? CompanionPairingCopy.DisconnectingLabel(n) : null;
    public string? ConfirmDisconnectLabel => PhoneName is { } n ? CompanionPairingCopy.ConfirmDisconnectLabel(n) : null;
    public string? CancelDisconnectLabel => PhoneName is { } n ? CompanionPairingCopy.CancelDisconnectLabel(n) : null;

    /// <summary>privacy.md §9: failed cleanup names that something did not finish,
    /// in the user's plain words, and offers a next step.</summary>
    public string? DisconnectErrorText =>
        _pairing.DisconnectFailed && _pairing.State.IsConnected
            ? "Couldn't disconnect. Check your connection and try again."
            : null;

    /// <summary>The named issue's user copy (lifecycle.md §3.6) — state-only.</summary>
    public string? ErrorMessage =>
        _pairing.State is CompanionPairingState.Error e ? e.Issue.Message() : null;

    // MARK: - Lifecycle

    public void SetOnScreen(bool onScreen)
    {
        if (_disposed || _onScreen == onScreen) return;
        _onScreen = onScreen;
        // Appearing starts async work that is tracked for SettleAsync. Disappearing is
        // synchronous.
        if (onScreen) Track(_pairing.CardDidAppearAsync());
        else
        {
            // "Cancel, close, and clear auto-returns" (lifecycle.md §3.9) — an
            // unanswered prompt must not be waiting for the user when they return.
            _confirming = false;
            _pairing.CardDidDisappear();
        }
        // Runs after _onScreen changes, so the countdown timer stops while the card is hidden and
        // restarts on return if a wait remains.
        UpdateTicking();
        RaiseAll();
    }

    /// <summary>Submit — the button's click and the Return key both land here.</summary>
    public Task SubmitAsync()
    {
        // CanPair is checked against the clock, so a click or Return during a rate wait does
        // nothing.
        if (_disposed || !CanPair) return Task.CompletedTask;
        return Track(_pairing.SubmitAsync());
    }

    public Task RetryAsync() =>
        // Retry = restore probe (lifecycle.md §3.6).
        _disposed ? Task.CompletedTask : Track(_pairing.RestoreAsync());

    public void RequestDisconnect()
    {
        // RaiseAll comes before the focus request, so the Cancel button exists in the rebuilt tree
        // when focus moves to it.
        if (!_disposed && CanDisconnect) { _confirming = true; RaiseAll(); FocusRequested?.Invoke(CompanionCardFocus.CancelDisconnect); }
    }

    public void CancelDisconnect()
    {
        if (!_confirming) return;
        _confirming = false; RaiseAll();
        FocusRequested?.Invoke(CompanionCardFocus.Disconnect);
    }

    /// <summary>The returned task lets the host hide afterward — it completes with the
    /// manager's cleanup (lifecycle.md §3.8).</summary>
    public Task ConfirmDisconnectAsync()
    {
        // The guard rechecks the connection, so a confirm that arrives after the phone dropped
        // does nothing.
        if (_disposed || !IsConfirmingDisconnect) return Task.CompletedTask;
        // The prompt closes before teardown starts. From then on IsDisconnecting drives the view,
        // and CanDisconnect blocks a second request.
        _confirming = false;
        RaiseAll();
        return Track(_pairing.DisconnectAsync());
    }

    // MARK: - State changes

    private void OnPairingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_disposed) return;
        // The state is handled before ticking and RaiseAll, so _confirming is already cleared when
        // the view re-reads its properties.
        if (e.PropertyName == nameof(CompanionPairingManager.State)) StateDidChange();
        if (e.PropertyName == nameof(CompanionPairingManager.DisconnectFailed) && _pairing.DisconnectFailed)
            Announcement?.Invoke("Couldn't disconnect. Check your connection and try again.");
        UpdateTicking();
        RaiseAll();
    }

    /// <summary>
    /// Focus follows the CAUSE, not the content name (lifecycle.md §3.6): the
    /// same Idle can follow a submit or a disconnect — the previous state
    /// tells which path it came from.
    /// </summary>
    private void StateDidChange()
    {
        var previous = _shownState;
        var current = _pairing.State;
        _shownState = current;
        // A repeated state other than Connected neither announces nor moves focus.
        if (previous.GetType() == current.GetType() && current is not CompanionPairingState.Connected) return;
        // Confirming must not survive the connection.
        if (!current.IsConnected) _confirming = false;
        var isEntrySuccessLikeRecovery = previous is CompanionPairingState.Restoring or CompanionPairingState.NotOffered;
        switch (current)
        {
            case CompanionPairingState.Connected connected:
                // Recovery (Restoring/NotOffered → Connected) stays silent; a new
                // connection is announced by the phone's name.
                if (previous is not CompanionPairingState.Connected && !isEntrySuccessLikeRecovery)
                    Announcement?.Invoke(CompanionPairingCopy.ConnectedTo(connected.Phone.Name));
                return;
            case CompanionPairingState.Idle:
                break;
            case CompanionPairingState.Error error:
                Announcement?.Invoke(error.Issue.Message());
                FocusRequested?.Invoke(CompanionCardFocus.Retry);
                return;
            default:
                return;
        }
        // Only Idle reaches this point.
        if (previous is CompanionPairingState.Connected && _pairing.DisconnectedPhoneName is { } name)
            Announcement?.Invoke(CompanionPairingCopy.Disconnected(name));
        // A wrong code rebuilds the room in place — the spoken cue must still land.
        if (previous is CompanionPairingState.Submitting)
        {
            if (_pairing.EntryError is CompanionCodeEntryError.WrongCode)
                Announcement?.Invoke("That code didn't work. Check your phone and try again.");
            else if (_pairing.EntryError is CompanionCodeEntryError.RateLimited)
                Announcement?.Invoke(CompanionPairingCopy.SpokenRateLimited(RemainingWaitSeconds));
        }
        // Focus returns to the field only after a submit or a disconnect. Idle reached from
        // Restoring or NotOffered leaves focus where it is.
        if (previous is CompanionPairingState.Submitting or CompanionPairingState.Connected)
            FocusRequested?.Invoke(CompanionCardFocus.CodeField);
    }

    private void UpdateTicking()
    {
        // A single timer runs, and only while the card is on screen and a wait has seconds left.
        // The ??= keeps repeated calls from stacking timers.
        if (!_disposed && _onScreen && _pairing.HasRateLimit && RemainingWaitSeconds > 0)
            _tick ??= _scheduler.Every(TickInterval, OnTick);
        else { _tick?.Dispose(); _tick = null; }
    }

    private void OnTick()
    {
        if (_disposed) return;
        // "Countdown updates (never pops the window or the caret)" (lifecycle.md
        // §3.5.2): only the code entry's properties are raised.
        RaiseCodeEntry();
        // Re-evaluated on every tick, so the timer disposes itself once the wait reaches 0.
        UpdateTicking();
    }

    private void RaiseCodeEntry()
    {
        OnPropertyChanged(nameof(Code));
        OnPropertyChanged(nameof(CanPair));
        OnPropertyChanged(nameof(RemainingWaitSeconds));
        OnPropertyChanged(nameof(CodeFieldIsError));
        OnPropertyChanged(nameof(CodeErrorText));
        OnPropertyChanged(nameof(CodeErrorSpoken));
    }

    private void RaiseAll()
    {
        if (_disposed) return;
        // An empty property name tells bindings that every property changed.
        OnPropertyChanged(string.Empty);
    }

    private Task Track(Task task)
    {
        // The lock is shared with SettleAsync, which snapshots the list from another continuation.
        lock (_work) { _work.RemoveAll(t => t.IsCompleted); _work.Add(task); }
        return task;
    }

    /// <summary>Test barrier: the awaits above resume off the VM, and the state
    /// they leave behind is asserted synchronously.</summary>
    internal async Task SettleAsync()
    {
        // Work started by a finished task is picked up in the next round. The 50-round cap ends
        // the wait if new work keeps arriving.
        for (var i = 0; i < 50; i++)
        {
            Task[] snap;
            lock (_work) snap = _work.Where(static t => !t.IsCompleted).ToArray();
            if (snap.Length == 0) return;
            // Faults are swallowed here, so the barrier only waits and never throws.
            try { await Task.WhenAll(snap); } catch { /* the VM's own handlers own the mapping */ }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // This must run before _disposed is set, because SetOnScreen returns early once disposed.
        // It tells the manager the card has gone and clears any open prompt.
        SetOnScreen(false);
        _disposed = true;
        _tick?.Dispose();
        _tick = null;
        _pairing.PropertyChanged -= OnPairingChanged;
    }
}
