using System.Text.Json;
using System.Text.RegularExpressions;
using ValneLio.Live.Answer;
using ValneLio.Live.Practice;

namespace ValneLio.Live.Profile;

public static partial class PracticeRoleBank
{
    private static readonly Regex TwoSpacesRx = new("[ \\t]{2,}", RegexOptions.CultureInvariant);

    private static readonly Regex SpacesRx = new("\\s+", RegexOptions.CultureInvariant);

    private static readonly char[] CleanTrim =
        [' ', '\t', '\n', '\r', '\u000B', '\u000C', '\u0085', '\u00A0', '\u2028', '\u2029', '-', '•', '*'];

    /// <summary>The file names the reply's job numbers refer to.</summary>
    private struct ParseState
    {
        public IReadOnlyList<string> names;

        public ParseState(IReadOnlyList<string> names) => this.names = names;
    }

    /// <summary>Parsed reply: the questions and the jobs they are about.</summary>
    public sealed record Generated(
        IReadOnlyList<PracticeRoleQuestion> Questions, IReadOnlyList<PracticeJob> Jobs);

    /// <summary>
    /// Parses the reply: job entries (objects with a title or requirements and no question)
    /// become jobs, one per file number, with personal terms stripped from titles, companies and
    /// requirements; an entry without a number belongs to the only file when there is one.
    /// Questions keep their text with personal terms stripped, deduplicated, at most
    /// <see cref="MaxQuestions"/>. A question about a file without a job entry adds that file as a
    /// job; with no jobs at all, every file becomes one. A question whose job is unknown goes to
    /// the only job when there is one, to none otherwise.
    /// </summary>
    public static Generated ParseBank(
        string raw, IReadOnlyList<string>? deny = null, IReadOnlyList<string>? questionDeny = null,
        IReadOnlyList<string>? sourceNames = null)
    {
        deny ??= [];
        questionDeny ??= [];
        sourceNames ??= [];
        var state = new ParseState(sourceNames);
        IReadOnlyList<JsonElement> objects = PreparedJsonScanner.Objects(raw);
        var jobs = new List<PracticeJob>();
        foreach (JsonElement o in objects)
        {
            // A job entry has no "q" and has a title or requirements. Without a usable "job"
            // number it goes to file 1, but only when there is exactly one file; otherwise it is
            // dropped. A later entry for a number already taken is dropped too.
            if (!PreparedJsonScanner.Get(o, "q").HasValue &&
                (PreparedJsonScanner.Get(o, "requirements").HasValue || PreparedJsonScanner.Get(o, "title").HasValue) &&
                (JobIndex(PreparedJsonScanner.Get(o, "job"), ref state) ?? (state.names.Count == 1 ? 1 : null)) is { } n &&
                !jobs.Any(j => j.Index == n - 1))
            {
                string title = Clean(ExperienceNotesGenerator.Strip(Str(PreparedJsonScanner.Get(o, "title")), deny).Item1, MaxTitleChars);
                string company = Clean(ExperienceNotesGenerator.Strip(Str(PreparedJsonScanner.Get(o, "company")), deny).Item1, MaxTitleChars);
                // An empty title falls back to the file stem, or to "" when no file names were
                // given.
                jobs.Add(new PracticeJob(n - 1, title.Length == 0 ? FileName(n, ref state) ?? "" : title, company.Length == 0 ? null : company,
                    FileName(n, ref state), Requirements(PreparedJsonScanner.Get(o, "requirements"), [.. deny, .. questionDeny])));
            }
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var questions = new List<PracticeRoleQuestion>();
        var assignments = new List<int?>();
        foreach (JsonElement o in objects)
        {
            if (PreparedJsonScanner.Get(o, "q") is not { } qv) continue;
            string q = TwoSpacesRx.Replace(ExperienceNotesGenerator.Strip(Str(qv), [.. deny, .. questionDeny]).Text, " ").Trim();
            // Duplicates are matched case-insensitively after stripping, so the first spelling
            // wins. A non-string "q" reads as empty and is skipped.
            if (q.Length == 0 || !seen.Add(q.ToLowerInvariant())) continue;
            var tags = PreparedLabels.Tags(PreparedJsonScanner.Get(o, "tags"));
            string? category = PreparedLabels.Category(PreparedJsonScanner.Get(o, "category"));
            // Ids count kept questions only, so skipped duplicates leave no gaps. An unknown
            // category becomes "technical" when the question has tags and "role_fit" otherwise.
            questions.Add(new PracticeRoleQuestion($"r{questions.Count + 1}", q,
                category is not null && Categories.Contains(category) ? category : tags.Count == 0 ? "role_fit" : "technical",
                tags, null, null));
            // assignments stays parallel to questions by index, so both must always be added
            // together.
            assignments.Add(JobIndex(PreparedJsonScanner.Get(o, "job"), ref state));
            if (questions.Count == MaxQuestions) break;
        }
        // A question about a file the jobs array left out adds that file as a job of its own,
        // without requirements.
        foreach (int n in assignments.OfType<int>())
        {
            // Nothing is added when no file names were given, since FileName then returns null.
            if (!jobs.Any(j => j.Index == n - 1) && FileName(n, ref state) is { } name)
                jobs.Add(new PracticeJob(n - 1, name, null, name, null));
        }
        // With no file names either, jobs stays empty and every question ends with no job.
        if (jobs.Count == 0) jobs = [.. state.names.Select((s, i) => new PracticeJob(i, FileStem(s), null, FileStem(s), null))];
        // Jobs follow file order, not the order of the reply.
        jobs = [.. jobs.OrderBy(j => j.Index)];
        for (int i = 0; i < questions.Count; i++)
        {
            int? k = assignments[i] is { } n ? n - 1 : null;
            // A missing number, or one without a job, falls back to the sole job; with several
            // jobs the question keeps none.
            if (k is null || !jobs.Any(j => j.Index == k)) k = jobs.Count == 1 ? jobs[0].Index : null;
            questions[i] = questions[i] with { Job = k, JobTitle = k is { } j ? jobs.FirstOrDefault(x => x.Index == j)?.DisplayTitle : null };
        }
        return new Generated(questions, jobs);
    }

    /// <summary>
    /// A reply's <c>job</c> value as a file number, from a number or a numeric string.
    /// <c>null</c> when it is neither, below one, or beyond the file list (names are only checked
    /// when there are some).
    /// </summary>
    private static int? JobIndex(JsonElement? v, ref ParseState state)
    {
        // "2" and " 2" parse, but the string "2.0" does not. Numbers truncate, so 2.9 gives 2, and
        // the bound keeps the cast from overflowing.
        int? n = v is { } e ? e.ValueKind switch
        {
            JsonValueKind.String => int.TryParse((e.GetString() ?? "").Trim(' ', '\t'), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out int i) ? i : null,
            JsonValueKind.Number => e.TryGetDouble(out double d) && double.IsFinite(d)
                && Math.Abs(d) < int.MaxValue ? (int)Math.Truncate(d) : null,
            _ => null,
        } : null;
        // Zero and negatives are rejected; the upper bound applies only when file names are known.
        return n is >= 1 && (state.names.Count == 0 || n.Value <= state.names.Count) ? n : null;
    }

    /// <summary>The requirements array: labels only, duplicates removed, at most <see cref="MaxRequirements"/>.</summary>
    internal static IReadOnlyList<string> Requirements(JsonElement? v, IReadOnlyList<string> deny)
    {
        // A plain string is split on commas and semicolons. Non-string array items, and any other
        // kind of value, yield nothing.
        IEnumerable<string> raw = v is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "")
            : v is { ValueKind: JsonValueKind.String } s ? (s.GetString() ?? "").Split(',', ';') : [];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();
        foreach (string t in raw)
        {
            string clean = Clean(ExperienceNotesGenerator.Strip(t, deny).Text, MaxRequirementChars);
            if (clean.Length == 0 || !seen.Add(clean.ToLowerInvariant())) continue;
            list.Add(clean);
            if (list.Count == MaxRequirements) break;
        }
        return list;
    }

