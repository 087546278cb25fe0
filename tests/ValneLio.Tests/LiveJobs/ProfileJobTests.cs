using ValneLio.Live.Config;
using ValneLio.Live.Profile;
using ValneLio.Windows.Live;

namespace ValneLio.Tests.LiveJobs;

[Collection("Live")]
public sealed class ProfileJobTests
{
    [Fact(Timeout = 60_000)]
    public async Task Resume_files_give_the_keyword_profile_then_AI_notes_through_the_relay()
    {
        await using var rig = await LiveRig.StartAsync([]);
        // AI notes are off so adding the files yields keyword notes and does not prepare answers
        // on its own.
        rig.Settings = LiveSettings.Defaults with { UseAINotes = false };
        var dir = rig.Directory;
        string[] files =
        [
            Files.Pdf(dir, "resume.pdf", "Experience", "Senior Engineer at Acme", "Built streaming pipelines with Kafka and Python"),
            Files.Docx(dir, "projects.docx", "Projects", "Provisioned the AWS estate with Terraform"),
            Files.Txt(dir, "notes.txt", "Tuned PostgreSQL queries for the billing service"),
        ];
        var profile = await rig.Ui.Run(() => rig.Profile());

        // The count returned is the number of files accepted: one each of PDF, Word and text.
        Assert.Equal(3, await rig.Ui.RunAsync(() => profile.AddFilesAsync(files)));
        await rig.Until(() => !profile.IsLoading && profile.Notes is not null);
        var keywords = await rig.Ui.Run(() => profile.Notes!);
        Assert.Equal(LiveProfileNotesKind.Keywords, keywords.Kind);
        foreach (var term in new[] { "Kafka", "Python", "Terraform", "AWS", "PostgreSQL" }) Assert.Contains(term, keywords.Text);

        rig.Settings = rig.Settings with { UseAINotes = true };
        // RegenerateAsync rebuilds the notes under the settings now in force, with AI notes turned
        // on.
        await rig.Ui.RunAsync(profile.RegenerateAsync);
        await rig.Until(() => !profile.IsLoading);
        var notes = await rig.Ui.Run(() => profile.Notes!);
        Assert.Equal(LiveProfileNotesKind.Ai, notes.Kind);
        Assert.Null(await rig.Ui.Run(() => profile.NotesError));
        Assert.Contains("Provisioned the AWS estate with Terraform", notes.Text);
        Assert.Contains("Terraform", (await rig.Ui.RunAsync(profile.ProfileAsync))?.Profile);
    }

    [Theory]
    [InlineData("huge.txt", 5 * 1024 * 1024 + 1, "is over 5 MB")]
    [InlineData("photo.png", 100, "use PDF, Word, RTF, text or Markdown")]
    public async Task A_file_over_the_limit_or_of_another_kind_is_refused(string name, int bytes, string message)
    {
        var dir = Directory.CreateTempSubdirectory("lj").FullName;
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, Enumerable.Repeat((byte)'a', bytes).ToArray());
        var profile = WindowsLive.CreateProfile(() => LiveSettings.Defaults, _ => Task.CompletedTask,
            dir, () => false, null!, null);

        // A refusal gives a count of 0, puts the reason in AttachMessage and keeps no attachment.
        Assert.Equal(0, await profile.AddFilesAsync([path]));
        Assert.Contains(message, profile.AttachMessage);
        Assert.Empty(profile.Attachments);
    }
}
