using ValneLio.Live.Answer;
using ValneLio.Live.Config;

namespace ValneLio.Tests.LiveJobs;

[Collection("Live")]
public sealed class TeleprompterJobTests
{
    [Fact(Timeout = 60_000)]
    public async Task The_shown_answer_advances_as_the_user_speaks_it()
    {
        const string question = "How do you handle database migrations in production";
        // The interviewer asks; then the user reads the answer card aloud (the stand-in relay leads with the question).
        await using var rig = await LiveRig.StartAsync([question, question + " " + question]);
        rig.Settings = LiveSettings.Defaults with { MeetingApps = ["zoom.exe"], ShowTeleprompter = true };
        rig.Running.Add("Zoom.exe");
        await rig.Ui.Run(() => { rig.Live.CallInProgress = () => true; rig.Live.Activate(); });
        await rig.Listening();
        rig.Meeting.Speak(3);
        await rig.Until(() => rig.Live.Cards.Any(c => c.AdvancedStatus == PhaseState.Done), 30);

        var teleprompter = rig.Live.Teleprompter;
        var card = await rig.Ui.Run(() => rig.Live.Cards[0]);
        Assert.Equal((card.Id, 0, 2), await rig.Ui.Run(() => (teleprompter.CardId, teleprompter.Index, teleprompter.Phrases.Count)));

        // Live hears the user's own voice on the microphone and the prompter follows it into the second phrase.
        rig.Mic.Speak(5);
        await rig.Until(() => teleprompter.Index == 1 && teleprompter.CurrentWord > 0);
        Assert.Equal(card.Id, await rig.Ui.Run(() => teleprompter.CardId));
    }
}
