using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValneLio.Core.Analysis;
using ValneLio.Live.Answer;
using ValneLio.Live.Pipeline;

namespace ValneLio.Live.Relay;

/// <summary>
/// The relay client: answers, capabilities and live sessions over HTTP.
/// Shared machinery (base URL, token provider, metrics sink, keep-warm,
/// body cache, live session id) lives in a family object shared by the
/// primary and its backup clone; each instance owns its connection pool.
/// </summary>
public sealed class LiveRelayClient : IAnswerBackupProviding, IAnswerStreaming, IAnswerPrewarming, ILiveRelay, IDisposable
{
    /// <summary>The relative path joined to the base URL for answer requests.</summary>
    public const string AnswerPath = "v1/live/answer";

    /// <summary>The relative path joined to the base URL for capabilities requests.</summary>
    public const string CapabilitiesPath = "v1/live/capabilities";

    /// <summary>The relative path joined to the base URL for live session start.</summary>
    public const string LiveSessionsPath = "v1/live/sessions";

    /// <summary>The relative path joined to the base URL for live events.</summary>
    public const string LiveEventsPath = "v1/live/events";

    /// <summary>The live session heartbeat path for a session id; live only.</summary>
    public static string LiveSessionHeartbeatPath(string id) => $"v1/live/sessions/{id}/heartbeat";

    /// <summary>The live session end path for a session id; live only.</summary>
    public static string LiveSessionEndPath(string id) => $"v1/live/sessions/{id}/end";

    /// <summary>The default idle-read timeout for a streaming response.</summary>
    public static readonly TimeSpan RequestIdleTimeout = TimeSpan.FromSeconds(60);

    /// <summary>The prewarm and keep-warm probe timeout: a capabilities GET only.</summary>
    public static readonly TimeSpan PrewarmTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The default keep-warm cadence: every minute.</summary>
    public static readonly TimeSpan KeepWarmInterval = TimeSpan.FromSeconds(60);

    /// <summary>The shared machinery behind a primary and its backup clone.</summary>
    private sealed class Family
    {
        private readonly object _gate = new();
        private readonly List<WeakReference<LiveRelayClient>> _members = new();
        private CancellationTokenSource _keepWarm;
        private string _liveSessionId;

        public Family(
            Uri baseUrl,
            ILiveRelayTokenProvider tokens,
            Func<HttpMessageHandler> handlerFactory,
            Action<LiveRelayMetrics> onMetrics,
            TimeSpan idleTimeout)
        {
            BaseUrl = baseUrl;
            Tokens = tokens;
            HandlerFactory = handlerFactory;
            OnMetrics = onMetrics;
            IdleTimeout = idleTimeout;
            Bodies = new RelayBodyCache();
        }

        public Uri BaseUrl { get; }

        public ILiveRelayTokenProvider Tokens { get; }

        public Func<HttpMessageHandler> HandlerFactory { get; }

        public Action<LiveRelayMetrics> OnMetrics { get; }

        public TimeSpan IdleTimeout { get; }

        public RelayBodyCache Bodies { get; }

        public void Register(LiveRelayClient client)
        {
            lock (_gate)
            {
                // Dead entries are pruned on each registration, so clients dropped without
                // disposal leave the family once collected.
                _members.RemoveAll(w => !w.TryGetTarget(out _));
                _members.Add(new WeakReference<LiveRelayClient>(client));
            }
        }

        /// <summary>The live clients of the family — primary and backup clone.</summary>
        public IReadOnlyList<LiveRelayClient> Pools
        {
            get
            {
                lock (_gate)
                {
                    return _members.Select(w => w.TryGetTarget(out var c) ? c : null).OfType<LiveRelayClient>().ToArray();
                }
            }
        }

        /// <summary>Replaces the keep-warm loop of the family with <paramref name="cts"/> (cancelling the one running, if any) — at most one loop exists.</summary>
        public void SetKeepWarm(CancellationTokenSource cts)
        {
            lock (_gate)
            {
                _keepWarm?.Cancel();
                _keepWarm = cts;
            }
        }

        public bool IsKeepingWarm
        {
            get { lock (_gate) return _keepWarm != null; }
        }

        public string LiveSessionId
        {
            get { lock (_gate) return _liveSessionId; }
            set { lock (_gate) _liveSessionId = value; }
        }
    }

    private readonly Family _family;
    private readonly HttpClient _http;

