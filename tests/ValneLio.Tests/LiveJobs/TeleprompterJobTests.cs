using ValneLio.Live.Answer;
using ValneLio.Live.Config;
using ValneLio.Live.Presentation;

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
        // The card's first section is read under the summary's name and colour, the second under the details'.
        Assert.Equal(["Summary", "Details"], await rig.Ui.Run(() => teleprompter.Phrases.Select(p => TeleprompterStyle.SectionName(p.Part)).ToArray()));

        // Live hears the user's own voice on the microphone and the prompter follows it into the second phrase.
        rig.Mic.Speak(5);
        await rig.Until(() => teleprompter.Index == 1 && teleprompter.CurrentWord > 0);
        Assert.Equal(card.Id, await rig.Ui.Run(() => teleprompter.CardId));
    }

    [Fact]
    public void A_long_translation_shows_the_sentences_up_to_the_spoken_one_within_the_budget()
    {
        string[] sentences =
        [
            "We moved the billing service from virtual machines to Kubernetes last year.",
            "The first step was packaging every worker and its scheduled jobs as containers.",
            "Then both stacks ran side by side for a month while we compared their error rates.",
            "Traffic moved over one region at a time behind a feature flag.",
            "The old machines were retired once the new cluster matched them.",
            "Hosting costs fell by about a third after the move.",
        ];

        // A third of the way through, the second sentence is being spoken.
        var shown = TeleprompterTranslation.Excerpt(string.Join(" ", sentences), 0.3);
        Assert.Equal(sentences[0] + " " + sentences[1], shown);
        Assert.True(TeleprompterTranslation.Width(shown) <= TeleprompterTranslation.ExcerptBudget);
    }
}
