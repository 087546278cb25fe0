using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// Manual <see cref="IMainThread"/>: work is queued, and runs when the test says so via
/// <see cref="Drain"/>, on a thread the test flips to "is the UI thread". This is what a pump's
/// UI-thread assertions need to be proven — <see cref="ImmediateMainThread"/> lies that the current
/// thread is the UI thread.
/// </summary>
public sealed class QueuedMainThread : IMainThread
{
    private readonly Queue<Action> _queue = new();
    private readonly object _gate = new();

    /// <summary>Flip true/false to pretend work is posted from, or signalled on, the UI thread.</summary>
    public bool IsCurrent { get; set; }

    /// <summary>Pending work, without running anything; the test drains it when it chooses.</summary>
    public int Pending { get { lock (_gate) return _queue.Count; } }

    public void Post(Action action) { lock (_gate) _queue.Enqueue(action); }

    public Task RunAsync(Func<Task> action)
    {
        // Completion does not run the test's awaiting code inline.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A throw must not strand the returned task: a test awaiting the handoff would hang for
        // the rest of the run instead of reporting the failure.
        Post(() =>
        {
            Task task;
            try { task = action(); }
            catch (Exception ex) { done.SetException(ex); return; }
            // Completion is passed on through the default scheduler, so an awaited action can
            // finish after Drain returns.
            task.ContinueWith(t =>
            {
                // The inner exceptions are passed on, so an await sees the original exception, not
                // an AggregateException.
                if (t.IsFaulted) done.SetException(t.Exception!.InnerExceptions);
                else if (t.IsCanceled) done.SetCanceled();
                else done.SetResult();
            }, TaskScheduler.Default);
        });
        return done.Task;
    }

    /// <summary>Runs queued work, including work posted by running work, until the queue is empty;
    /// returns how many items ran.</summary>
    public int Drain()
    {
        var ran = 0;
        while (true)
        {
            Action next;
            // The lock covers only the dequeue, so other threads can post while an item runs.
            lock (_gate)
            {
                if (_queue.Count == 0) return ran;
                next = _queue.Dequeue();
            }
            // A throw leaves Drain at once; the remaining items stay queued for the next Drain.
            next();
            ran++;
        }
    }
}
