using ValneLio.Core.Analysis;
using ValneLio.Live.Session;

namespace ValneLio.Tests.LiveSession;

// One at a time: each test runs its own service stand-in and speech worker process.
[Collection(nameof(LiveSessionTests))]
public sealed class LiveSessionTests
{
    private const string Question = "What is the difference between a process and a thread?";

    [Fact]
    public async Task A_spoken_question_gets_the_streamed_answer_card_and_a_statement_none()
    {
        await using var rig = await LiveRig.StartAsync("We moved offices last spring.", Question);
        await rig.ListenAsync();

        rig.Voice.Say(1.0);
        rig.Voice.Say(1.6);
        await LiveRig.Until(() => rig.Controller.Cards is [{ ExpressStatus.Status: ValneLio.Live.Answer.PhaseStatus.Done }]);

        var card = Assert.Single(rig.Controller.Cards);
        Assert.Equal(Question, card.Question);
        // The stand-in streams words taken from the request, which carries what was asked.
        Assert.Contains("a process and a thread", card.Express + card.Advanced);
    }

    [Fact]
    public async Task Stopping_ends_the_live_session_at_the_relay()
    {
        await using var rig = await LiveRig.StartAsync();
        await rig.ListenAsync();
        var id = rig.Controller.LiveSessionId!;
        Assert.True(await rig.SessionOpenAsync(id));

        rig.Controller.Deactivate();
        await LiveRig.Until(() => rig.Controller.State == LiveState.Off);

        Assert.False(await rig.SessionOpenAsync(id));
    }

    [Fact]
    public async Task A_limit_event_is_passed_on_and_the_relay_daily_limit_stops_live()
    {
        await using var rig = await LiveRig.StartAsync(Question);
        await rig.ListenAsync();
        var windows = new List<UsageWindow>();
        var daily = 0;
        rig.Controller.UsageLimitReached += (window, _) => windows.Add(window);
        rig.Controller.DailyLimitReached += () => daily++;

        // The service's limit_reached event on the session's event stream: told to the shell, Live goes on.
        var body = new { @event = "limit_reached", live_session_id = rig.Controller.LiveSessionId, data = new { window = "day" } };
        for (var tries = 0; (await rig.Service.PostAsync<Delivered>("test/live/events", body)).delivered == 0; tries++)
        {
            Assert.True(tries < 100, "The session's event stream never opened.");
            await Task.Delay(50);
        }
        await LiveRig.Until(() => windows.Count > 0);
        Assert.Equal([UsageWindow.Day], windows);
        Assert.Equal(LiveState.Listening, rig.Controller.State);

        // The day's allowance spent: the relay refuses the answer and Live stops on the daily limit.
        await rig.Service.SetAsync(new { daily_budget = 0 });
        rig.Voice.Say(1.6);
        await LiveRig.Until(() => rig.Controller.State == LiveState.Failed(LiveError.DailyLimit));
        Assert.Equal(1, daily);
    }

    [Fact]
    public async Task The_worker_exiting_mid_session_fails_live_as_a_worker_failure()
    {
        await using var rig = await LiveRig.StartAsync();
        await rig.ListenAsync();

        rig.RunningWorker().Kill();

        await LiveRig.Until(() => rig.Controller.State == LiveState.Failed(LiveError.WorkerFailed));
    }

    private sealed record Delivered(int delivered);
}
