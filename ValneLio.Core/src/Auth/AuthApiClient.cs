/*
 * Wraps the auth HTTP endpoints: each public method builds a JSON object body with Json, sends it
 * through SendAsync or SendRawAsync with an optional bearer token, and reads the reply with Parse
 * and the typed field readers. SendRawAsync separates caller cancellation from timeouts and
 * transport failures. ThrowIfFailed turns non-2xx statuses into AuthApiException or
 * AuthUnavailableException. Parse turns any shape mismatch in a success body into
 * AuthInvalidResponseException. One HttpClient is created in the constructor and shared by all
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValneLio.Core.Analysis;

namespace ValneLio.Core.Auth;

/// <summary>Production Auth API client backed by the shared HttpClient policy and ValneLio error envelopes.</summary>
public sealed class AuthApiClient : IAuthApi
{
  /// <summary>Server Identity Service duration plus API/network margin. A timeout never retries.</summary>
  public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

  /// <summary>
  /// Created once in the constructor and reused for every request; its BaseAddress resolves the
  /// relative "v1/auth/..." paths.
  /// </summary>
  private readonly HttpClient _http;

  public AuthApiClient(Uri baseUrl, HttpMessageHandler? handler = null)
  {
    // With a handler supplied, disposeHandler false leaves that handler owned by the caller; the
    // same base address and 20-second timeout apply either way.
    _http = handler is null
      ? ValneLioHttp.Create(baseUrl, Timeout)
      : new HttpClient(handler, disposeHandler: false) { BaseAddress = baseUrl, Timeout = Timeout };
  }

  public async Task<ProvidersResponse> ProvidersAsync(CancellationToken ct)
  {
    var body = await SendAsync(HttpMethod.Get, "v1/auth/providers", null, null, ct).ConfigureAwait(false);
    return Parse(body, r =>
    {
      var providers = new List<AuthProvider>();
      // Non-string entries and unknown provider names are skipped and duplicates are dropped, so
      // each provider appears at most once; a missing or non-array "providers" makes Array throw,
      // and Parse reports an invalid response.
      foreach (var element in Array(r, "providers").EnumerateArray())
      {
        if (element.ValueKind == JsonValueKind.String
          && AuthWire.TryParseProvider(element.GetString(), out var provider) && !providers.Contains(provider))
          providers.Add(provider);
      }
      // signup_mode is optional; when it is absent or not a string, null is passed to
      // AuthWire.ParseSignupMode.
      return new ProvidersResponse(providers, AuthWire.ParseSignupMode(OptionalString(r, "signup_mode")));
    });
  }

  public async Task<bool> CheckInviteAsync(string? code, CancellationToken ct)
  {
    // The reply must hold a real JSON boolean "valid", or the call fails as an invalid response.
    var body = Json(w => w.WriteString("invite_code", InviteCode.WireValue(code)));
    var raw = await SendAsync(HttpMethod.Post, "v1/auth/invites/check", body, null, ct).ConfigureAwait(false);
    return Parse(raw, r => Bool(r, "valid"));
  }

  public async Task<TransactionResponse> StartTransactionAsync(
    AuthProvider provider, AuthIntent intent, string pkceChallenge, string? inviteCode, string? bearer, CancellationToken ct)
  {
    var body = Json(w =>
    {
      w.WriteString("provider", AuthWire.Provider(provider));
      w.WriteString("intent", AuthWire.Intent(intent));
      w.WriteString("code_challenge", pkceChallenge);
      // The method is fixed to PKCE's S256, so the caller must pass a challenge computed that way
      // from the verifier later sent to CompleteAsync.
      w.WriteString("code_challenge_method", "S256");
      // Null and empty invite codes are both omitted rather than sent as empty strings.
      if (!string.IsNullOrEmpty(inviteCode)) w.WriteString("invite_code", inviteCode);
    });
    // The bearer is optional here and is attached only when non-null.
    var raw = await SendAsync(HttpMethod.Post, "v1/auth/transactions", body, bearer, ct).ConfigureAwait(false);
    return Parse(raw, r =>
    {
      var url = String(r, "authorization_url");
      // Rejects relative URLs and any scheme other than http or https; the FormatException becomes
      // AuthInvalidResponseException in Parse.
      if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        throw new FormatException();
      return new TransactionResponse(String(r, "transaction_id"), uri, Date(r, "expires_at"));
    });
  }

  public async Task<CompleteOutcome> CompleteAsync(
    string transactionId, string handoffCode, string verifier, DeviceDescriptor device, CancellationToken ct)
  {
    var body = Json(w =>
    {
      w.WriteString("transaction_id", transactionId);
      w.WriteString("handoff_code", handoffCode);
      w.WriteString("code_verifier", verifier);
      // Device fields are written only when a descriptor is given, even though the parameter type
      // is non-nullable.
      if (device is not null) WriteDevice(w, device);
    });
    var raw = await SendAsync(HttpMethod.Post, "v1/auth/complete", body, null, ct).ConfigureAwait(false);
    // Sealed two-member contract: exactly one variant's fields are valid for status.
    return Parse(raw, r =>
    {
      // The takeover variant is chosen only by this exact status string; any other or missing
      // status falls through to the session variant.
      if (OptionalString(r, "status") == "device_takeover_required")
        return CompleteOutcome.TakeoverRequired(ParsePrompt(r));
      // A session reply that carries reauth_proof is treated as malformed.
      if (r.TryGetProperty("reauth_proof", out _)) throw new FormatException();
      return CompleteOutcome.Session(ParseTokens(r));
    });
  }

  public async Task<TokenResponse> TakeoverAsync(string ticket, DeviceDescriptor device, CancellationToken ct)
  {
    var body = Json(w => WriteDevice(w, device));
    // The takeover ticket travels in the Authorization header as a bearer token, not in the body.
    var raw = await SendAsync(HttpMethod.Post, "v1/auth/takeover", body, ticket, ct).ConfigureAwait(false);
    return Parse(raw, ParseTokens);
  }

  public async Task<TokenResponse> RefreshAsync(string refreshToken, string operationId, CancellationToken ct)
  {
    var body = Json(w =>
    {
      w.WriteString("refresh_token", refreshToken);
      w.WriteString("operation_id", operationId);
    });
    var raw = await SendAsync(HttpMethod.Post, "v1/auth/refresh", body, null, ct).ConfigureAwait(false);
    return Parse(raw, ParseTokens);
  }

  /// <summary>
  /// Success yields nothing; the body is read but discarded once ThrowIfFailed passes.
  /// </summary>
  public Task RevokeAsync(string refreshToken, CancellationToken ct) =>
    SendAsync(HttpMethod.Post, "v1/auth/revoke", Json(w => w.WriteString("refresh_token", refreshToken)), null, ct);

  public Task LogoutAsync(string bearer, CancellationToken ct) =>
    SendAsync(HttpMethod.Post, "v1/auth/logout", null, bearer, ct);

  public async Task<UserSummary> MeAsync(string bearer, CancellationToken ct)
  {
    var raw = await SendAsync(HttpMethod.Get, "v1/auth/me", null, bearer, ct).ConfigureAwait(false);
    return Parse(raw, ParseUser);
  }

  public async Task<UserSummary> UpdateProfileAsync(string? handle, string? displayName, string bearer, CancellationToken ct)
  {
    // Partial update: only present fields are written, so a name change never touches
    // the handle and vice versa.
    var body = Json(w =>
    {
      // Passing both as null sends an empty object {}.
      if (handle is not null) w.WriteString("handle", handle);
      if (displayName is not null) w.WriteString("display_name", displayName);
    });
    var raw = await SendAsync(HttpMethod.Patch, "v1/auth/profile", body, bearer, ct).ConfigureAwait(false);
    return Parse(raw, ParseUser);
  }

  /// <summary>Advisory only — the server re-checks atomically at save.</summary>
  public async Task<HandleAvailabilityResult> HandleAvailabilityAsync(string handle, string bearer, CancellationToken ct)
  {
    var body = Json(w => w.WriteString("handle", handle));
    var raw = await SendAsync(HttpMethod.Post, "v1/auth/handles/availability", body, bearer, ct).ConfigureAwait(false);
    return Parse(raw, r => new HandleAvailabilityResult(
      String(r, "handle"), Bool(r, "available"), OptionalString(r, "reason")));
  }

  /// <summary>Pre-check only; the superset policy stays authoritative on save.</summary>
  public async Task<HandleFilterOutcome> HandleFilterAsync(string? etag, string bearer, CancellationToken ct)
  {
    var (status, body) = await SendRawAsync(HttpMethod.Get, "v1/auth/handles/filter", null, bearer, ct,
      request =>
      {
        // The etag is wrapped in double quotes to form an entity tag; TryAddWithoutValidation
        // skips header-format checks on it.
        if (etag is not null) request.Headers.TryAddWithoutValidation("If-None-Match", $"\"{etag}\"");
      }).ConfigureAwait(false);
    // 304 must be caught before ThrowIfFailed, which treats anything outside 200–299 as a failure;
    // 204 is caught because its empty body would fail JSON parsing.
    if (status == 304) return new HandleFilterOutcome.Unchanged();
    if (status == 204) return new HandleFilterOutcome.Unavailable();
    ThrowIfFailed(status, body);
    return Parse(body, r => new HandleFilterOutcome.Payload(new HandleFilterPayload(
      String(r, "version"), Int(r, "m"), Int(r, "k"), String(r, "hash"),
      String(r, "seed"), String(r, "bits"))));
  }

  public async Task<UserSummary> UnlinkIdentityAsync(AuthProvider provider, string bearer, CancellationToken ct)
  {
    // The provider's wire name becomes the final path segment of the DELETE URL.
    var raw = await SendAsync(HttpMethod.Delete, $"v1/auth/identities/{AuthWire.Provider(provider)}", null, bearer, ct)
      .ConfigureAwait(false);
    return Parse(raw, ParseUser);
  }

  private async Task<string> SendAsync(HttpMethod method, string path, string? json, string? bearer, CancellationToken ct)
  {
    // Every public call except HandleFilterAsync goes through here; that one needs the raw status
    // before the failure check.
    var (status, body) = await SendRawAsync(method, path, json, bearer, ct, null).ConfigureAwait(false);
    ThrowIfFailed(status, body);
    return body;
  }

  private async Task<(int Status, string Body)> SendRawAsync(
    HttpMethod method, string path, string? json, string? bearer, CancellationToken ct,
    Action<HttpRequestMessage>? configure)
  {
    // The path is relative and is resolved against the client's BaseAddress.
    using var request = new HttpRequestMessage(method, path);
    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
    if (json is not null)
    {
      // ContentType is replaced after construction so the header is plain application/json instead
      // of StringContent's text/plain default.
      request.Content = new StringContent(json, Encoding.UTF8);
      request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
    }
    // configure runs last, so it can add headers such as If-None-Match after the standard ones.
    configure?.Invoke(request);
    try
    {
      using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct)
        .ConfigureAwait(false);
      // The body is read for every status so ThrowIfFailed can look for an error envelope on
      // failures.
      var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
      return ((int)response.StatusCode, body);
    }
    catch (OperationCanceledException) when (ct.IsCancellationRequested)
    {
      // Only cancellation through the caller's own token is rethrown unchanged; HttpClient's
      // timeout also surfaces as OperationCanceledException, but with ct not cancelled, so the
      // next handler takes it.
      throw;
    }
    catch (OperationCanceledException timeout)
    {
      // HttpClient timeout — the request may already have landed on the server, so
      // this never retries and never becomes a session failure.
      throw new AuthUnavailableException(timeout);
    }
    catch (Exception ex) when (ex is HttpRequestException or IOException or System.Net.Sockets.SocketException)
    {
      // Connection and read failures map to the outage exception and keep the original as the
      // inner exception; other exception types pass through.
      throw new AuthUnavailableException(ex);
    }
  }

  /// <summary>Non-2xx: prefer the server envelope; otherwise a fixed outcome per status so
  /// arbitrary gateway text is never shown raw.</summary>
  private static void ThrowIfFailed(int status, string body)
  {
    // Any 2xx counts as success, including 204.
    if (status is >= 200 and <= 299) return;
    // A parseable envelope wins for every failing status, 401 included.
    if (ApiErrorEnvelope.TryParse(body) is { } envelope)
      throw new AuthApiException(envelope.Code, status, envelope.RequestId);
    // A 401 without an envelope still gets a recognized code, while any other unexplained status,
    // such as a 502 with an HTML page, maps to the generic outage.
    if (status == 401) throw new AuthApiException("authentication_required", status, null);
    throw new AuthUnavailableException();
  }

  private static string Json(Action<Utf8JsonWriter> write)
  {
    // The writer is disposed, and so flushed, inside its own block before the stream is read;
    // reading earlier could return an incomplete buffer.
    using var stream = new MemoryStream();
    using (var writer = new Utf8JsonWriter(stream))
    {
      writer.WriteStartObject();
      write(writer);
      writer.WriteEndObject();
    }
    return Encoding.UTF8.GetString(stream.ToArray());
  }

  private static void WriteDevice(Utf8JsonWriter w, DeviceDescriptor device)
  {
    w.WriteString("device_id", device.DeviceId);
    w.WriteString("device_name", device.DeviceName);
    w.WriteString("device_kind", device.DeviceKind);
    w.WriteString("device_os", device.DeviceOs);
  }

  private static T Parse<T>(string body, Func<JsonElement, T> read)
  {
    try
    {
      using var document = JsonDocument.Parse(body);
      // A top-level array, string or null is rejected up front, so readers can assume an object.
      if (document.RootElement.ValueKind != JsonValueKind.Object) throw new AuthInvalidResponseException();
      return read(document.RootElement);
    }
    catch (Exception ex) when (ex is JsonException or FormatException
      or KeyNotFoundException or InvalidOperationException)
    {
      // Type mismatches in GetString, GetInt32 and similar calls, missing keys and malformed JSON
      // all collapse into one invalid-response error.
      throw new AuthInvalidResponseException(ex);
    }
  }

  private static TokenResponse ParseTokens(JsonElement r) => new(
    String(r, "access_token"), String(r, "refresh_token"),
    Date(r, "access_expires_at"), Date(r, "refresh_expires_at"), ParseUser(Object(r, "user")));

  /// <summary>
  /// Unlike ProvidersAsync, duplicates are kept here, while unknown and non-string entries are
  /// still skipped; missing permission flags default to true, so a reply without them allows both
  /// changes.
  /// </summary>
  private static UserSummary ParseUser(JsonElement u)
  {
    var providers = new List<AuthProvider>();
    foreach (var element in Array(u, "linked_providers").EnumerateArray())
    {
      if (element.ValueKind == JsonValueKind.String
        && AuthWire.TryParseProvider(element.GetString(), out var provider))
        providers.Add(provider);
    }
    return new UserSummary(
      String(u, "display_name"), OptionalString(u, "verified_email"), providers,
      OptionalString(u, "handle"),
      OptionalBool(u, "can_change_handle") ?? true, OptionalBool(u, "can_change_display_name") ?? true);
  }

  private static TakeoverPrompt ParsePrompt(JsonElement r)
  {
    // current_device must be an object; last_seen_at is optional, but if it is present as a string
    // it must pass ParseDate or the whole reply is rejected.
    var current = Object(r, "current_device");
    return new TakeoverPrompt(
      String(r, "takeover_ticket"), Date(r, "expires_at"),
      new CurrentDevice(
        String(current, "name"), String(current, "kind"), OptionalString(current, "os_version"),
        OptionalString(current, "last_seen_at") is { } lastSeen ? ParseDate(lastSeen) : null));
  }

  /// <summary>
  /// Shared check behind the typed readers: the holder must be an object and the property must
  /// exist with exactly the expected kind, else FormatException.
  /// </summary>
  private static JsonElement Property(JsonElement o, string name, JsonValueKind kind)
  {
    if (o.ValueKind != JsonValueKind.Object
      || !o.TryGetProperty(name, out var value) || value.ValueKind != kind)
      throw new FormatException();
    return value;
  }

  /// <summary>
  /// The null-forgiving operator holds because the kind was already checked to be String.
  /// </summary>
  private static string String(JsonElement o, string name) => Property(o, name, JsonValueKind.String).GetString()!;
  private static JsonElement Object(JsonElement o, string name) => Property(o, name, JsonValueKind.Object);
  private static JsonElement Array(JsonElement o, string name) => Property(o, name, JsonValueKind.Array);
  /// <summary>
  /// GetInt32 throws FormatException for fractions or for values outside the int range, for example
  /// 3000000000.
  /// </summary>
  private static int Int(JsonElement o, string name) => Property(o, name, JsonValueKind.Number).GetInt32();
  private static DateTimeOffset Date(JsonElement o, string name) => ParseDate(String(o, name));

  /// <summary>Explicit-JSON-boolean contract: absent is invalid, and non-booleans never coerce.</summary>
  private static bool Bool(JsonElement o, string name)
  {
    // A string "true" or the number 1 is rejected, not coerced.
    if (!o.TryGetProperty(name, out var value)
      || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
      throw new FormatException();
    return value.GetBoolean();
  }

  /// <summary>Nullable boolean that still never coerces non-booleans; absent is null.</summary>
  private static bool? OptionalBool(JsonElement o, string name)
  {
    // Unlike Bool, a wrong kind yields null instead of an error, so "yes" becomes null and the
    // caller's default applies.
    if (!o.TryGetProperty(name, out var value)
      || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
      return null;
    return value.GetBoolean();
  }

  private static string? OptionalString(JsonElement o, string name)
    => o.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

  /// <summary>RFC3339 with a mandatory offset — the wire contract never allows Kind-only timestamps.</summary>
  private static DateTimeOffset ParseDate(string s)
  {
    // TryParse alone accepts a timestamp without any offset; HasOffset adds the textual check on
    // the suffix.
    if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) || !HasOffset(s))
      throw new FormatException();
    return value;
  }

  /// <summary>
  /// Accepts a trailing Z or z, or a ±hh:mm suffix: for "10:00:00+02:00", s[^6] is '+' and s[^3] is
  /// ':'.
  /// </summary>
  private static bool HasOffset(string s) =>
    s.EndsWith('Z') || s.EndsWith('z')
    || (s.Length > 6 && s[^6] is '+' or '-' && s[^3] == ':');
}
