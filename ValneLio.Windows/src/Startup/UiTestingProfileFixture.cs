using System;
using System.Collections.Generic;
using System.IO;
using ValneLio.Core.Orchestration;
using ValneLio.Live.Audio;
using ValneLio.Live.Answer;
using ValneLio.Live.Config;
using ValneLio.Live.Metrics;
using ValneLio.Live.Pipeline;
using ValneLio.Core.Platform;
using ValneLio.Live.Profile;
using ValneLio.Live.Relay;
using ValneLio.Live.Session;
using ValneLio.Live.Speech;
using ValneLio.Windows.ViewModels;

namespace ValneLio.Windows.Startup;

/// <summary>
/// A --ui-testing fixture with the Live profile service wired to a fixed
/// extractor and no API. That is what makes the notes seeds real rather than
/// placeholders: "cards" is the DONE state generated from the seeded files,
/// "edited" is the same with a hand edit on top, "prepared" adds a prepared
/// question bank, "resume" and "job" carry a resume and optionally a role
/// brief, and "legacy" is a resume path from an older build. It wires the
/// production LiveProfileService, so every seed is a state the feature can
/// actually reach.
/// </summary>
public sealed class UiTestingProfileFixture
{
    /// <summary>
    /// The one resume the seeds use: one section with one measured result.
    /// </summary>
    public const string ResumeText =
"""
Experience
Platform engineer
- Built search ranking, 30% faster queries

""";

    /// <summary>
    /// The notes the resume seeds carry, framed as prior experience and skills,
    /// so the cards read like a resume without running the summariser.
    /// </summary>
    public const string ResumeNotes =
        "Experience: platform engineer; built search ranking, 30% faster queries\n" +
        "Skills: Python; Kafka";

    public const string ProjectsText =
"""
Projects
- Feature store for model rollout, days to hours
- Event streaming migration, 4x throughput

""";

    public const string NotesText =
        "Spoken languages: German, conversational. Mentored five engineers.\n";

    /// <summary>
    /// What the three files look like once classified: experience, skills,
    /// projects, other, in the order the extractor emits them.
    /// </summary>
    public const string CardsNotes =
        "Experience: platform engineer; built search ranking, 30% faster queries; led event streaming migration, 4x throughput\n" +
        "Skills: Python; Kafka; Kubernetes; PostgreSQL\n" +
        "Projects: feature store for model rollout, cut releases from days to hours\n" +
        "Other: German, conversational; mentored five engineers";

    public const string JobText =
"""
About the role
We are looking for a backend engineer. You will build our search platform.
Responsibilities
- Own the indexing pipeline
Requirements
- Python, HNSW and Kafka. Nice to have: Rust.

""";

    public const string JobNotes =
        "Role: backend engineer, search platform\n" +
        "Tech stack: Python; HNSW; Kafka\n" +
        "Requirements: vector search";

    public const string JobAnalysis =
        "What the role is about\n" +
        "- Owning the search platform end to end: indexing, ranking and serving.\n" +
        "\n" +
        "Tech stack\n" +
        "- HNSW: a graph index for fast approximate nearest-neighbour search.\n" +
        "- Kafka: the event log the indexer reads from.\n" +
        "\n" +
        "What they will probably ask\n" +
        "- How you would keep the index fresh under heavy writes.\n" +
        "- How you would measure search quality.";

    private LiveSettings _settings = LiveSettings.Defaults;

    public LiveProfileService Profile { get; }

    /// <summary>The live session, wired to fakes that need no device, model or server.</summary>
    public UiTestingLiveFixture Live { get; }

