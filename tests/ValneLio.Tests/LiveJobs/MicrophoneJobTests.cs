using ValneLio.Core.Testing.Fakes;
using ValneLio.Live.Audio;
using ValneLio.Windows.Audio;
using ValneLio.Windows.Overlay;

namespace ValneLio.Tests.LiveJobs;

public class MicrophoneJobTests
{
    /// <summary>The UI-thread timers the onboarding step ticks on.</summary>
    private sealed class Scheduler(UiThread ui) : IOverlayScheduler
    {
        public IDisposable After(TimeSpan delay, Action action) => new Timer(_ => ui.Post(action), null, delay, Timeout.InfiniteTimeSpan);

        public IDisposable Every(TimeSpan interval, Action tick) => new Timer(_ => ui.Post(tick), null, interval, interval);

        public void Post(Action action) => ui.Post(action);
    }

    [Fact(Timeout = 30_000)]
    public async Task ATakeIsRatedAndPlayedBack()
    {
        using var ui = new UiThread();
        // The onboarding page's factory, over its UI-testing microphone (a scripted voice) and silent speakers.
        var test = await ui.Run(() => MicrophoneTestFactory.Create(uiTesting: true, new Scheduler(ui), new RecordingLogSink()));
        await ui.Run(test.Start);
        await ui.Until(() => test.Phase == MicrophoneTestPhase.Listening && test.Elapsed >= 1.5 && test.Level > 0);
        await ui.Run(test.StopEarly);

        var result = await ui.Run(() => test.Result);
        Assert.Equal(MicrophoneTestPhase.Result, await ui.Run(() => test.Phase));
        Assert.Equal(MicrophoneTestRating.Good, result?.Overall);
        Assert.True(result!.HeardSound);
        Assert.Contains(await ui.Run(() => test.RecordedBars), bar => bar > 0);

        await ui.Run(test.TogglePlayback);
        Assert.True(await ui.Run(() => test.IsPlaying));
        await ui.Until(() => !test.IsPlaying, 10);
    }

    [Fact(Timeout = 30_000)]
    public async Task ADeniedMicrophoneLandsInTheDeniedPhase()
    {
        using var ui = new UiThread();
        var test = await ui.Run(() => MicrophoneTestFactory.Create(uiTesting: true, new Scheduler(ui), new RecordingLogSink(), "denied"));
        await ui.Run(test.Start);
        await ui.Until(() => test.Phase == MicrophoneTestPhase.Denied);
        Assert.Null(await ui.Run(() => test.Result));
    }
}