    /// <summary>Descriptive information about the transport.</summary>
    public IReadOnlyDictionary<string, object> ConfigInfo { get; } = new Dictionary<string, object>
    {
        ["transport"] = "relay",
        ["protocol"] = "v1",
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="LiveRelayClient"/> class: the primary client, owning its own connection pool and the family of the pair.
    /// </summary>
    /// <param name="baseUrl">The relay's origin (a path is discarded to see only the origin).</param>
    /// <param name="tokens">The per-device token provider.</param>
    /// <param name="handlerFactory">The handler factory; <see langword="null"/> for the default socket pool.</param>
    /// <param name="onMetrics">The configuration's metrics sink.</param>
    /// <param name="idleTimeout">The idle-read timeout for a stream's read loop; the default when omitted.</param>
    public LiveRelayClient(
        Uri baseUrl,
        ILiveRelayTokenProvider tokens,
        Func<HttpMessageHandler> handlerFactory = null,
        Action<LiveRelayMetrics> onMetrics = null,
        TimeSpan? idleTimeout = null)
    {
        _family = new Family(ValidOrigin(baseUrl), tokens, handlerFactory, onMetrics, idleTimeout ?? RequestIdleTimeout);
        _http = MakeHttp(_family);
        IsPrimary = true;
        _family.Register(this);
    }

    private LiveRelayClient(Family family)
    {
        _family = family;
        _http = MakeHttp(family);
        IsPrimary = false;
        family.Register(this);
    }

    /// <summary>True for the configuration's own client; false for the backup clone.</summary>
    public bool IsPrimary { get; }

    /// <summary>The origin of the base URL as validated by the endpoint policy; null when absent or rejected. Path discarded.</summary>
    private static Uri ValidOrigin(Uri baseUrl)
    {
        if (baseUrl is null)
        {
            return null;
        }

        try
        {
            // Only the scheme, host and port are kept, and the trailing slash matters. Without it,
            // new Uri(baseUrl, "v1/...") would replace the last segment of the origin instead of
            // appending to it. A rejected or missing URL leaves BaseUrl null: requests then fail
            // with LiveUnavailable and warming returns not_configured.
            return EndpointPolicy.Validate(baseUrl.GetLeftPart(UriPartial.Authority) + "/");
        }
        catch (EndpointPolicyException)
        {
            return null;
        }
    }

    private static HttpClient MakeHttp(Family family)
    {
        // Decompression is off to match the identity Accept-Encoding the requests send, and
        // cookies are off so no state rides between requests. A supplied factory replaces all of
        // this, and each call creates a new handler for one client.
        var handler = family.HandlerFactory?.Invoke() ?? new SocketsHttpHandler
        {
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
            MaxConnectionsPerServer = 6,
        };
        // An infinite client timeout keeps long streams from being cut off. The bounds come
        // instead from the idle read timeout and the per-call CancelAfter.
        return new HttpClient(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>Releases the dedicated connection pool.</summary>
    public void Dispose() => _http.Dispose();

    /// <inheritdoc/>
    public override string ToString() =>
        $"LiveRelayClient {{ Primary = {IsPrimary}, Configured = {_family.BaseUrl is not null} }}";

    /// <inheritdoc/>
    public IAnswerStreaming MakeBackupClient()
    {
        var backup = new LiveRelayClient(_family);
        // The clone's pool is warmed in the background, and the result is discarded. Warming is
        // never cancelled, but PrewarmTimeout still bounds the probe.
        _ = Task.Run(() => backup.WarmOwnPoolAsync(CancellationToken.None));
        return backup;
    }

    /// <inheritdoc/>
    public string UsageModelName => "relay";

    /// <inheritdoc/>
    public IAsyncEnumerable<AnswerStreamEvent> StreamAsync(AnswerRequest request, CancellationToken cancellationToken = default)
        => StreamAsync(request, RelayPurposes.Infer(request, null), cancellationToken);

    /// <summary>
    /// Sends a copilot request to the relay and streams the relay's server-sent events, decoded into the pipeline's event vocabulary. One 401 is retried with a refreshed token; other failures map to typed answer-stream errors.
    /// </summary>
    public async IAsyncEnumerable<AnswerStreamEvent> StreamAsync(
        AnswerRequest request,
        RelayPurpose purpose,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var metrics = new LiveRelayMetrics(RelayPurposes.WireName(purpose));
        string serverTiming = null;
        HttpResponseMessage response = null;
        try
        {
            var baseUrl = _family.BaseUrl ?? throw LiveRelayFailures.Exception(LiveRelayFailure.LiveUnavailable);
            // The body is built once and reused on the retry. A new HttpRequestMessage is built
            // for each attempt because a sent message cannot be sent again.
            var body = _family.Bodies.Body(request, purpose, _family.LiveSessionId);
            var token = await _family.Tokens.BearerTokenAsync(cancellationToken).ConfigureAwait(false);
            var clock = Stopwatch.StartNew();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // TtfbMs and Server-Timing describe only the last attempt. FirstEventMs is also
                // measured from the start of that attempt.
                clock.Restart();
                response = await SendAsync(AnswerRequestMessage(baseUrl, body, token), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                metrics.TtfbMs = clock.Elapsed.TotalMilliseconds;
                metrics.Status = (int)response.StatusCode;
                serverTiming = response.Headers.TryGetValues("Server-Timing", out var timings) ? string.Join(", ", timings) : null;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    break;
                }

                var code = await ErrorCodeAsync(response, cancellationToken).ConfigureAwait(false);
                metrics.ErrorCode = code;
                // At most one retry per call, with a refreshed token. A 401 carrying
                // device_evicted is never retried. It falls through to MapError and becomes
                // AuthenticationRequired.
                if (response.StatusCode == HttpStatusCode.Unauthorized && !metrics.AuthRetried && code != "device_evicted")
                {
                    metrics.AuthRetried = true;
                    response.Dispose();
                    // Cleared so the finally block only ever disposes the response of the attempt
                    // still in flight.
                    response = null;
                    token = await _family.Tokens.RefreshedBearerTokenAsync(token, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                throw MapError((int)response.StatusCode, code, response);
            }

            var stream = await ReadBodyAsync(response, cancellationToken).ConfigureAwait(false);
            var events = new SseParser().ReadAsync(new IdleReadStream(stream, _family.IdleTimeout), cancellationToken).GetAsyncEnumerator(cancellationToken);
            try
            {
                var decoder = new RelayStreamDecoder();
                while (await NextAsync(events).ConfigureAwait(false))
                {
                    if (decoder.Decode(events.Current) is { } mapped)
                    {
                        // Only events the decoder maps set this. Frames it drops do not count as
                        // the first event.
                        metrics.FirstEventMs ??= clock.Elapsed.TotalMilliseconds;
                        yield return mapped;
                        // Reading stops at MessageStop even if the server sends more. The finally
                        // blocks then close the enumerator and the response.
                        if (mapped is AnswerStreamEvent.MessageStop)
                        {
                            break;
                        }
                    }
                }
            }
            finally
            {
                await events.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            // Response is null here when the failure came before any send, for example a missing
            // base URL or a failed token fetch.
            response?.Dispose();
            // The one dispatch site: every exit (completion, cancellation,
            // mid-stream break) records the configuration's metrics once,
            // tolerant of absent Server-Timing (nulls).
            if (_family.OnMetrics is { } sink)
            {
                (metrics.ServerAppMs, metrics.ServerUpstreamMs) = LiveServerTiming.Parse(serverTiming);
                sink(metrics);
            }
        }
    }

    // One step of the event stream; unexpected read failures become a
    // transport error.
    private static async Task<bool> NextAsync(IAsyncEnumerator<SseEvent> events)
    {
        // The catch order matters. Cancellation and typed stream errors raised underneath, such as
        // idle_timeout, pass through unchanged. Anything else becomes stream_read_failed.
        try
        {
            return await events.MoveNextAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (AnswerStreamException)
        {
            throw;
        }
        catch (Exception)
        {
            throw new AnswerStreamException(StreamErrorKind.Transport, code: "stream_read_failed");
        }
    }

    // The body stream of a relay response; failures other than
    // cancellation become a transport error.
    private static async Task<Stream> ReadBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            throw new AnswerStreamException(StreamErrorKind.Transport, code: "stream_read_failed");
        }
    }

    // callerToken, when given, is the caller's own token under ct's per-attempt budget: only its
    // cancellation passes through, and the budget running out is a request_timeout.
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption option, CancellationToken ct,
        CancellationToken? callerToken = null)
    {
        try
        {
            return await _http.SendAsync(request, option, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when ((callerToken ?? ct).IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw new AnswerStreamException(StreamErrorKind.Transport, code: "request_timeout");
        }
        catch (Exception)
        {
            throw new AnswerStreamException(StreamErrorKind.Transport, code: "connection_failed");
        }
    }

    /// <inheritdoc/>
    public async Task<PrewarmResult> PrewarmAsync(CancellationToken cancellationToken)
    {
        // A backup clone only warms its own pool: the token is a family
        // fact, the primary's prefetch covers both routes.
        if (!IsPrimary)
        {
            return await WarmOwnPoolAsync(cancellationToken).ConfigureAwait(false);
        }

        // The token is prefetched once for the family. The other pools then warm in the background
        // while only this pool is awaited.
        await _family.Tokens.PrefetchAsync().ConfigureAwait(false);
        // The configured backup's own pool warms independently of the
        // holder.
        foreach (var pool in _family.Pools.Where(p => p != this))
        {
            _ = Task.Run(() => pool.WarmOwnPoolAsync(CancellationToken.None));
        }

        return await WarmOwnPoolAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Warms this instance's connection pool with a capabilities GET.</summary>
    public async Task<PrewarmResult> WarmOwnPoolAsync(CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var baseUrl = _family.BaseUrl;
        if (baseUrl is null)
        {
            return new PrewarmResult(0, null, "not_configured");
        }

        string token = null;
        try
        {
            // If the token fetch fails, the probe is sent without Authorization. Any status, 401
            // included, still counts as a warmed connection.
            token = await _family.Tokens.BearerTokenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // No token: warm the connection anonymously (the cost is a 401).
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            cts.CancelAfter(PrewarmTimeout);
            using var response = await _http.SendAsync(CapabilitiesRequestMessage(baseUrl, token), cts.Token).ConfigureAwait(false);
            // Elapsed includes the token fetch as well as the probe.
            return new PrewarmResult(clock.Elapsed.TotalMilliseconds, (int)response.StatusCode, null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new PrewarmResult(clock.Elapsed.TotalMilliseconds, null, "timeout");
        }
        catch (Exception)
        {
            return new PrewarmResult(clock.Elapsed.TotalMilliseconds, null, "transport");
        }
    }

    /// <summary>Gets the relay's capabilities (<see cref="LiveCapabilitiesJson"/>).</summary>
    public async Task<LiveCapabilities> CapabilitiesAsync(CancellationToken cancellationToken) =>
        LiveCapabilitiesJson.Parse(await SmallRequestAsync(HttpMethod.Get, CapabilitiesPath, Array.Empty<byte>(),
            "capabilities", cancellationToken).ConfigureAwait(false));

    /// <summary>Posts live session start. Returns lowercased canonical UUID.</summary>
    public async Task<string> StartLiveSessionAsync(CancellationToken cancellationToken)
    {
        var bytes = await SmallRequestAsync(HttpMethod.Post, LiveSessionsPath, LiveSessionBody, "session_start", cancellationToken).ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(bytes);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("id", out var id)
                && id.ValueKind == JsonValueKind.String
                && id.GetString() is { } text && IsLiveSessionId(text))
            {
                // Ids are lowercased so that session ids from this client are always in one case.
                return text.ToLowerInvariant();
            }
        }
        catch (JsonException)
        {
            // Invalid live session response.
        }
        // Reached for non-JSON bodies, a missing or non-string id, and ids that are not hyphenated
        // UUIDs.
        throw new AnswerStreamException(StreamErrorKind.Transport, code: "invalid_live_session_response");
    }

    /// <summary>Posts live session heartbeat; best-effort, swallows errors.</summary>
    public async Task HeartbeatLiveSessionAsync(string id, CancellationToken cancellationToken = default)
    {
        // A malformed id sends no request and returns silently, as does any failure below,
        // cancellation included.
        if (!IsLiveSessionId(id))
        {
            return;
        }

        try
        {
            await SmallRequestAsync(HttpMethod.Post, LiveSessionHeartbeatPath(id), LiveSessionBody, "session_heartbeat", cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Best-effort.
        }
    }

    /// <summary>Posts live session end; best-effort, swallows errors.</summary>
    public async Task EndLiveSessionAsync(string id, CancellationToken cancellationToken = default)
    {
        if (!IsLiveSessionId(id))
        {
            return;
        }

        try
        {
            await SmallRequestAsync(HttpMethod.Post, LiveSessionEndPath(id), LiveSessionBody, "session_end", cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Best-effort.
        }
    }

    /// <summary>Opens the merged server-event stream for a live session.</summary>
    public async IAsyncEnumerable<LiveServerEvent> LiveEventsAsync(
        string id,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // This is an async iterator, so these checks and their exceptions run on the first
        // MoveNextAsync, not at the call. They sit outside the try, so they record no metrics.
        var baseUrl = _family.BaseUrl ?? throw LiveRelayFailures.Exception(LiveRelayFailure.LiveUnavailable);
        if (!IsLiveSessionId(id))
        {
            throw LiveRelayFailures.Exception(LiveRelayFailure.LiveUnavailable);
        }

        var metrics = new LiveRelayMetrics("events");
        HttpResponseMessage response = null;
        try
        {
            var token = await _family.Tokens.BearerTokenAsync(cancellationToken).ConfigureAwait(false);
            var clock = Stopwatch.StartNew();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                clock.Restart();
                response = await SendAsync(LiveEventsRequestMessage(baseUrl, id, token), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                metrics.TtfbMs = clock.Elapsed.TotalMilliseconds;
                metrics.Status = (int)response.StatusCode;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    break;
                }

                var code = await ErrorCodeAsync(response, cancellationToken).ConfigureAwait(false);
                metrics.ErrorCode = code;
                if (response.StatusCode == HttpStatusCode.Unauthorized && !metrics.AuthRetried && code != "device_evicted")
                {
                    metrics.AuthRetried = true;
                    response.Dispose();
                    response = null;
                    token = await _family.Tokens.RefreshedBearerTokenAsync(token, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Only a 404 with this exact code becomes LiveSessionNotFoundException. A 404 with
                // any other code goes to MapError as a terminal error.
                if (response.StatusCode == HttpStatusCode.NotFound && code == "live_session_not_found")
                {
                    throw new LiveSessionNotFoundException();
                }
                // On the event stream a pause is not an error. It yields one Maintenance event and
                // ends normally, whereas MapError would turn the same reply into UnderMaintenance.
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable && code == "analysis_paused")
                {
                    yield return new LiveServerEvent.Maintenance(null);
                    yield break;
                }

                throw MapError((int)response.StatusCode, code, response);
            }

            var stream = await ReadBodyAsync(response, cancellationToken).ConfigureAwait(false);
            // Byte-order-mark detection is off, so the stream is always decoded as UTF-8.
            using var reader = new StreamReader(new IdleReadStream(stream, _family.IdleTimeout), Encoding.UTF8, false);
            var events = LiveServerEvents.ReadAsync(reader, cancellationToken).GetAsyncEnumerator(cancellationToken);
            try
            {
                while (await NextEventAsync(events).ConfigureAwait(false))
                {
                    metrics.FirstEventMs ??= clock.Elapsed.TotalMilliseconds;
                    yield return events.Current;
                }
            }
            finally
            {
                await events.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            response?.Dispose();
            _family.OnMetrics?.Invoke(metrics);
        }
    }

    private static async Task<bool> NextEventAsync(IAsyncEnumerator<LiveServerEvent> events)
    {
        try
        {
            return await events.MoveNextAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (AnswerStreamException)
        {
            throw;
        }
        catch (Exception)
        {
            throw new AnswerStreamException(StreamErrorKind.Transport, code: "stream_read_failed");
        }
    }

    /// <summary>The current live session id for the family; primary and backup share it.</summary>
    public string LiveSessionId
    {
        get => _family.LiveSessionId;
        set => _family.LiveSessionId = value;
    }

    /// <summary>Validates a live session id: hyphenated UUID, case-insensitive.</summary>
    public static bool IsLiveSessionId(string id) => Guid.TryParseExact(id, "D", out _);

    // A small POST or GET: the body bytes on success, and one 401 retry
    // with a refreshed token.
    private async Task<byte[]> SmallRequestAsync(
        HttpMethod method,
        string path,
        byte[] body,
        string purpose,
        CancellationToken cancellationToken)
    {
        var metrics = new LiveRelayMetrics(purpose);
        var clock = Stopwatch.StartNew();
        try
        {
            return await SmallRequestAsync(method, path, body, metrics, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // ??= records the elapsed time even when no response ever arrived, for example when
            // the token fetch or the base URL check threw.
            metrics.TtfbMs ??= clock.Elapsed.TotalMilliseconds;
            _family.OnMetrics?.Invoke(metrics);
        }
    }

    private async Task<byte[]> SmallRequestAsync(
        HttpMethod method,
        string path,
        byte[] body,
        LiveRelayMetrics metrics,
        CancellationToken cancellationToken)
    {
        var baseUrl = _family.BaseUrl ?? throw LiveRelayFailures.Exception(LiveRelayFailure.LiveUnavailable);
        var token = await _family.Tokens.BearerTokenAsync(cancellationToken).ConfigureAwait(false);
        var retried = false;
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // Each attempt, retry included, gets its own 10-second budget. The token refresh
            // between attempts uses only the caller's token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(PrewarmTimeout);
            // A GET always builds the capabilities request, and path is used only for POST.
            var request = method == HttpMethod.Get
                ? CapabilitiesRequestMessage(baseUrl, token)
                : LiveSessionRequestMessage(baseUrl, path, token, body);
            clock.Restart();
            // ResponseContentRead buffers the whole body within the attempt's budget. The `using`
            // disposes each attempt's response when the loop continues.
            using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token, cancellationToken).ConfigureAwait(false);
            metrics.TtfbMs = clock.Elapsed.TotalMilliseconds;
            metrics.Status = (int)response.StatusCode;

            // Any 2xx counts as success here, while the streaming calls accept only 200.
            if ((int)response.StatusCode is >= 200 and <= 299)
            {
                return await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            }

            var code = await ErrorCodeAsync(response, cts.Token).ConfigureAwait(false);
            metrics.ErrorCode = code;
            if (response.StatusCode == HttpStatusCode.Unauthorized && !retried && code != "device_evicted")
            {
                retried = true;
                metrics.AuthRetried = true;
                token = await _family.Tokens.RefreshedBearerTokenAsync(token, cancellationToken).ConfigureAwait(false);
                continue;
            }

            throw MapError((int)response.StatusCode, code, response);
        }
    }

    /// <summary>Starts the keep-warm loop: every interval, the shared token is prefetched and every pool probes its capabilities GET. Replaces any running loop — at most one per family. Cancel via <see cref="StopKeepWarm"/>.</summary>
    public void StartKeepWarm(TimeSpan? interval = null)
    {
        var every = interval ?? KeepWarmInterval;
        // Intervals below 10 ms are raised to 10 ms, so TimeSpan.Zero or a negative interval
        // becomes a 10 ms cadence instead of a tight spin.
        if (every < TimeSpan.FromMilliseconds(10))
        {
            every = TimeSpan.FromMilliseconds(10);
        }

        var ownCts = new CancellationTokenSource();
        var weak = new WeakReference<Family>(_family);
        var token = ownCts.Token;
        // The running loop, if any, is cancelled before this one starts.
        _family.SetKeepWarm(ownCts);
        // The loop captures only the weak family reference, the token and the interval, never
        // this. The first tick runs at once, before any delay.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                if (!await KeepWarmTickAsync(weak).ConfigureAwait(false))
                {
                    return;
                }

                try
                {
                    await Task.Delay(every, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        });
    }

    // One keep-warm tick, in a static scope holding only a weak handle:
    // the loop never keeps the configuration alive.
    private static async Task<bool> KeepWarmTickAsync(WeakReference<Family> weak)
    {
        if (!weak.TryGetTarget(out var family))
        {
            return false;
        }

        // Pools returns a snapshot array, so clients collected during the tick cannot change the
        // list while it is warmed.
        var pools = family.Pools;
        if (pools.Count == 0)
        {
            // No live client holds the family — the configuration was
            // released (e.g. a new session built a fresh one): retire.
            return false;
        }

        // The token is fetched once for the whole family before every pool probes, so the probes
        // do not each ask for a token.
        await family.Tokens.PrefetchAsync().ConfigureAwait(false);
        await Task.WhenAll(pools.Select(p => p.WarmOwnPoolAsync(CancellationToken.None))).ConfigureAwait(false);
        return true;
    }

    /// <summary>True while any keep-warm loop of the family runs.</summary>
    public bool IsKeepingWarm => _family.IsKeepingWarm;

    /// <summary>The number of cached request bodies.</summary>
    public int CachedBodyCount => _family.Bodies.Count;

    /// <summary>Cancels the keep-warm loop, zeroizes the request-body cache, and clears the active live session id. The connection pool stays alive: stop is not release.</summary>
    public void StopKeepWarm()
    {
        _family.SetKeepWarm(null);
        Wipe();
    }

    /// <summary>Cancels only the keep-warm poll during session end; does not wipe bodies or session id.</summary>
    public void StopKeepWarmLoop() => _family.SetKeepWarm(null);

    /// <summary>Cancels the poll, wipes bodies and id, then on a background task best-effort ends the session and invalidates the token provider. Returns that task for await or exception observation.</summary>
    public Task StopKeepWarmAsync(string endingLiveSession)
    {
        // The body cache and session id are cleared before this returns. The token is invalidated
        // only after the end request, so that request can still authenticate. The id is passed in
        // because the stored one is already gone. EndLiveSessionAsync swallows its errors, so
        // Invalidate always runs.
        _family.SetKeepWarm(null);
        _family.Bodies.Wipe();
        _family.LiveSessionId = null;
        var tokens = _family.Tokens;
        return Task.Run(async () =>
        {
            await EndLiveSessionAsync(endingLiveSession).ConfigureAwait(false);
            tokens.Invalidate();
        });
    }

    /// <summary>Zeroizes the configuration's held material: the request bodies, the live session id and the device token.</summary>
    public void Wipe()
    {
        _family.Bodies.Wipe();
        _family.LiveSessionId = null;
        // Unlike StopKeepWarmAsync, the token is invalidated at once, so a live-session end sent
        // afterwards goes out with a fetched token, not the one just invalidated.
        _family.Tokens.Invalidate();
    }

    // --- Request construction: the reviewed header contract -------------------

    private static HttpRequestMessage AnswerRequestMessage(Uri baseUrl, byte[] body, string token) => new(HttpMethod.Post, new Uri(baseUrl, AnswerPath))
    {
        Version = HttpVersion.Version20,
        VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        Content = new ByteArrayContent(body)
        {
            Headers = { ContentType = new MediaTypeHeaderValue("application/json") },
        },
        Headers =
        {
            Accept = { new MediaTypeWithQualityHeaderValue("text/event-stream") },
            AcceptEncoding = { new StringWithQualityHeaderValue("identity") },
            Authorization = new AuthenticationHeaderValue("Bearer", token),
            CacheControl = new CacheControlHeaderValue { NoCache = true },
        },
    };

    /// <summary>Constructs the public live events request: GET, query parameter only, no content or content type, bearer auth, SSE accept, identity-only accept-encoding, no-cache cache control.</summary>
    public static HttpRequestMessage LiveEventsRequestMessage(Uri baseUrl, string id, string token) => new(HttpMethod.Get, new Uri(baseUrl, "v1/live/events?live_session_id=" + Uri.EscapeDataString(id)))
    {
        Version = HttpVersion.Version20,
        VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        Headers =
        {
            Accept = { new MediaTypeWithQualityHeaderValue("text/event-stream") },
            AcceptEncoding = { new StringWithQualityHeaderValue("identity") },
            Authorization = new AuthenticationHeaderValue("Bearer", token),
            CacheControl = new CacheControlHeaderValue { NoCache = true },
        },
    };

    private static HttpRequestMessage CapabilitiesRequestMessage(Uri baseUrl, string token)
    {
        var message = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUrl, CapabilitiesPath))
        {
            Version = HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (token is not null)
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        message.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        return message;
    }

    private static HttpRequestMessage LiveSessionRequestMessage(Uri baseUrl, string path, string token, byte[] body) => new(HttpMethod.Post, new Uri(baseUrl, path))
    {
        Version = HttpVersion.Version20,
        VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        Content = new ByteArrayContent(body)
        {
            Headers = { ContentType = new MediaTypeHeaderValue("application/json") },
        },
        Headers =
        {
            Accept = { new MediaTypeWithQualityHeaderValue("application/json") },
            Authorization = new AuthenticationHeaderValue("Bearer", token),
            CacheControl = new CacheControlHeaderValue { NoCache = true },
        },
    };

    // --- Dispatch failures -> typed answer-stream errors ----------------------

    /// <summary>Maps a relay error envelope to a typed answer-stream error. Capacity codes win over status.</summary>
    public static AnswerStreamException MapError(int status, string code, HttpResponseMessage response = null)
    {
        // Capacity codes are checked before status, so a 429 or 503 carrying them becomes
        // DailyLimitReached rather than a retryable error.
        if (code is "daily_limit_reached" or "daily_capacity_reached")
        {
            return LiveRelayFailures.Exception(LiveRelayFailure.DailyLimitReached);
        }
        if (status == 503 && code == "live_unavailable")
        {
            return LiveRelayFailures.Exception(LiveRelayFailure.LiveUnavailable);
        }
        if (status == 503 && code == "analysis_paused")
        {
            return LiveRelayFailures.Exception(LiveRelayFailure.UnderMaintenance);
        }
        if (status == 401)
        {
            return LiveRelayFailures.Exception(LiveRelayFailure.AuthenticationRequired);
        }
        // This is the only branch that reads retry headers. All other statuses, and codes that
        // fail validation (null here), become terminal errors.
        if (status is 429 or 503)
        {
            return new AnswerStreamException(StreamErrorKind.Retryable, status, RetryAfterSeconds(response), null, code);
        }

        return new AnswerStreamException(StreamErrorKind.Terminal, status, null, null, code);
    }

    /// <summary>The relay's advisory delay: numeric milliseconds first, then numeric seconds; no clamping, null when neither converts.</summary>
    public static double? RetryAfterSeconds(HttpResponseMessage response)
    {
        if (response is null)
        {
            return null;
        }

        if (ParsePositiveDouble(FirstHeader(response, "retry-after-ms")) is { } ms)
        {
            // For example, "retry-after-ms: 1500" gives 1.5. The millisecond header wins over
            // retry-after. An HTTP-date retry-after does not parse and gives null. "0" passes and
            // gives 0.
            return ms / 1000;
        }

        return ParsePositiveDouble(FirstHeader(response, "retry-after"));
    }

    /// <summary>An invariant-culture number, finite and nonnegative; null otherwise.</summary>
    internal static double? ParsePositiveDouble(string s) =>
        double.TryParse(s?.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
        && double.IsFinite(value) && value >= 0
            ? value
            : null;

    private static string FirstHeader(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    // The envelope's machine code when present — a 4 KiB accumulating
    // read is the limit; anything unparseable or absent yields null.
    private static async Task<string> ErrorCodeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var buffer = new byte[ErrorBodyLimit];
            var total = 0;
            // A single read may return fewer bytes than asked, so reads accumulate until 4096
            // bytes or end of body. A longer envelope is cut at 4096 bytes, and the parse then
            // usually yields null.
            while (total < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                total += read;
            }

            return ErrorCode(Encoding.UTF8.GetString(buffer, 0, total));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The limit of bytes read from an error body.</summary>
    public const int ErrorBodyLimit = 4096;

    /// <summary>The error code: the envelope's machine code when present and valid.</summary>
    public static string ErrorCode(string body)
    {
        var code = ApiErrorEnvelope.TryParse(body)?.Code;
        // A code that IsCode rejects is dropped, so callers treat it exactly like an absent code.
        return code is not null && AnswerStreamException.IsCode(code) ? code : null;
    }

    /// <summary>
    /// One shared array backs every session request's content, so it must not be mutated.
    /// </summary>
    private static readonly byte[] LiveSessionBody = "{\"v\":1}"u8.ToArray();

    // A read stream whose every read is bounded by the configured idle
    // timeout. Only the ReadAsync overloads proxy: the stream adapters
    // used here route their reads through them.
    private sealed class IdleReadStream : Stream
    {
        private readonly Stream _inner;
        private readonly TimeSpan _idle;

        public IdleReadStream(Stream inner, TimeSpan idle)
        {
            _inner = inner;
            _idle = idle;
        }

        /// <summary>
        /// Each read gets a fresh idle budget, so the timeout limits the gap between chunks, not
        /// the length of the stream. With the default of 60 seconds, a ten-minute answer keeps
        /// going as long as no single read waits longer than 60 seconds.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_idle);
            try
            {
                return await _inner.ReadAsync(buffer, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // Only the idle timer ends up here. The filter lets the caller's own cancellation
                // pass through as OperationCanceledException, so a cancelled session is never
                // reported as idle_timeout.
                throw new AnswerStreamException(StreamErrorKind.Transport, code: "idle_timeout");
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The inner stream is the response body, so disposing this adapter closes it.
                _inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
