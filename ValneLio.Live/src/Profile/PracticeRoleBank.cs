using System.Text.Json;
using ValneLio.Live.Answer;
using ValneLio.Live.Practice;

namespace ValneLio.Live.Profile;

/// <summary>
/// Pre-generated practice questions about the roles the candidate's documents describe (job
/// descriptions and project or thesis descriptions). One request reads every file, lists the
/// roles they describe and writes the questions an interviewer is most likely to ask about them.
/// </summary>
public static partial class PracticeRoleBank
{
    /// <summary>Ceiling for the generated list.</summary>
    public const int MaxQuestions = 20;

    /// <summary>Requirements kept per role.</summary>
    public const int MaxRequirements = 15;

    /// <summary>Characters per requirement label.</summary>
    public const int MaxRequirementChars = 40;

    /// <summary>Characters per job or company name.</summary>
    public const int MaxTitleChars = 60;

    /// <summary>Upper bound on tokens this request may generate.</summary>
    public const int MaxTokens = 4000;

    /// <summary>
    /// Last line of the user message, after any notes section: the instruction the system
    /// prompt's closing sentence refers to.
    /// </summary>
    public const string UserTextSuffix = "\n\nWrite the jobs and the questions now.";

    /// <summary>Reply when the request failed.</summary>
    public const string FailedMessage = "Couldn’t prepare practice questions for the role right now.";

    /// <summary>Reply when the request ran but produced no questions.</summary>
    public const string NoQuestionsMessage = "No practice questions for the role came back.";

    /// <summary>Reply when the documents have no text in them to generate from.</summary>
    public const string NoTextMessage = "No text found in the job or thesis description.";

    /// <summary>The categories a question may carry.</summary>
    public static IReadOnlyList<string> Categories { get; } = ["role_fit", "technical"];

    /// <summary>Default bound on the whole request.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// User message: the files as notes generation writes them, without its closing instruction,
    /// then the notes about the person's own background (cut to 2000 characters), then
    /// <see cref="UserTextSuffix"/>. The files get what <paramref name="maxUserChars"/> leaves
    /// after the notes, at least 1000 characters.
    /// </summary>
    public static string UserText(IReadOnlyList<ProfileNotes.Source> sources, string notes, int maxUserChars)
    {
        // Null and whitespace-only notes add no section, which leaves the whole budget to the
        // files.
        string notesTrim = notes?.Trim() ?? "";
        string section = notesTrim.Length == 0
            ? ""
            : "\n\nNotes about my own background:\n" + ProfileNotes.Cut(notesTrim, 2000);
        // Files get what the section leaves, but never less than 1000. With maxUserChars 8000 and
        // a 2040-character section they get 5960; with 2500 they still get 1000, so the message
        // can exceed maxUserChars. The suffix is not counted. The ordinal Replace drops the notes
        // prompt's closing line so that only UserTextSuffix ends the message.
        return ProfileNotes.UserText(sources, Math.Max(1000, maxUserChars - section.Length))
            .Replace("\n\nWrite the notes now.", "", StringComparison.Ordinal)
            + section + UserTextSuffix;
    }

    /// <summary>
    /// Role questions prompt: jobs first, then up to <see cref="MaxQuestions"/> questions, the
    /// most likely first, each naming the role so it stands alone, each labelled with a category
    /// and the technologies it is about.
    /// </summary>
    public static AnswerRequest Request(IReadOnlyList<ProfileNotes.Source> sources, string notes, int maxUserChars) => new(
        SystemPrompt, UserText(sources, notes, maxUserChars), MaxTokens, "low", false, null)
    { Purpose = RelayPurpose.Prepare };

    /// <summary>Just the questions of <see cref="ParseBank"/>.</summary>
    public static IReadOnlyList<PracticeRoleQuestion> Parse(string raw, IReadOnlyList<string>? deny = null) =>
        ParseBank(raw, deny).Questions;

    /// <summary>
    /// Generates the bank through the client. Documents and notes are redacted locally before they
    /// are sent (see <see cref="ExperienceNotesGenerator"/>), and the reply's titles, companies,
    /// requirements and questions pass through Strip again.
    /// Any failure other than cancellation is reported as <see cref="FailedMessage"/>; a reply
    /// without questions as <see cref="NoQuestionsMessage"/>.
    /// <para>
    /// The request is bounded by <paramref name="timeout"/>, or <see cref="Timeout"/> when none is
    /// given, and by the caller's token.
    /// </para>
    /// </summary>
    public static async Task<Generated> GenerateBankAsync(
        IReadOnlyList<ProfileNotes.Source> sources, IReadOnlyList<string> denyTerms,
        string notes, IAnswerStreaming client, int maxUserChars,
        IReadOnlyList<string>? displayNames = null, IReadOnlyList<string>? questionDenyTerms = null,
        TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // Names are stripped as well as texts, since each name is sent in its file's header line.
        // Only the stripped text of each result is kept.
        ProfileNotes.Source[] redacted = sources.Select(s => new ProfileNotes.Source(
            ExperienceNotesGenerator.Strip(s.Name, denyTerms).Text,
            ExperienceNotesGenerator.Strip(s.Text, denyTerms).Text)).ToArray();
        // Null notes stay null here and become an empty string in the request, which adds no notes
        // section.
        string? redactedNotes = notes is null ? null : ExperienceNotesGenerator.Strip(notes, denyTerms).Text;
        string raw;
        try
        {
            (raw, _) = await ExperienceNotesGenerator.CollectAsync(
                Request(redacted, redactedNotes ?? "", maxUserChars), client, timeout ?? Timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Any exception thrown while the caller's token is not cancelled, including one from
            // the timeout, becomes this message and loses its detail. The caller's own
            // cancellation passes through unchanged.
            throw new PreparedAnswersException(FailedMessage);
        }
        // Names the files as the model saw them: the display names when there is one per source,
        // the redacted names otherwise.
        IReadOnlyList<string> names = displayNames is not null && displayNames.Count == sources.Count
            ? displayNames
            : redacted.Select(s => s.Name).ToArray();
        // Titles and companies are stripped with denyTerms only; questions and requirements are
        // stripped with questionDenyTerms as well.
        var bank = ParseBank(raw, denyTerms, questionDenyTerms, names);
        // A reply with jobs but no questions still counts as a failure.
        if (bank.Questions.Count == 0) throw new PreparedAnswersException(NoQuestionsMessage);
        return bank;
    }

    /// <summary>Just the questions, when the organisation part is not wanted.</summary>
    public static async Task<IReadOnlyList<PracticeRoleQuestion>> GenerateAsync(
        IReadOnlyList<ProfileNotes.Source> sources, IReadOnlyList<string> denyTerms,
        string notes, IAnswerStreaming client, int maxUserChars,
        TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
        (await GenerateBankAsync(sources, denyTerms, notes, client, maxUserChars, timeout: timeout,
            cancellationToken: cancellationToken).ConfigureAwait(false)).Questions;
}
