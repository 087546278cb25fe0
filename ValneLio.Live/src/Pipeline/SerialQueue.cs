using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace ValneLio.Live.Pipeline;

/// <summary>
/// FIFO serial-drain queue: items are processed strictly in arrival order by one
/// dedicated background thread.
/// </summary>
/// <remarks>
/// <see cref="Post"/> never blocks the producing thread; it only hands the item over.
/// <see cref="Run{T}"/> waits for the item to finish and rethrows its exception on the caller.
/// </remarks>
internal sealed class SerialQueue
{
    /// <summary>
    /// The queue the CURRENT thread is draining, or null anywhere else. Lets an item that must
    /// happen NOW run inline instead of behind everything already queued, which would be the
    /// very thing it is waiting out.
    /// </summary>
    [ThreadStatic]
    private static SerialQueue? t_current;

    /// <summary>
    /// The default backing store is a ConcurrentQueue, which gives FIFO order; with no bound, Add
    /// never waits for space.
    /// </summary>
    private readonly BlockingCollection<Action> _work = new();

    public SerialQueue(string name)
    {
        // A background thread doesn't keep the process alive, and no stop is offered, so the
        // worker lives as long as the process.
        new Thread(Loop) { IsBackground = true, Name = name }.Start();
    }

    /// <summary>True when the caller is this queue's worker.</summary>
    public bool IsCurrent => ReferenceEquals(t_current, this);

    public void Post(Action action)
    {
        try { _work.Add(action); }
        // Nothing here ever completes the collection, so this can't normally fire — but a
        // pipeline that loses a capture at shutdown must not crash it.
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Runs on the queue, waiting out everything already queued, and returns the result.
    /// Used where a later operation genuinely depends on an earlier one. Called from the
    /// queue's own thread it runs inline.
    /// </summary>
    public T Run<T>(Func<T> work)
    {
        // Queuing from the worker and then waiting would deadlock, since the worker would block
        // waiting on its own item.
        if (IsCurrent) return work();
        using var done = new ManualResetEventSlim();
        T result = default!;
        ExceptionDispatchInfo? error = null;
        Post(() =>
        {
            try { result = work(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        // Result and error are read only after the worker has set the event.
        done.Wait();
        // Rethrows with the original stack trace on the calling thread.
        error?.Throw();
        return result;
    }

    public void Run(Action work) => Run<object?>(() => { work(); return null; });

    // BlockingCollection<Action> handles all synchronization — no additional locking needed.
    // A failing item is dropped quietly so the pump keeps running.
    private void Loop()
    {
        // Set once, on the worker thread only, before any item runs.
        t_current = this;
        foreach (var action in _work.GetConsumingEnumerable())
        {
            // Items posted by Run catch their own exceptions, so only Post items fail here.
            try { action(); }
            catch (Exception) { }
        }
    }
}
