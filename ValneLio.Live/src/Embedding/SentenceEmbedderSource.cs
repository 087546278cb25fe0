/*
 * Hands out the shared embedder once the model store reports it installed, and can start the
 * store's install on a background task. Current creates the embedder lazily under the lock and
 * hides it once it has failed. Prepare starts at most one install at a time, and Dispose disposes
 * the embedder and cancels the store.
 */
namespace ValneLio.Live.Embedding;

/// <summary>
/// Injectable, best-effort vector source (spec §3.4, §9.2): the shipped
/// default becomes available only after background installation, and
/// every unavailable/failed/disposed state degrades to no embedder so
/// chunking and grounding fall back to lexical gating.
/// </summary>
public sealed class SentenceEmbedderSource : ISentenceEmbedderSource
{
    private readonly object _gate = new();

    private SentenceModelStore _store;
    private OnnxSentenceEmbedder? _embedder;
    private Task? _ensuring;
    private bool _disposed;

    public SentenceEmbedderSource(SentenceModelStore store)
    {
        _store = store;
    }

    public ISentenceEmbedder? Current
    {
        get
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return null;
                }

                // Created at most once; a failed embedder stays cached, so Current keeps returning
                // null instead of building a new one.
                if (_embedder is null
                    && _store.IsInstalled)
                {
                    _embedder = _store.CreateEmbedder();
                }

                return _embedder is { Failed: false } current ? current : null;
            }
        }
    }

    public void Prepare()
    {
        lock (_gate)
        {
            // A finished install task, successful or not, does not block a new attempt; only one
            // still running does.
            if (_disposed
                || _store.IsInstalled
                || _ensuring is { IsCompleted: false })
            {
                return;
            }

            _ensuring = Task.Run(async () =>
            {
                try
                {
                    // Install errors other than out-of-memory are swallowed, so the task completes
                    // normally and Current stays null until the store reports installed.
                    await _store.EnsureAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                }
            });
        }
    }

    /// <summary>
    /// Background install's completion.
    /// </summary>
    public Task Ensuring
    {
        get
        {
            lock (_gate)
            {
                // A completed task when Prepare has never started an install.
                return _ensuring ?? Task.CompletedTask;
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _embedder?.Dispose();
            _embedder = null;
        }

        // Runs after the lock is released, so cancelling the store does not hold _gate.
        _store.Cancel();
    }
}
