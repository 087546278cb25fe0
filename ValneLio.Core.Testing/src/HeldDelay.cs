namespace ValneLio.Core.Testing.Fakes;

/// <summary>A hand-driven substitute for <c>Task.Delay</c>: every requested delay is recorded and
/// parked until the test releases it. Nothing lapses on its own. Cancelling a delay's token before
/// it is released cancels that delay.</summary>
public sealed class HeldDelay
{
    private readonly object _gate = new();
    private readonly List<(TimeSpan Duration, TaskCompletionSource Done)> _pending = new();

    /// <summary>Every delay requested through <see cref="Delay"/>, in order, including ones already
    /// released.</summary>
    public List<TimeSpan> Requested { get; } = [];

    /// <summary>How many delays of this length are still parked.</summary>
    public int Pending(TimeSpan duration)
    {
        // Cancelled delays stay in the list until elapsed but are not counted.
        lock (_gate) return _pending.Count(p => p.Duration == duration && !p.Done.Task.IsCompleted);
    }

    /// <summary>Parks the caller until the test elapses this duration. Whichever comes first, the
    /// release or the token's cancellation, decides how the delay ends.</summary>
    public Task Delay(TimeSpan duration, CancellationToken ct)
    {
        // Without asynchronous continuations, Elapse can run a waiter's continuation inline before
        // it returns.
        var done = new TaskCompletionSource();
        lock (_gate)
        {
            Requested.Add(duration);
            _pending.Add((duration, done));
        }
        // A token that can never be cancelled is not registered.
        if (ct.CanBeCanceled) ct.Register(() => done.TrySetCanceled(ct));
        return done.Task;
    }

    /// <summary>Fires every caller parked on this duration, in the order they asked. Returns how many
    /// it fired; delays already cancelled are dropped without counting.</summary>
    public int Elapse(TimeSpan duration)
    {
        List<TaskCompletionSource> due;
        lock (_gate)
        {
            due = _pending.Where(p => p.Duration == duration).Select(p => p.Done).ToList();
            // Cancelled entries for this duration leave the list here too.
            _pending.RemoveAll(p => p.Duration == duration);
        }
        // TrySetResult is false for cancelled delays: three parked with one cancelled returns 2.
        return due.Count(d => d.TrySetResult());
    }
}
