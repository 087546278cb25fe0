namespace ValneLio.Live.Profile;

using ValneLio.Live.Answer;

/// <summary>The second brief sent to the same streaming endpoint as <c>prepare</c>. It reads a job
/// description or a similar document about a role and asks for two parts: compact notes and a longer
/// analysis.</summary>
public static class RoleNotes
{
    /// <summary>Stamped into the analysis file's <c>prompt_version</c> so a brief change can be traced.</summary>
    public const string PromptVersion = "role-notes-v1";

    /// <summary>The output cap for the JD brief, higher than <see cref="ProfileNotes.MaxTokens"/>: the
    /// analysis part reads as substantially as the notes part.</summary>
    public const int MaxTokens = 4000;

    /// <summary>Bounds the analysis part, which is free prose rather than compressed fragments the way the
    /// notes part is. About 3,000 tokens at English.</summary>
    public const int MaxAnalysisChars = 12000;

    /// <summary>The marker preceding the notes part.</summary>
    public const string NotesMarker = "NOTES:";

    /// <summary>The marker preceding the analysis part.</summary>
    public const string AnalysisMarker = "ANALYSIS:";

    /// <summary>The framing the user message carries. The CV brief appends its <c>Write the notes now.</c>
    /// sentence right after the files, so the JD brief replaces it whole rather than suffixing it: two
    /// closing sentences tell the model two different things.</summary>
    public const string UserTextSuffix = "\n\nWrite both parts now.";

    /// <summary>Thrown when the model returns no notes part.</summary>
    public const string EmptyMessage = "The job description notes came back empty.";

    /// <summary>
    /// Used by GenerateAsync when the caller passes no timeout.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

    /// <summary>The JD brief: the notes part with its sections and size limits, the analysis part, and the
    /// rules on what the reply may contain.</summary>
    public static readonly string SystemPrompt = string.Join("\n", new[]
    {
        "You read a job description, a thesis or project description, or a similar document about a role the person is preparing for. They have NOT done this work yet. Each file arrives under its own header line \"### File N: <name>\"; combine what all files say.",
        "Reply in exactly two parts.",
        "Part 1 starts with a line containing exactly \"NOTES:\" and then these labelled sections, each on one line, in this order, leaving out a section that would be empty:",
        "Role: what the role or thesis is, its level and its goal",
        "Responsibilities: what the person would do day to day",
        "Tech stack: languages, frameworks, tools, platforms, algorithms and methods named or clearly implied",
        "Requirements: required and preferred skills, experience and qualifications",
        "Other: anything else useful in an interview (domain, team, product, how success is measured)",
        "Inside a section, separate items with \"; \", most important first. At most 2000 characters for part 1, each item under 120 characters; compact fragments, no \"I\", \"you\" or \"we\".",
        "Part 2 starts with a line containing exactly \"ANALYSIS:\" and is a thorough analysis the person will read before the interview, like a briefing: what the role is really about and why it exists, every responsibility and requirement and what each means in practice, each technology and concept named with a one-line explanation, what an interviewer will probably probe and how to prepare, and any other information in the document. Use short headings on their own lines and short bullet lines starting with \"- \". No tables, no bold.",
        "Use only what the documents say, plus accurate general knowledge for the explanations. Never include company, client, school, supervisor or person names, contact details, links, salaries, dates or file names.",
    });

    /// <summary>The request for the JD brief: the CV brief's user text with its closing sentence replaced by
    /// <see cref="UserTextSuffix"/>.</summary>
    public static AnswerRequest Request(IReadOnlyList<ProfileNotes.Source> sources, int maxUserChars) =>
        new(
            SystemPrompt,
            ProfileNotes.UserText(sources, maxUserChars)
                .Replace("\n\nWrite the notes now.", UserTextSuffix, StringComparison.Ordinal),
            MaxTokens,
            Effort: "low")
        { Purpose = RelayPurpose.Prepare };

