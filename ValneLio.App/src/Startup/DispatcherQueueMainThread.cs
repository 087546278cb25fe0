/*
 * Adapts a WinUI DispatcherQueue to IMainThread, so callers can post fire-and-forget work or await
 * async work on the queue's thread.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using ValneLio.Core.Platform;

namespace ValneLio.App.Startup;

public sealed class DispatcherQueueMainThread : IMainThread
{
    private readonly DispatcherQueue queue;

    public DispatcherQueueMainThread(DispatcherQueue queue)
    {
        this.queue = queue;
    }

    /// <summary>
    /// Throws when the calling thread has no dispatcher queue, such as a thread-pool thread.
    /// </summary>
    public static DispatcherQueueMainThread ForCurrentThread() =>
        new(DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("Not on a thread with a DispatcherQueue."));

    public bool IsCurrent => queue.HasThreadAccess;

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // The enqueue result is ignored, so a post to a shutting-down queue is dropped silently.
        queue.TryEnqueue(() => action());
    }

    public Task RunAsync(Func<Task> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // On the queue's thread already, the action runs inline and its own task is returned.
        if (queue.HasThreadAccess)
            return action();

        // Continuations run asynchronously so awaiters don't resume inside the dispatcher
        // callback.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var enqueued = queue.TryEnqueue(async () =>
        {
            try
            {
                await action();
                done.TrySetResult();
            }
            catch (OperationCanceledException ex)
            {
                done.TrySetCanceled(ex.CancellationToken);
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
            }
        });
        // A refused enqueue faults the task rather than leaving it pending forever.
        if (!enqueued)
            done.TrySetException(new InvalidOperationException("The UI thread is shutting down."));
        return done.Task;
    }
}
