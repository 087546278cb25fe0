namespace ValneLio.Core.Auth;

/// <summary>Loads the provider directory off the calling thread, once, and publishes every change —
/// including the periodic refresh's, which the window sees only through
/// <see cref="StateChanged"/>.</summary>
public sealed class ProviderDirectory
{
    private readonly IAuthApi _api;
    private readonly object _gate = new();
    private ProviderDirectoryState _state = new ProviderDirectoryState.Loading();
    private Task? _running;
    private CancellationTokenSource? _runningCts;

    public ProviderDirectory(IAuthApi api)
    {
        _api = api;
    }

    public ProviderDirectoryState State
    {
        get { lock (_gate) return _state; }
    }

    public event Action? StateChanged;

    public bool IsLoading
    {
        get { lock (_gate) return _running is not null; }
    }

    /// <summary>Loads once (or again when <paramref name="force"/>). Never throws: on failure the
    /// state becomes <see cref="ProviderDirectoryState.Unavailable"/>.</summary>
    public Task LoadAsync(bool force = false)
    {
        CancellationTokenSource cts;
        Task task;
        bool stripDiscarded;

        lock (_gate)
        {
            // Loaded and NoneEnabled are final unless forced. Unavailable falls through, so a
            // failed load is retried by the next call.
            if (!force && _state is ProviderDirectoryState.Loaded or ProviderDirectoryState.NoneEnabled)
            {
                return Task.CompletedTask;
            }

            // Concurrent non-forced callers share the run already in flight.
            if (!force && _running is { } running)
            {
                return running;
            }

            // A forced load cancels the previous run. When that run finishes it no longer owns
            // _runningCts, so its result is dropped.
            _runningCts?.Cancel();
            _runningCts = cts = new CancellationTokenSource();
            // Only report the switch to Loading when something else was showing. Already Loading
            // means nothing visible changed.
            stripDiscarded = _state is not ProviderDirectoryState.Loading;
            _state = new ProviderDirectoryState.Loading();
            task = _running = RunAsync(cts);
        }

        if (stripDiscarded)
        {
            // Raised after leaving the lock, so handlers never run while _gate is held.
            StateChanged?.Invoke();
        }

        return task;
    }

    private async Task RunAsync(CancellationTokenSource cts)
    {
        await Task.Yield();

        ProviderDirectoryState? next;
        try
        {
            next = await ReadAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation only comes from a superseding load, which publishes its own result.
            next = null;
        }
        catch (Exception)
        {
            next = new ProviderDirectoryState.Unavailable();
        }

        var publish = false;
        lock (_gate)
        {
            // Only the newest run may clear _running or set the state.
            if (ReferenceEquals(_runningCts, cts))
            {
                _running = null;
                _runningCts = null;
                if (next is not null && !_state.Equals(next))
                {
                    _state = next;
                    publish = true;
                }
            }
        }

        cts.Dispose();
        if (publish)
        {
            StateChanged?.Invoke();
        }
    }

    private async Task<ProviderDirectoryState> ReadAsync(CancellationToken ct)
    {
        try
        {
            var response = await _api.ProvidersAsync(ct).ConfigureAwait(false);
            return response.Providers.Count > 0
                ? new ProviderDirectoryState.Loaded(response.Providers.ToArray(), response.SignupMode)
                : new ProviderDirectoryState.NoneEnabled();
        }
        catch (Exception e) when (e is AuthApiException or AuthUnavailableException or AuthInvalidResponseException)
        {
            // Known API failures become Unavailable. Other exceptions propagate: RunAsync turns
            // them into Unavailable, while RefreshAsync passes them to its caller.
            return new ProviderDirectoryState.Unavailable();
        }
    }

    /// <summary>Re-reads the directory in place over whatever strip is showing — the periodic
    /// refresh, which must not wipe the strip to Loading. A change is reported through
    /// <see cref="StateChanged"/>; a failed read shows the directory as unavailable.</summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        var next = await ReadAsync(ct).ConfigureAwait(false);

        lock (_gate)
        {
            // A refresh ignores _running. If it lands during a load, the load's later result
            // replaces it.
            if (_state.Equals(next))
            {
                return;
            }

            _state = next;
        }

        StateChanged?.Invoke();
    }
}