    /// <summary>Splits the reply into its two parts. The notes part goes through
    /// <see cref="ProfileNotes"/>'s finalizing, and the analysis part is capped at
    /// <see cref="MaxAnalysisChars"/>.</summary>
    public static (string Text, string Analysis, bool Truncated) Split(string raw, IEnumerable<string> deny)
    {
        // Deny terms are removed from the whole reply before the markers are searched; the second
        // result is not used.
        var (t, _) = ExperienceNotesGenerator.Strip(raw, deny);

        // With no ANALYSIS: marker the whole reply stays as notes and the analysis stays empty, as
        // Generated documents.
        var notes = t;
        var analysis = string.Empty;
        // The search is ordinal and case-sensitive and takes the first occurrence, so a lower-case
        // "analysis:" does not split, and an early ANALYSIS: inside the notes would.
        var analysisIndex = t.IndexOf(AnalysisMarker, StringComparison.Ordinal);
        if (analysisIndex >= 0)
        {
            notes = t[..analysisIndex];
            // The analysis is trimmed so whitespace around it does not count towards
            // MaxAnalysisChars.
            analysis = t[(analysisIndex + AnalysisMarker.Length)..].Trim();
        }

        // NOTES: is looked for only before the analysis, and any preamble ahead of it is dropped;
        // without the marker the notes keep that preamble.
        var notesIndex = notes.IndexOf(NotesMarker, StringComparison.Ordinal);
        if (notesIndex >= 0)
            notes = notes[(notesIndex + NotesMarker.Length)..];

        // The deny list is empty because the reply was already stripped above; 2000 matches the
        // part 1 limit the prompt asks for.
        var (text, anyTruncated, _) = ProfileNotes.Finalize(notes, Array.Empty<string>(), 2000, SectionLabels);
        // The analysis is cut only past 12,000 characters; shortening either part sets Truncated.
        var cut = analysis.Length > MaxAnalysisChars;
        return (text, cut ? ProfileNotes.Cut(analysis, MaxAnalysisChars) : analysis, anyTruncated || cut);
    }

    /// <summary>The job description brief's section labels, in output order.</summary>
    public static IReadOnlyList<string> SectionLabels { get; } =
        ["Role", "Responsibilities", "Tech stack", "Requirements", "Other"];

    /// <summary>One notes + analysis pass: stream through the same collector prepare uses, strip both parts,
    /// fail on an empty notes part only. The analysis part may arrive empty.</summary>
    public static async Task<Generated> GenerateAsync(IReadOnlyList<ProfileNotes.Source> sources,
        IReadOnlyList<string> denyTerms, IAnswerStreaming client, int maxUserChars,
        TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // Names and texts are stripped before the request is built, so deny terms are not sent to
        // the model.
        var safe = sources.Select(s => new ProfileNotes.Source(
            ExperienceNotesGenerator.Strip(s.Name, denyTerms).Text,
            ExperienceNotesGenerator.Strip(s.Text, denyTerms).Text)).ToArray();
        var (raw, _, stop) = await ExperienceNotesGenerator
            .CollectAsync(Request(safe, maxUserChars), client, timeout ?? Timeout, cancellationToken)
            .ConfigureAwait(false);
        var (text, analysis, truncated) = Split(raw, denyTerms);
        // Only empty notes fail; an empty analysis is returned as is.
        if (text.Length == 0)
            throw new NotesGenerationException(EmptyMessage);
        // A max_tokens stop means the 4,000-token cap ended the reply, so the result counts as
        // truncated even if neither local cap was hit.
        return new Generated(text, analysis, truncated || stop == "max_tokens");
    }

    /// <summary>Both parts from one generation: the compressed notes part and the long-form analysis. A
    /// marker-less reply arrives whole as the notes part and an empty analysis. <see cref="ToString"/>
    /// prints only the lengths.</summary>
    public sealed record Generated(string Notes, string Analysis, bool Truncated)
    {
        /// <inheritdoc />
        public override string ToString() =>
            $"RoleNotes.Generated {{ NotesChars = {Notes.Length}, AnalysisChars = {Analysis.Length} }}";
    }
}
