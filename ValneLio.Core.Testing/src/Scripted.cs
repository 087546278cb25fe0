namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// Scripted reply sequence shared by the hand-rolled fakes. Actions take the call's cancellation
/// token so assertions can synchronise exactly where needed (<see cref="Pending"/>); the queue is
/// lock-guarded. Exhausted → the <see cref="Fallback"/> runs.
/// </summary>
public sealed class Scripted<T>
{
    private readonly Queue<Func<CancellationToken, Task<T>>> _queue = new();
    private readonly object _gate = new();

    public Scripted(Func<CancellationToken, Task<T>> fallback) => Fallback = fallback;

    /// <summary>Replaceable mid-run so a test can script the tail of a flow after its own sequence.</summary>
    public Func<CancellationToken, Task<T>> Fallback { get; set; }

    public void Returns(T value) => Enqueue(_ => Task.FromResult(value));

    public void Throws(Exception error) => Enqueue(_ => Task.FromException<T>(error));

    public void AlwaysReturns(T value) => Fallback = _ => Task.FromResult(value);

    public void AlwaysThrows(Exception error) => Fallback = _ => Task.FromException<T>(error);

    /// <summary>
    /// Queues a call that suspends until the returned source is completed (normally or with an
    /// exception) — deterministic synchronisation for cancel-in-flight and coalescing tests.
    /// </summary>
    public TaskCompletionSource<T> Pending()
    {
        // Continuations run asynchronously, so code awaiting this call never runs inline inside
        // the test's SetResult or SetException.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelling ct ends only this wait; the source itself stays incomplete.
        Enqueue(ct => tcs.Task.WaitAsync(ct));
        return tcs;
    }

    public void Enqueue(Func<CancellationToken, Task<T>> step)
    {
        lock (_gate) _queue.Enqueue(step);
    }

    public Task<T> Next(CancellationToken ct)
    {
        Func<CancellationToken, Task<T>> step;
        // Only the choice of step is locked; the step runs outside the gate, so a blocking step
        // cannot stall other callers. Fallback is read on each call.
        lock (_gate) step = _queue.Count > 0 ? _queue.Dequeue() : Fallback;
        return step(ct);
    }
}
