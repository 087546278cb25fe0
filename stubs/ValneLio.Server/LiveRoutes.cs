// A plain stand-in of the ValneLio service: the live relay. Capabilities, live sessions
// (start, heartbeat, end), answers streamed as Anthropic-Messages-style events whose text is
// computed from the request (LiveReplies; cut to max_tokens words, no model runs here), and the
// per-session event stream (revoked, limit_reached, maintenance) that carries what the service
// or a test's call publishes.
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace ValneLio.Server;

static partial class LiveRoutes
{
    private static readonly Dictionary<string, int> MaxTokens = new()
    {
        ["answer"] = 1024, ["answer_translated"] = 1536, ["prime"] = 1, ["notes"] = 1024, ["explain"] = 1024,
        ["explain_translated"] = 1024, ["summary"] = 512, ["prepare"] = 4096,
        ["practice_ground"] = 1024, ["practice_evaluate"] = 1024, ["practice_report"] = 2048,
    };

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/v1/live/capabilities", () =>
        {
            lock (store.Gate)
            {
                return Results.Json(new
                {
                    available = !store.AnalysisPaused,
                    max_tokens = MaxTokens,
                    max_body_bytes = 512 * 1024,
                    events = true,
                    max_system_chars = 60_000,
                });
            }
        });

        app.MapPost("/v1/live/sessions", (HttpContext context) =>
        {
            var session = Wire.Caller(context, store, out var error);
            if (session is null) return error!;
            if (store.Refusal(session.Account) is { } refusal) return refusal;
            var live = new LiveSession { Id = Guid.NewGuid().ToString("D"), Owner = session };
            lock (store.Gate) store.LiveSessions[live.Id] = live;
            return Results.Json(new { id = live.Id });
        });

        app.MapPost("/v1/live/sessions/{id}/heartbeat", (HttpContext context, string id) =>
            Touch(context, store, id, end: false));

        app.MapPost("/v1/live/sessions/{id}/end", (HttpContext context, string id) =>
            Touch(context, store, id, end: true));

        app.MapPost("/v1/live/answer", async (HttpContext context) =>
        {
            var session = Wire.Caller(context, store, out var error);
            if (session is null) return error!;
            var body = await Wire.Body(context.Request);
            if (store.Refusal(session.Account) is { } refusal) return refusal;
            var purpose = body.Str("purpose") ?? "";
            if (body.Int("v") != 1 || !MaxTokens.ContainsKey(purpose) || body.Str("user_text") is not { } userText)
                return Wire.Error(400, "invalid_request", "The request does not follow v1.");
            if (body.Str("live_session_id") is { } liveId && !Open(store, session, liveId))
                return Wire.Error(404, "live_session_not_found", "That live session has ended.");

            var limit = Math.Clamp(body.Int("max_tokens") ?? MaxTokens[purpose], 1, MaxTokens[purpose]);
            // In this stub a token is a run of non-space characters with its trailing whitespace,
            // and usage, the max_tokens cut and the stop reason all count these words. The
            // Anthropic Messages API instead counts tokens from its tokenizer, so the numbers here
            // do not match what a real model would report.
            var words = Words().Matches(LiveReplies.For(purpose, SystemText(body), userText)).Select(m => m.Value).ToList();
            var sent = words.Take(limit).ToList();
            var input = Words().Count(SystemText(body)) + Words().Count(userText);

            Wire.StartEvents(context.Response);
            var ct = context.RequestAborted;
            await Wire.Event(context.Response, "message_start", new
            {
                type = "message_start",
                message = new { id = Wire.Id("msg"), type = "message", role = "assistant", usage = new { input_tokens = input, output_tokens = 0 } },
            }, ct);
            await Wire.Event(context.Response, "content_block_start", new { type = "content_block_start", index = 0, content_block = new { type = "text", text = "" } }, ct);
            foreach (var word in sent)
            {
                await Wire.Event(context.Response, "content_block_delta", new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = word } }, ct);
            }
            await Wire.Event(context.Response, "content_block_stop", new { type = "content_block_stop", index = 0 }, ct);
            await Wire.Event(context.Response, "message_delta", new
            {
                type = "message_delta",
                delta = new { stop_reason = sent.Count < words.Count ? "max_tokens" : "end_turn" },
                usage = new { output_tokens = sent.Count },
            }, ct);
            await Wire.Event(context.Response, "message_stop", new { type = "message_stop" }, ct);
            return Results.Empty;
        });

        app.MapGet("/v1/live/events", async (HttpContext context, string? live_session_id) =>
        {
            var session = Wire.Caller(context, store, out var error);
            if (session is null) return error!;
            LiveSession? live;
            lock (store.Gate) live = live_session_id is null ? null : store.LiveSessions.GetValueOrDefault(live_session_id.ToLowerInvariant());
            if (live is null || live.Ended || live.Owner.Account != session.Account)
                return Wire.Error(404, "live_session_not_found", "That live session has ended.");
            bool paused;
            lock (store.Gate) paused = store.AnalysisPaused;
            if (paused) return Wire.Error(503, "analysis_paused", "ValneLio is paused for maintenance.");

            var channel = Channel.CreateUnbounded<(string Name, object Data)>();
            lock (store.Gate) live.Listeners.Add(channel);
            Wire.StartEvents(context.Response);
            var ct = context.RequestAborted;
            try
            {
                await context.Response.Body.FlushAsync(ct);
                while (!ct.IsCancellationRequested)
                {
                    // A comment line every 15 s keeps the client's idle window open.
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    wait.CancelAfter(TimeSpan.FromSeconds(15));
                    try
                    {
                        if (!await channel.Reader.WaitToReadAsync(wait.Token)) break;
                        while (channel.Reader.TryRead(out var item)) await Wire.Event(context.Response, item.Name, item.Data, ct);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        await context.Response.WriteAsync(": keep-alive\n\n", ct);
                        await context.Response.Body.FlushAsync(ct);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                lock (store.Gate) live.Listeners.Remove(channel);
            }
            return Results.Empty;
        });
    }

    private static bool Open(Store store, Session session, string id)
    {
        lock (store.Gate)
            return store.LiveSessions.TryGetValue(id.ToLowerInvariant(), out var live) && !live.Ended && live.Owner.Account == session.Account;
    }

    private static IResult Touch(HttpContext context, Store store, string id, bool end)
    {
        var session = Wire.Caller(context, store, out var error);
        if (session is null) return error!;
        lock (store.Gate)
        {
            if (!Open(store, session, id)) return Wire.Error(404, "live_session_not_found", "That live session has ended.");
            if (end)
            {
                var live = store.LiveSessions[id.ToLowerInvariant()];
                live.Ended = true;
                foreach (var listener in live.Listeners) listener.Writer.TryComplete();
            }
        }
        return Wire.Ok();
    }

    /// <summary>The system prompt's text, whether sent as a string or as text blocks.</summary>
    private static string SystemText(JsonElement body)
    {
        if (!body.TryGetProperty("system", out var system)) return "";
        if (system.ValueKind == JsonValueKind.String) return system.GetString() ?? "";
        return system.ValueKind == JsonValueKind.Array
            ? string.Join('\n', system.EnumerateArray().Select(b => b.Str("text") ?? ""))
            : "";
    }

    [GeneratedRegex(@"\S+\s*")]
    private static partial Regex Words();
}
