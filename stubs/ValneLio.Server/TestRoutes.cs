// A plain stand-in of the ValneLio service: the test-only controls. Nothing here exists on the
// real service; a test's own call uses them to set the subscription, the day's budget,
// maintenance and signup, to create a pairing code the way a phone would, and to publish live
// session events.
using System.Security.Cryptography;

namespace ValneLio.Server;

static class TestRoutes
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/test/state", () => State(store));

        app.MapPost("/test/state", async (HttpRequest request) =>
        {
            var body = await Wire.Body(request);
            bool? paused;
            lock (store.Gate)
            {
                store.Paid = body.Bool("paid") ?? store.Paid;
                store.Enforced = body.Bool("enforced") ?? store.Enforced;
                store.DailyBudget = body.Int("daily_budget") ?? store.DailyBudget;
                paused = body.Bool("analysis_paused");
                store.AnalysisPaused = paused ?? store.AnalysisPaused;
                if (body.Has("maintenance_message")) store.MaintenanceMessage = body.Str("maintenance_message");
                if (body.Has("maintenance_scheduled_at"))
                    store.MaintenanceScheduledAt = DateTimeOffset.TryParse(body.Str("maintenance_scheduled_at"), out var at) ? at : null;
                store.LeetcodeReady = body.Bool("leetcode_ready") ?? store.LeetcodeReady;
                if (body.Str("signup_mode") is "open" or "invite" or "closed") store.SignupMode = body.Str("signup_mode")!;
                if (body.TryGetProperty("invites", out var invites) && invites.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var invite in invites.EnumerateArray())
                        if (invite.GetString() is { Length: > 0 } code) store.Invites.Add(code.Trim());
                }
            }
            // Pausing reaches open live sessions as a maintenance event.
            if (paused == true) store.Publish(_ => true, "maintenance", new { message = store.MaintenanceMessage });
            return State(store);
        });

        app.MapPost("/test/companion/pairing-requests", async (HttpRequest request) =>
        {
            var body = await Wire.Body(request);
            if (body.Str("phone_identity_pubkey") is not { Length: > 0 } key)
                return Wire.Error(400, "invalid_request", "phone_identity_pubkey is required.");
            // Eight characters of the client's code alphabet, shown grouped as XXXX-XXXX.
            var code = string.Concat(RandomNumberGenerator.GetBytes(8).Select(b => CodeAlphabet[b % 32]));
            var pairing = new PairingCode(code, body.Str("name") ?? "iPhone", key, store.Now.AddMinutes(10));
            lock (store.Gate) store.PairingCodes[code] = pairing;
            return Results.Json(new { code = code[..4] + "-" + code[4..], expires_at = Wire.Time(pairing.Expires) });
        });

        app.MapGet("/test/companion/log", () =>
        {
            lock (store.Gate) return Results.Json(new { entries = store.CompanionLog.ToArray() });
        });

        // {"event": "revoked"|"limit_reached"|"maintenance", "live_session_id"?: id, "data"?: {...}}
        app.MapPost("/test/live/events", async (HttpRequest request) =>
        {
            var body = await Wire.Body(request);
            if (body.Str("event") is not { } name || name is not ("revoked" or "limit_reached" or "maintenance"))
                return Wire.Error(400, "invalid_request", "event must be revoked, limit_reached or maintenance.");
            var id = body.Str("live_session_id")?.ToLowerInvariant();
            object data = body.TryGetProperty("data", out var d) ? d : new { };
            var delivered = store.Publish(l => id is null || l.Id == id, name, data);
            return Results.Json(new { delivered });
        });
    }

    private const string CodeAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>A pairing code as stored: upper case, dashes and spaces removed.</summary>
    public static string PairingKey(string code) => code.Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();

    private static IResult State(Store store)
    {
        lock (store.Gate)
        {
            return Results.Json(new
            {
                paid = store.Paid, enforced = store.Enforced, daily_budget = store.DailyBudget,
                analysis_paused = store.AnalysisPaused, maintenance_message = store.MaintenanceMessage,
                maintenance_scheduled_at = store.MaintenanceScheduledAt is { } at ? Wire.Time(at) : null,
                leetcode_ready = store.LeetcodeReady, signup_mode = store.SignupMode, invites = store.Invites.Count,
            });
        }
    }
}
