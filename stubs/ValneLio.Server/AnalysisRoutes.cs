// A plain stand-in of the ValneLio service: health, entitlements, today's usage (counted from the
// account's analyses) and analysis. No model answers here: the screen text's first line is taken
// as the question and the remaining lines are sent back as the answer, streamed as the service's
// "open"/"text"/"result" events, or as one JSON object for a companion request; a spoken
// (coding) request's result is of kind "leetcode", any other "text".
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValneLio.Server;

static partial class AnalysisRoutes
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/healthz", () =>
        {
            lock (store.Gate)
            {
                return Results.Json(new
                {
                    status = "ok",
                    version = typeof(AnalysisRoutes).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
                    leetcode_ready = store.LeetcodeReady,
                    analysis_paused = store.AnalysisPaused,
                    maintenance_message = store.MaintenanceMessage,
                    maintenance_scheduled_at = store.MaintenanceScheduledAt is { } at ? Wire.Time(at) : null,
                });
            }
        });

        app.MapGet("/v1/entitlements", (HttpContext context) =>
        {
            if (Wire.Caller(context, store, out var error) is null) return error!;
            lock (store.Gate) return Results.Json(new { can_analyze = store.CanAnalyze, enforced = store.Enforced });
        });

        app.MapGet("/v1/usage/today", (HttpContext context) =>
        {
            var session = Wire.Caller(context, store, out var error);
            if (session is null) return error!;
            lock (store.Gate)
            {
                var used = store.UsedToday(session.Account);
                var budget = Math.Max(1, store.DailyBudget);
                return Results.Json(new
                {
                    percent_used = Math.Min(100, used * 100 / budget),
                    limited = used >= store.DailyBudget,
                    resets_at = Wire.Time(store.ResetsAt),
                    window = "day",
                });
            }
        });

        app.MapPost("/v1/analyze", async (HttpContext context) =>
        {
            var session = Wire.Caller(context, store, out var error);
            if (session is null) return error!;
            var body = await Wire.Body(context.Request);
            if (store.Refusal(session.Account) is { } refusal) return refusal;
            var text = body.Str("screen_text") ?? body.Str("spoken_request");
            if (string.IsNullOrWhiteSpace(text))
                return Wire.Error(400, "invalid_request", "No text was sent to answer.");
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            var question = lines[0];
            var answer = lines.Count > 1 ? string.Join('\n', lines.Skip(1)) : question;
            var requestId = Wire.Id("req");
            bool paired;
            lock (store.Gate)
            {
                session.Account.Analyses.Add(store.Now);
                paired = session.Account.Phones.Count > 0;
            }
            // A spoken request (Live's coding lane) asks for code, which the app shows as a coding card.
            var kind = body.Str("spoken_request") is null ? "text" : "leetcode";
            var result = new { request_id = requestId, result = answer, result_kind = kind, question_title = question };

            if (body.Bool("stream") != true)
            {
                // A companion request: one object. Over the local link the computer forwards the
                // payload itself; otherwise "cloud" when the relay may reach a paired phone.
                var triggerId = body.Str("trigger_id");
                var delivery = body.Bool("companion_local_link") == true ? "local"
                    : body.Bool("companion_relay") == true && paired ? "cloud" : "not_reached";
                object companion = delivery == "local"
                    ? new { delivery, forward_payload = new { trigger_id = triggerId, revision = 1, kind = "text", text = answer, question_title = question } }
                    : new { delivery };
                if (triggerId is not null)
                {
                    lock (store.Gate) store.CompanionLog.Add("analyze " + JsonSerializer.Serialize(new { trigger_id = triggerId, delivery }));
                }
                return Results.Json(new { result.request_id, result.result, result.result_kind, result.question_title, companion });
            }

            Wire.StartEvents(context.Response);
            var ct = context.RequestAborted;
            await Wire.Event(context.Response, "open", new { request_id = requestId }, ct);
            foreach (Match piece in Words().Matches(answer))
            {
                await Wire.Event(context.Response, "text", new { text = piece.Value }, ct);
            }
            await Wire.Event(context.Response, "result", result, ct);
            return Results.Empty;
        });
    }

    /// <summary>A word with the whitespace after it, so the pieces join back to the text.</summary>
    [GeneratedRegex(@"\S+\s*|\s+")]
    private static partial Regex Words();
}
