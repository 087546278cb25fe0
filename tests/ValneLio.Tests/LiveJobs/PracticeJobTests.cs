using ValneLio.Live.Answer;
using ValneLio.Live.Profile;
using ValneLio.Live.Session;

namespace ValneLio.Tests.LiveJobs;

[Collection("Live")]
public sealed class PracticeJobTests
{
    [Fact(Timeout = 60_000)]
    public async Task The_role_bank_is_built_through_the_relay_and_practice_runs_a_mock_interview()
    {
        const string asked = "How would you approach operating Kafka clusters at scale?";
        await using var rig = await LiveRig.StartAsync([asked]);
        var profile = await rig.Ui.Run(() => rig.Profile());
        var role = Files.Txt(rig.Directory, "job.txt", "Senior Platform Engineer", "Operating Kafka clusters at scale", "On-call for the data platform");
        await rig.Ui.RunAsync(() => profile.AddFilesAsync([role], ContextFileKind.Role));
        await rig.Until(() => !profile.IsLoading);
        await rig.Ui.Run(() => profile.EnsurePracticeRoleBank(force: false));
        await rig.Until(() => profile.PracticeRoleBank is not null && !profile.IsPreparingPracticeRole);
        var bank = await rig.Ui.Run(() => profile.PracticeRoleBank!);
        Assert.Equal("Senior Platform Engineer", Assert.Single(bank.Jobs!).Title);
        Assert.Contains(bank.Questions, q => string.Equals(q.Question, asked, StringComparison.OrdinalIgnoreCase));

        // The user presses Practice and rehearses a bank question aloud; practice hears only the microphone.
        var page = await rig.PageAsync();
        await rig.Ui.Run(page.Practice);
        await rig.Listening();
        Assert.Equal(LiveStartMode.TestLive, await rig.Ui.Run(() => rig.Live.SessionMode));
        rig.Mic.Speak(3);
        await rig.Until(() => rig.Live.Cards.Any(c => c.ExpressStatus == PhaseState.Done), 30);
        Assert.Equal(asked.TrimEnd('?'), (await rig.Ui.Run(() => rig.Live.Cards[0])).Question.TrimEnd('?'), ignoreCase: true);
    }
}
