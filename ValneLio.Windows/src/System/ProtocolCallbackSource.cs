using ValneLio.Core.Auth;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.System;

/// <summary>
/// Routes sign-in protocol callbacks to the waiter whose transaction id they carry. A
/// waiter may already be registered by the time a callback arrives, so
/// <see cref="Deliver"/> tries an immediate match against live waiters first and buffers
/// only unmatched callbacks while a sign-in is pending or recently started, replaying them
/// oldest-first to the next waiter whose transaction id matches.
/// </summary>
public sealed class ProtocolCallbackSource : IProtocolCallbackSource
{
    /// <summary>
    /// After a wait starts, callbacks with no matching waiter are kept for this long.
    /// </summary>
    internal static readonly TimeSpan BufferWindow = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Beyond this count the oldest buffered callback is dropped.
    /// </summary>
    internal const int BufferCapacity = 8;

    private readonly ILogSink? _log;
    private readonly object _gate = new();
    private readonly LinkedList<Uri> _buffer = new();
    private readonly List<Waiter> _waiters = [];
    private readonly TimeProvider _time;
    private DateTimeOffset? _lastWaitStarted;

    public ProtocolCallbackSource(ILogSink? log = null, TimeProvider? time = null)
    {
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Returns whether a sign-in waiter accepted this callback (true) or it was buffered
    /// for a later waiter / discarded as not-currently-expected (false).
    /// </summary>
    public bool Deliver(Uri callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        var ids = TransactionIds(callback);

        string? reason;
        lock (_gate)
        {
            // A callback may carry several transaction_id values. It matches a waiter if any one
            // of them equals the waiter's id.
            var match = _waiters.FirstOrDefault(w => ids.Contains(w.TransactionId));
            if (match is not null)
            {
                // Removed under the lock so the timeout callback finds nothing to cancel and the
                // result is set only once.
                _waiters.Remove(match);
                // Completed inside the lock. RunContinuationsAsynchronously keeps the awaiting
                // code from running while _gate is held.
                match.Completion.TrySetResult(callback);
                return true;
            }

            bool hasWaiters = _waiters.Count > 0;
            bool awaited = hasWaiters
                || (_lastWaitStarted is { } started && _time.GetUtcNow() - started < BufferWindow);
            // No warning is logged when no waiter exists yet but a wait began recently, because
            // the callback is expected and simply kept.
            reason = awaited
                ? (hasWaiters ? "transaction_mismatch" : null)
                : "no_pending_sign_in";
            if (awaited)
            {
                _buffer.AddLast(callback);
                while (_buffer.Count > BufferCapacity)
                {
                    _buffer.RemoveFirst();
                }
            }
            else
            {
                // Outside the window nothing is expected, so older buffered callbacks are dropped
                // and can never be replayed.
                _buffer.Clear();
            }
        }

        if (reason is not null)
        {
            _log?.Log(LogCategory.Auth, LogLevel.Warning, "auth_callback_ignored reason=" + reason);
        }

        return false;
    }

    public async Task<Uri> WaitForCallbackAsync(string transactionId, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transactionId);
        ct.ThrowIfCancellationRequested();

        Waiter waiter;
        lock (_gate)
        {
            // Set even when a buffered callback is returned, which restarts the buffering window.
            _lastWaitStarted = _time.GetUtcNow();

            // A callback that arrived (and was buffered) before this wait began.
            for (var node = _buffer.First; node is not null; node = node.Next)
            {
                if (!TransactionIds(node.Value).Contains(transactionId))
                {
                    continue;
                }

                // Removed so each buffered callback is handed out at most once.
                _buffer.Remove(node);
                return node.Value;
            }

            // A zero/negative (but not Timeout.InfiniteTimeSpan) timeout means "don't wait":
            // fail fast instead of registering a wait that is already expired.
            if (timeout <= TimeSpan.Zero && timeout != Timeout.InfiniteTimeSpan)
            {
                throw new TimeoutException();
            }

            waiter = new Waiter(transactionId);
            _waiters.Add(waiter);
        }

        using var timeoutCts = new CancellationTokenSource();
        if (timeout != Timeout.InfiniteTimeSpan)
        {
            timeoutCts.CancelAfter(timeout);
        }

        // Either the caller's token or the timer ends the wait.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        using var registration = linked.Token.Register(() =>
        {
            lock (_gate)
            {
                // False means Deliver already completed this waiter, so a late timeout or cancel
                // must not override the result.
                if (!_waiters.Remove(waiter))
                {
                    return;
                }

                // Cancellation by the caller wins over the timeout when both have fired.
                if (ct.IsCancellationRequested)
                {
                    waiter.Completion.TrySetCanceled(ct);
                }
                else
                {
                    waiter.Completion.TrySetException(new TimeoutException());
                }
            }
        });

        // Awaited outside the lock. Disposing the registration afterwards waits for a running
        // cancel callback to finish.
        return await waiter.Completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// The unescaped transaction_id values a callback's query carries.
    /// </summary>
    private static HashSet<string> TransactionIds(Uri uri)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Uri.Query throws for relative URIs, so they yield no ids.
        if (!uri.IsAbsoluteUri)
        {
            return ids;
        }

        string query = uri.Query.StartsWith('?') ? uri.Query[1..] : uri.Query;
        if (query.Length == 0)
        {
            return ids;
        }

        foreach (string pair in query.Split('&'))
        {
            int eq = pair.IndexOf('=');
            string key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            if (key != "transaction_id")
            {
                continue;
            }

            // Example: ?transaction_id=a%20b&x=1 gives {"a b"}. A bare transaction_id key gives an
            // empty id, and "+" is not turned into a space.
            string value = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair[(eq + 1)..]);
            ids.Add(value);
        }

        return ids;
    }

    private sealed class Waiter
    {
        public Waiter(string transactionId)
        {
            TransactionId = transactionId;
            Completion = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public string TransactionId { get; }
        public TaskCompletionSource<Uri> Completion { get; }
    }
}