    /// <summary>Collapse whitespace, cut to <paramref name="max"/> text elements.</summary>
    internal static string Clean(string s, int max)
    {
        // SpacesRx runs first so every kind of whitespace is a plain space before CleanTrim
        // removes edge spaces and list markers, e.g. "- Kubernetes" becomes "Kubernetes".
        string spaced = SpacesRx.Replace(s, " ").Trim(CleanTrim);
        var info = new System.Globalization.StringInfo(spaced);
        // Lengths count text elements, so a cut never splits an emoji or a combining sequence.
        if (info.LengthInTextElements <= max) return spaced;
        return info.SubstringByTextElements(0, max).TrimEnd(' ', '\t');
    }

    /// <summary>
    /// One file's title: the name trimmed and a short extension cut. The final dot decides the
    /// extension: five characters at most and no space, otherwise the full name stays.
    /// </summary>
    internal static string FileStem(string name)
    {
        string title = name.Trim();
        int dot = title.LastIndexOf('.');
        // "Thesis.docx" becomes "Thesis". ".env" stays, since the dot must not be first, and
        // "notes.backup" stays because its extension has six characters.
        return dot > 0 && title[(dot + 1)..] is { Length: <= 5 } extension
            && !extension.Contains(' ', StringComparison.Ordinal)
                ? title[..dot]
                : title;
    }

    /// <summary>The file's stem for a job number, <c>null</c> when the number points at no file.</summary>
    private static string? FileName(int n, ref ParseState state) =>
        n - 1 is >= 0 and var i && i < state.names.Count ? FileStem(state.names[i]) : null;

    /// <summary>A <c>String</c> element's text, empty for anything else.</summary>
    internal static string Str(JsonElement? v) => v is { ValueKind: JsonValueKind.String } e ? e.GetString() ?? "" : "";
}
