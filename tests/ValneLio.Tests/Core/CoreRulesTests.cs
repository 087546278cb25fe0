using System.Net;
using System.Text;
using ValneLio.Core.Analysis;
using ValneLio.Core.Auth;
using ValneLio.Core.Companion;
using ValneLio.Core.Models;
using ValneLio.Core.Notices;
using ValneLio.Core.Testing.Fakes;

namespace ValneLio.Tests.Core;

public sealed class CoreRulesTests
{
    [Fact]
    public void Notices_needing_you_come_first_then_the_loudest()
    {
        var now = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        var inputs = new NoticeInputs { SignedIn = true, Paused = true, LacksSubscription = true, UsageWarning = true, UsagePercent = 85 };

        var visible = NoticeLogic.Visible(NoticeLedger.Empty, NoticeLogic.Candidates(inputs, now), now);

        Assert.Equal([NoticeId.NoSubscription, NoticeId.Paused, NoticeId.UsageHigh], visible.Select(n => n.Kind));
    }

    [Theory]
    [InlineData(85, false, true, false)]
    [InlineData(40, true, false, true)]
    public void The_usage_gauge_warns_and_a_reached_limit_stops_live(int percent, bool limited, bool warning, bool liveLimited)
    {
        var clock = new FakeClock();
        var usage = new DailyUsage(percent, limited, clock.UtcNow.AddHours(3), UsageWindow.Day);

        var gauge = DailyUsageGauge.FromState(new DailyUsageState.Loaded(usage), clock, TimeZoneInfo.Utc, System.Globalization.CultureInfo.InvariantCulture);

        Assert.Equal(warning, gauge.Warning);
        Assert.Equal(liveLimited, LiveUsageLimit.From(gauge) is not null);
        Assert.StartsWith("Resets at", gauge.ResetText);
    }

    [Theory]
    [InlineData("  @chris ", true, false)]
    [InlineData("c hris", false, false)]
    [InlineData("Admin", true, true)]
    [InlineData("ab", false, false)]
    public void Handles_are_normalised_then_checked_for_format_and_reserved_names(string typed, bool valid, bool reserved)
    {
        var handle = HandleRules.Normalise(typed);

        Assert.Equal(valid, HandleRules.IsValidFormat(handle));
        Assert.Equal(reserved, HandleRules.IsReserved(handle));
    }

    [Fact]
    public async Task A_restore_retry_after_the_saved_session_expired_signs_out()
    {
        var clock = new FakeClock();
        var api = new FakeAuthApi(clock);
        var secrets = new FakeSecretStore();
        secrets.Write(AuthenticationService.SessionKey, new SessionRecord("refresh-token", clock.UtcNow.AddDays(1)).ToJson());
        var auth = new AuthenticationService(api, secrets, new DeviceIdentity(secrets, new FakeDeviceInfo()), new FakeBrowserLauncher(),
            new FakeProtocolCallbackSource(), clock, new RecordingLogSink(), FakeAuthApi.DefaultBaseUrl);
        api.Refresh.Throws(new AuthUnavailableException());
        await auth.RestoreAsync(CancellationToken.None);
        Assert.IsType<AuthenticationState.RestoreFailed>(auth.State);

        clock.Advance(TimeSpan.FromDays(2));
        await auth.RetryRestoreAsync(CancellationToken.None);

        Assert.IsType<AuthenticationState.SignedOut>(auth.State);
        Assert.Null(secrets.Read(AuthenticationService.SessionKey));
    }

    [Fact]
    public async Task The_analysis_stream_gives_the_deltas_the_details_and_the_result()
    {
        const string body =
            "event: open\ndata: {}\n\n" +
            "event: text\ndata: {\"text\":\"B is \"}\n\n" +
            ": keep-alive\n\n" +
            "event: text\ndata: {\"text\":\"right\"}\n\n" +
            "event: result\ndata: {\"request_id\":\"r1\",\"result\":\"B is right\",\"result_kind\":\"mcAnswer\"}\n\n" +
            "event: section\ndata: {\"why\":\"B\"}\n\n";
        var client = new AnalysisClient(new Uri("http://127.0.0.1:8787/"), new Reply(HttpStatusCode.OK, body));
        var observer = new Recorder();

        var outcome = await client.AnalyzeAsync(Request(), "token", observer, CancellationToken.None);

        Assert.Equal(["B is ", "right"], observer.Deltas);
        Assert.Equal(new AnalysisResult("r1", "B is right", ResultKind.McAnswer, null, null), outcome.Result);
        Assert.Equal(outcome.Result, observer.Answer);
        Assert.Equal(["{\"why\":\"B\"}"], observer.Details);
    }

