using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Live.Config;

namespace ValneLio.Tests.LiveJobs;

[Collection("Live")]
public sealed class CodingJobTests
{
    [Fact(Timeout = 60_000)]
    public async Task A_spoken_coding_request_is_confirmed_captured_and_answered_as_a_coding_card()
    {
        await using var rig = await LiveRig.StartAsync(["How would you solve the problem on the screen"]);
        rig.Settings = LiveSettings.Defaults with { MeetingApps = ["zoom.exe"] };
        rig.Running.Add("Zoom.exe");
        // What the screen shows: the problem, then the code the stand-in service sends back for it.
        rig.Ocr.Fragments = [new("Two Sum", 0.99, default), new("def two_sum(nums, target):", 0.99, default),
            new("    seen = {}", 0.99, default)];
        var model = await rig.ModelAsync(AppSettings.Defaults with { Configured = true });
        // As CompositionRoot joins them.
        await rig.Ui.Run(() => model.WireLiveCoding(rig.Live));

        // Running lists Zoom.exe, so the rig's sources include the meeting tone as well as the
        // microphone.
        await rig.Ui.Run(() => { rig.Live.CallInProgress = () => true; rig.Live.Activate(); });
        await rig.Listening();
        // Three seconds of tone on the Others source. The worker takes the words from the first
        // script line.
        rig.Meeting.Speak(3);

        // An approach question the model answers with code: the user is asked first.
        await rig.Until(() => rig.Overlays.ConfirmationUp is not null, 30);
        var confirmation = await rig.Ui.Run(() => rig.Overlays.ConfirmationUp!);
        Assert.Contains("solve the problem on the screen", confirmation.Request);
        // The screen is read exactly once, before the user has chosen.
        Assert.Equal(1, rig.Ocr.RecognizeCount);
        await rig.Ui.Run(() => confirmation.Resolve(LiveCodingDecision.Code));

        await rig.Until(() => rig.Overlays.LastStreamingResult?.FinishedResult is not null);
        var card = await rig.Ui.Run(() => rig.Overlays.LastStreamingResult!);
        Assert.Equal(ResultKind.Leetcode, card.FinishedResult!.Kind);
        Assert.Contains("def two_sum(nums, target):", card.Text);
    }
}
