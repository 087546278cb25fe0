using System.Text;
using ValneLio.Live.Audio;
using ValneLio.Live.Detection;
using ValneLio.Live.Transcript;
using ValneLio.Live.Worker;

namespace ValneLio.Tests.Live;

public sealed class LiveRulesTests
{
    private const ulong Second = 1_000_000_000UL;

    [Fact]
    public void A_request_phrase_fires_as_a_question()
    {
        var detector = new QuestionDetector();
        var u = new Utterance(new UtteranceKey(SourceId.Others, 1), "Can you walk me through your last project", true, 1, [], Second, 2 * Second);
        var actions = detector.OnUtterance(u, 2 * Second).Concat(detector.OnSpeechEnd(SourceId.Others, 2 * Second))
            .Concat(detector.Tick(5 * Second)).Concat(detector.Tick(9 * Second));

        // A coding probe (a long line that may ask for code) is not a question fire.
        Assert.Contains(actions.OfType<DetectorAction.Fire>(), f => !f.Trigger.Probe);
    }

    [Fact]
    public void Worker_errors_and_metrics_decode_and_an_unknown_event_is_refused()
    {
        WorkerEvent Decode(string json) => WorkerEventDecoder.Decode(Encoding.UTF8.GetBytes(json));

        var error = Assert.IsType<WorkerErrorEvent>(Decode("{\"type\":\"error\",\"stage\":\"asr\",\"message\":\"m\",\"recoverable\":true,\"session_valid\":true}"));
        Assert.Equal("m", error.Message);
        Assert.IsType<WorkerMetricsEvent>(Decode("{\"type\":\"metrics\",\"emitted_ns\":4}"));
        var bad = Assert.Throws<WorkerProtocolException>(() => Decode("{\"type\":\"nope\"}"));
        Assert.Equal(WorkerProtocolError.UnknownType, bad.Error);
    }

    [Fact]
    public void The_microphone_test_rates_a_quiet_take_poor_and_a_clipped_one_below_good()
    {
        static float[] Tone(float speech, float pause)
        {
            var s = new float[16000 * 3];
            for (var i = 0; i < s.Length; i++)
                s[i] = (i / 800 % 10 < 7 ? speech : pause) * (float)Math.Sin(2 * Math.PI * 220 * i / 16000.0);
            return s;
        }
        Assert.Equal(MicrophoneTestRating.Poor, MicrophoneTestAnalysis.Rate(Tone(0.002f, 0.0005f)).Overall);
        var clipped = MicrophoneTestAnalysis.Rate(Tone(1.5f, 0.0005f).Select(x => Math.Clamp(x, -1f, 1f)).ToArray());
        Assert.NotEqual(MicrophoneTestRating.Good, clipped.Overall);
    }
}
