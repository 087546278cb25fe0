using ValneLio.Core.Analysis;
using ValneLio.Core.Auth;
using ValneLio.Live.Answer;
using ValneLio.Live.Presentation;

namespace ValneLio.Live.Relay;

/// <summary>
/// The relay's bearer token: a cached, proactively refreshed copy of the session's access token,
/// so repeated uses never each pay a fetch.
/// </summary>
public sealed class LiveRelayTokenProvider(
    Func<TimeSpan, CancellationToken, Task<string>> fetch, Func<double>? now = null) : ILiveRelayTokenProvider
{
    /// <summary>The validity floor requested from the session when fetching a bearer.</summary>
    public static readonly TimeSpan MinimumValidity = TimeSpan.FromSeconds(240);

    /// <summary>Age after which a cached bearer is still handed out but refreshed in the
    /// background.</summary>
    public static readonly TimeSpan RefreshAfter = TimeSpan.FromSeconds(90);

    /// <summary>Safety margin: a cached bearer is no longer handed out once its age reaches the
    /// validity floor minus this margin.</summary>
    public static readonly TimeSpan ExpiryMargin = TimeSpan.FromSeconds(30);

    private readonly Func<TimeSpan, CancellationToken, Task<string>> _fetch = fetch;
    private readonly Func<double> _now = now ?? PresentationClock.UptimeS;
    private readonly object _gate = new();

    private (string Token, double FetchedAt)? _cached;
    private Task<string>? _inFlight;
    private int _generation;

    public LiveRelayTokenProvider(ISessionTokenProvider authentication, Func<double>? now = null)
        : this((validity, ct) => authentication.ValidAccessTokenAsync(validity, ct), now) { }

    /// <summary>
    /// Cancelling only abandons this caller's wait. The shared fetch runs on without a token, so
    /// other waiters and the cache still get its result.
    /// </summary>
    public async Task<string> BearerTokenAsync(CancellationToken cancellationToken)
    {
        var now = _now();
        (string Token, double FetchedAt)? cached;
        lock (_gate) cached = _cached;
        if (cached is { } entry)
        {
            var age = now - entry.FetchedAt;
            // With the defaults, a copy under 90 s old is served as is. From 90 to 210 s it is
            // served while a refresh runs. From 210 s (240 − 30) the caller waits for a fetch.
            if (age < (MinimumValidity - ExpiryMargin).TotalSeconds)
            {
                if (age >= RefreshAfter.TotalSeconds) StartBackgroundRefresh();
                return entry.Token;
            }
        }
        // No usable copy: wait for a fetch; its failure propagates as Mapped shaped it.
        return await RefreshNowAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task PrefetchAsync()
    {
        var now = _now();
        lock (_gate) if (_cached is { } entry && now - entry.FetchedAt < RefreshAfter.TotalSeconds) return;
        try { await RefreshNowAsync().ConfigureAwait(false); }
        catch (Exception) { /* best effort */ }
    }

    public async Task<string> RefreshedBearerTokenAsync(string rejected, CancellationToken cancellationToken)
    {
        // Bumping the generation stops any running refresh from storing. This path fetches on its
        // own, outside _inFlight.
        Invalidate();
        int gen;
        lock (_gate) gen = _generation;
        // The first fetch is bounded by the normal validity floor, but when it hands back the very
        // token the server already rejected, retry once with the validity bound lifted.
        var token = await Mapped(() => _fetch(MinimumValidity, cancellationToken)).ConfigureAwait(false);
        if (token == rejected) token = await Mapped(() => _fetch(TimeSpan.MaxValue, cancellationToken)).ConfigureAwait(false);
        // Both fetches returned the rejected token, so the session cannot supply a new one.
        if (token == rejected) throw LiveRelayFailures.Exception(LiveRelayFailure.AuthenticationRequired);

        Store(token, gen, _now(), finished: null);
        return token;
    }

    /// <summary>Forgets the cached copy (sign-out): the next use pays a fetch. The generation
    /// counter keeps an already-running refresh from repopulating the cache afterwards.</summary>
    public void Invalidate()
    {
        // Wraparound is harmless because the generation is only compared for equality.
        lock (_gate) { unchecked { _generation++; } _cached = null; _inFlight = null; }
    }

    /// <summary>Age of the cached copy in seconds, or null.</summary>
    public double? CachedAge { get { var now = _now(); lock (_gate) return _cached is { } c ? now - c.FetchedAt : null; } }

    private void StartBackgroundRefresh()
    {
        // Only the check is locked, so two callers may both start a runner. The shared fetch in
        // RefreshNowAsync still makes that a single fetch.
        lock (_gate) if (_inFlight is not null) return;
        // Detached runner: the request path never waits on it, and its outcome is stored or lost by
        // generation, never surfaced as an error.
        _ = Task.Run(async () => { try { await RefreshNowAsync().ConfigureAwait(false); } catch (Exception) { } });
    }

    private async Task<string> RefreshNowAsync()
    {
        int gen;
        Task<string> task;
        lock (_gate)
        {
            gen = _generation;
            // The ??= makes concurrent callers share one fetch. It carries no cancellation token
            // because no single caller owns it.
            task = _inFlight ??= Mapped(() => _fetch(MinimumValidity, CancellationToken.None));
        }

        var started = _now();
        try
        {
            var token = await task.ConfigureAwait(false);
            Store(token, gen, started, task);
            return token;
        }
        catch (Exception)
        {
            // A faulted task left in _inFlight would hand its failure to every later caller, so it
            // is cleared and the next call fetches again. A newer generation or task is left
            // alone.
            lock (_gate) if (_generation == gen && ReferenceEquals(_inFlight, task)) _inFlight = null;
            throw;
        }
    }

    private void Store(string token, int gen, double fetchedAt, Task<string>? finished)
    {
        lock (_gate)
        {
            if (_generation != gen) return; // signed out while fetching: the bearer no longer applies
            _cached = (token, fetchedAt);
            if (finished is not null && ReferenceEquals(_inFlight, finished)) _inFlight = null;
        }
    }

    /// <summary>Maps the session seam's failures onto the relay vocabulary: sign-in failures become
    /// the signed-out code and every other failure the session-refresh code; cancellation and the
    /// analyzing exceptions pass through unconverted.</summary>
    private static async Task<string> Mapped(Func<Task<string>> body)
    {
        // Catch order matters here. Cancellation and already-mapped analyzing exceptions must be
        // rethrown before the catch-all turns them into session_refresh_failed, which From does
        // not recognize.
        try
        {
            return await body().ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (AnswerStreamException) { throw; }
        catch (AuthenticationException e) when (e.Failure
            is AuthFailure.SessionExpired
            or AuthFailure.Unavailable
            or AuthFailure.InvalidResponse
            or AuthFailure.Cancelled) { throw LiveRelayFailures.Exception(LiveRelayFailure.SignedOut); }
        catch (Exception) { throw new AnswerStreamException(StreamErrorKind.Transport, null, null, null, "session_refresh_failed"); }
    }
}
