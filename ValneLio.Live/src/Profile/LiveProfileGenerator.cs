/*
 * Turns a set of attached files into notes by trying, in order, keyword notes when AI is off, a
 * cached AI result, a fresh AI generation, and finally keyword notes with a message saying why.
 * Every path first hashes the files' metadata, and that hash keys the cache and is stored on the
 * resulting notes. RunAsync handles resume files; RoleAsync handles job and thesis descriptions
 * the same way but never reads or writes the cache. Both fall back to keywords through the
 * extractor's keyword profile, merging the parts found in each file.
 */
using ValneLio.Live.Answer;

namespace ValneLio.Live.Profile;

/// <summary>
/// Produces notes from a resume file: a cached generation, else one requested now
/// with the current settings, else keywords.
/// <para>
/// Extraction and deny terms come from <see cref="IResumeTextExtracting"/>. A fresh
/// AI generation is written to the cache directory when there is one.
/// </para>
/// </summary>
public sealed class LiveProfileGenerator
{
    /// <summary>Shown whenever the AI notes are not used and keyword notes are produced instead.</summary>
    public const string NoAINotesMessage =
        "AI notes are not available right now. Using keywords from your files instead.";

    /// <summary>
    /// Appended to a leading sentence, so a message such as "Timed out." becomes "Timed out. Using
    /// keywords from your files instead."
    /// </summary>
    public const string KeywordsFallback = " Using keywords from your files instead.";
    public const string NoKeywordsMessage = "No keywords were found in your files.";
    public const string NoRoleNotesMessage =
        "The job description notes are not available right now. Using its keywords instead.";

    public LiveProfileGenerator(string? directory, IResumeTextExtracting extractor,
        IAnswerStreaming? client, TimeSpan timeout, int maxUserChars)
    {
        this.directory = directory;
        this.extractor = extractor;
        this.client = client;
        this.timeout = timeout;
        this.maxUserChars = maxUserChars;
    }

    private readonly string? directory;
    private readonly IResumeTextExtracting extractor;
    private readonly IAnswerStreaming? client;
    private readonly TimeSpan timeout;
    private readonly int maxUserChars;

    /// <param name="Notes">The notes, or null when the files yield nothing.</param>
    /// <param name="Error">
    /// A sentence for the user when AI notes were not used and keywords from the
    /// same files are shown instead, or when nothing was found.
    /// </param>
    /// <param name="Requested">Whether a fresh AI generation ran during this call (false when it came from cache).</param>
    public sealed record Output(LiveProfileNotes? Notes = null, string? Error = null,
        bool Requested = false);

