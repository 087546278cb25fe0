using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValneLio.Core.Overlay;

/// <summary>
/// What one live-coding interruption is waiting on: the user's request and the single decision it ends in.
///
/// <para>A decision is one-shot: the first answer wins, and a late button click after the timeout has fired changes nothing.
/// <see cref="Resolve"/> promises that.</para>
/// </summary>
public sealed class LiveCodingConfirmation
{
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<Action> _post;
    private readonly List<TaskCompletionSource<LiveCodingDecision>> _waiters = new();

    private CancellationTokenSource? _expiry;

    public LiveCodingConfirmation(string request, Func<TimeSpan, CancellationToken, Task>? delay = null, Action<Action>? post = null)
    {
        Request = request ?? "";
        // The default delay throws OperationCanceledException when the token is cancelled.
        // Injecting the delay and the post lets a caller control the clock and the thread the
        // expiry resolves on.
        _delay = delay ?? Task.Delay;
        // By default the expiry resolves inline, on whatever thread finished the delay.
        _post = post ?? (a => a.Invoke());
    }

    /// <summary>The user's own words, or empty when there were none.</summary>
    public string Request { get; }

    /// <summary><see cref="Request"/> clamped for the overlay sentence.</summary>
    public string Quote => LiveCodingConfirmCopy.Quote(Request);

    /// <summary>How it ended — null while it is still asking.</summary>
    public LiveCodingDecision? Decision { get; private set; }

    /// <summary>Called once with the decision when it resolves; cleared before it is called.</summary>
    public Action<LiveCodingDecision>? OnDecision { get; set; }

    /// <summary>Writes the prepared code. Cleared when the decision is anything other than <see cref="LiveCodingDecision.Code"/>.</summary>
    public Action? OnCode { get; set; }

    /// <summary>Starts the lapse; when it runs out the confirmation resolves as expired. Called again it replaces the budget rather
    /// than stacking timers. Does nothing once decided.</summary>
    public void StartExpiry(TimeSpan lifetime)
    {
        if (Decision != null) return;

        // Each timer run holds its own token. Cancelling the old one makes its ExpireAsync return
        // without resolving, so only the newest budget can expire the confirmation.
        _expiry?.Cancel();
        var cts = new CancellationTokenSource();
        _expiry = cts;
        _ = ExpireAsync(lifetime, cts.Token);
    }

    private async Task ExpireAsync(TimeSpan lifetime, CancellationToken ct)
    {
        try { await _delay(lifetime, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
        // A delay that ignores its token can still finish normally after cancellation, so this
        // check is needed as well as the catch.
        if (ct.IsCancellationRequested) return;

        // post may run its action later, so the cancellation is checked again inside it
        _post(() => { if (!ct.IsCancellationRequested) Resolve(LiveCodingDecision.Expired); });
    }

    /// <summary>One-shot: the first call wins and any later one is a no-op, whichever of the timeout and the buttons arrived first.</summary>
    public void Resolve(LiveCodingDecision decision)
    {
        if (Decision != null) return;
        // Decision is set before any callback runs, so a callback that calls Resolve again hits
        // the no-op at the top.
        Decision = decision;
        _expiry?.Cancel();
        _expiry = null;

        // Taken and cleared before it is invoked, so it is never called twice even if the handler
        // re-enters.
        Action<LiveCodingDecision>? decide = OnDecision;
        OnDecision = null;
        decide?.Invoke(decision);

        // OnDecision has already run at this point, so its handler can still read OnCode whatever
        // the decision was.
        if (decision != LiveCodingDecision.Code) OnCode = null;

        // Copied and cleared first, so the loop never iterates a list that a completing waiter
        // changes.
        TaskCompletionSource<LiveCodingDecision>[] waiters = _waiters.ToArray();
        _waiters.Clear();
        foreach (var w in waiters) w.TrySetResult(decision);
    }

    /// <summary>Completes with the decision, for a waiter that wants a task rather than a callback. Cancelling the token resolves
    /// the confirmation as dropped.</summary>
    public Task<LiveCodingDecision> WaitAsync(CancellationToken ct = default)
    {
        if (Decision is { } decision) return Task.FromResult(decision);

        // Continuations run asynchronously, so code awaiting this task never runs inside Resolve
        // ahead of the remaining waiters.
        var tcs = new TaskCompletionSource<LiveCodingDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waiters.Add(tcs);
        if (ct.CanBeCanceled)
        {
            // Cancelling any one waiter's token resolves the whole confirmation as Dropped for
            // everyone. This is a no-op if it has already been decided.
            ct.Register(() => _post(() => Resolve(LiveCodingDecision.Dropped)));
        }
        return tcs.Task;
    }

    public override string ToString() => $"LiveCodingConfirmation {{ Decision = {Decision?.ToString() ?? "none"} }}";
}
