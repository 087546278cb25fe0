using System.IO.Compression;
using System.Net;
using System.Text;
using ValneLio.Live.Answer;
using ValneLio.Live.Audio;
using ValneLio.Live.Detection;
using ValneLio.Live.Profile;
using ValneLio.Live.Relay;
using ValneLio.Live.Teleprompter;
using ValneLio.Live.Transcript;
using ValneLio.Live.Worker;

namespace ValneLio.Tests.Live;

public class LiveRulesTests
{
    private const ulong Second = 1_000_000_000UL;

    private static bool Fires(string spoken)
    {
        var detector = new QuestionDetector();
        var u = new Utterance(new UtteranceKey(SourceId.Others, 1), spoken, true, 1, [], Second, 2 * Second);
        var actions = detector.OnUtterance(u, 2 * Second).Concat(detector.OnSpeechEnd(SourceId.Others, 2 * Second))
            .Concat(detector.Tick(5 * Second)).Concat(detector.Tick(9 * Second));
        // A coding probe (a long line that may ask for code) is not a question fire.
        return actions.OfType<DetectorAction.Fire>().Any(f => !f.Trigger.Probe);
    }

    [Theory]
    [InlineData("How do you handle database migrations in production", true)]
    [InlineData("Can you walk me through your last project", true)]
    [InlineData("We moved the billing service to Kubernetes last year", false)]
    public void QuestionDetectionFiresOnSpokenQuestionsOnly(string spoken, bool fires) =>
        Assert.Equal(fires, Fires(spoken));

    [Fact]
    public void TeleprompterFollowsSpokenWords()
    {
        var follower = new SpeechFollower();
        follower.SetPhrases([
            new Phrase(["I", "led", "the", "migration", "to", "Kubernetes."], true, PhrasePart.Lead, 0),
            new Phrase(["It", "cut", "our", "deploy", "time", "in", "half."], true, PhrasePart.Continuation, 6),
            new Phrase(["Then", "we", "added", "canary", "releases."], true, PhrasePart.Continuation, 13),
        ]);
        follower.Hear(1, "I led the migration to Kubernetes it cut our deploy", 1.0);
        follower.Tick(2.0);
        Assert.True(follower.HasStarted);
        Assert.Equal(1, follower.Index);
    }

    [Fact]
    public void WorkerProtocolEncodesCommandsAndDecodesEvents()
    {
        var start = Encoding.UTF8.GetString(new WorkerCommand.Start("s1", [SourceId.You, SourceId.Others], "en").EncodeLine());
        Assert.Equal("{\"type\":\"start\",\"session\":\"s1\",\"sources\":[\"you\",\"others\"],\"language\":\"en\"}\n", start);

        WorkerEvent Decode(string json) => WorkerEventDecoder.Decode(Encoding.UTF8.GetBytes(json));
        var t = Assert.IsType<TranscriptEvent>(Decode(
            "{\"type\":\"transcript\",\"session\":\"s1\",\"source\":\"others\",\"utterance\":3,\"revision\":2,\"final\":true," +
            "\"text\":\"how are you\",\"words\":[{\"w\":\"how\",\"s\":0,\"e\":200}],\"emitted_ns\":5}"));
        Assert.Equal(("how are you", SourceId.Others, true), (t.Text, t.Source, t.IsFinal));
        Assert.IsType<AckEvent>(Decode("{\"type\":\"ack\",\"session\":\"s1\",\"source\":\"you\",\"seq\":0,\"first_sample\":0,\"n\":160,\"received_ns\":1,\"processed_ns\":2}"));
        Assert.IsType<SpeechEndEvent>(Decode("{\"type\":\"speech_end\",\"session\":\"s1\",\"source\":\"you\",\"sample\":16000,\"emitted_ns\":3}"));
        Assert.IsType<FinishedEvent>(Decode("{\"type\":\"finished\",\"session\":\"s1\",\"cancelled\":false,\"last_sample\":{\"you\":16000}}"));
        Assert.IsType<WorkerErrorEvent>(Decode("{\"type\":\"error\",\"stage\":\"asr\",\"message\":\"m\",\"recoverable\":true,\"session_valid\":true}"));
        Assert.IsType<WorkerMetricsEvent>(Decode("{\"type\":\"metrics\",\"emitted_ns\":4}"));
        Assert.IsType<ReadyEvent>(Decode("{\"type\":\"ready\",\"v\":1,\"backend_requested\":\"cpu\",\"backend_observed\":\"cpu\",\"model_path\":\"m\"," +
            "\"load_ms\":1,\"warmup_ms\":1,\"runtime_version\":\"1\",\"chunk_ms\":560,\"streaming_config\":{}}"));
        var bad = Assert.Throws<WorkerProtocolException>(() => Decode("{\"type\":\"nope\"}"));
        Assert.Equal(WorkerProtocolError.UnknownType, bad.Error);
    }

