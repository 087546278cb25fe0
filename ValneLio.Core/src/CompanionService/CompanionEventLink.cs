namespace ValneLio.Core.CompanionService;

using ValneLio.Core.Platform;

/// <summary>
/// Keeps the desktop's authenticated WebSocket link to the paired phone standing while the host
/// wants it.
///
/// Auth is the companion token sent as the first frame. After a bad-token close the next attempt
/// mints a fresh one through the injected token source. The backoff comes from
/// <see cref="CompanionEventLinkPolicy.Delay"/>.
///
/// Socket creation, delay and jitter are injected so reconnect tests run on a fake clock with no
/// real sleeping; the run loop marshals nothing — the host handles events on its own thread.
/// </summary>
public sealed class CompanionEventLink
{
    private readonly Uri _uri;
    private readonly CompanionTokenSource _token;
    private readonly Func<ICompanionSocket> _makeSocket;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<double> _jitter;
    private readonly ILogSink? _log;

    /// <summary>
    /// Fires once each time the phone authenticates the link.
    /// </summary>
    public event Action? Connected;

    /// <summary>
    /// Fires when the phone reports, on an authenticated link, that its companion changed.
    /// </summary>
    public event Action? CompanionChanged;

    /// <summary>
    /// Fires when the phone closes the link as revoked; the link halts.
    /// </summary>
    public event Action? Revoked;

    /// <summary>Whether the link is currently authenticated and connected.</summary>
    public bool IsUp { get; private set; }

    /// <summary>
    /// True once the phone closed with a terminal code and the link stopped for good. The host
    /// clears this via <see cref="SetWanted"/> toggling off and back on.
    /// </summary>
    public bool IsHalted { get; private set; }

    /// <summary>
    /// True while the host wants the link running. Toggling it on starts the loop, off stops it,
    /// so the host can call it idempotently without tracking state itself.
    /// </summary>
    public bool IsWanted { get; private set; }

    /// <summary>The run loop's task — a test hook (the shipped host only toggles and disposes).</summary>
    internal Task RunTask { get; private set; }

    private CancellationTokenSource? _run;
    private ICompanionSocket? _socket;

    /// <param name="baseUrl">The pinned phone's own base URL; the WebSocket URI is derived from it.</param>
    /// <param name="token">Mints a companion token for each (re)connect.</param>
    public CompanionEventLink(
        Uri baseUrl,
        CompanionTokenSource token,
        Func<ICompanionSocket>? makeSocket = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<double>? jitter = null,
        ILogSink? log = null)
    {
        // A null base URL leaves _uri null, so Start never launches a loop and the link stays
        // inert instead of throwing.
        _uri = baseUrl is null ? null! : CompanionEventLinkPolicy.WebSocketUri(baseUrl);
        _token = token;
        _makeSocket = makeSocket ?? (() => new ClientCompanionSocket());
        _delay = delay ?? Task.Delay;
        // The default multiplier is uniform in [0.8, 1.2); for example, a draw of 0.5 gives 0.8 +
        // 0.5 × 0.4 = 1.0.
        _jitter = jitter ?? (() => 0.8 + Random.Shared.NextDouble() * (1.2 - 0.8));
        _log = log;
    }

    /// <summary>
    /// Declares whether the link should exist. Turning it on starts the run loop (reconnecting
    /// with backoff); turning it off stops the loop, closes any open socket, and clears
    /// <see cref="IsUp"/> and <see cref="IsHalted"/>. Idempotent in both directions.
    /// </summary>
    public void SetWanted(bool wanted)
    {
        if (wanted == IsWanted) return;
        IsWanted = wanted;

        if (wanted)
        {
            Start();
        }
        else
        {
            Stop();
            // Halt is cleared only on the way off, so an off-then-on toggle is the only way out of
            // a terminal close.
            IsHalted = false;
            Log(LogLevel.Notice, "Companion event link stopped; not wanted");
        }
    }

    /// <summary>
    /// Restarts the link if it is wanted but has silently dropped.
    /// Idempotent: an up/halted/unwanted link is left alone.
    /// </summary>
    public void ReconnectIfDropped()
    {
        if (!IsWanted || IsHalted || IsUp) return;
        // Stop empties the _run slot first, because Start refuses while a loop still owns it.
        Stop();
        Start();
    }

    private void Start()
    {
        // A non-null _run means a loop currently owns the link.
        if (_run is not null || IsHalted || _uri is null) return; // already running, halted, or no URI
        var cts = new CancellationTokenSource();
        _run = cts;
        RunTask = RunAsync(cts);
    }

    private void Stop()
    {
        // The old loop sees cancellation and returns without touching _run, which a later Start
        // may already have refilled.
        _run?.Cancel();
        _run = null;
        _socket?.Abort();
        _socket = null;
        IsUp = false;
    }