    /// <summary>
    /// A live session wired to <paramref name="model"/> and to Profile, so the
    /// only thing standing in for the production services is the outside world.
    /// </summary>
    public UiTestingProfileFixture(AppModel model, string seed,
                                   bool speakers = false)
    {
        // A fixed folder name, so each launch clears what the last one left and starts from the
        // same seed.
        var root = Path.Combine(Path.GetTempPath(), "ValneLioUITestingProfile");
        try { if (Directory.Exists(root)) Directory.Delete(root, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Another process is holding the last launch's files. Each seed lives
            // under the profile directory, so a fresh one cannot collide with them.
            root += "-" + Guid.NewGuid().ToString("N");
        }
        // On the fallback path this is a new, empty folder. Otherwise it recreates the one just
        // deleted.
        Directory.CreateDirectory(root);
        var profile = Path.Combine(root, "Profile");
        // Files are written before the service is built, so it never sees a half-seeded folder.
        // "legacy" only changes _settings, which load then returns.
        Seed(root, profile, seed);

        // Settings live only in this field: nothing is written to disk, and every change completes
        // synchronously.
        Profile = new LiveProfileService(
            settings: () => _settings,
            change: change =>
            {
                // Each change receives the result of the previous one, so successive changes build
                // on each other.
                _settings = change(_settings);
                return Task.CompletedTask;
            },
            cacheDirectory: profile,
            // No API is reachable in a ui-testing launch, and the seeded cards
            // are the point. The extractor below only runs on the "Load PDF"
            // and "Load notes file" actions, which the run never presses.
            extractor: new ResumeTextExtractor(),
            () => null);

        Live = new UiTestingLiveFixture(model, _ => { });

        // A fixed speaker route, so the setup hint and the phrase alert both
        // have something to show without a real device behind them.
        AudioOutput = new AudioOutputMonitor(
            new FixedAudioOutputWatcher(speakers ? AudioOutputKind.Speakers
                                                 : AudioOutputKind.Headphones));

        Services = new LiveSettingsServices(
            this.Live.Setup, this.Live.Live, () => Array.Empty<string>(),
            null,
            null,
            null,
            Profile: Profile,
            GpuAdapters: null,
            AudioOutput: AudioOutput);
    }

    public LiveSettingsServices Services { get; }

    /// <summary>The headphone/speakers monitor the setup hint reads.</summary>
    public AudioOutputMonitor AudioOutput { get; }

    /// <summary>
    /// A bank already prepared for <paramref name="filesHash"/>: two points,
    /// each with a few questions. What a finished preparation hands back,
    /// offline, so the review/ask seeds are deterministic.
    /// </summary>
    public static PreparedBankFile PreparedBank(string filesHash) => new(
        filesHash,
        CreatedAt: "2026-11-10T09:00:00Z",
        Points: new[]
        {
            new PreparedPoint(
                Id: "p1",
                Header: "Search ranking service",
                Detail: "Built search ranking, 30% faster queries.",
                Sources: new[] { 1 },
                Qa: new[]
                {
                    new PreparedQA("p1q1",
                        "How did you make search ranking 30% faster?",
                        "I moved scoring into a precomputed feature store and cached the hot queries.",
                        Details: "Profiled the scorer first.\nPrecomputed the heavy features nightly."),
                    new PreparedQA("p1q2",
                        "What is a feature store?",
                        "It's one place that serves the same features to training and to live scoring.", Details: ""),
                    new PreparedQA("p1q3",
                        "Why didn't you use Elasticsearch's own ranking?",
                        "Its scripts couldn't use our behavioural features fast enough.", Details: "")
                }),
            new PreparedPoint(
                Id: "p2",
                Header: "Event streaming migration",
                Detail: "Led the event streaming migration, 4x throughput.",
                Sources: new[] { 2 },
                Qa: new[]
                {
                    new PreparedQA("p2q1",
                        "How did you migrate to Kafka without downtime?",
                        "We dual-wrote for two weeks and cut readers over one service at a time.",
                        Details: "Compared counts daily.\nRolled back one consumer once."),
                    new PreparedQA("p2q2",
                        "How do you size Kafka partitions?",
                        "From the peak consumer throughput we need, with headroom for a year.", Details: "")
                })
        },
        Version: 3);

    /// <summary>
    /// An unknown or empty seed writes nothing, leaving an empty profile folder.
    /// </summary>
    private void Seed(string root, string profile, string seed)
    {
        // Writes a context file into the temp root, the way the user's own file
        // sits wherever it always did.
        string Write(string name, string text)
        {
            var path = Path.Combine(root, name);
            File.WriteAllText(path, text);
            return path;
        }

        // The seeds that come DONE: notes already generated against the
        // files shown. "cards" is the happy path; "edited" is the same with a
        // hand edit, so two screenshots need no button presses between them.
        if (seed is "cards" or "edited" or "prepared")
        {
            // Each CopyIn receives the attachments already copied, in the order resume, projects,
            // notes.
            var attachments = new List<LiveProfileAttachment>();
            foreach (var (name, text) in new[]
            {
                ("resume.txt", ResumeText),
                ("projects.md", ProjectsText),
                ("notes.txt", NotesText),
            })
            {
                // All three files are tagged as AboutMe, whatever their content.
                attachments.Add(LiveProfileStore.CopyIn(
                    Write(name, text), attachments, profile,
                    kind: ContextFileKind.AboutMe));
            }
            LiveProfileStore.WriteAttachments(attachments, profile);
            // One hash keys the generated text, the notes and the prepared bank, so all three
            // match the files written above.
            var filesHash = LiveProfileStore.FilesHash(attachments);
            // The generated text is always the unedited cards. For "edited", the notes differ by
            // one appended line and the edited flag, which is how the UI can tell a hand edit from
            // a fresh generation.
            LiveProfileStore.WriteGenerated(profile, filesHash, CardsNotes,
                                            AnswerMode.QA, truncated: false);
            LiveProfileStore.WriteNotes(
                new LiveProfileNotes(
                    seed == "edited"
                        ? CardsNotes + "\nOther: prefers system design questions"
                        : CardsNotes,
                    filesHash,
                    LiveProfileNotesKind.Keywords,
                    seed == "edited"),
                profile);
            // The bank is keyed by the same files hash, so it matches the current files.
            if (seed == "prepared") LiveProfileStore.WritePrepared(profile, PreparedBank(filesHash));
        }
        else if (seed is "resume" or "job")
        {
            var resume = Write("resume.txt", ResumeText);
            // An empty list: the resume is the first attachment.
            var first = LiveProfileStore.CopyIn(
                resume, Array.Empty<LiveProfileAttachment>(), profile,
                kind: ContextFileKind.AboutMe);
            if (seed == "job")
            {
                var job = Write("job.txt", JobText);
                // Passing the resume means the job file is copied knowing what is already there.
                var second = LiveProfileStore.CopyIn(
                    job, new[] { first }, profile,
                    kind: ContextFileKind.Role);
                // The list is written once, after both copies, holding resume then job.
                LiveProfileStore.WriteAttachments(new[] { first, second }, profile);
                // Role notes are keyed by the job file's own hash, not by the resume's.
                LiveProfileStore.WriteRole(
                    profile,
                    new LiveRoleNotes(JobNotes, JobAnalysis, second.Sha256, LiveProfileNotesKind.Keywords));
            }
            else
            {
                LiveProfileStore.WriteAttachments(new[] { first }, profile);
            }
            // Generated text and notes are keyed by the resume's hash alone, so attaching a job
            // file in the "job" seed leaves them unchanged.
            LiveProfileStore.WriteGenerated(
                profile, first.Sha256, ResumeNotes, AnswerMode.QA, truncated: false);
            LiveProfileStore.WriteNotes(
                new LiveProfileNotes(ResumeNotes, first.Sha256,
                                     LiveProfileNotesKind.Keywords, Edited: false),
                profile);
        }
        else if (seed == "legacy")
        {
            // An upgraded user: a resume path and notes from an older build.
            _settings = _settings with
            {
                ResumePath = Path.Combine(root, "moved", "Resume 2025.pdf"),
                ExperienceNotes = "Platform lead; ships fast, measures everything",
            };
        }
    }
}