    [Fact]
    public async Task The_plain_delta_vocabulary_gives_every_delta()
    {
        const string body =
            "event: delta\ndata: Paris is \n\n" +
            "event: delta\ndata: the capital.\n\n" +
            "event: result\ndata: {\"request_id\":\"r3\",\"result\":\"Paris is the capital.\",\"result_kind\":\"text\"}\n\n";
        var client = new AnalysisClient(new Uri("http://127.0.0.1:8787/"), new Reply(HttpStatusCode.OK, body));
        var observer = new Recorder();

        var outcome = await client.AnalyzeAsync(Request(), "token", observer, CancellationToken.None);

        Assert.Equal(["Paris is ", "the capital."], observer.Deltas);
        Assert.Equal("Paris is the capital.", outcome.Result.Result);
    }

    [Fact]
    public async Task A_cut_off_analysis_stream_keeps_the_text_and_the_service_error()
    {
        const string body =
            "event: text\ndata: {\"text\":\"partial\"}\n\n" +
            "event: error\ndata: {\"error\":{\"code\":\"model_timeout\",\"message\":\"slow\",\"request_id\":\"r2\"}}\n\n";
        var client = new AnalysisClient(new Uri("http://127.0.0.1:8787/"), new Reply(HttpStatusCode.OK, body));

        var cut = await Assert.ThrowsAsync<StreamCutOffException>(() => client.AnalyzeAsync(Request(), "token", new Recorder(), CancellationToken.None));

        Assert.Equal("partial", cut.PartialText);
        Assert.Equal(new ValneLioError.Service("upstream_error", 504, "r2"), cut.Error);
    }

    [Fact]
    public void The_secure_channel_opens_in_order_and_refuses_tampering_and_replay()
    {
        var keys = CompanionSessionKeys.Derive(new byte[32].Select((_, i) => (byte)(i + 1)).ToArray(), new byte[32]);
        using var phone = new CompanionSecureChannel(keys, CompanionChannelRole.Initiator);
        using var mac = new CompanionSecureChannel(keys, CompanionChannelRole.Responder);

        var first = phone.Seal(Encoding.UTF8.GetBytes("hello"));
        var second = phone.Seal(Encoding.UTF8.GetBytes("again"));
        var tampered = (byte[])second.Clone();
        tampered[^1] ^= 1;

        Assert.Equal("hello", Encoding.UTF8.GetString(mac.Open(first)));
        Assert.Equal(CompanionChannelError.AuthenticationFailed, Assert.Throws<CompanionChannelException>(() => mac.Open(tampered)).Error);
        Assert.Equal("again", Encoding.UTF8.GetString(mac.Open(second)));
        Assert.Equal(CompanionChannelError.UnexpectedCounter, Assert.Throws<CompanionChannelException>(() => mac.Open(first)).Error);
    }

    private static AnalyzeRequest Request() =>
        new(null, "Which is right? A or B", "1.0.0", new ClientMetrics(0, 0, 0, 0, null, null), DeliveryMode.Overlay, Stream: true, IncludeReasoning: false);

    private sealed class Reply(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "text/event-stream") });
    }

    private sealed class Recorder : IAnalysisStreamObserver
    {
        public List<string> Deltas { get; } = [];
        public List<string> Details { get; } = [];
        public AnalysisResult? Answer { get; private set; }
        public void OnDelta(string text) => Deltas.Add(text);
        public void OnAnswer(AnalysisResult answer) => Answer = answer;
        public void OnDetails(string json) => Details.Add(json);
    }
}
