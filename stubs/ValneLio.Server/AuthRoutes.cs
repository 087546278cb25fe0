// A plain stand-in of the ValneLio service: sign-in (providers, invites, PKCE transactions, a
// stand-in provider page that hands the callback URI back, completion, device takeover), tokens
// (refresh, revoke, logout) and the account (me, profile, handles, handle filter, identities).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValneLio.Server;

static class AuthRoutes
{
    public const string CallbackUri = "com.ixvanor.valnelio.oauth://callback";
    private static readonly string[] Providers = ["google", "facebook", "github"];

    /// <summary>Handles no signup may take (the client mirrors this set in HandleRules).</summary>
    private static readonly HashSet<string> Reserved =
    [
        "admin", "administrator", "root", "support", "help", "security", "abuse", "api", "www", "mail", "smtp",
        "valnelio", "account", "accounts", "settings", "login", "logout", "signin", "signup", "oauth", "auth",
        "me", "my", "system", "staff", "official", "null", "undefined", "none", "anonymous", "user", "users",
        "device", "devices", "handle", "handles", "profile", "billing", "payments", "privacy", "terms", "legal",
        "status", "health", "healthz", "livez", "docs", "blog", "about", "contact",
    ];

    private static readonly byte[] FilterSeed = RandomNumberGenerator.GetBytes(16);

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/v1/auth/providers", () =>
            Results.Json(new { providers = Providers, signup_mode = store.SignupMode }));

        app.MapPost("/v1/auth/invites/check", async (HttpRequest request) =>
        {
            var code = (await Wire.Body(request)).Str("invite_code")?.Trim() ?? "";
            lock (store.Gate) return Results.Json(new { valid = store.Invites.Contains(code) });
        });

        app.MapPost("/v1/auth/transactions", async (HttpContext context) =>
        {
            var body = await Wire.Body(context.Request);
            var provider = body.Str("provider");
            var intent = body.Str("intent");
            var challenge = body.Str("code_challenge");
            if (provider is null || !Providers.Contains(provider) || intent is not ("sign_in" or "link")
                || string.IsNullOrEmpty(challenge) || body.Str("code_challenge_method") != "S256")
                return Wire.Error(400, "invalid_request", "Unknown provider, intent or PKCE method.");
            Account? linking = null;
            if (intent == "link")
            {
                var caller = Wire.Caller(context, store, out var error);
                if (caller is null) return error!;
                linking = caller.Account;
            }
            var transaction = new Transaction
            {
                Id = Wire.Id("txn"), Provider = provider, Intent = intent, Challenge = challenge,
                Invite = body.Str("invite_code"), Linking = linking, Expires = store.Now.AddMinutes(10),
            };
            lock (store.Gate) store.Transactions[transaction.Id] = transaction;
            var origin = $"{context.Request.Scheme}://{context.Request.Host}";
            return Results.Json(new
            {
                transaction_id = transaction.Id,
                authorization_url = $"{origin}/v1/auth/oauth/start?t={transaction.Id}",
                expires_at = Wire.Time(transaction.Expires),
            });
        });

        // The provider's sign-in page, stood in: it signs in as ?login= (default "user") and sends
        // the browser to the app's callback with this transaction's handoff code.
        app.MapGet("/v1/auth/oauth/start", (string? t, string? login) =>
        {
            lock (store.Gate)
            {
                if (t is null || !store.Transactions.TryGetValue(t, out var transaction) || transaction.Used || transaction.Expires <= store.Now)
                    return Results.NotFound("This sign-in link has expired.");
                transaction.Subject = string.IsNullOrWhiteSpace(login) ? "user" : login.Trim().ToLowerInvariant();
                transaction.Handoff = Wire.Token();
                return Results.Redirect($"{CallbackUri}?transaction_id={Uri.EscapeDataString(transaction.Id)}&handoff_code={Uri.EscapeDataString(transaction.Handoff)}");
            }
        });

        app.MapPost("/v1/auth/complete", async (HttpRequest request) =>
        {
            var body = await Wire.Body(request);
            var device = ReadDevice(body);
            lock (store.Gate)
            {
                if (body.Str("transaction_id") is not { } id || !store.Transactions.TryGetValue(id, out var transaction)
                    || transaction.Used || transaction.Expires <= store.Now || transaction.Handoff is null)
                    return Wire.Error(400, "invalid_transaction", "The sign-in has expired. Start again.");
                if (body.Str("handoff_code") != transaction.Handoff
                    || Pkce(body.Str("code_verifier") ?? "") != transaction.Challenge)
                    return Wire.Error(400, "invalid_grant", "The sign-in could not be verified.");
                if (device is null) return Wire.Error(400, "device_required", "This computer must identify itself.");
                transaction.Used = true;

                var key = transaction.Provider + ":" + transaction.Subject;
                store.Identities.TryGetValue(key, out var owner);
                Account account;
                if (transaction.Linking is { } linking)
                {
                    if (owner is not null && owner != linking)
                        return Wire.Error(409, "identity_already_linked", "That sign-in belongs to another account.");
                    if (owner is null && linking.Providers.Contains(transaction.Provider))
                        return Wire.Error(409, "provider_already_linked", "Another sign-in of this provider is linked.");
                    if (owner is null)
                    {
                        linking.Providers.Add(transaction.Provider);
                        store.Identities[key] = linking;
                    }
                    account = linking;
                }
                else if (owner is not null)
                {
                    account = owner;
                }
                else
                {
                    if (store.SignupMode == "closed") return Wire.Error(403, "signup_closed", "Signup is closed.");
                    if (store.SignupMode == "invite")
                    {
                        if (string.IsNullOrWhiteSpace(transaction.Invite)) return Wire.Error(403, "invite_required", "An invite code is required.");
                        if (!store.Invites.Remove(transaction.Invite.Trim())) return Wire.Error(403, "invite_invalid", "That invite code is not valid.");
                    }
                    var subject = transaction.Subject ?? "user";
                    account = new Account
                    {
                        Id = Wire.Id("acct"),
                        DisplayName = char.ToUpperInvariant(subject[0]) + subject[1..],
                        Email = $"{subject}@{transaction.Provider}.example",
                    };
                    account.Providers.Add(transaction.Provider);
                    store.Identities[key] = account;
                }

                // Sign-in on a second computer asks first; linking stays on the computer that asked.
                if (transaction.Linking is null
                    && store.Sessions.Where(s => s.Account == account && s.Live(store.Now) && s.Device.Id != device.Id)
                        .MaxBy(s => s.LastSeen) is { } holder)
                {
                    var ticket = new Ticket(Wire.Token(), account, store.Now.AddMinutes(5));
                    store.Tickets[ticket.Id] = ticket;
                    return Results.Json(new
                    {
                        status = "device_takeover_required",
                        takeover_ticket = ticket.Id,
                        expires_at = Wire.Time(ticket.Expires),
                        current_device = new
                        {
                            name = holder.Device.Name, kind = holder.Device.Kind,
                            os_version = holder.Device.Os, last_seen_at = Wire.Time(holder.LastSeen),
                        },
                    });
                }
                return Tokens(store.Open(account, device));
            }
        });

        app.MapPost("/v1/auth/takeover", async (HttpContext context) =>
        {
            var body = await Wire.Body(context.Request);
            var header = context.Request.Headers.Authorization.ToString();
            var ticketId = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : "";
            var device = ReadDevice(body);
            List<Session> evicted;
            Session session;
            lock (store.Gate)
            {
                if (!store.Tickets.Remove(ticketId, out var ticket) || ticket.Expires <= store.Now)
                    return Wire.Error(401, "takeover_expired", "The takeover has expired. Sign in again.");
                if (device is null) return Wire.Error(400, "device_required", "This computer must identify itself.");
                evicted = store.Sessions.Where(s => s.Account == ticket.Account && s.Live(store.Now) && s.Device.Id != device.Id).ToList();
                foreach (var old in evicted) old.Evicted = true;
                session = store.Open(ticket.Account, device);
            }
            foreach (var old in evicted)
            {
                store.Publish(l => l.Owner == old, "revoked", new { reason = "device_evicted" });
                CloseSockets(store, old, 4403);
            }
            return Tokens(session);
        });

        app.MapPost("/v1/auth/refresh", async (HttpRequest request) =>
        {
            var body = await Wire.Body(request);
            var refresh = body.Str("refresh_token") ?? "";
            var operation = body.Str("operation_id") ?? "";
            lock (store.Gate)
            {
                // A retried refresh (same operation, the token it replaced) gets the tokens it produced.
                var session = store.ByRefresh.GetValueOrDefault(refresh)
                    ?? store.Sessions.FirstOrDefault(s => s.PreviousRefresh == refresh && s.LastOperation == operation && operation.Length > 0);
                if (session is null || session.Revoked || session.RefreshExpires <= store.Now)
                    return Wire.Error(401, "authentication_required", "Sign in again.");
                if (session.Evicted) return Wire.Error(401, "device_evicted", "This account is now signed in on another computer.");
                if (session.Refresh == refresh) store.Rotate(session, operation);
                return Tokens(session);
            }
        });

        app.MapPost("/v1/auth/revoke", async (HttpRequest request) =>
        {
            var refresh = (await Wire.Body(request)).Str("refresh_token") ?? "";
            lock (store.Gate)
            {
                if (store.ByRefresh.TryGetValue(refresh, out var session)) session.Revoked = true;
            }
            return Wire.Ok();
        });

        app.MapPost("/v1/auth/logout", (HttpContext context) =>
        {
            var session = Wire.Caller(context, store, out var error);
            if (session is null) return error!;
            lock (store.Gate) session.Revoked = true;
            return Wire.Ok();
        });

        app.MapGet("/v1/auth/me", (HttpContext context) =>
            Wire.Caller(context, store, out var error) is { } session ? User(store, session.Account) : error!);

        app.MapMethods("/v1/auth/profile", ["PATCH"], async (HttpContext context) =>
        {
            var session = Wire.Caller(context, store, out var error);
            if (session is null) return error!;
            var body = await Wire.Body(context.Request);
            var account = session.Account;
            lock (store.Gate)
            {
                if (body.Str("handle") is { } raw)
                {
                    var handle = raw.Trim().TrimStart('@');
                    if (!string.Equals(handle, account.Handle, StringComparison.Ordinal))
                    {
                        if (account.Handle is not null && account.HandleChanges >= 1)
                            return Wire.Error(409, "handle_change_used", "The handle was already changed.");
                        switch (HandleProblem(store, account, handle))
                        {
                            case "invalid": return Wire.Error(422, "invalid_request", "A handle is 3 to 15 letters, digits, _ or .");
                            case "reserved": return Wire.Error(409, "handle_reserved", "That handle is reserved.");
                            case "taken": return Wire.Error(409, "handle_taken", "That handle is taken.");
                        }
                        if (account.Handle is not null) account.HandleChanges++;
                        account.Handle = handle;
                    }
                }
                if (body.Str("display_name") is { } name && name.Trim() != account.DisplayName)
                {
                    if (account.NameChanges >= 1) return Wire.Error(409, "name_change_used", "The name was already changed.");
                    if (name.Trim().Length == 0) return Wire.Error(422, "invalid_request", "A name cannot be empty.");
                    account.NameChanges++;
                    account.DisplayName = name.Trim();
                }
            }
            return User(store, account);
        });

        app.MapPost("/v1/auth/handles/availability", async (HttpContext context) =>
        {
            var session = Wire.Caller(context, store, out var error);
            if (session is null) return error!;
            var handle = ((await Wire.Body(context.Request)).Str("handle") ?? "").Trim().TrimStart('@');
            string? reason;
            lock (store.Gate) reason = HandleProblem(store, session.Account, handle);
            return Results.Json(new { handle, available = reason is null, reason });
        });

        app.MapGet("/v1/auth/handles/filter", (HttpContext context) =>
        {
            if (Wire.Caller(context, store, out var error) is null) return error!;
            List<string> entries;
            lock (store.Gate)
            {
                entries = Reserved.Concat(store.Identities.Values.Distinct()
                    .Where(a => a.Handle is not null).Select(a => a.Handle!.ToLowerInvariant())).Distinct().Order(StringComparer.Ordinal).ToList();
            }
            var version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', entries) + Convert.ToHexString(FilterSeed))))[..16].ToLowerInvariant();
            context.Response.Headers.ETag = $"\"{version}\"";
            if (context.Request.Headers.IfNoneMatch.ToString() == $"\"{version}\"") return Results.StatusCode(304);
            return Results.Json(Bloom(entries, version));
        });

        app.MapDelete("/v1/auth/identities/{provider}", (HttpContext context, string provider) =>
        {
            var session = Wire.Caller(context, store, out var error);
            if (session is null) return error!;
            var account = session.Account;
            lock (store.Gate)
            {
                if (!account.Providers.Contains(provider)) return Wire.Error(404, "not_found", "That sign-in is not linked.");
                if (account.Providers.Count == 1) return Wire.Error(409, "last_identity", "The last sign-in cannot be removed.");
                account.Providers.Remove(provider);
                foreach (var key in store.Identities.Where(p => p.Value == account && p.Key.StartsWith(provider + ":", StringComparison.Ordinal)).Select(p => p.Key).ToList())
                    store.Identities.Remove(key);
            }
            return User(store, account);
        });
    }

    /// <summary>Closes the session's computer sockets with the given close code.</summary>
    public static void CloseSockets(Store store, Session session, int code)
    {
        List<MacSocket> sockets;
        lock (store.Gate) sockets = store.MacSockets.Where(s => s.Session == session).ToList();
        foreach (var socket in sockets)
            _ = socket.Socket.CloseOutputAsync((System.Net.WebSockets.WebSocketCloseStatus)code, "closed", CancellationToken.None);
    }

    private static Device? ReadDevice(JsonElement body) =>
        body.Str("device_id") is { Length: > 0 } id
            ? new Device(id, body.Str("device_name") ?? "Computer", body.Str("device_kind") ?? "desktop", body.Str("device_os") ?? "")
            : null;

    /// <summary>BASE64URL(SHA-256(verifier)), the S256 challenge.</summary>
    private static string Pkce(string verifier) => Wire.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>"invalid", "reserved", "taken" or null when the account may take the handle. Call under the gate.</summary>
    private static string? HandleProblem(Store store, Account account, string handle)
    {
        if (handle.Length is < 3 or > 15 || !handle.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '.')) return "invalid";
        if (Reserved.Contains(handle.ToLowerInvariant())) return "reserved";
        return store.Identities.Values.Any(a => a != account && string.Equals(a.Handle, handle, StringComparison.OrdinalIgnoreCase)) ? "taken" : null;
    }

    private static IResult Tokens(Session session) => Results.Json(new
    {
        access_token = session.Access,
        refresh_token = session.Refresh,
        access_expires_at = Wire.Time(session.AccessExpires),
        refresh_expires_at = Wire.Time(session.RefreshExpires),
        user = UserJson(session.Account),
    });

    private static IResult User(Store store, Account account)
    {
        lock (store.Gate) return Results.Json(UserJson(account));
    }

    private static object UserJson(Account account) => new
    {
        display_name = account.DisplayName,
        verified_email = account.Email,
        linked_providers = account.Providers.ToArray(),
        handle = account.Handle,
        can_change_handle = account.Handle is null || account.HandleChanges < 1,
        can_change_display_name = account.NameChanges < 1,
    };

    /// <summary>
    /// The "sha256-double" bloom filter the client reads: index j of an entry is
    /// (h1 + j*h2) mod m, h1/h2 the big-endian halves of SHA-256(seed || 0x00 || entry), h2 odd.
    /// </summary>
    private static object Bloom(List<string> entries, string version)
    {
        const int k = 7;
        var m = 1024;
        while (m < entries.Count * 16) m *= 2;
        var bits = new byte[m / 8];
        foreach (var entry in entries)
        {
            var input = FilterSeed.Concat(new byte[] { 0 }).Concat(Encoding.UTF8.GetBytes(entry)).ToArray();
            var digest = SHA256.HashData(input);
            var h1 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(digest.AsSpan(0, 8));
            var h2 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(digest.AsSpan(8, 8)) | 1UL;
            for (var j = 0; j < k; j++)
            {
                var index = (int)((h1 + (ulong)j * h2) & (ulong)(m - 1));
                bits[index >> 3] |= (byte)(1 << (index & 7));
            }
        }
        return new { version, m, k, hash = "sha256-double", seed = Convert.ToHexString(FilterSeed).ToLowerInvariant(), bits = Wire.Base64Url(bits) };
    }
}
