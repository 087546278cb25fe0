/*
 * Wraps the analysis service's HTTP API and turns every outcome into either a parsed result or a
 * ValneLioException. Health, usage and entitlement calls go through SendShortAsync, which buffers
 * the whole response under a 5-second cap. The two analyze calls instead stream the response and
 * bound each wait with the idle window. All paths send non-2xx bodies through ThrowIfFailed and
 * turn parse exceptions into InvalidResponse. Transport failures become ServiceUnavailable, while
 * cancellation by the caller passes through unchanged. The one HttpClient in _http is shared by
 * every call, so nothing here is per-request state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Diagnostics;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Analysis;

/// <summary>
/// Wire/auth: analysis calls carry the Account access token as a Bearer header. Every non-2xx response is parsed
/// as the shared error envelope and mapped by code; a non-2xx without an envelope is an invalid server response
/// (401 excepted).
///
/// Bounds/classification: a post-headers idle window via <see cref="IdleTimeoutStream" />. Malformed 2xx bodies
/// are invalid-server-response cases.
/// </summary>
public sealed class AnalysisClient : IAnalysisService
{
    /// <summary>
    /// Applies both to waiting for response headers and, through IdleTimeoutStream, to gaps while
    /// reading the body; it is used only when the constructor gets no idleTimeout.
    /// </summary>
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromSeconds(200);
    /// <summary>
    /// Caps the whole of a SendShortAsync call, covering headers and the fully buffered body
    /// together.
    /// </summary>
    public static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(5);

    private readonly HttpClient _http;
    private readonly TimeSpan _idle;
    internal IClock Clock { get; }

    public AnalysisClient(Uri baseUrl, HttpMessageHandler? handler = null, IClock? clock = null, TimeSpan? idleTimeout = null)
    {
        Clock = clock;
        _idle = idleTimeout ?? DefaultIdleTimeout;
        // With an injected handler, disposeHandler false leaves the handler owned by the caller.
        // The infinite Timeout makes the per-call linked token sources the only time bounds.
        _http = handler is not null
            ? new HttpClient(handler, disposeHandler: false) { BaseAddress = baseUrl, Timeout = Timeout.InfiniteTimeSpan }
            : ValneLioHttp.Create(baseUrl, null);
    }

    public async Task<HealthResponse> HealthAsync(CancellationToken ct)
    {
        // The health probe sends no Authorization header; any non-2xx status is mapped before the
        // body is parsed.
        var (status, _, body) = await SendShortAsync(new HttpRequestMessage(HttpMethod.Get, "healthz"), ct).ConfigureAwait(false);
        ThrowIfFailed(status, body);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Optional flags are read leniently: if the property is missing or is not a JSON
            // boolean (for example "yes"), the value is null rather than a parse failure.
            bool? ready = root.TryGetProperty("leetcode_ready", out var g)
                && g.ValueKind is JsonValueKind.True or JsonValueKind.False ? g.GetBoolean() : null;
            bool? maintenance = root.TryGetProperty("analysis_paused", out var p)
                && p.ValueKind is JsonValueKind.True or JsonValueKind.False ? p.GetBoolean() : null;
            string? message = root.TryGetProperty("maintenance_message", out var m) && m.ValueKind == JsonValueKind.String
                ? AnalysisPausedMessage.Clean(m.GetString()) : null;
            // A timestamp without an offset is read as UTC and any given offset is converted to
            // UTC; a string that does not parse gives null instead of failing.
            DateTimeOffset? plannedDowntimeUtc =
                root.TryGetProperty("maintenance_scheduled_at", out var s)
                && s.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(
                    s.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var scheduled)
                    ? scheduled
                    : null;
            // A missing status or version throws KeyNotFoundException, a non-string one
            // InvalidOperationException, and a JSON null FormatException. IsParseFailure matches
            // all three, so each becomes InvalidResponse.
            return new HealthResponse(RequiredString(root, "status"), RequiredString(root, "version"),
                ready, maintenance, message, plannedDowntimeUtc);
        }
        catch (Exception ex) when (IsParseFailure(ex)) { throw Invalid(); }
    }

    public async Task<DailyUsage> UsageTodayAsync(string accessToken, CancellationToken ct)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "v1/usage/today");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var (status, _, body) = await SendShortAsync(request, ct).ConfigureAwait(false);
        ThrowIfFailed(status, body);
        // Only the exception types in IsParseFailure become InvalidResponse; anything else thrown
        // by DailyUsage.Parse propagates unchanged.
        try { return DailyUsage.Parse(body); } catch (Exception ex) when (IsParseFailure(ex)) { throw Invalid(); }
    }

    /// <summary>
    /// Reads the account entitlement (GET /v1/entitlements) with a short bounded timeout.
    /// </summary>
    public async Task<AccessEntitlement> EntitlementAsync(string accessToken, CancellationToken ct)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "v1/entitlements");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var (status, _, body) = await SendShortAsync(request, ct).ConfigureAwait(false);
        ThrowIfFailed(status, body);
        try { return AccessEntitlement.Parse(body); } catch (Exception ex) when (IsParseFailure(ex)) { throw Invalid(); }
    }

    /// <summary>
    /// Streams the analysis answer to the observer and returns the final result frame. Errors
    /// follow the same mapping as the other calls, except that an idle wait before headers throws
    /// IdleTimeoutStream.Timeout().
    /// </summary>
    public async Task<AnalysisOutcome> AnalyzeAsync(AnalyzeRequest request, string accessToken, IAnalysisStreamObserver? observer, CancellationToken ct)
    {
        string body = request.ToJson();
        using var http = new HttpRequestMessage(HttpMethod.Post, "v1/analyze");
        http.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        http.Content = new StringContent(body, Encoding.UTF8);
        http.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        try
        {
            // The linked source bounds only the wait for headers; the body below is read with the
            // caller's ct and the idle wrapper, not with this token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_idle);
            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(http, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                throw IdleTimeoutStream.Timeout();
            }

            using (response)
            {
                var status = (int)response.StatusCode;
                if (status >= 200 && status <= 299)
                {
                    // Only 2xx responses are treated as a stream; the wrapper limits each gap
                    // between reads to _idle rather than limiting the total duration.
                    await using var rawBody = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    await using var idle = new IdleTimeoutStream(rawBody, _idle);
                    // Without an observer the stream is still read to its result frame.
                    var result = await AnalysisStream.ConsumeAsync(idle, observer ?? NoObserver.Instance, ct).ConfigureAwait(false);
                    return new AnalysisOutcome(result);
                }

                // An error body is read in full under ct only, without the idle wrapper.
                string rawError = await ReadAllAsync(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
                // ThrowIfFailed throws for every non-2xx status, so the following throw is not
                // reached for these statuses; it ends the code path.
                ThrowIfFailed(status, rawError);
                throw Invalid();
            }
        }
        catch (ValneLioException) { throw; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or SocketException)
        {
            // Transport failures become ServiceUnavailable. Typed ValneLioExceptions and caller
            // cancellation have already passed through unchanged above.
            throw new ValneLioException(new ValneLioError.ServiceUnavailable());
        }
        finally { http.Dispose(); }
    }

    /// <summary>
    /// Companion single-snapshot analyze (POST /v1/analyze with the companion fields, same Bearer auth and idle
    /// window). The whole body is read and parsed by CompanionAnalyzeResponse.Parse; a body that does not parse is
    /// an invalid server response.
    /// </summary>
    public async Task<CompanionAnalyzeResponse> AnalyzeForCompanionAsync(AnalyzeRequest request, CompanionAnalyzeFields companion, string accessToken, CancellationToken ct)
    {
        string body = request.ToCompanionJson(companion);
        using var http = new HttpRequestMessage(HttpMethod.Post, "v1/analyze");
        http.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        http.Content = new StringContent(body, Encoding.UTF8);
        http.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_idle);
            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(http, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                throw IdleTimeoutStream.Timeout();
            }
            using (response)
            {
                // Unlike AnalyzeAsync, the body is read through the idle wrapper before the status
                // is checked, so error bodies are bounded by the idle window too.
                await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var idle = new IdleTimeoutStream(stream, _idle);
                string raw = await ReadAllAsync(idle, ct).ConfigureAwait(false);
                ThrowIfFailed((int)response.StatusCode, raw);
                // ThrowIfFailed returns only for 2xx, so Parse sees success bodies only.
                try { return CompanionAnalyzeResponse.Parse(raw); } catch (Exception ex) when (IsParseFailure(ex)) { throw Invalid(); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or SocketException)
        {
            throw new ValneLioException(new ValneLioError.ServiceUnavailable());
        }
    }

    private async Task<(int Status, string? ContentType, string Body)> SendShortAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // SendShortAsync takes ownership of the request and disposes it whether the call succeeds
        // or fails.
        using (request)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ShortTimeout);
            try
            {
                // ResponseContentRead buffers the whole body within the same 5-second token, so a
                // slow body counts against the cap.
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token)
                    .ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                return ((int)response.StatusCode, response.Content.Headers.ContentType?.MediaType, body);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new ValneLioException(new ValneLioError.ServiceUnavailable());
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or SocketException)
            {
                throw new ValneLioException(new ValneLioError.ServiceUnavailable());
            }
        }
    }

    private static async Task<string> ReadAllAsync(Stream body, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        await body.CopyToAsync(ms, 4096, ct).ConfigureAwait(false);
        // GetBuffer avoids a copy, but the buffer can be longer than the data, so only ms.Length
        // bytes are decoded; invalid UTF-8 becomes replacement characters.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    private static void ThrowIfFailed(int status, string body)
    {
        // Any 2xx returns silently; every other status ends in a throw on each path below.
        if (status is >= 200 and <= 299) return;
        var envelope = ApiErrorEnvelope.TryParse(body);
        // Examples: a 401 with an empty body maps to Service("authentication_required", 401),
        // while a 500 with an HTML body maps to InvalidResponse.
        if (envelope is null)
        {
            // A non-2xx with an unusable body is an invalid response; only 401 has a non-envelope meaning
            // (missing/invalid Bearer).
            if (status == 401) throw new ValneLioException(new ValneLioError.Service("authentication_required", 401));
            throw Invalid();
        }
        // The analysis_paused code is checked before the status, so it maps to AnalysisPaused at
        // any non-2xx status; a 401 that carries an envelope keeps the envelope's own code.
        if (envelope.Code == "analysis_paused")
        {
            throw new ValneLioException(new ValneLioError.AnalysisPaused(
                AnalysisPausedMessage.Clean(envelope.Message),
                envelope.RequestId));
        }
        throw new ValneLioException(new ValneLioError.Service(envelope.Code, status, envelope.RequestId));
    }

    private static string RequiredString(JsonElement o, string name)
    {
        // GetProperty throws when the property is absent and GetString throws for non-string
        // values; only a JSON null reaches the FormatException.
        return o.GetProperty(name).GetString() ?? throw new FormatException("null");
    }

    /// <summary>
    /// A stateless sink that discards every callback, so one shared instance serves all calls.
    /// </summary>
    private sealed class NoObserver : IAnalysisStreamObserver
    {
        public static readonly NoObserver Instance = new();
        public void OnDelta(string text) { }
        public void OnAnswer(AnalysisResult answer) { }
        public void OnDetails(string json) { }
    }

    private static ValneLioException Invalid() => new(new ValneLioError.InvalidResponse());

    /// <summary>
    /// These are the exception types treated as a malformed body. Other exceptions, including
    /// cancellation and ValneLioException, pass through unmapped.
    /// </summary>
    private static bool IsParseFailure(Exception ex)
        => ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or NullReferenceException;
}