    private async Task RunAsync(CancellationTokenSource run)
    {
        var ct = run.Token;
        var attempt = 0;
        var forceRefresh = false;
        var refreshesInARow = 0;
        while (!ct.IsCancellationRequested && IsWanted && !IsHalted)
        {
            var (end, authenticated, mintFailed) = await ConnectOnceAsync(forceRefresh, ct);
            // A cancelled lap returns without ClearRun, since whoever cancelled it already emptied
            // or replaced the slot.
            if (ct.IsCancellationRequested) return;
            // A forced refresh applies only to the lap right after a bad-token close.
            forceRefresh = false;

            if (authenticated)
            {
                attempt = 0;
                refreshesInARow = 0;
            }

            // A failed mint has no close code, so it is classed as Dropped and retried on backoff.
            var classification = mintFailed
                ? CompanionEventLinkEnd.Dropped
                : CompanionEventLinkPolicy.FromCloseCode(end);
            Log(LogLevel.Notice,
                $"Companion event link closed; end={classification} authenticated={(authenticated ? "true" : "false")}");
            switch (classification)
            {
                case CompanionEventLinkEnd.Revoked:
                    IsHalted = true;
                    ClearRun(run);
                    Revoked?.Invoke();
                    return;

                case CompanionEventLinkEnd.Replaced:
                    // Replaced halts like Revoked but raises no event.
                    IsHalted = true;
                    ClearRun(run);
                    return;

                case CompanionEventLinkEnd.BadToken:
                    forceRefresh = true;
                    // The first bad-token close retries at once with a fresh token and skips the
                    // backoff. A second one in a row, with no authenticated lap between, falls
                    // through to backoff, still with forceRefresh set.
                    if (++refreshesInARow == 1) continue;
                    break;

                default:
                    // Any other end resets the streak, so a later bad token again gets its
                    // immediate retry.
                    refreshesInARow = 0;
                    break;
            }

            // Any other end reconnects on backoff — only while the host still wants it. The run
            // re-checks IsWanted at the top of the loop, so an unpair during the delay tears the
            // link down instead of reconnecting.
            attempt++;
            try
            {
                await _delay(CompanionEventLinkPolicy.Delay(attempt, classification, _jitter()), ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait ends the loop, with the slot left to its canceller.
                return;
            }
        }
        // The loop reaches here when unwanted or halted, so it frees its own slot for a fresh
        // start.
        ClearRun(run);
    }

    /// <summary>Clears the run loop's own slot so a later SetWanted(true) can start a fresh one.</summary>
    private void ClearRun(CancellationTokenSource run)
    {
        // The reference check stops an old loop that finishes late from wiping a newer loop's
        // slot.
        if (ReferenceEquals(_run, run)) _run = null;
    }

    /// <summary>
    /// One handshake-and-listen lap: mint a token, dial, send the auth frame as the FIRST
    /// frame, then receive until close. Returns the close code, whether the phone
    /// authenticated this lap, and whether minting the token failed.
    /// </summary>
    private async Task<(int? end, bool authenticated, bool mintFailed)> ConnectOnceAsync(
        bool forceRefresh, CancellationToken ct)
    {
        string companionToken;
        try
        {
            companionToken = await _token(forceRefresh, ct);
        }
        catch (Exception)
        {
            return (null, false, true); // mint/refresh failed — treated as a transient drop, retried on backoff
        }

        if (ct.IsCancellationRequested || _uri is null) return (null, false, false);

        var socket = _makeSocket();
        // The socket is published so that Stop can abort it while a receive is pending.
        _socket = socket;
        var authenticated = false;
        try
        {
            await socket.ConnectAsync(_uri, ct);

            // The FIRST frame must be the auth handshake, before anything else.
            await socket.SendTextAsync(CompanionSocketMessages.AuthFrame(companionToken), ct);

            while (!ct.IsCancellationRequested)
            {
                var raw = await socket.ReceiveTextAsync(ct);
                if (raw is null) break;
                switch (CompanionSocketMessages.Parse(raw))
                {
                    case CompanionSocketMessage.AuthOk:
                        // A repeated AuthOk is ignored, so Connected fires at most once per lap.
                        if (authenticated || ct.IsCancellationRequested) break;
                        authenticated = true;
                        IsUp = true;
                        Log(LogLevel.Notice, "Companion event link connected");
                        Connected?.Invoke();
                        break;

                    case CompanionSocketMessage.CompanionChanged:
                        // A CompanionChanged that arrives before AuthOk is dropped.
                        if (authenticated && !ct.IsCancellationRequested) CompanionChanged?.Invoke();
                        break;
                }
            }
        }
        catch (Exception)
        {
            // A transport failure (refused/reset/DNS) just ends this lap; it is NEVER rethrown.
        }
        finally
        {
            // State is cleared only if this lap still owns _socket; after a Stop, a newer lap may
            // hold it.
            if (ReferenceEquals(_socket, socket))
            {
                _socket = null;
                IsUp = false;
            }
        }

        var end = socket.CloseCode;
        socket.Dispose();
        // A close code of 0 is reported as null, meaning no code was received.
        return (end == 0 ? null : end, authenticated, false);
    }

    private void Log(LogLevel level, string message) =>
        _log?.Log(LogCategory.Network, level, message);
}
