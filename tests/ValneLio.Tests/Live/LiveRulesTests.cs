/*
 * Covers separate pieces of the live session, one per test. The question detector must fire a
 * non-probe trigger for a spoken request. The answer engine must finish a card after the same
 * trigger is restarted mid-stream. The relay client must report a silent server as
 * request_timeout, and the token provider must drop a refreshed token after sign-out. Worker
 * events must decode or be refused, and the microphone analysis must rate quiet and clipped takes.
 * The tests share nothing except the Second constant.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ValneLio.Live.Answer;
using ValneLio.Live.Audio;
using ValneLio.Live.Detection;
using ValneLio.Live.Relay;
using ValneLio.Live.Transcript;
using ValneLio.Live.Worker;

namespace ValneLio.Tests.Live;

public sealed class LiveRulesTests
{
    /// <summary>
    /// Detector times are in nanoseconds, so 2 * Second is the 2 s mark.
    /// </summary>
    private const ulong Second = 1_000_000_000UL;

    [Fact]
    public void A_request_phrase_fires_as_a_question()
    {
        var detector = new QuestionDetector();
        // The utterance comes from the Others source and spans 1 s to 2 s.
        var u = new Utterance(new UtteranceKey(SourceId.Others, 1), "Can you walk me through your last project", true, 1, [], Second, 2 * Second);
        // Actions from the utterance, its speech end and ticks at 5 s and 9 s are all gathered, so
        // a fire counts whether it comes at once or only after time passes.
        var actions = detector.OnUtterance(u, 2 * Second).Concat(detector.OnSpeechEnd(SourceId.Others, 2 * Second))
            .Concat(detector.Tick(5 * Second)).Concat(detector.Tick(9 * Second));

        // A coding probe (a long line that may ask for code) is not a question fire.
        Assert.Contains(actions.OfType<DetectorAction.Fire>(), f => !f.Trigger.Probe);
    }

    /// <summary>The model's part: the first request waits until it is cancelled; the next answers once that one has ended.</summary>
    private sealed class RestartedModel : IAnswerStreaming
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops the test's awaiter from running inline inside
        /// SetResult on the model's thread.
        /// </summary>
        public TaskCompletionSource FirstStarted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _firstEnded = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Interlocked gives each concurrent call its own count, so exactly one call takes the
        /// blocking path.
        /// </summary>
        private int _calls;

        public async IAsyncEnumerable<AnswerStreamEvent> StreamAsync(AnswerRequest request,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The first call waits on an infinite delay until its token is cancelled, and its
            // finally sets _firstEnded however it leaves.
            if (Interlocked.Increment(ref _calls) == 1)
            {
                FirstStarted.SetResult();
                try { await Task.Delay(Timeout.Infinite, cancellationToken); }
                finally { _firstEnded.SetResult(); }
            }
            // A later call streams only after the first run has fully unwound, so its text arrives
            // once the cancelled run is over.
            await _firstEnded.Task;
            await Task.Delay(200, cancellationToken);
            yield return new AnswerStreamEvent.TextDelta("A mutex is a lock.\n---\nOnly one thread holds it at a time.");
            yield return new AnswerStreamEvent.MessageStop("end_turn");
        }
    }

    [Fact(Timeout = 30_000)]
    public async Task A_question_started_again_while_its_first_run_streams_still_gets_its_answer()
    {
        var model = new RestartedModel();
        // With both hedge delays null, only the model's stream feeds the card.
        var engine = new AnswerEngine(model, new AnswerConfig { HedgeAfterSeconds = null, SecondHedgeAfterSeconds = null }, _ => { }, _ => { });
        var asked = new Trigger(1, new UtteranceKey(SourceId.Others, 1), "What is a mutex?", SourceId.Others, TriggerKind.Confirmed, 0, false);
        engine.Start(asked, "", []);
        await model.FirstStarted.Task;
        // The second Start comes only after the first stream has entered the model, and
        // Cards.Single below shows the restart still leaves one card.
        engine.Start(asked, "", []);

        // The cancelled first run ends without touching the new run, whose card streams to the end.
        for (var i = 0; i < 100 && engine.Cards.Single().ExpressStatus.Status != PhaseStatus.Done; i++) await Task.Delay(50);
        // The loop above polls up to 100 × 50 ms, about 5 s, before this final check.
        Assert.Equal(PhaseStatus.Done, engine.Cards.Single().ExpressStatus.Status);
    }

    [Fact(Timeout = 30_000)]
    public async Task A_session_start_the_relay_never_answers_fails_as_a_request_timeout()
    {
        // A loopback port that takes the connection and never answers.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 takes a free port, read back from LocalEndpoint. The OS completes the connection
        // from the backlog, but nothing ever reads or replies.
        silent.Start();
        using var relay = new LiveRelayClient(new Uri($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/"),
            new LiveRelayTokenProvider((_, _) => Task.FromResult("token")));

        // The failure must surface as an AnswerStreamException with a service code, not as a
        // socket error, and within the 30 s test limit.
        var failure = await Assert.ThrowsAsync<AnswerStreamException>(() => relay.StartLiveSessionAsync(CancellationToken.None));
        Assert.Equal("request_timeout", failure.ServiceCode);
    }

    [Fact(Timeout = 30_000)]
    public async Task A_sign_out_during_a_forced_token_refresh_leaves_no_token_cached()
    {
        // The fetch stays pending, so the forced refresh is still in flight when Invalidate runs.
        var fetched = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var tokens = new LiveRelayTokenProvider((_, _) => fetched.Task);
        var refresh = tokens.RefreshedBearerTokenAsync("rejected", CancellationToken.None);

        tokens.Invalidate();
        fetched.SetResult("fresh");

        // The caller still gets the token it waited for, but the null CachedAge shows it was not
        // stored after the invalidation.
        Assert.Equal("fresh", await refresh);
        Assert.Null(tokens.CachedAge);
    }

    [Fact]
    public void Worker_errors_and_metrics_decode_and_an_unknown_event_is_refused()
    {
        // The decoder takes bytes, so each JSON string is first encoded as UTF-8.
        WorkerEvent Decode(string json) => WorkerEventDecoder.Decode(Encoding.UTF8.GetBytes(json));

        var error = Assert.IsType<WorkerErrorEvent>(Decode("{\"type\":\"error\",\"stage\":\"asr\",\"message\":\"m\",\"recoverable\":true,\"session_valid\":true}"));
        Assert.Equal("m", error.Message);
        Assert.IsType<WorkerMetricsEvent>(Decode("{\"type\":\"metrics\",\"emitted_ns\":4}"));
        // An unrecognised type value raises UnknownType instead of yielding some default event.
        var bad = Assert.Throws<WorkerProtocolException>(() => Decode("{\"type\":\"nope\"}"));
        Assert.Equal(WorkerProtocolError.UnknownType, bad.Error);
    }

    [Fact]
    public void The_microphone_test_rates_a_quiet_take_poor_and_a_clipped_one_below_good()
    {
        static float[] Tone(float speech, float pause)
        {
            // 16000 samples per second for 3 s gives 48000 samples.
            var s = new float[16000 * 3];
            for (var i = 0; i < s.Length; i++)
                s[i] = (i / 800 % 10 < 7 ? speech : pause) * (float)Math.Sin(2 * Math.PI * 220 * i / 16000.0);
            return s;
        }
        // Speech peaking at 0.002 is the quiet take.
        Assert.Equal(MicrophoneTestRating.Poor, MicrophoneTestAnalysis.Rate(Tone(0.002f, 0.0005f)).Overall);
        // An amplitude of 1.5 clamped to ±1 flattens every peak, which gives the clipped take.
        var clipped = MicrophoneTestAnalysis.Rate(Tone(1.5f, 0.0005f).Select(x => Math.Clamp(x, -1f, 1f)).ToArray());
        Assert.NotEqual(MicrophoneTestRating.Good, clipped.Overall);
    }
}
