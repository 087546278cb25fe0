// A plain stand-in of the ValneLio service: the phone companion. Pairing codes come from a
// test's call standing in for the phone (POST /test/companion/pairing-requests); the computer
// claims them, lists and removes devices, reports captures and live events, and holds the account
// socket (auth frame, auth_ok, companion_changed on pair and unpair).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ValneLio.Server;

static class CompanionRoutes
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/v1/companion/pairing-requests/claim", async (HttpContext context) =>
        {
            var session = Wire.Caller(context, store, out var error);
            if (session is null) return error!;
            var body = await Wire.Body(context.Request);
            var code = TestRoutes.PairingKey(body.Str("code") ?? "");
            Phone phone;
            lock (store.Gate)
            {
                if (!store.PairingCodes.TryGetValue(code, out var pairing) || pairing.Expires <= store.Now)
                    return Wire.Error(404, "invalid_code", "That pairing code is not valid.");
                if (session.Account.Phones.Count > 0)
                    return Wire.Error(409, "companion_already_paired", "A phone is already paired.");
                if (body.Str("mac_identity_pubkey") is not { Length: > 0 })
                    return Wire.Error(400, "invalid_request", "The computer's identity key is missing.");
                store.PairingCodes.Remove(code);
                phone = new Phone(Wire.Id("phone"), pairing.Name, pairing.PublicKey, store.Now);
                session.Account.Phones.Add(phone);
            }
            store.CompanionChanged(session.Account);
            return Results.Json(new { companion = new { id = phone.Id, name = phone.Name, phone_identity_pubkey = phone.PublicKey } });
        });

        app.MapGet("/v1/companion/pairing-status", (HttpContext context) =>
        {
            var session = Wire.Caller(context, store, out var error);
            if (session is null) return error!;
            lock (store.Gate) return Results.Json(new { paired = session.Account.Phones.Count > 0, mac_device_id = session.MacDeviceId });
        });

        app.MapGet("/v1/companion/devices", (HttpContext context) =>
        {
            var session = Wire.Caller(context, store, out var error);
            if (session is null) return error!;
            lock (store.Gate)
            {
                return Results.Json(new
                {
                    devices = session.Account.Phones.Select(p => new
                    {
                        id = p.Id, name = p.Name, created_at = Wire.Time(p.CreatedAt), phone_identity_pubkey = p.PublicKey,
                    }).ToArray(),
                });
            }
        });

        app.MapDelete("/v1/companion/devices/{id}", (HttpContext context, string id) =>
        {
            var session = Wire.Caller(context, store, out var error);
            if (session is null) return error!;
            lock (store.Gate)
            {
                if (session.Account.Phones.RemoveAll(p => p.Id == id) == 0)
                    return Wire.Error(404, "companion_not_found", "That phone is not paired.");
            }
            store.CompanionChanged(session.Account);
            return Wire.Ok();
        });

        // Capture and live reports are logged in order; they reach a phone only when one is paired.
        foreach (var route in new[] { "captures/started", "captures/failed", "live/events" })
        {
            app.MapPost("/v1/companion/" + route, async (HttpContext context) =>
            {
                var session = Wire.Caller(context, store, out var error);
                if (session is null) return error!;
                var body = await Wire.Body(context.Request);
                lock (store.Gate)
                {
                    store.CompanionLog.Add(route + " " + body.GetRawText());
                    return Results.Json(new { delivered = session.Account.Phones.Count > 0 });
                }
            });
        }

        app.Map("/v1/companion/mac/ws", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var first = await Receive(socket, context.RequestAborted);
            string? token = null;
            try
            {
                using var frame = JsonDocument.Parse(first ?? "");
                if (frame.RootElement.Str("type") == "auth") token = frame.RootElement.Str("access_token");
            }
            catch (JsonException)
            {
            }
            var session = store.SessionForAccess(token ?? "", out var code);
            if (session is null)
            {
                await socket.CloseAsync((WebSocketCloseStatus)(code == "device_evicted" ? 4403 : 4401), code, CancellationToken.None);
                return;
            }
            var mac = new MacSocket(session, socket);
            List<MacSocket> replaced;
            lock (store.Gate)
            {
                // One socket per computer: a newer one replaces the older.
                replaced = store.MacSockets.Where(s => s.Session.Account == session.Account && s.Session.Device.Id == session.Device.Id).ToList();
                store.MacSockets.RemoveAll(replaced.Contains);
                store.MacSockets.Add(mac);
            }
            foreach (var old in replaced)
                _ = old.Socket.CloseOutputAsync((WebSocketCloseStatus)4409, "replaced", CancellationToken.None);
            await mac.Send("{\"type\":\"auth_ok\"}");
            try
            {
                while (await Receive(socket, context.RequestAborted) is not null)
                {
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
            }
            finally
            {
                lock (store.Gate) store.MacSockets.Remove(mac);
            }
        });
    }

    /// <summary>One text message, or null once the socket closes.</summary>
    private static async Task<string?> Receive(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (message.Length > buffer.Length) return null;
            if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}
