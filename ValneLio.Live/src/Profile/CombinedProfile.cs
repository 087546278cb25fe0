using System.Globalization;
using System.Text;
using ValneLio.Live.Answer;

namespace ValneLio.Live.Profile;

// ── Python builtin/string-method compatibility ─────────────────────
// The profile algorithm below was ported 1:1 from parseResume.py, and
// to keep that correspondence line for line it keeps Python's builtins
// instead of emulating them inline: a predicate use of len() is Len
// (length in code points, not chars), 'word'.isupper() is IsUpper,
// 's[0].isupper()' is FirstUpper, indexing a match is Group.
internal static class Py
{
    /// <summary>
    /// A group that did not take part in the match gives null, not an empty string.
    /// </summary>
    public static string? Group(System.Text.RegularExpressions.Match m, int i)
        => m.Groups[i].Success ? m.Groups[i].Value : null;

    public static string? Group(System.Text.RegularExpressions.Match m, string name)
        => m.Groups[name].Success ? m.Groups[name].Value : null;

    // len(): code points, not UTF-16 units
    public static int Len(string s)
    {
        int n = 0;
        // A character outside the BMP counts once here, while string.Length counts two UTF-16
        // units.
        foreach (var _ in s.EnumerateRunes()) n++;
        return n;
    }

    // 'a b'.split() with no args: whitespace runs, no empty entries
    public static string[] Words(string s) =>
        s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The four separator controls from 0x1C to 0x1F also count as whitespace for Strip and RStrip.
    /// </summary>
    private static bool IsSpace(char c) =>
        char.IsWhiteSpace(c) || c is >= '\x1c' and <= '\x1f';

    public static string Strip(string s, string? chars = null)
    {
        // With explicit chars, any of them is trimmed from both ends as a set, not as a substring.
        if (chars is not null) return s.Trim(chars.ToCharArray());
        int i = 0;
        while (i < s.Length && IsSpace(s[i])) i++;
        return RStrip(s[i..]);
    }

    public static string RStrip(string s, string? chars = null)
    {
        if (chars is not null) return s.TrimEnd(chars.ToCharArray());
        int end = s.Length;
        while (end > 0 && IsSpace(s[end - 1])) end--;
        return s[..end];
    }

    // 'X'.isupper()
    public static bool IsUpper(string s)
    {
        bool cased = false;
        foreach (char c in s)
        {
            // Any lowercase letter fails at once. Otherwise the result needs at least one
            // uppercase letter, so "A1" is true and "12" is false.
            if (char.IsLower(c)) return false;
            if (char.IsUpper(c)) cased = true;
        }
        return cased;
    }

    /// <summary>
    /// Only the first UTF-16 unit is tested.
    /// </summary>
    public static bool FirstUpper(string s) => s.Length > 0 && IsUpper(s[..1]);

    // s[0].upper() + s[1:].lower()
    public static string Capitalize(string s) =>
        s.Length == 0 ? s : s[..1].ToUpperInvariant() + s[1..].ToLowerInvariant();

    /// <summary>
    /// Ordinal comparison does not depend on the current culture.
    /// </summary>
    public static int Compare(string a, string b) => string.CompareOrdinal(a, b);

    // str.splitlines(): also splits additional ASCII and Unicode
    // line-boundary characters and drops the final trailing break
    public static List<string> SplitLines(string s)
    {
        var lines = new List<string>();
        var current = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            bool boundary = c is '\n' or '\v' or '\f' or '\r'
                or '\x1c' or '\x1d' or '\x1e' or '\x85' or '\u2028' or '\u2029';
            if (boundary)
            {
                lines.Add(current.ToString());
                current.Clear();
                // CR LF counts as a single boundary, so "a\r\nb" gives two lines, not three.
                if (c == '\r' && i + 1 < s.Length && s[i + 1] == '\n') i++;
            }
            else current.Append(c);
        }
        // Text after the last break is kept, but a final break adds no empty line: "a\n" gives
        // ["a"], while "a\n\nb" gives ["a", "", "b"].
        if (current.Length > 0) lines.Add(current.ToString());
        return lines;
    }

    public static string FoldDiacritics(string s)
    {
        // FormKD also applies compatibility mappings, so "ﬁ" becomes "fi" before marks are removed
        // and "é" becomes "e".
        var decomposed = s.Normalize(NormalizationForm.FormKD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            var cat = CharUnicodeInfo.GetUnicodeCategory(c);
            if (cat
                is not (UnicodeCategory.NonSpacingMark
                    or UnicodeCategory.SpacingCombiningMark
                    or UnicodeCategory.EnclosingMark))
                sb.Append(c);
        }
        return sb.ToString();
    }
}

