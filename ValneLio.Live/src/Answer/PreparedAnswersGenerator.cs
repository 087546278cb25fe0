/*
 * Turns a person's loaded files into a library of prepared interview questions and answers, using
 * two stages of model calls. GenerateAsync first strips the deny terms from the file names, texts
 * and notes. It then sends one points request built from all sources and parses the reply into at
 * most 20 deduplicated points with 1-based source numbers. Next it runs one question request per
 * point, at most three at a time behind a semaphore, and parses each reply into labelled questions
 * whose ids come from the point's position. PreparedLabels holds the category and tag rules that
 * the prompts and the parsers share, and PreparedJsonScanner offers a brace-balanced object scan
 * and the Get helper the QA parser reads fields with.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ValneLio.Live.Profile;

namespace ValneLio.Live.Answer;

// Builds one person's prepared-answers library from the text of their loaded files. One call
// pulls the distinct points out of every file. Then one call per point writes the likely
// questions and answers for that point, so each label comes from text in the files.
public static class PreparedAnswersGenerator
{
    /// <summary>
    /// MaxTokens is the output budget for both kinds of request, while MaxPoints and
    /// MaxQuestionsPerPoint appear in the prompt text and are also enforced by the parse loops,
    /// which stop once a list reaches them.
    /// </summary>
    public const int MaxTokens = 4000;
    public const int MaxPoints = 20;
    public const int MaxQuestionsPerPoint = 10;
    /// <summary>
    /// Concurrency sizes the semaphore in GenerateAsync, so no more than three per-point requests
    /// are in flight at once.
    /// </summary>
    public const int Concurrency = 3;
    /// <summary>
    /// The default limit when the caller passes none; it is handed to each CollectAsync call on its
    /// own, not to the run as a whole.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// FailedMessage covers a failed points call and a run where no point came back with answers;
    /// NoPointsMessage covers a points reply that parses to nothing.
    /// </summary>
    public const string FailedMessage = "Couldn’t prepare answers right now.";
    public const string NoPointsMessage = "No points to prepare answers for were found in your files.";

    /// <summary>
    /// The prompt asks for 1-based file numbers in "sources", and ParsePoints keeps only numbers
    /// from 1 up to the file count.
    /// </summary>
    public static readonly string PointsSystemPrompt = string.Join('\n',
        "You read a person's own documents about their work (resume, project notes and similar) and list the distinct points an interviewer could ask them about.",
        "A point is one concrete thing they did, built, led, used or know (a project, a system, a result, a technology used in depth, a responsibility). When several files describe the same thing, merge them into ONE point and list every file it came from.",
        $"Keep only points with substance. At most {MaxPoints} points, the most interview-worthy first.",
        @"Reply with JSON only, no prose and no code fence: {""points"":[{""header"":""short title, at most 10 words"",""detail"":""one or two sentences of what the files say about it, with the concrete facts (numbers, technologies, scope)"",""sources"":[1,2]}]}");

    /// <summary>
    /// The JSON shape at the end mirrors what ParseQA reads: q, summary and details must be
    /// strings, while category, tags and pq go through PreparedLabels, whose instruction texts are
    /// spliced in here so prompt and parser share one definition.
    /// </summary>
    public static readonly string QaSystemPrompt = string.Join('\n',
        "You prepare a person for a job interview. Given one point from their own work and their background notes, write the questions an interviewer is most likely to ask about that point, and the answer the person would give.",
        "Cover both the person's own experience (what they did, why, trade-offs, results, what they would change) and the concepts behind it that an interviewer may probe (for example, for \"Built an MCP server on Azure\": \"What is MCP?\", \"How do you deploy an MCP server on Azure?\").",
        $"At most {MaxQuestionsPerPoint} questions, the most likely first, each different from the others.",
        @"Each answer is spoken by the person in the first person, natural and confident: ""summary"" is one or two short sentences they can say first; ""details"" is 2 to 5 short lines with the specifics (each line on its own, no headings). Use only facts from the point and the notes for their own experience; for general concepts use accurate general knowledge. Never invent numbers, employers or results.",
        "Label each question with \"category\" and \"tags\": " + PreparedLabels.Instruction,
        "Also give each question \"pq\": " + PreparedLabels.StandaloneInstruction,
        @"Reply with JSON only, no prose and no code fence: {""qa"":[{""q"":""question"",""pq"":""the question standing on its own"",""category"":""technical"",""tags"":[""Kafka""],""summary"":""..."",""details"":""line one\nline two""}]}");

    /// <summary>
    /// Both requests use the same token budget, low effort and the Prepare purpose; maxUserChars is
    /// passed to ProfileNotes.UserText along with the sources.
    /// </summary>
    public static AnswerRequest PointsRequest(IReadOnlyList<ProfileNotes.Source> sources,
                                              int maxUserChars) =>
        new(PointsSystemPrompt,
            ProfileNotes.UserText(sources, maxUserChars),
            MaxTokens,
            Effort: "low") { Purpose = RelayPurpose.Prepare };

    /// <summary>
    /// For header "Kafka pipeline" and detail "Moved billing to Kafka." the user text is "Point:
    /// Kafka pipeline\nWhat the files say: Moved billing to Kafka."; notes that are null or only
    /// whitespace add nothing, otherwise the trimmed notes follow under a Background notes heading.
    /// </summary>
    public static AnswerRequest QaRequest(string header, string detail, string? notes)
    {
        var user = "Point: " + header + "\nWhat the files say: " + detail;
        var trimmed = notes?.Trim();
        if (!string.IsNullOrEmpty(trimmed)) user += "\n\nBackground notes:\n" + trimmed;
        return new AnswerRequest(QaSystemPrompt, user, MaxTokens,
                                 Effort: "low") { Purpose = RelayPurpose.Prepare };
    }

    // The first { ... last } of the reply parsed as JSON, null outside a JSON object. The
    // callers walk the elements themselves, so one malformed entry can't swallow the rest.
    private static JsonDocument? Object(string raw)
    {
        // Taking the first '{' and the last '}' drops any prose or code fence around the JSON, so
        // "Sure: {...} done" parses only the braced span; a reply with no '{', or whose last '}'
        // comes before its first '{', yields null.
        var start = raw.IndexOf('{');
        var end = raw.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        try
        {
            var doc = JsonDocument.Parse(raw[start..(end + 1)]);
            // A non-object root is disposed here and returned as null, since the caller only
            // disposes a document it receives.
            if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
            doc.Dispose();
            return null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Gives the trimmed string value, or empty when the key is missing or holds a number, array or
    /// other non-string, so callers only test Length.
    /// </summary>
    private static string Clean(JsonElement o, string key) =>
        o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "").Trim() : "";

    /// <summary>
    /// Headers are deduplicated case-insensitively with the first spelling kept, and an entry
    /// without a header is dropped even when its detail is filled; an empty detail is allowed.
    /// </summary>
    public static IReadOnlyList<(string Header, string Detail, IReadOnlyList<int> Sources)> ParsePoints(
        string raw, int fileCount)
    {
        using var doc = Object(raw);
        if (doc is null || !doc.RootElement.TryGetProperty("points", out var arr) ||
            arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<(string, string, IReadOnlyList<int>)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var points = new List<(string Header, string Detail, IReadOnlyList<int> Sources)>();
        // With zero files the limit is still 1. With 3 files, sources [3, "2", 0, 7, 2] become [2,
        // 3]: the string is parsed with invariant culture, 0 and 7 fall out of range, and the
        // sorted set orders the rest and drops the repeat.
        var limit = Math.Max(1, fileCount);
        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var header = Clean(item, "header");
            var detail = Clean(item, "detail");
            if (header.Length == 0 || !seen.Add(header.ToLowerInvariant())) continue;
            var sources = new SortedSet<int>();
            if (item.TryGetProperty("sources", out var nums) && nums.ValueKind == JsonValueKind.Array)
                foreach (var n in nums.EnumerateArray())
                {
                    int number;
                    // The empty block keeps the number TryGetInt32 already read; a fractional or
                    // out-of-int-range number fails that test and, not being a string, is skipped.
                    if (n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out number)) { }
                    else if (n.ValueKind == JsonValueKind.String &&
                             int.TryParse(n.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)) number = s;
                    else continue;
                    if (number >= 1 && number <= limit) sources.Add(number);
                }
            points.Add((header, detail, sources.ToArray()));
            // The cap counts only kept points, so skipped entries don't use up any of the 20.
            if (points.Count == MaxPoints) break;
        }
        return points;
    }

    /// <summary>
    /// Ids are the point id plus "q" and the 1-based count of kept entries, such as "p2q1" and
    /// "p2q2", so a skipped entry leaves no gap; an entry needs a non-empty q and summary, while
    /// details may be empty.
    /// </summary>
    public static IReadOnlyList<PreparedQA> ParseQA(string raw, string pointId)
    {
        using var doc = Object(raw);
        if (doc is null || !doc.RootElement.TryGetProperty("qa", out var arr) ||
            arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<PreparedQA>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var qa = new List<PreparedQA>();
        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var q = Clean(item, "q");
            var summary = Clean(item, "summary");
            var details = Clean(item, "details");
            // Repeats are matched case-insensitively, and only against the questions already kept
            // from this one reply.
            if (q.Length == 0 || summary.Length == 0 || !seen.Add(q.ToLowerInvariant())) continue;
            // An empty tag list is stored as null, and PointTags treats null and no tags alike.
            var tags = PreparedLabels.Tags(item.Get("tags"));
            qa.Add(new PreparedQA($"{pointId}q{qa.Count + 1}", q, summary, details)
            {
                Category = PreparedLabels.Category(item.Get("category")),
                Tags = tags.Count == 0 ? null : tags,
                PracticeQuestion = PreparedLabels.PracticeQuestion(item.Get("pq")),
            });
            if (qa.Count == MaxQuestionsPerPoint) break;
        }
        return qa;
    }

    public static async Task<IReadOnlyList<PreparedPoint>> GenerateAsync(
        IReadOnlyList<ProfileNotes.Source> sources, IReadOnlyList<string> denyTerms,
        string? notes, IAnswerStreaming client, int maxUserChars,
        TimeSpan? timeout = null, Action<int, int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var limit = timeout ?? PreparedAnswersGenerator.Timeout;
        // Names and texts only matter inside the prompts, so the deny terms are stripped from both.
        var cleanSources = sources.Select(s => new ProfileNotes.Source(
            ExperienceNotesGenerator.Strip(s.Name, denyTerms).Text,
            ExperienceNotesGenerator.Strip(s.Text, denyTerms).Text)).ToArray();
        // Null notes stay null, so QaRequest adds no notes section.
        var cleanNotes = notes is null ? null : ExperienceNotesGenerator.Strip(notes, denyTerms).Text;

        string reply;
        try
        {
            (reply, _) = await ExperienceNotesGenerator.CollectAsync(
                PointsRequest(cleanSources, maxUserChars), client, limit, cancellationToken).ConfigureAwait(false);
        }
        // Any failure, the timeout included, becomes the generic message; the caller's
        // cancellation still wins and surfaces as OperationCanceledException.
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new PreparedAnswersException(FailedMessage);
        }

        // Source numbers are checked against the original count, which equals the cleaned array's
        // length because Select maps one to one.
        var points = ParsePoints(reply, sources.Count);
        // Unparsable JSON and a valid reply with no usable point both surface here as
        // NoPointsMessage, not FailedMessage.
        if (points.Count == 0) throw new PreparedAnswersException(NoPointsMessage);
        // Progress reports (done, total); this first call with 0 lets a bar show the total before
        // any per-point call starts.
        progress?.Invoke(0, points.Count);

        // Each task writes only its own slot, so no lock is needed, and the library keeps the
        // points' order whatever order the calls finish in.
        var results = new PreparedPoint?[points.Count];
        var done = 0;
        using var gate = new SemaphoreSlim(Concurrency);
        await Task.WhenAll(points.Select(async (p, i) =>
        {
            // Waiting with the token lets queued tasks leave on cancel; the wait sits outside the
            // try, so a task that never got a slot never releases one.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                IReadOnlyList<PreparedQA> qa;
                try
                {
                    (var raw, _) = await ExperienceNotesGenerator.CollectAsync(
                        QaRequest(p.Header, p.Detail, cleanNotes), client, limit, cancellationToken).ConfigureAwait(false);
                    // The point id comes from the position among the parsed points, so when a
                    // point gets no answers the ids keep a gap, with p1 and p3 remaining for
                    // example.
                    qa = ParseQA(raw, $"p{i + 1}");
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // A failed or unparsable per-point call only drops that point, and the other
                    // points go on.
                    qa = Array.Empty<PreparedQA>();
                }
                if (qa.Count > 0)
                    results[i] = new PreparedPoint($"p{i + 1}", p.Header, p.Detail, p.Sources, qa)
                    { Tags = PreparedLabels.PointTags(qa) };
                // Per point whatever the outcome, so the bar stays true to the gate.
                progress?.Invoke(Interlocked.Increment(ref done), points.Count);
            }
            finally { gate.Release(); }
        })).ConfigureAwait(false);
        // Whatever the tasks saw, a cancel before the result is final is a cancel.
        cancellationToken.ThrowIfCancellationRequested();
        // OfType drops the null slots of points that got no answers.
        var library = results.OfType<PreparedPoint>().ToArray();
        if (library.Length == 0) throw new PreparedAnswersException(FailedMessage); // no point came back with answers
        return library;
    }
}

// Shapes the prompts ask for and the parse keeps, so the two can't drift apart.
public static class PreparedLabels
{
    /// <summary>
    /// The closed set that Category maps onto; the Instruction text names the same five.
    /// </summary>
    public static IReadOnlyList<string> Categories { get; } =
        ["experience", "projects", "technical", "role_fit", "behavioural"];

    /// <summary>
    /// MaxTagChars counts text elements through StringInfo, not UTF-16 units, so an emoji or a
    /// letter with a combining accent counts once.
    /// </summary>
    public const int MaxTags = 4;
    public const int MaxTagChars = 32;
    /// <summary>
    /// Straight double and single quotes are trimmed along with the whitespace kinds, so
    /// "\"Kafka\"" becomes Kafka.
    /// </summary>
    private static readonly char[] TagTrim =
        { ' ', '\t', '\n', '\r', '\v', '\f', '\u0085', '\u00a0', '\u2028', '\u2029', '"', '\'' };

    public static readonly string Instruction =
        "\"category\" is exactly one of: \"experience\" (what they did and how it went), " +
        "\"projects\" (a specific project: its design, choices and results), \"technical\" " +
        "(a concept, technology or method itself), \"role_fit\" (motivation, fit for a role, " +
        "career direction), \"behavioural\" (teamwork, conflict, leadership, mistakes). " +
        $"\"tags\" are 0 to {MaxTags.ToString(CultureInfo.InvariantCulture)} short technology or " +
        "skill names the question is about (\"Kafka\", \"Azure\", \"Python\"), no sentences.";

    /// <summary>
    /// The example shows the model how to replace "this project" with its name; PracticeQuestion
    /// itself only checks that some text is present.
    /// </summary>
    public static readonly string StandaloneInstruction =
        "\"pq\" is the same question rewritten to stand on its own for someone who has not " +
        "seen the point: it names the project, employer, role, product or thing the question " +
        "asks about (for \"If you were to redo this project, what would you change?\" about " +
        "the ValneLio menu-bar app: \"If you were to redo the ValneLio menu-bar app, what " +
        "would you change?\"), never \"this project\", \"that role\", \"there\" or \"it\" " +
        "without saying what. Keep its meaning and length; when the question already stands " +
        "on its own, \"pq\" is exactly the question.";

    // Blank is absence, the same for standalone and already-standalone questions.
    public static string? PracticeQuestion(JsonElement? v) =>
        v is { ValueKind: JsonValueKind.String } s && (s.GetString() ?? "").Trim() is {Length: > 0} q
            ? q : null;

    /// <summary>
    /// A non-string element such as a number or an array gives null instead of being converted.
    /// </summary>
    public static string? Category(JsonElement? v) =>
        v is { ValueKind: JsonValueKind.String } s
            ? Category(s.GetString()) : null;

    /// <summary>
    /// Input is normalised before matching: "Role Fit" and "role-fit" become "role_fit",
    /// "Behavioral" becomes "behavioural", "Project" becomes "projects" and "RoleFit" reaches the
    /// rolefit arm; anything outside the five names gives null.
    /// </summary>
    public static string? Category(string? raw) =>
        raw == null
            ? null
            : raw.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_') switch
            {
                "behavioral" => "behavioural", // US spelling
                "project" => "projects",
                "rolefit" => "role_fit",
                var c when Categories.Contains(c) => c,
                _ => null,
            };

    // A tags array or one comma-joined string from the model, cleaned: nothing blank, nothing
    // over 32 characters, nothing repeated, at most 4 in the order they came.
    public static IReadOnlyList<string> Tags(JsonElement? v)
    {
        // Non-string array items are skipped, and a single string is split on commas, so "Kafka,
        // Azure" gives two tags once CleanTags trims them.
        IEnumerable<string>? raw = null;
        if (v is { ValueKind: JsonValueKind.Array } arr)
            raw = arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                     .Select(x => x.GetString() ?? "").ToArray();
        else if (v is { ValueKind: JsonValueKind.String } s)
            raw = (s.GetString() ?? "").Split(',');
        return raw is null ? Array.Empty<string>() : CleanTags(raw);
    }

    // A point's tags: its most repeated tags across its good questions (ties keep the order
    // they were first met), four at most; null when the model named none.
    public static IReadOnlyList<string>? PointTags(IEnumerable<PreparedQA> qa)
    {
        // Counting is case-insensitive through lowercase keys, while first keeps the first
        // spelling met, which is the name returned.
        var count = new Dictionary<string, int>(StringComparer.Ordinal);
        var first = new Dictionary<string, (int Order, string Name)>(StringComparer.Ordinal);
        var order = 0;
        foreach (var q in qa)
            foreach (var t in q.Tags ?? Array.Empty<string>())
            {
                var key = t.ToLowerInvariant();
                count[key] = count.GetValueOrDefault(key) + 1;
                if (!first.ContainsKey(key)) first[key] = (order++, t);
            }
        if (count.Count == 0) return null;
        // Questions tagged [Kafka, Azure], [azure] and [Python] count azure 2, kafka 1 and python
        // 1, giving Azure, Kafka, Python: Azure leads by count, and Kafka comes before Python
        // because it was met first.
        return count.Keys.OrderByDescending(k => count[k]).ThenBy(k => first[k].Order)
                    .Take(MaxTags).Select(k => first[k].Name).ToArray();
    }

    /// <summary>
    /// Each tag is checked for being empty after trimming, then for length, then for a lowercase
    /// repeat; only kept tags count toward MaxTags, so an overlong tag costs no slot.
    /// </summary>
    public static IReadOnlyList<string> CleanTags(IEnumerable<string> items)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var tags = new List<string>();
        foreach (var raw in items)
        {
            var t = raw.Trim(TagTrim);
            if (t.Length == 0 || new StringInfo(t).LengthInTextElements > MaxTagChars ||
                !seen.Add(t.ToLowerInvariant())) continue;
            tags.Add(t);
            if (tags.Count == MaxTags) break;
        }
        return tags;
    }
}

// Pulls every JSON object out of a reply with a balanced-brace walk. A malformed object is
// skipped; the caller never sees an exception for a bad one.
public static class PreparedJsonScanner
{
    /// <summary>
    /// Scans UTF-8 bytes, so the offsets passed to JsonDocument.Parse are byte positions. Each '}'
    /// closes the latest open '{', so nested objects come back too, inner before outer:
    /// {"a":{"b":1}} yields {"b":1} and then the whole object.
    /// </summary>
    public static IReadOnlyList<JsonElement> Objects(string raw)
    {
        var bytes = Encoding.UTF8.GetBytes(raw);
        var objects = new List<JsonElement>();
        var opens = new Stack<int>();
        var inString = false;
        var escaped = false;
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i];
            if (inString)
            {
                // An escaped character such as \" is passed over so it can't end the string, and
                // braces inside strings are never counted.
                if (escaped) escaped = false;
                else if (b == '\\') escaped = true;
                else if (b == '"') inString = false;
            }
            else switch (b)
            {
                // A quote outside every object is ignored, so quotes in prose before the first '{'
                // don't start string mode.
                case (byte)'"': if (opens.Count > 0) inString = true; break;
                case (byte)'{': opens.Push(i); break;
                case (byte)'}':
                    // A '}' with nothing open is ignored.
                    if (opens.Count == 0) break;
                    var start = opens.Pop();
                    // A span that fails to parse is skipped; its '{' is already popped, so the
                    // scan goes on toward any enclosing object.
                    try
                    {
                        // Clone gives an element that stays usable after the using disposes the
                        // document.
                        using var doc = JsonDocument.Parse(bytes.AsMemory(start, i - start + 1));
                        if (doc.RootElement.ValueKind == JsonValueKind.Object)
                            objects.Add(doc.RootElement.Clone());
                    }
                    catch (JsonException) { }
                    break;
            }
        }
        return objects;
    }

    /// <summary>
    /// Returns null instead of throwing when o is not an object or lacks the key, so ParseQA can
    /// pass the result straight to the PreparedLabels helpers, which treat null as absent.
    /// </summary>
    public static JsonElement? Get(this JsonElement o, string key) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) ? v : null;
}
