/*
 * Sends authenticated JSON requests to the Companion pairing, capture and live endpoints under
 * v1/companion/ and turns each response into a parsed result or a CompanionApiException. Every
 * public call goes through SendAsync, which checks path components, fetches a bearer token, sends
 * the request and returns the body on 2xx. For any other status, Failure classifies the response,
 * and Decode turns parser exceptions into InvalidResponse. A null base URL leaves the HTTP client
 * unset, so every call then fails with Unavailable without touching the network. TokenSource
 * adapts the authentication service into the delegate that SendAsync invokes for each request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValneLio.Core.Analysis;
using ValneLio.Core.Auth;
using ValneLio.Core.Companion;
using ValneLio.Core.Platform;

namespace ValneLio.Core.CompanionService
{
    /// <summary>HTTPS client for the Companion pairing endpoints; owns no token and adds no
    /// retry.</summary>
    public sealed class CompanionApiClient : ICompanionApi, ICompanionRelay
    {
        /// <summary>
        /// Failure compares against this label, so claim errors are never turned into Unavailable;
        /// a 404 here stays NotFound.
        /// </summary>
        public const string ClaimRoute = "POST pairing-requests/claim";

        /// <summary>
        /// Null when no base URL was given; SendAsync checks this first.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Invoked once per request with forceRefresh false.
        /// </summary>
        private readonly CompanionTokenSource _token;
        /// <summary>
        /// Optional; every log call is null-conditional.
        /// </summary>
        private readonly ILogSink _log;

        public CompanionApiClient(Uri baseUrl, CompanionTokenSource token,
            HttpMessageHandler handler = null, ILogSink log = null)
        {
            _token = token;
            _log = log;
            if (baseUrl == null) return; // Unavailable; never contacted
            HttpClient client;
            if (handler != null)
            {
                // A supplied handler is not disposed with the client, so the caller keeps
                // ownership of it, and the base address and timeout are set on this path by hand.
                client = new HttpClient(handler, disposeHandler: false);
                client.BaseAddress = baseUrl;
                client.Timeout = Timeout;
            }
            else
                client = ValneLioHttp.Create(baseUrl, Timeout);
            _http = client;
        }

        /// <summary>Claims a pairing code for this Mac's identity public key.</summary>
        public async Task<CompanionClaimedPhone> ClaimAsync(string code, string macIdentityPubkey, CancellationToken ct)
        {
            // The JSON body carries the keys code and mac_identity_pubkey.
            var body = CompanionWire.Encode(new CompanionJsonObjectBuilder()
                .Add("code", code).Add("mac_identity_pubkey", macIdentityPubkey));
            string data = await SendAsync(HttpMethod.Post, ["pairing-requests", "claim"], body, ClaimRoute, ct).ConfigureAwait(false);
            // A response body the parser cannot read surfaces as InvalidResponse through Decode.
            return Decode(data, ClaimRoute, CompanionClaimedPhone.Parse);
        }

        /// <summary>Routes whose plain 404 means the service does not offer Companion; the
        /// claim route is never remapped.</summary>
        public static IReadOnlySet<string> FeatureRoutes { get; } = new HashSet<string>(StringComparer.Ordinal)
        {
            "GET pairing-status",
            "GET devices",
        };

        /// <summary>Request timeout for every Companion call.</summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// On this route a plain 404, or a 503 with companion_unavailable, reports Unavailable
        /// instead of NotFound.
        /// </summary>
        public async Task<CompanionPairingStatus> PairingStatusAsync(CancellationToken ct)
        {
            string data = await SendAsync(HttpMethod.Get, ["pairing-status"], null, StatusRoute, ct).ConfigureAwait(false);
            return Decode(data, StatusRoute, CompanionPairingStatus.Parse);
        }

        /// <summary>
        /// This string and DevicesRoute equal the FeatureRoutes entries, which is what lets Failure
        /// apply its 404 rule to them.
        /// </summary>
        public const string StatusRoute = "GET pairing-status";

        public const string DevicesRoute = "GET devices";

        public async Task<IReadOnlyList<CompanionDeviceSummary>> DevicesAsync(CancellationToken ct)
        {
            string data = await SendAsync(HttpMethod.Get, ["devices"], null, DevicesRoute, ct).ConfigureAwait(false);
            return Decode(data, DevicesRoute, CompanionDeviceSummary.ParseList);
        }

        /// <summary>
        /// The id goes through the path check in SendAsync, so an id such as "a/b" fails with
        /// NotFound before any token fetch or network call.
        /// </summary>
        public Task DisconnectDeviceAsync(string id, CancellationToken ct)
            => SendAsync(HttpMethod.Delete, ["devices", id], null, "DELETE device", ct);

        /// <summary>
        /// The capture and live routes are absent from FeatureRoutes, so a 404 on them always maps
        /// to NotFound.
        /// </summary>
        public Task CaptureStartedAsync(string triggerId, string preset, bool localLink, CancellationToken ct)
            => SendAsync(HttpMethod.Post, ["captures", "started"],
                CompanionWire.CaptureStartedRelayBody(triggerId, preset, localLink),
                "POST captures/started", ct);

        public Task CaptureFailedAsync(string triggerId, string code, string message, CancellationToken ct)
            => SendAsync(HttpMethod.Post, ["captures", "failed"],
                CompanionWire.CaptureFailed(triggerId, code, message), "POST captures/failed", ct);

        public Task LiveEventAsync(LiveForwardEvent liveEvent, CancellationToken ct)
            => SendAsync(HttpMethod.Post, ["live", "events"], liveEvent.ToCloudJson(),
                "POST live/events", ct);

        /// <summary>Current Mac device id from the pairing status; it must be a safe path
        /// component.</summary>
        public async Task<string> CurrentMacDeviceIdAsync(CancellationToken ct)
        {
            // Any failure of the status call propagates unchanged.
            var status = await PairingStatusAsync(ct).ConfigureAwait(false);
            // A missing id and an id that fails the path check are rejected the same way.
            if (status.MacDeviceId is not { } id || !IsSafePathComponent(id))
            {
                Log(LogLevel.Error, "Companion pairing status carried no usable device id; local link not advertised");
                throw new CompanionApiException(CompanionApiFailureKind.InvalidResponse, null, null, null);
            }
            return id;
        }

        /// <summary>Letters, digits, '-' and '_', 1 to 128 characters; SendAsync checks every
        /// path component with it.</summary>
        public static bool IsSafePathComponent(string value)
        {
            // "mac_01" passes, while "a.b", an empty string or 129 characters fail; the range
            // checks accept only ASCII letters and digits.
            int length = value.Length;
            if (length <= 0 || length > 128) return false;
            return value.All(c =>
                c == '-'
                || (c >= '0' && c <= '9')
                || (c >= 'A' && c <= 'Z')
                || (c >= 'a' && c <= 'z')
                || c == '_');
        }

        /// <summary>Attaches the bearer token and maps transport faults: caller cancellation
        /// escapes untouched; HTTP, I/O, socket and timeout failures become Unavailable and are
        /// logged by exception type only.</summary>
        private async Task<string> SendAsync(HttpMethod method, string[] path, string body, string route, CancellationToken ct)
        {
            if (_http == null)
                throw new CompanionApiException(CompanionApiFailureKind.Unavailable, null, null, null);
            // A rejected component reports NotFound rather than building a URI from it.
            if (!path.All(IsSafePathComponent))
                throw new CompanionApiException(CompanionApiFailureKind.NotFound, null, null, null);
            // The token source may throw its own CompanionApiException, which escapes before any
            // request exists.
            string token = await _token.Invoke(false, ct).ConfigureAwait(false);
            // Re-checks cancellation after awaiting the token, before the request is built.
            ct.ThrowIfCancellationRequested();
            // The relative URI is joined to BaseAddress; ["devices","abc"] becomes
            // v1/companion/devices/abc.
            using (var request = new HttpRequestMessage(method, "v1/companion/" + string.Join('/', path)))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                if (body != null)
                {
                    // The content type below replaces StringContent's text/plain default, and the
                    // body stays UTF-8 encoded.
                    request.Content = new StringContent(body, Encoding.UTF8);
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                }
                HttpResponseMessage response;
                try
                {
                    // The first catch matches only when the caller's token is canceled; any other
                    // OperationCanceledException, such as the 15-second Timeout, falls to the
                    // second and becomes Unavailable.
                    response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation by the caller propagates unchanged.
                    throw;
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException or SocketException or OperationCanceledException)
                {
                    // Only the exception type name is logged, never its message.
                    Log(LogLevel.Error, "Companion transport failed; route=" + route + " errorType=" + ex.GetType().Name);
                    throw new CompanionApiException(CompanionApiFailureKind.Unavailable, null, null, null);
                }
                using (response)
                {
                    int status = (int)response.StatusCode;
                    // The body is read for every status because Failure needs the error envelope.
                    string data = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    Log(LogLevel.Debug, "Companion response; route=" + route + " status=" + status.ToString(CultureInfo.InvariantCulture));
                    if (status is >= 200 and <= 299)
                        return data;
                    // Takes the first Retry-After value, or null when the header is absent.
                    string retryAfter = response.Headers.TryGetValues("Retry-After", out var values)
                        ? values.FirstOrDefault() : null;
                    // Failure only builds the exception; it is thrown here.
                    throw Failure(status, data, route, retryAfter, _log);
                }
            }
        }

        /// <summary>Maps an HTTP failure to a CompanionApiException and logs the route, status,
        /// error code and request id.</summary>
        public static CompanionApiException Failure(int statusCode, string body, string route,
            string retryAfterHeader = null, ILogSink log = null)
        {
            // A body without an envelope leaves code null, which later separates ServerError from
            // InvalidResponse.
            var envelope = ApiErrorEnvelope.TryParse(body);
            string code = envelope?.Code;
            string status = statusCode.ToString(CultureInfo.InvariantCulture);
            // GET devices returning 404 with no body maps to Unavailable, while 404 with
            // companion_not_found, or 404 on DELETE device, stays NotFound.
            if (route != ClaimRoute
                && ((statusCode == 503 && code == "companion_unavailable")
                    || (statusCode == 404 && FeatureRoutes.Contains(route)
                        // A 404 carrying companion_not_found is a real miss, not a missing feature.
                        && code != "companion_not_found")))
            {
                log?.Log(LogCategory.Network, LogLevel.Debug, "Companion not offered by this service; route=" + route);
                return new CompanionApiException(CompanionApiFailureKind.Unavailable, code, statusCode, null);
            }
            log?.Log(LogCategory.Network, LogLevel.Warning,
                envelope != null
                    ? $"Companion API error; route={route} status={status} code={code} requestID={envelope.RequestId ?? "none"}"
                    : "Companion API error; route=" + route + " status=" + status);
            // Error codes are checked before the status switch, so a 429 carrying invalid_code
            // reports InvalidCode.
            if (code == "invalid_code")
                return new CompanionApiException(CompanionApiFailureKind.InvalidCode, code, statusCode, null);
            if (code == "companion_already_paired")
                return new CompanionApiException(CompanionApiFailureKind.AlreadyPaired, code, statusCode, null);
            switch (statusCode)
            {
                case 401:
                    return new CompanionApiException(CompanionApiFailureKind.SignedOut, code, statusCode, null);
                case 404:
                    return new CompanionApiException(CompanionApiFailureKind.NotFound, code, statusCode, null);
                case 429:
                    // The envelope's retry_after_seconds wins over the header, and the header is
                    // read only as whole seconds, so a date-form header yields null.
                    return new CompanionApiException(CompanionApiFailureKind.RateLimited, code, statusCode,
                        RetryAfterFromEnvelope(body) ?? ParseSeconds(retryAfterHeader));
                default:
                    // An unlisted status such as 500 gives ServerError when an error code is
                    // present and InvalidResponse when it is not.
                    return code != null
                        ? new CompanionApiException(CompanionApiFailureKind.ServerError, code, statusCode, null)
                        : new CompanionApiException(CompanionApiFailureKind.InvalidResponse, null, statusCode, null);
            }
        }

        /// <summary>
        /// Returns error.retry_after_seconds only when the body is a JSON object of that shape; a
        /// body that is not JSON yields null.
        /// </summary>
        private static int? RetryAfterFromEnvelope(string body)
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                // A value like 1.5 or one beyond Int32 fails TryGetInt32 and yields null.
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("error", out var error)
                    && error.ValueKind == JsonValueKind.Object
                    && error.TryGetProperty("retry_after_seconds", out var value)
                    && value.ValueKind == JsonValueKind.Number
                    && value.TryGetInt32(out int seconds))
                    return seconds;
            }
            catch (JsonException)
            {
            }
            return null;
        }

        /// <summary>
        /// " 30 " parses as 30, and a null header gives null.
        /// </summary>
        private static int? ParseSeconds(string header)
            => int.TryParse(header?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds) ? seconds : null;

        /// <summary>
        /// Only the listed parser exceptions become InvalidResponse; anything else escapes
        /// unchanged.
        /// </summary>
        private T Decode<T>(string data, string route, Func<string, T> parse)
        {
            try
            {
                return parse(data);
            }
            catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
            {
                Log(LogLevel.Error, "Could not decode companion response; route=" + route);
                throw new CompanionApiException(CompanionApiFailureKind.InvalidResponse, null, null, null);
            }
        }

        private void Log(LogLevel level, string message)
            => _log?.Log(LogCategory.Network, level, message);

        /// <summary>Token source over the authentication service: signed-out states fail
        /// before any network call, an unavailable authentication service maps to Unavailable
        /// and any other failure to SignedOut.</summary>
        public static CompanionTokenSource TokenSource(AuthenticationService auth)
            => async (forceRefresh, ct) =>
            {
                // These states fail before any token request; every other state goes on to fetch a
                // token.
                switch (auth.State)
                {
                    case AuthenticationState.SignedOut:
                    case AuthenticationState.SigningOut:
                    case AuthenticationState.Authorizing:
                    case AuthenticationState.DeviceTakeover:
                    case AuthenticationState.Failed:
                        throw new CompanionApiException(CompanionApiFailureKind.SignedOut, null, null, null);
                }
                try
                {
                    // SendAsync always passes forceRefresh false, so its requests use the
                    // 60-second argument.
                    return await auth.ValidAccessTokenAsync(forceRefresh ? TimeSpan.MaxValue : TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (AuthenticationException ex) when (ex.Failure == AuthFailure.Unavailable)
                {
                    // Only the Unavailable authentication failure maps here; other
                    // AuthenticationException values reach the next catch.
                    throw new CompanionApiException(CompanionApiFailureKind.Unavailable, null, null, null);
                }
                catch (Exception ex) when (ex is not CompanionApiException)
                {
                    // The filter lets an existing CompanionApiException pass unchanged, and any
                    // other exception, including cancellation not requested through ct, becomes
                    // SignedOut.
                    throw new CompanionApiException(CompanionApiFailureKind.SignedOut, null, null, null);
                }
            };
    }
}