    /// <param name="bypassCache">Regenerate even when a cached result exists — the panel's Reload.</param>
    public async Task<Output> RunAsync(IReadOnlyList<(LiveProfileAttachment Meta, string Path)> files,
        bool useAINotes, bool bypassCache, CancellationToken cancellationToken = default)
    {
        // A null hash yields an empty Output, with neither notes nor an error.
        var hash = LiveProfileStore.FilesHash(files.Select(f => f.Meta).ToArray());
        if (hash is null) return new Output();
        // A null error here does not hide an empty result, because Keywords substitutes
        // NoKeywordsMessage when it finds nothing.
        if (!useAINotes) return Keywords(files, hash, null);

        // The cache is consulted only when Reload was not asked for and a directory exists; a hit
        // returns Requested false.
        if (!bypassCache && directory is not null
            && LiveProfileStore.ReadGenerated(directory, hash) is var (text, mode))
            return new Output(new LiveProfileNotes(text, hash, LiveProfileNotesKind.Ai,
                Edited: false, SuggestedMode: mode));

        // Without a client there is nothing to request, so the keyword notes carry
        // NoAINotesMessage.
        if (client is null) return Keywords(files, hash, NoAINotesMessage);

        var sources = new List<ProfileNotes.Source>();
        var denyTerms = new List<string>();
        string? lastError = null;
        // One unreadable file does not stop the rest, and only the first ResumeLoadException
        // message is kept for the user.
        foreach (var (meta, path) in files)
        {
            try
            {
                var extracted = extractor.NotesSource(path);
                // The file name reaches the prompt, so it is redacted here.
                sources.Add(new ProfileNotes.Source(LiveResumeProfile.Redact(meta.Name), extracted.WorkText));
                denyTerms.AddRange(extracted.DenyTerms);
            }
            catch (ResumeLoadException ex) { lastError ??= ex.Message; }
        }
        // With no usable source, the first load error, or a generic sentence, is shown with
        // KeywordsFallback appended.
        if (sources.Count == 0)
            return Keywords(files, hash, (lastError ?? "No work content found in the resume.") + KeywordsFallback);

        try
        {
            // Cancellation flows through the token; the limits passed here bound the prompt and
            // the wait.
            var generated = await ProfileNotes.GenerateAsync(sources, denyTerms, client,
                maxUserChars, 900, timeout, cancellationToken).ConfigureAwait(false);
            // A failed cache write from IO or permissions is ignored, so the notes are still
            // returned and the next call simply requests again.
            if (directory is not null)
                try
                {
                    LiveProfileStore.WriteGenerated(directory, hash, generated.Text,
                        generated.SuggestedMode, generated.Truncated);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return new Output(new LiveProfileNotes(generated.Text, hash, LiveProfileNotesKind.Ai,
                Edited: false, SuggestedMode: generated.SuggestedMode), Error: null, Requested: true);
        }
        catch (NotesGenerationException ex)
        {
            // Requested stays true because a request did run even though it failed.
            return Keywords(files, hash, ex.Message + KeywordsFallback) with { Requested = true };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // OperationCanceledException is excluded by the filter, so cancellation reaches the
            // caller instead of turning into keyword notes.
            return Keywords(files, hash, "AI notes failed. Using keywords from your files instead.") with { Requested = true };
        }
    }

    /// <summary>
    /// Notes from the job and thesis descriptions. AI summarizes them when possible;
    /// otherwise their keywords become simple notes.
    /// </summary>
    public async Task<(LiveRoleNotes? Notes, string? Error, bool Requested)> RoleAsync(
        IReadOnlyList<(LiveProfileAttachment Meta, string Path)> files, bool useAINotes,
        TimeSpan roleTimeout, CancellationToken cancellationToken = default)
    {
        var hash = LiveProfileStore.FilesHash(files.Select(f => f.Meta).ToArray());
        if (hash is null) return (null, null, false);
        // The warning built on the AI path travels with the keyword notes returned below.
        string? warning = null;
        var requested = false;
        if (useAINotes)
        {
            if (client is null) warning = NoRoleNotesMessage;
            else
            {
                var sources = new List<ProfileNotes.Source>();
                var denyTerms = new List<string>();
                foreach (var (meta, path) in files)
                    try
                    {
                        // Files that fail to load are skipped silently here, unlike RunAsync,
                        // which reports the first such error.
                        var extracted = extractor.RoleSource(path);
                        sources.Add(new ProfileNotes.Source(LiveResumeProfile.Redact(meta.Name), extracted.WorkText));
                        denyTerms.AddRange(extracted.DenyTerms);
                    }
                    catch (ResumeLoadException) { }
                if (sources.Count == 0)
                    warning = "No text found in the job or thesis description. Using keywords from your files instead.";
                else
                {
                    // Set before the await so that a failed generation still reports that a
                    // request ran.
                    requested = true;
                    try
                    {
                        var generated = await RoleNotes.GenerateAsync(sources, denyTerms, client,
                            maxUserChars, roleTimeout, cancellationToken).ConfigureAwait(false);
                        return (new LiveRoleNotes(generated.Notes, generated.Analysis, hash,
                            LiveProfileNotesKind.Ai, Edited: false), null, true);
                    }
                    catch (NotesGenerationException ex)
                    {
                        warning = ex.Message + KeywordsFallback;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        warning = NoRoleNotesMessage;
                    }
                }
            }
        }

        // Reached when AI is off, no client exists, nothing could be extracted, or generation
        // failed.
        var parts = new List<LiveKeywordParts>();
        foreach (var (_, path) in files)
            try
            {
                var part = LiveKeywordParts.Parse(extractor.KeywordProfile(path).Profile);
                if (!part.IsEmpty) parts.Add(part);
            }
            catch (ResumeLoadException) { }

        // Each section merges every file's items without case-insensitive duplicates and is fitted
        // to 2000 before rendering.
        var text = ProfileNotes.Render(ProfileNotes.Fit(
        [
            new ProfileNotes.Section("Role", Distinct(parts.SelectMany(p => p.Roles))),
            new ProfileNotes.Section("Tech stack", Distinct(parts.SelectMany(p => p.Tech))),
            new ProfileNotes.Section("Requirements", Distinct(parts.SelectMany(p => p.Practices)))
        ], 2000).Sections);
        // Empty text gives no notes, with the pending warning or NoKeywordsMessage; keyword role
        // notes carry an empty analysis.
        return text.Length == 0 ? (null, warning ?? NoKeywordsMessage, requested)
            : (new LiveRoleNotes(text, "", hash, LiveProfileNotesKind.Keywords, Edited: false), warning,
                requested);
    }

    /// <summary>
    /// The caller's error is passed through unchanged when keywords are found, so the user still
    /// learns why AI notes were not used.
    /// </summary>
    public Output Keywords(IReadOnlyList<(LiveProfileAttachment Meta, string Path)> files,
        string hash, string? error)
    {
        var parts = new List<LiveKeywordParts>();
        foreach (var (_, path) in files)
            try
            {
                var part = LiveKeywordParts.Parse(extractor.KeywordProfile(path).Profile);
                if (!part.IsEmpty) parts.Add(part);
            }
            catch (ResumeLoadException) { }

        // Unlike RoleAsync, the notes are composed by LiveKeywordParts itself, again within 2000.
        var text = LiveKeywordParts.Notes(parts, 2000);
        return text.Length == 0
            ? new Output(Error: error ?? NoKeywordsMessage) : new Output(new LiveProfileNotes(text, hash,
                LiveProfileNotesKind.Keywords, Edited: false), error);
    }

    /// <summary>
    /// Keeps the first spelling of each item and the original order, because HashSet.Add returns
    /// false for a case-insensitive repeat: "SQL", "sql", "Go" becomes "SQL", "Go".
    /// </summary>
    internal static List<string> Distinct(IEnumerable<string> list)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return list.Where(seen.Add).ToList();
    }
}