    private sealed class SseHandler(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(body, Encoding.UTF8, "text/event-stream"),
            });
    }

    [Fact]
    public async Task RelaySseDecodesIntoAnswerText()
    {
        static string Data(string json) => "event: x\ndata: " + json + "\n\n";
        var body = Data("{\"type\":\"message_start\",\"message\":{\"usage\":{\"input_tokens\":12}}}")
            + Data("{\"type\":\"content_block_delta\",\"delta\":{\"type\":\"text_delta\",\"text\":\"I used \"}}")
            + Data("{\"type\":\"ping\"}")
            + Data("{\"type\":\"content_block_delta\",\"delta\":{\"type\":\"text_delta\",\"text\":\"Postgres.\"}}")
            + Data("{\"type\":\"message_delta\",\"delta\":{\"stop_reason\":\"end_turn\"},\"usage\":{\"output_tokens\":3}}")
            + Data("{\"type\":\"message_stop\"}");
        using var relay = new LiveRelayClient(new Uri("http://127.0.0.1:8787/"),
            new LiveRelayTokenProvider((_, _) => Task.FromResult("token")), () => new SseHandler(body));
        var text = new StringBuilder();
        string? stop = null;
        await foreach (var e in relay.StreamAsync(new AnswerRequest("system", "question", 100), RelayPurpose.Answer))
        {
            if (e is AnswerStreamEvent.TextDelta d) text.Append(d.Text);
            if (e is AnswerStreamEvent.MessageStop s) stop = s.StopReason;
        }
        Assert.Equal("I used Postgres.", text.ToString());
        Assert.Equal("end_turn", stop);
    }

    [Fact]
    public void ResumeKeywordProfileFromTxtAndDocx()
    {
        const string resume = "Experience\nSenior Engineer, Acme Corp\nBuilt data pipelines in Python and Kafka, deployed on Kubernetes and AWS.\n";
        var dir = Directory.CreateTempSubdirectory().FullName;
        var txt = Path.Combine(dir, "resume.txt");
        File.WriteAllText(txt, resume);
        var docx = Path.Combine(dir, "resume.docx");
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
        {
            w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                + string.Concat(resume.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => $"<w:p><w:r><w:t>{l}</w:t></w:r></w:p>"))
                + "</w:body></w:document>");
        }
        var extractor = new ResumeTextExtractor();
        foreach (var path in new[] { txt, docx })
        {
            var profile = extractor.KeywordProfile(path).Profile;
            foreach (var term in new[] { "Python", "Kafka", "Kubernetes", "AWS" }) Assert.Contains(term, profile);
        }
    }

    [Fact]
    public void MicrophoneTestRatesGeneratedSamples()
    {
        static float[] Tone(float speech, float pause)
        {
            var s = new float[16000 * 3];
            for (var i = 0; i < s.Length; i++)
                s[i] = (i / 800 % 10 < 7 ? speech : pause) * (float)Math.Sin(2 * Math.PI * 220 * i / 16000.0);
            return s;
        }
        Assert.Equal(MicrophoneTestRating.Good, MicrophoneTestAnalysis.Rate(Tone(0.25f, 0.0005f)).Overall);
        var quiet = MicrophoneTestAnalysis.Rate(Tone(0.002f, 0.0005f));
        Assert.Equal(MicrophoneTestRating.Poor, quiet.Overall);
        var clipped = MicrophoneTestAnalysis.Rate(Tone(1.5f, 0.0005f).Select(x => Math.Clamp(x, -1f, 1f)).ToArray());
        Assert.NotEqual(MicrophoneTestRating.Good, clipped.Overall);
    }
}