// A resume's path, size and last-write time at the moment it was
// extracted. Resume text is re-extracted (docx/pdf/txt) and, when AI
// notes are on, a re-summarization API call is made only when this
// record differs from the one the cached result carries — a forgotten
// startup call cannot silently re-read the document or spend money.
public sealed record ResumeFingerprint(
    string Path,
    long Size,
    DateTime ModifiedUtc)
{
    // Null: missing or unreadable files fingerprint as absent, which
    // every caller treats as "changed".
    public static ResumeFingerprint? Of(string path)
    {
        // The exceptions caught below become null, the same result as a missing file.
        try
        {
            var info = new System.IO.FileInfo(path);
            return info.Exists
                ? new ResumeFingerprint(path, info.Length, info.LastWriteTimeUtc)
                : null;
        }
        catch (Exception ex) when (ex is System.IO.IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}

// Everything the resume level resolved to, with the precedence rule
// applied: a manual profile always leads, extracted profile text fills
// the rest of the 2,000-character budget after it (manual ends with a
// period; the extracted portion is word-bounded with no ellipsis, like
// the original single-shot limit). Warnings are per-document informational outcomes,
// never console noise and never a source change.
public sealed record ResumeProfileResult
{
    public string? Profile { get; init; }
    public string? RoleProfile { get; init; }
    public ResumeProfileSource Source { get; init; }
    public string? ResumeFile { get; init; }
    public string? ResumeSha256 { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public string? Error { get; init; }

    // Whether a resume path is configured at all (independent of success),
    // so the sidebar can show "resume not used" on a manual-only source.
    public bool ResumeConfigured { get; init; }
    // The resume-derived half (the limited extracted keyword text) alone, kept
    // separately from the combined Profile so a later notes refresh can swap it
    // out without losing the manual field.
    public string? ResumeKeywords { get; init; }
    /// <summary>
    /// Null when the file was missing or unreadable at load time. Such a result never matches a
    /// later fingerprint.
    /// </summary>
    public ResumeFingerprint? Fingerprint { get; init; }
    // Present when the resume has been summarized into AI notes (the same
    // precedence applies: experience notes first, then AI notes).
    public AutoNotes? AutoNotes { get; init; }
    // Why the last AI-generation attempt did not produce notes; the limited
    // deterministic keywords remain as a readable fallback.
    public string? AutoNotesError { get; init; }

    // True when the summary text (not the deterministic-keywords fallback)
    // is what the resume level supplied — the mode prompt labels it as
    // candidate notes in that case
    public bool UsesAutoNotes => Source is
        ResumeProfileSource.ResumeNotes or ResumeProfileSource.ManualResumeNotes;

    // Requested mode: stored AI-summary mode when present, else a
    // keyword recommendation from the profile text.
    public AnswerMode? SuggestedMode =>
        AutoNotes?.SuggestedMode
        ?? AnswerModes.Recommend(Profile ?? ResumeKeywords ?? "");

    // Compact fingerprint-safe inputs for preview. It exposes which fields
    // contribute and never includes profile, role or AI-note text.
    public string SourceWire => Source switch
    {
        ResumeProfileSource.Manual => "manual",
        ResumeProfileSource.Resume => "resume",
        ResumeProfileSource.ManualResume => "manual+resume",
        ResumeProfileSource.ResumeNotes => "resume-notes",
        ResumeProfileSource.ManualResumeNotes => "manual+resume-notes",
        _ => "none"
    };

    // One human-facing line for the sidebar, in the same calm voice as the
    // rest of the preview (never a warning icon or red styling)
    public string StatusLine => Source switch
    {
        ResumeProfileSource.Resume =>
            $"Profile: resume keywords ({ResumeFile ?? "resume"})",
        ResumeProfileSource.ManualResume =>
            $"Profile: experience notes + resume keywords ({ResumeFile ?? "resume"})",
        ResumeProfileSource.ResumeNotes =>
            $"Profile: resume → AI notes ({ResumeFile ?? "resume"})",
        ResumeProfileSource.ManualResumeNotes =>
            $"Profile: experience notes + resume → AI notes ({ResumeFile ?? "resume"})",
        ResumeProfileSource.Manual =>
            "Profile: experience notes" + (ResumeConfigured ? "; resume not used" : ""),
        _ => ResumeConfigured ? "Profile: not set (resume not used)" : "Profile: not set"
    };

    // Writes the resolved notes and the stable source wire code into the
    // final resolved config.
    public AnswerConfig ApplyTo(AnswerConfig config) =>
        config with
        {
            Profile = Profile,
            RoleProfile = RoleProfile,
            ProfileSource = SourceWire
        };

    // Never prints profile, role or note text.
    public override string ToString() =>
        $"ResumeProfileResult {{ Source = {SourceWire}, ProfileSet = {Profile is not null}, RoleSet = {RoleProfile is not null} }}";
}

// The one resume-level routine: the deterministic extractor runs first
// and committed manual text remains protected; AI notes are asynchronous
// and disposable. No instance is stored — Load computes everything from
// the document, one level above manual notes and below the built-in
// default.
public static class ResumeProfileLoader
{
    // Fixed text only: never the request, prompt, response or exception
    // detail (which could echo resume content)
    public const string NoClientMessage =
        "AI notes unavailable (sign in to use them).";

    // True when a previous result already answers "what does this path
    // contribute" for the document as it is now — re-extraction (a
    // docx/pdf/txt parse) happens only when the path or content changed.
    public static bool ShouldReuse(
        ResumeProfileResult? previous, ResumeFingerprint? current) =>
        previous is { Error: null, ResumeConfigured: true }
        && previous.AutoNotes is null
        && previous.Fingerprint is { } prev
        && current is not null
        && prev == current;

    // Manual experience notes first (full text, period-terminated), then as
    // much extracted profile text as the remaining budget allows,
    // word-bounded with no ellipsis. The original profile limit therefore remains protected independently of
    // which source supplied it.
    public static string? Combine(string? manual, string? resume)
    {
        var left = AnswerConfig.NormalizedProfile(manual);
        var keywords = string.IsNullOrWhiteSpace(resume) ? null : resume.Trim();
        if (keywords is null) return left;
        if (left is null) return AnswerConfig.NormalizedProfile(Truncate(keywords, 2000));
        // For example, a 1500-character manual field leaves 2000 − 1500 − 1 = 499 characters for
        // keywords.
        int budget = 2000 - left.Length - 1; // one space
        // With a 1985-character manual field the budget is 14, so keywords are dropped and the
        // manual text is returned alone.
        if (budget < 20) return left; // manual nearly fills the limit by itself
        var part = Truncate(keywords, budget);
        // The part is empty when the keywords have no boundary within the budget.
        return part.Length == 0 ? left : left + " " + part;
    }

    // The same hard limit combination used for resume-derived keyword text,
    // but for already structured candidate lines.
    public static (string? Text, bool Truncated) CombineNotes(
        string? manual, IReadOnlyList<string> notes)
    {
        var left = AnswerConfig.NormalizedProfile(manual);
        // Empty lines are discarded first, so a list of only empty strings counts as no notes and
        // is never truncated.
        var lines = notes.Where(n => n.Length > 0).ToArray();
        if (lines.Length == 0) return (left, false);
        if (left is null)
        {
            var fit = ExperienceNotes.Fit(lines, 2000);
            return (fit.Text.Length == 0 ? null : fit.Text, fit.Truncated);
        }

        int budget = 2000 - left.Length - 1;
        // Reported as truncated because all the notes are dropped for lack of room.
        if (budget < 20) return (left, true);

        var part = ExperienceNotes.Fit(lines, budget);
        return (part.Text.Length == 0 ? left : left + " " + part.Text,
            part.Truncated);
    }

    // Whole sentences/words only; output without a word or sentence boundary
    // is safer empty than a character-cut fragment.
    internal static string Truncate(string s, int limit)
    {
        if (s.Length <= limit) return s;
        var cut = s[..limit];
        int boundary = Math.Max(
            cut.LastIndexOf(", ", StringComparison.Ordinal),
            cut.LastIndexOf(". ", StringComparison.Ordinal));
        // With no ", " or ". " inside the limit there is no boundary, and the result is empty.
        if (boundary < 0) return "";
        // The separator at the boundary is dropped and a period appended. For example, "Go, Rust,
        // C#" with limit 8 cuts to "Go, Rust", breaks at index 2, and returns "Go.". The result is
        // always shorter than the limit.
        var head = cut[..boundary].Trim(' ');
        return head.EndsWith('.') ? head : head + ".";
    }

    public static ResumeProfileResult Load(
        string? manualNotes,
        string? resumePath,
        ResumeProfileResult? previous,
        IResumeTextExtracting extractor)
    {
        var manual = AnswerConfig.NormalizedProfile(manualNotes);
        if (string.IsNullOrWhiteSpace(resumePath))
            return Finish(new ResumeProfileResult(), manual, null);

        var fingerprint = ResumeFingerprint.Of(resumePath);
        var output = new ResumeProfileResult
        {
            ResumeConfigured = true,
            Fingerprint = fingerprint
        };

        // Only keyword-side fields are carried over. Error and AutoNotes stay unset, which is what
        // lets this result be reused again.
        if (ShouldReuse(previous, fingerprint))
        {
            output = output with
            {
                ResumeFile = previous!.ResumeFile,
                ResumeSha256 = previous.ResumeSha256,
                Warnings = previous.Warnings,
                ResumeKeywords = previous.ResumeKeywords
            };
            return Finish(output, manual, previous.ResumeKeywords);
        }

        try
        {
            var result = extractor.KeywordProfile(resumePath);
            var keywords = result.Profile.Length == 0 ? null : result.Profile;
            // A warning is added only when extraction yields no keywords and reported no warnings
            // of its own.
            IReadOnlyList<string> warnings = keywords is not null
                ? result.Warnings
                : result.Warnings.Count == 0
                    ? ["No keywords were extracted from the resume."]
                    : result.Warnings;
            output = output with
            {
                ResumeKeywords = keywords,
                ResumeFile = result.File,
                ResumeSha256 = result.Sha256,
                Warnings = warnings
            };
            return Finish(output, manual, keywords);
        }
        catch (ResumeLoadException ex)
        {
            // The failed result keeps its fingerprint, but ShouldReuse rejects any result with an
            // Error, so the next Load tries extraction again.
            return Finish(output with { Error = ex.Message }, manual, null);
        }
    }

    // The deterministic output is a second-class value: every control consumer
    // accepts either a manual field, document-derived keyword text, or both.
    // No additional user setting or automatic refresh policy participates in
    // this decision.
    private static ResumeProfileResult Finish(
        ResumeProfileResult output, string? manual, string? keywords)
    {
        // Source is chosen from whether manual and keyword text exist, not from what Combine kept,
        // so a manual field that fills the budget on its own still reports ManualResume.
        var combined = output with { Profile = Combine(manual, keywords) };
        return combined with
        {
            Source = (manual, keywords) switch
            {
                (not null, not null) => ResumeProfileSource.ManualResume,
                (not null, null) => ResumeProfileSource.Manual,
                (null, not null) => ResumeProfileSource.Resume,
                _ => ResumeProfileSource.None
            }
        };
    }

    // The resume level end to end: keywords + AI notes per Combine's
    // precedence. Order of work:
    // 1. extractor fails → keywords fallback + message, nothing else runs
    // 2. fingerprint unchanged → previous notes reused (no re-extraction
    //    beyond the one fingerprint read, no network)
    // 3. not regenerating, cache has a matching notes file for the
    //    content hash → use it, no network
    // 4. no client/sign-in → fingerprinted local fallback.
    //    Sign-in/refresh later upgrades the same fingerprint and may use a
    //    same-document notes cache immediately.
    // 5. generate → cache the result (best effort) → use it
    // A generation failure leaves the keywords fallback and the message in
    // AutoNotesError
    public static async Task<ResumeProfileResult> LoadAutoAsync(
        string? notesCacheDirectory,
        string? manualNotes,
        string? resumePath,
        ResumeProfileResult? previous,
        bool regenerate,
        IAnswerStreaming? client,
        IResumeTextExtracting extractor,
        TimeSpan? generationTimeout = null,
        CancellationToken cancellationToken = default)
    {
        // Built lazily and memoized: the happy paths (reused notes, cached
        // notes) never pay for keyword extraction, and several failure
        // branches share one instance. The manual fallback path is never
        // auto-notes (Source is Manual), so its previous cannot be mistaken
        // for reusable notes — but strip it defensively anyway.
        ResumeProfileResult? fallbackResult = null;
        // A previous result that carries AutoNotes is passed as null, so Load re-extracts instead
        // of copying keyword fields from a notes result.
        ResumeProfileResult Fallback() => fallbackResult ??= Load(
            manualNotes, resumePath,
            previous?.AutoNotes is null ? previous : null, extractor);

        // With no path there is nothing to hash or summarize; the plain Load result is returned.
        if (string.IsNullOrWhiteSpace(resumePath))
            return Fallback();
        var manual = AnswerConfig.NormalizedProfile(manualNotes);
        // A missing or unreadable file gives a null fingerprint, which never equals a stored one,
        // so both fast paths are skipped.
        var fp = ResumeFingerprint.Of(resumePath!);

        // Fast path 1: nothing has changed and notes already exist
        if (!regenerate
            && previous?.AutoNotes is { } prevNotes
            && previous.Fingerprint is { } prevFp
            && previous.ResumeSha256 is { } prevSha
            && prevFp == fp)
            return Build(prevNotes, prevSha);

        // Reuse the exact deterministic fallback only when it belongs to
        // the same fingerprint. Changed/different bytes fall through to a
        // fresh deterministic path before any network, cache or signature work.
        if (!regenerate
            && previous?.AutoNotesError is { } prevError
            && previous.Fingerprint is { } prevErrFp
            && !prevError.StartsWith(
                NoClientMessage, StringComparison.Ordinal)
            && prevErrFp == fp)
            return Finish(previous, manual, previous.ResumeKeywords);

        // The hash is taken only after both fingerprint checks miss. The notes cache is keyed by
        // content, so a touched or renamed file with the same bytes still hits the cache.
        var sha = ResumeTextExtractor.Sha256OfFile(resumePath!);
        if (sha is null)
            return Unavailable("Resume file could not be read.");

        // Fast path 2: a notes file from an earlier session
        // (or another document revision) for this exact content
        if (!regenerate && notesCacheDirectory is not null)
            if (AutoNotesCache.Read(notesCacheDirectory, sha) is { } cached)
                return Build(cached, sha);
        // No client (signed out / cancelled sign-in): keywords + message;
        // the caller's next transition (sign-in or refresh) retries. A
        // notes file read above still applies without a client.
        if (client is null)
            return Unavailable(NoClientMessage);

        // A single transition passes one complete extraction result into
        // generation and cache metadata.
        WorkTextOutput workResult;
        try
        {
            // Extraction runs only after the client check, so a signed-out session never parses
            // the document here.
            workResult = extractor.WorkText(resumePath!);
        }
        catch (ResumeLoadException ex)
        {
            return Unavailable(ex.Message);
        }

        try
        {
            var generated = await ExperienceNotesGenerator.GenerateAsync(
                    workResult.WorkText, workResult.DenyTerms, client,
                    generationTimeout, cancellationToken)
                .ConfigureAwait(false);
            var created = DateTimeOffset.UtcNow;
            // This name is kept when there is no cache directory or the write throws, so AutoNotes
            // still records a file name.
            var cacheFile = AutoNotesCache.FileName(sha, "notes-v6");
            if (notesCacheDirectory is not null)
            {
                try
                {
                    cacheFile = AutoNotesCache.Write(
                        notesCacheDirectory, sha, generated.Text,
                        generated.Usage, generated.Truncated,
                        generated.SuggestedMode, created);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cache write failure never blocks the session
                }
            }
            var notes = new AutoNotes(
                generated.Text,
                created,
                false,
                generated.Usage.InputTokens,
                generated.Usage.OutputTokens,
                cacheFile,
                generated.Truncated,
                generated.SuggestedMode);
            return Build(notes, sha);
        }
        catch (NotesGenerationException ex)
        {
            return Unavailable(ex.Message);
        }

        ResumeProfileResult Build(AutoNotes n, string contentSha)
        {
            // Fitting may drop lines even when the generator did not truncate, so both flags are
            // ORed into the notes below.
            var (profile, truncated) = CombineNotes(manual, n.Parts);
            return new ResumeProfileResult
            {
                ResumeConfigured = true,
                Fingerprint = fp,
                ResumeFile = Path.GetFileName(resumePath!),
                ResumeSha256 = contentSha,
                AutoNotes = n with { Truncated = n.Truncated || truncated },
                Profile = profile,
                Source = manual is null
                    ? ResumeProfileSource.ResumeNotes
                    : ResumeProfileSource.ManualResumeNotes
            };
        }
        ResumeProfileResult Unavailable(string message)
        {
            // Built on the keyword fallback, so Source is never a notes source and UsesAutoNotes
            // is false.
            return Fallback() with
            {
                AutoNotesError = $"{message} Using resume keywords instead."
            };
        }
    }
}
