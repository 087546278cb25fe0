using ValneLio.Core.Auth;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>The protocol-URL callback source backed by a task the test completes: <see cref="Deliver"/>/<see cref="Fail"/>
/// play the part of a launch URL handed to the running instance (or the hand-off failing), and each
/// wait records the transaction and timeout it was given. Ready-made deliveries queue up, so a deliver sent first is not
/// lost; failures queue up the same way.</summary>
public sealed class FakeProtocolCallbackSource : IProtocolCallbackSource
{
    private readonly object _gate = new();
    private readonly Queue<Func<Task<Uri>>> _ready = new();
    private readonly List<(string TransactionId, TimeSpan Timeout)> _waits = [];
    private TaskCompletionSource<Uri>? _pending;

    public IReadOnlyList<(string TransactionId, TimeSpan Timeout)> Waits { get { lock (_gate) return _waits.ToArray(); } }
    /// <summary>Whether a wait is up right now, waiting for a launch URL.</summary>
    public bool IsWaiting { get { lock (_gate) return _pending?.Task is { IsCompleted: false }; } }

    public void Enqueue(Uri callback) { lock (_gate) _ready.Enqueue(() => Task.FromResult(callback)); }
    public void EnqueueFailure(Exception error) { lock (_gate) _ready.Enqueue(() => Task.FromException<Uri>(error)); }
    /// <summary>
    /// The wait is taken and cleared under the lock and completed outside it. With no wait up, the
    /// URL queues for the next wait.
    /// </summary>
    public void Deliver(Uri callback) { TaskCompletionSource<Uri>? pending; lock (_gate) { pending = _pending; _pending = null; if (pending is null) _ready.Enqueue(() => Task.FromResult(callback)); } pending?.TrySetResult(callback); }
    public void Fail(Exception error) { TaskCompletionSource<Uri>? pending; lock (_gate) { pending = _pending; _pending = null; if (pending is null) _ready.Enqueue(() => Task.FromException<Uri>(error)); } pending?.TrySetException(error); }

    public Task<Uri> WaitForCallbackAsync(string transactionId, TimeSpan timeout, CancellationToken ct)
    {
        // An already-cancelled token returns at once, and no wait is recorded.
        if (ct.IsCancellationRequested) return Task.FromCanceled<Uri>(ct);
        lock (_gate)
        {
            _waits.Add((transactionId, timeout));
            // Queued deliveries and failures are handed out first-in, first-out; the wait is still
            // recorded.
            if (_ready.Count > 0) return _ready.Dequeue()();
            // Completing from Deliver or Fail does not run the waiter's continuation inline on the
            // test's thread.
            var pending = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending = pending;
            ct.Register(() => { lock (_gate) { if (ReferenceEquals(_pending, pending)) _pending = null; } });
            return pending.Task.WaitAsync(ct);
        }
    }
}
