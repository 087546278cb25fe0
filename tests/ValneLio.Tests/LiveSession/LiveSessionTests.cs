using ValneLio.Core.Analysis;
using ValneLio.Live.Relay;
using ValneLio.Live.Session;
using ValneLio.Tests.LiveJobs;

namespace ValneLio.Tests.LiveSession;

[Collection("Live")]
public sealed class LiveSessionTests
{
    private const string Question = "What is the difference between a process and a thread?";

    [Fact]
    public async Task A_spoken_question_gets_the_streamed_answer_card_and_a_statement_none()
    {
        // A statement, which must produce no card, then the question. Each Speak below plays the
        // next one in order.
        await using var rig = await LiveRig.StartAsync(["We moved offices last spring.", Question]);
        await ListenAsync(rig);

        rig.Mic.Speak(1.0);
        rig.Mic.Speak(1.6);
        // The list pattern requires exactly one card, and it must be done. The statement added
        // none.
        await rig.Until(() => rig.Live.Cards is [{ ExpressStatus.Status: ValneLio.Live.Answer.PhaseStatus.Done }]);

        var card = Assert.Single(await rig.Ui.Run(() => rig.Live.Cards));
        Assert.Equal(Question, card.Question);
        // The stand-in streams words taken from the request, which carries what was asked.
        Assert.Contains("a process and a thread", card.Express + card.Advanced);
    }

    [Fact]
    public async Task Stopping_ends_the_live_session_at_the_relay()
    {
        await using var rig = await LiveRig.StartAsync([]);
        var id = await ListenAsync(rig);
        // Open before stopping, so the false result afterwards shows Deactivate closed it at the
        // relay.
        Assert.True(await SessionOpenAsync(rig, id));

        await rig.Ui.Run(rig.Live.Deactivate);
        await rig.Until(() => rig.Live.State == LiveState.Off);

        Assert.False(await SessionOpenAsync(rig, id));
    }

    [Fact]
    public async Task A_limit_event_is_passed_on_and_the_relay_daily_limit_stops_live()
    {
        await using var rig = await LiveRig.StartAsync([Question]);
        var id = await ListenAsync(rig);
        var windows = new List<UsageWindow>();
        var daily = 0;
        // Handlers are attached through the UI thread, like every other access to Live here.
        await rig.Ui.Run(() =>
        {
            rig.Live.UsageLimitReached += (window, _) => windows.Add(window);
            rig.Live.DailyLimitReached += () => daily++;
        });

        // The service's limit_reached event on the session's event stream: told to the shell, Live goes on.
        var body = new { @event = "limit_reached", live_session_id = id, data = new { window = "day" } };
        // The post reports how many streams received the event. 0 means the session's stream is
        // not open yet, so it retries every 50 ms for up to 100 tries, about 5 seconds.
        for (var tries = 0; (await rig.Service.PostAsync<Delivered>("test/live/events", body)).delivered == 0; tries++)
        {
            Assert.True(tries < 100, "The session's event stream never opened.");
            await Task.Delay(50);
        }
        await rig.Until(() => windows.Count > 0);
        Assert.Equal([UsageWindow.Day], windows);
        // A limit event alone leaves Live listening.
        Assert.Equal(LiveState.Listening, await rig.Ui.Run(() => rig.Live.State));

        // The day's allowance spent: the relay refuses the answer and Live stops on the daily limit.
        await rig.Service.SetAsync(new { daily_budget = 0 });
        rig.Mic.Speak(1.6);
        await rig.Until(() => rig.Live.State == LiveState.Failed(LiveError.DailyLimit));
        // The daily-limit event must fire exactly once.
        Assert.Equal(1, daily);
    }

    [Fact]
    public async Task The_worker_exiting_mid_session_fails_live_as_a_worker_failure()
    {
        await using var rig = await LiveRig.StartAsync([]);
        await ListenAsync(rig);

        // Kills the worker's process so it exits without being asked to stop.
        rig.RunningWorker().Kill();

        await rig.Until(() => rig.Live.State == LiveState.Failed(LiveError.WorkerFailed));
    }

    /// <summary>Starts Live and returns the relay's id for the session once it is listening.</summary>
    private static async Task<string> ListenAsync(LiveRig rig)
    {
        await rig.Ui.Run(() => { rig.Live.Activate(); });
        await rig.Listening();
        // Listening can come before the relay has given the session id, so it also waits for the
        // id.
        await rig.Until(() => rig.Live.LiveSessionId is not null);
        return (await rig.Ui.Run(() => rig.Live.LiveSessionId))!;
    }

    /// <summary>Whether the stand-in still holds the live session open (its heartbeat answers).</summary>
    private static async Task<bool> SessionOpenAsync(LiveRig rig, string id)
    {
        var token = await rig.Computer.Auth.ValidAccessTokenAsync(TimeSpan.FromMinutes(1), default);
        using var http = new HttpClient { BaseAddress = rig.BaseUrl };
        using var request = new HttpRequestMessage(HttpMethod.Post, LiveRelayClient.LiveSessionHeartbeatPath(id))
        {
            Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json"),
        };
        // Any status other than success counts as the session being closed.
        request.Headers.Authorization = new("Bearer", token);
        using var response = await http.SendAsync(request);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Named exactly as the field in the reply's JSON.
    /// </summary>
    private sealed record Delivered(int delivered);
}
