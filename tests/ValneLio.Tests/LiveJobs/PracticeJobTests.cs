using ValneLio.Live.Answer;
using ValneLio.Live.Config;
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
        // The one scripted utterance is both the question the bank must hold and what practice
        // hears later.
        await using var rig = await LiveRig.StartAsync([asked]);
        var profile = await rig.Ui.Run(() => rig.Profile());
        var role = Files.Txt(rig.Directory, "job.txt", "Senior Platform Engineer", "Operating Kafka clusters at scale", "On-call for the data platform");
        await rig.Ui.RunAsync(() => profile.AddFilesAsync([role], ContextFileKind.Role));
        // The role file must finish loading before the bank is asked for, because the bank is
        // built from it.
        await rig.Until(() => !profile.IsLoading);
        await rig.Ui.Run(() => profile.EnsurePracticeRoleBank(force: false));
        // Waits for the bank and for preparation to finish before reading it.
        await rig.Until(() => profile.PracticeRoleBank is not null && !profile.IsPreparingPracticeRole);
        var bank = await rig.Ui.Run(() => profile.PracticeRoleBank!);
        Assert.Equal("Senior Platform Engineer", Assert.Single(bank.Jobs!).Title);
        Assert.Contains(bank.Questions, q => string.Equals(q.Question, asked, StringComparison.OrdinalIgnoreCase));

        // The user presses Practice and rehearses a bank question aloud; practice hears only the microphone.
        var page = await rig.PageAsync();
        await rig.Ui.Run(page.Practice);
        await rig.Listening();
        // Practice runs in TestLive mode, not as a meeting session.
        Assert.Equal(LiveStartMode.TestLive, await rig.Ui.Run(() => rig.Live.SessionMode));
        rig.Mic.Speak(3);
        await rig.Until(() => rig.Live.Cards.Any(c => c.ExpressStatus == PhaseState.Done), 30);
        // Compared without trailing question marks and ignoring case, because the transcribed card
        // question can differ from the bank's in both.
        Assert.Equal(asked.TrimEnd('?'), (await rig.Ui.Run(() => rig.Live.Cards[0])).Question.TrimEnd('?'), ignoreCase: true);
    }

    /// <summary>The model's part in labelling: its replies in turn, the last one from then on.</summary>
    private sealed class Replies(params string[] replies) : IAnswerStreaming
    {
        /// <summary>
        /// Counts calls so each call takes the next reply and the last one repeats after that. With
        /// two replies, calls 0, 1 and 2 get replies 0, 1 and 1.
        /// </summary>
        private int _call;

        public async IAsyncEnumerable<AnswerStreamEvent> StreamAsync(AnswerRequest request,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Yields first, so the reply always arrives after the caller awaits and never
            // synchronously.
            await Task.Yield();
            yield return new AnswerStreamEvent.TextDelta(replies[Math.Min(_call++, replies.Length - 1)]);
        }
    }

    [Fact(Timeout = 60_000)]
    public async Task Labelling_that_failed_runs_again_when_the_user_retries()
    {
        using var ui = new UiThread();
        var dir = Directory.CreateTempSubdirectory("lj").FullName;
        var resume = LiveProfileStore.CopyIn(Files.Txt(dir, "resume.txt", "Tuned PostgreSQL queries for the billing service"), [], dir,
            kind: ContextFileKind.AboutMe);
        LiveProfileStore.WriteAttachments([resume], dir);
        // The saved bank's question has no label yet.
        LiveProfileStore.WritePrepared(dir, new PreparedBankFile(resume.Sha256, LiveProfileStore.IsoNow(),
            [new PreparedPoint("p1", "Billing queries", "Tuned PostgreSQL queries for the billing service", [1],
                [new PreparedQA("p1q1", "How did you speed up the billing queries?", "I tuned the slowest queries.", "")])]));
        // The first reply labels nothing, the retry's labels the question.
        var model = new Replies("{\"labels\":[]}",
            "{\"labels\":[{\"id\":\"p1q1\",\"category\":\"technical\",\"tags\":[\"PostgreSQL\"],\"pq\":\"How did you speed up the billing queries?\"}]}");
        // preparesAnswers and PracticeWanted are both on, so PreparePracticeQuestions labels the
        // saved bank.
        var profile = await ui.Run(() => new LiveProfileService(() => LiveSettings.Defaults, _ => Task.CompletedTask, dir,
            new ResumeTextExtractor(), () => model, preparesAnswers: true) { PracticeWanted = () => true });

        await ui.Run(profile.PreparePracticeQuestions);
        await ui.Until(() => !profile.IsLabelingPreparedAnswers);
        // The empty label list leaves the category null. That failed labelling is what the retry
        // has to redo.
        Assert.Null(await ui.Run(() => profile.Prepared!.Points[0].Qa[0].Category));

        await ui.Run(profile.RetryPracticePreparation);
        await ui.Until(() => !profile.IsLabelingPreparedAnswers);
        // The retry gets the second reply because Replies moves on with each call.
        Assert.Equal("technical", await ui.Run(() => profile.Prepared!.Points[0].Qa[0].Category));
    }
}
