using ValneLio.Core.Testing.Fakes;
using ValneLio.Live.Audio;
using ValneLio.Tests.Service;
using ValneLio.Windows.Audio;

namespace ValneLio.Tests.LiveJobs;

public sealed class MicrophoneJobTests
{
    [Fact(Timeout = 30_000)]
    public async Task A_take_is_rated_and_played_back()
    {
        using var ui = new UiThread();
        // The onboarding page's factory, over its UI-testing microphone (a scripted voice) and silent speakers,
        // its timers ticking on the UI thread.
        var test = await ui.Run(() => MicrophoneTestFactory.Create(uiTesting: true, new TimerScheduler(ui.Post), new RecordingLogSink()));
        await ui.Run(test.Start);
        // Stops only after 1.5 seconds of listening with some level heard, so the rating below has
        // a voiced take to judge.
        await ui.Until(() => test.Phase == MicrophoneTestPhase.Listening && test.Elapsed >= 1.5 && test.Level > 0);
        await ui.Run(test.StopEarly);

        var result = await ui.Run(() => test.Result);
        Assert.Equal(MicrophoneTestPhase.Result, await ui.Run(() => test.Phase));
        Assert.Equal(MicrophoneTestRating.Good, result?.Overall);
        Assert.True(result!.HeardSound);
        Assert.Contains(await ui.Run(() => test.RecordedBars), bar => bar > 0);

        await ui.Run(test.TogglePlayback);
        Assert.True(await ui.Run(() => test.IsPlaying));
        // Playback has to end by itself without a second toggle; the wait gives it up to 10.
        await ui.Until(() => !test.IsPlaying, 10);
    }

    [Fact(Timeout = 30_000)]
    public async Task A_denied_microphone_lands_in_the_denied_phase()
    {
        using var ui = new UiThread();
        // The "denied" argument makes the microphone refuse access, so no take exists and Result
        // stays null.
        var test = await ui.Run(() => MicrophoneTestFactory.Create(uiTesting: true, new TimerScheduler(ui.Post), new RecordingLogSink(), "denied"));
        await ui.Run(test.Start);
        await ui.Until(() => test.Phase == MicrophoneTestPhase.Denied);
        Assert.Null(await ui.Run(() => test.Result));
    }
}
