/*
 * Labels the questions of a prepared bank by sending them to a model in batches and merging the
 * replies back into the file. LabelAsync passes the file's points to LabelsAsync, which cuts them
 * into batches with Batches. Each batch becomes a request built from SystemPrompt and UserText,
 * and its raw reply is read by Parse into id-to-Label entries. Only ids that were sent are kept.
 * Apply then fills each question's missing fields from those labels, recomputes the point tags and
 * marks the file as version 3. Unlabelled finds the questions that still need a category or a
 * practice question.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ValneLio.Live.Profile;

namespace ValneLio.Live.Answer;

/// <summary>
/// Labels a saved prepared bank's questions with a category, tags and a standalone practice question.
/// Asked in small chunks so each reply stays within its token budget.
/// </summary>
public static class PreparedBankLabeler
{
    /// <summary>
    /// Equals compares Tags item by item in order, where the record's default would compare the
    /// list references. The hash uses only the tag count, so equal labels still hash alike.
    /// ToString prints the tag count rather than the tags themselves.
    /// </summary>
    public sealed record Label(string? Category, IReadOnlyList<string> Tags, string? PracticeQuestion = null)
    {
        public bool Equals(Label? other)
            => other is not null && Category == other.Category && PracticeQuestion == other.PracticeQuestion
               && Tags.SequenceEqual(other.Tags);

        public override int GetHashCode() => HashCode.Combine(Category, PracticeQuestion, Tags.Count);

        public override string ToString() => $"Label {{ Category = {Category}, Tags = {Tags.Count} }}";
    }

    public const int MaxTokens = 4000;

    /// <summary>
    /// At PlannedTokensPerEntry, a full batch of 40 plans about 40 × 75 = 3000 reply tokens, which
    /// is under MaxTokens of 4000.
    /// </summary>
    public const int BatchSize = 40;

    /// <summary>
    /// Applies to each batch request separately, and only when the caller passes no timeout.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

    /// <summary>Roughly what one labelled entry costs in the reply; batches stay under budget.</summary>
    public const int PlannedTokensPerEntry = 75;

    public const string FailedMessage = "Couldn’t label the prepared questions right now.";

    public static readonly string SystemPrompt = string.Join("\n",
        "You label interview practice questions. They come from points of a person's own work: each point is a "
         + "\"Point:\" line, then a \"What the files say:\" line with its facts, then its questions; each question line "
         + "starts with its id in square brackets.",
        "For every question give \"category\" and \"tags\": " + PreparedLabels.Instruction,
        "Also give every question \"pq\": " + PreparedLabels.StandaloneInstruction + " Use the point's title and facts "
         + "to name what it is about; never invent a name the point does not give.",
        "Reply with JSON only, no prose and no code fence, one entry per question id, in the order given: "
         + "{\"labels\":[{\"id\":\"p1q1\",\"category\":\"technical\",\"tags\":[\"Kafka\"],"
         + "\"pq\":\"the question standing on its own\"}]}");

    /// <summary>
    /// Points with no questions are left out. The "What the files say:" line is dropped when the
    /// trimmed detail is empty, and each question line starts with its id in brackets so the
    /// reply's ids can be matched back.
    /// </summary>
    public static string UserText(IEnumerable<PreparedPoint> points) => string.Join("\n\n",
        points.Where(p => p.Qa.Count > 0).Select(p =>
        {
            var detail = p.Detail.Trim();
            return $"Point: {p.Header}\n"
                 + (detail.Length == 0 ? "" : $"What the files say: {detail}\n")
                 + string.Join("\n", p.Qa.Select(q => $"[{q.Id}] {q.Question}"));
        }))
     + "\n\nLabel every question now.";

    public static AnswerRequest Request(IEnumerable<PreparedPoint> points)
        => new(SystemPrompt, UserText(points), MaxTokens) { Purpose = RelayPurpose.Prepare };

    /// <summary>
    /// Splits the points into batches of at most <paramref name="size"/> questions. A point whose questions
    /// span a boundary is split, each part keeping the rest of the point.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<PreparedPoint>> Batches(IEnumerable<PreparedPoint> points, int size = BatchSize)
    {
        var batches = new List<IReadOnlyList<PreparedPoint>>();
        var current = new List<PreparedPoint>();
        var count = 0;
        foreach (var point in points)
        {
            var remaining = point.Qa.ToList();
            while (remaining.Count > 0)
            {
                // A batch is closed only when another question needs room, so a trailing empty
                // batch is never added.
                if (count == size)
                {
                    batches.Add(current);
                    current = [];
                    count = 0;
                }
                // Takes only what fits. With a size of 40 and a 50-question point in an empty
                // batch, this takes 40, then the next pass starts a new batch and takes the
                // remaining 10 under the same point copy.
                var take = remaining.Take(size - count).ToArray();
                current.Add(point with { Qa = take });
                count += take.Length;
                remaining = remaining.Skip(take.Length).ToList();
            }
        }
        // Keeps the last partial batch; empty input gives no batches at all.
        if (current.Count > 0) batches.Add(current);
        return batches;
    }

    public static IReadOnlyDictionary<string, Label> Parse(string raw)
    {
        var labels = new Dictionary<string, Label>(StringComparer.Ordinal);
        foreach (var entry in PreparedJsonScanner.Objects(raw))
        {
            // The id must be a JSON string. A missing or non-string id trims to empty and is
            // skipped.
            var id = PreparedJsonScanner.Get(entry, "id") is { ValueKind: JsonValueKind.String } idValue
                ? (idValue.GetString() ?? "").Trim() : "";
            // If an id repeats, the first entry for it wins.
            if (id.Length == 0 || labels.ContainsKey(id)) continue;

            labels[id] = new Label(
                PreparedLabels.Category(PreparedJsonScanner.Get(entry, "category")),
                PreparedLabels.Tags(PreparedJsonScanner.Get(entry, "tags")),
                PreparedLabels.PracticeQuestion(PreparedJsonScanner.Get(entry, "pq")));
        }
        return labels;
    }

    public static PreparedBankFile Apply(IReadOnlyDictionary<string, Label> labels, PreparedBankFile file)
    {
        PreparedQA Labelled(PreparedQA q)
        {
            // Questions with no label are returned unchanged.
            if (!labels.TryGetValue(q.Id, out var label)) return q;
            // Existing values take precedence over the model's. An empty tag list is stored as
            // null, and the practice question falls back to the question text when the label has
            // none.
            var updated = q with
            {
                Category = q.Category ?? label.Category,
                Tags = q.Tags ?? (label.Tags.Count == 0 ? null : label.Tags),
                PracticeQuestion = HasPracticeQuestion(q) ? q.PracticeQuestion : label.PracticeQuestion ?? q.Question,
            };
            return updated;
        }

        var points = file.Points.Select(p =>
        {
            var qa = p.Qa.Select(Labelled).ToArray();
            // Point tags are rebuilt from the newly labelled questions, replacing the point's old
            // tags.
            return p with { Qa = qa, Tags = PreparedLabels.PointTags(qa) };
        }).ToArray();
        return file with { Points = points, Version = 3 };
    }

    /// <summary>The questions still missing a category or a practice question, grouped by their points.</summary>
    public static IReadOnlyList<PreparedPoint> Unlabelled(IEnumerable<PreparedPoint> points)
        => points.Select(p => p with { Qa = p.Qa.Where(q => q.Category is null || !HasPracticeQuestion(q)).ToArray() })
            .Where(p => p.Qa.Count > 0).ToArray();

    /// <summary>
    /// A whitespace-only practice question counts as missing.
    /// </summary>
    public static bool HasPracticeQuestion(PreparedQA qa) => !string.IsNullOrWhiteSpace(qa.PracticeQuestion);

    /// <summary>
    /// Labels the points in model-sized chunks. A chunk that fails ends the labelling with
    /// <see cref="FailedMessage"/>; only labels for question ids that were sent are kept.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, Label>> LabelsAsync(
        IReadOnlyList<PreparedPoint> points, IAnswerStreaming client,
        TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        var ids = points.SelectMany(p => p.Qa.Select(q => q.Id)).ToHashSet(StringComparer.Ordinal);
        var labels = new Dictionary<string, Label>(StringComparer.Ordinal);
        foreach (var batch in Batches(points))
        {
            string raw;
            // When the caller passes no timeout, the 90-second default is used for each batch.
            try { raw = (await ExperienceNotesGenerator.CollectAsync(Request(batch), client, timeout ?? Timeout, cancellationToken).ConfigureAwait(false)).Raw; }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Any failure not caused by cancellation becomes this exception, which discards
                // labels gathered from earlier batches. After cancellation the original exception
                // propagates.
                throw new PreparedAnswersException(FailedMessage);
            }
            // Ids the model invented are dropped, and TryAdd keeps the first label seen across
            // batches.
            foreach (var (id, label) in Parse(raw))
                if (ids.Contains(id)) labels.TryAdd(id, label);
        }
        // Also fails when every batch succeeded but none produced a usable label.
        if (labels.Count == 0) throw new PreparedAnswersException(FailedMessage);
        return labels;
    }

    /// <summary>
    /// Sends every point in the file, not only the unlabelled ones. Existing fields are still kept,
    /// because Apply fills only missing values.
    /// </summary>
    public static async Task<PreparedBankFile> LabelAsync(
        PreparedBankFile file, IAnswerStreaming client,
        TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        => Apply(await LabelsAsync(file.Points, client, timeout, cancellationToken).ConfigureAwait(false), file);
}
