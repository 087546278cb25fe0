/*
 * Turns a person's attached files into short labelled meeting notes through a language model, and
 * cleans the reply. GenerateAsync strips deny terms from each file's name and text. Request and
 * UserText then split a character budget across the files with FairShares and Cut, and the request
 * is streamed through the client. The reply is trimmed if generation hit the token cap, parsed by
 * Sections and LabelledLine, and shrunk by Fit to the character limit. PyRegex is a separate regex
 * helper that offers Python-style search, match and split calls.
 */
using System.Text.RegularExpressions;
using ValneLio.Live.Answer;

namespace ValneLio.Live.Profile;

public static class ProfileNotes
{
    public const string PromptVersion = "profile-notes-v1";
    public const int MaxTokens = 900;

    /// <summary>
    /// The reply format asked for here is the one LabelledLine, Sections and Render parse and
    /// write: one "Label: item; item" line per section, then a final MODE line.
    /// </summary>
    public static readonly string SystemPrompt = string.Join('\n',
        "You turn the work content of a person's attached files (a resume, project write-ups, notes) into short, telegraphic notes that the person can glance at during a meeting. Each file arrives under its own header line \"### File N: <name>\"; combine what all files say.",
        "Output ONLY these labelled sections, each on one line, in this order, leaving out a section that would be empty:",
        "Experience: role titles from the current or most recent position first, then one item per major piece of work: what was built, how (technologies, key design decisions) and the measurable result",
        "Skills: languages, frameworks, tools and practices",
        "Projects: notable projects not already under Experience, each with its result",
        "Other: anything else useful in a meeting (domains, certifications, spoken languages)",
        "Inside a section, separate items with \"; \", most impactful first. At most 2000 characters in total (shorter is better), each item under 120 characters with at most one metric; never repeat a fact.",
        "Style: compact fragments, comma-separated details inside an item. Never use \"I\", \"my\", \"we\" or \"our\"; no articles or filler. For engineering roles prioritise AI/LLM, RAG, agents, evaluation and platform work; for business roles prioritise revenue, clients, strategy and delivery.",
        "Use only facts present in the files and keep their numbers. Never include employer, client, school, product, project-code or person names, dates, years, places, links, contact details or file names.",
        "After the notes, on a separate last line, output exactly \"MODE: technical\" if the person's work is mainly engineering, data, IT or science, otherwise exactly \"MODE: business\" (sales, marketing, product, operations, finance, HR, management, consulting)."
    );

    /// <summary>
    /// GenerateAsync uses this when the caller passes no timeout.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Same 2000-character cap the prompt states and Finalize uses by default.
    /// </summary>
    public static int MaxChars => 2000;

    /// <summary>
    /// The order here is the order Sections returns. The last label also receives any lines that
    /// come before the first labelled line.
    /// </summary>
    public static IReadOnlyList<string> SectionLabels { get; } =
        ["Experience", "Skills", "Projects", "Other"];

    /// <summary>
    /// UserText counts the prefix and suffix lengths in its overhead, so changing them shrinks or
    /// grows the space left for file text.
    /// </summary>
    public const string UserTextPrefix = "Attached files:\n\n";
    public const string UserTextSuffix = "\n\nWrite the notes now.";

    /// <summary>
    /// Gives the "### File N: &lt;name&gt;" line the prompt describes; UserText numbers files from
    /// 1.
    /// </summary>
    public static string Header(int index, string name) => $"### File {index}: {name}";

    /// <summary>
    /// Water-filling split of the budget. Each round gives every unfinished file an equal slice,
    /// capped at what it still needs, and carries unused budget to the next round. For lengths
    /// [100, 500, 0] and a budget of 300: round one gives 100 and 150, round two gives the
    /// remaining 50 to the second file, so the result is [100, 200, 0]. Empty files and a negative
    /// budget get 0.
    /// </summary>
    public static int[] FairShares(IReadOnlyList<int> lengths, int budget)
    {
        var shares = new int[lengths.Count];
        var remaining = Math.Max(0, budget);
        var alive = Enumerable.Range(0, lengths.Count).Where(i => lengths[i] > 0).ToList();
        while (alive.Count > 0 && remaining > 0)
        {
            var equal = remaining / alive.Count;
            // Fewer characters are left than there are files, so hand out one each in file order
            // until they run out, then stop.
            if (equal == 0)
            {
                foreach (var i in alive)
                {
                    if (remaining <= 0) break;
                    shares[i]++;
                    remaining--;
                }
                break;
            }
            var next = new List<int>();
            foreach (var i in alive)
            {
                var grant = Math.Min(lengths[i] - shares[i], equal);
                shares[i] += grant;
                remaining -= grant;
                if (shares[i] < lengths[i]) next.Add(i);
            }
            alive = next;
        }
        return shares;
    }

    /// <summary>
    /// Cuts text to at most limit characters at a natural break. For "ab cd\nef gh" with limit 9,
    /// the head is "ab cd\nef " and the newline sits at index 5, which is at least 4, so the result
    /// is "ab cd". A newline in the first half is ignored in favour of the last space. With no
    /// space at all, the text is cut hard at the limit.
    /// </summary>
    public static string Cut(string text, int limit)
    {
        if (text.Length <= limit) return text;
        if (limit <= 0) return "";
        var head = text[..limit];
        var newline = head.LastIndexOf('\n');
        if (newline >= 0 && newline >= limit / 2) return head[..newline].Trim();
        var space = head.LastIndexOf(' ');
        return space >= 0 ? head[..space].Trim() : head;
    }

    public sealed record Source(string Name, string Text)
    {
        /// <summary>
        /// Formatting a Source shows only the text length, never the file name or content.
        /// </summary>
        public override string ToString() => $"Source {{ Chars = {Text.Length} }}";
    }

    /// <summary>
    /// The overhead adds each header plus its newline and a "\n\n" between blocks, so the joined
    /// text stays within maxUserChars as long as Cut keeps each file within its share.
    /// </summary>
    public static string UserText(IReadOnlyList<Source> sources, int maxUserChars)
    {
        var headers = sources.Select((s, i) => Header(i + 1, s.Name)).ToArray();
        // "\n" before each block and "\n\n" between blocks, as the model sees the joined text.
        var overhead = UserTextPrefix.Length + UserTextSuffix.Length
            + headers.Sum(h => h.Length + 1) + Math.Max(0, sources.Count - 1) * 2;
        var shares = FairShares(sources.Select(s => s.Text.Length).ToArray(), maxUserChars - overhead);
        var blocks = sources.Select((s, i) => headers[i] + "\n" + Cut(s.Text, shares[i]));
        return UserTextPrefix + string.Join("\n\n", blocks) + UserTextSuffix;
    }

    /// <summary>
    /// The request carries this class's system prompt and the budgeted user text, and is tagged
    /// with the Notes purpose.
    /// </summary>
    public static AnswerRequest Request(IReadOnlyList<Source> sources, int maxUserChars, int maxTokens = MaxTokens) =>
        new(SystemPrompt, UserText(sources, maxUserChars), maxTokens, "low", false, null)
        {
            Purpose = RelayPurpose.Notes,
        };

    /// <summary>
    /// Sections with no items are left out entirely, so no bare "Label:" line is written.
    /// </summary>
    public static string Render(IEnumerable<Section> sections) =>
        string.Join("\n", sections.Where(s => s.Items.Count > 0).Select(s => s.Label + ": " + string.Join("; ", s.Items)));

    /// <summary>
    /// Leading markdown markers are stripped first, and longer labels are tried first. For
    /// "**Skills**: C#, SQL" the result is ("Skills", "C#, SQL"). "Skillset: x" gives null, because
    /// the text after the label must start with a colon once stars, underscores and spaces are
    /// skipped. The label comes back in its canonical casing, which Sections relies on for its
    /// dictionary lookups.
    /// </summary>
    public static (string Label, string Remainder)? LabelledLine(
        string line, IReadOnlyList<string>? labels = null)
    {
        var t = line.Trim(' ', '\t');
        while (t.Length > 0 && "*_#->•".Contains(t[0])) t = t[1..].Trim(' ', '\t');
        foreach (var label in (labels ?? SectionLabels).OrderByDescending(l => l.Length))
        {
            if (t.Length <= label.Length || !t.StartsWith(label, StringComparison.OrdinalIgnoreCase)) continue;
            var rest = t[label.Length..].TrimStart('*', '_', ' ');
            if (rest.Length == 0 || rest[0] != ':') continue;
            rest = rest[1..].TrimStart('*', '_', ' ');
            return (label, rest.Trim(' ', '\t'));
        }
        return null;
    }

    /// <summary>
    /// Records compare list references by default, so Equals compares the items in order instead.
    /// The hash uses only the label, which stays consistent with that equality.
    /// </summary>
    public sealed record Section(string Label, IReadOnlyList<string> Items)
    {
        public bool Equals(Section? other) =>
            other is not null && Label == other.Label && Items.SequenceEqual(other.Items);

        public override int GetHashCode() => Label.GetHashCode(StringComparison.Ordinal);
    }

    /// <summary>
    /// Splitting on both '\r' and '\n' with empty entries removed handles CRLF text. Duplicate
    /// labels make ToDictionary throw. An empty label list gives an empty result.
    /// </summary>
    public static IReadOnlyList<Section> Sections(
        string text, IReadOnlyList<string>? labels = null)
    {
        labels ??= SectionLabels;
        var items = labels.ToDictionary(l => l, _ => new List<string>());
        var current = labels.Count > 0 ? labels[^1] : "Other";
        if (!items.ContainsKey(current)) items[current] = new List<string>();
        foreach (var raw in text.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw;
            var split = LabelledLine(line, labels);
            if (split is (var newLabel, var rest)) { current = newLabel; line = rest; }
            // Each ';' piece becomes one item after Collapse and ItemTrim. An item is skipped if
            // it repeats, ignoring case, an item already in the same section; the same item may
            // still appear in two sections.
            foreach (var piece in line.Split(';'))
            {
                var item = ExperienceNotesGenerator.Collapse(piece).Trim(ItemTrim);
                if (item.Length == 0 || items[current].Any(x => string.Equals(x, item, StringComparison.OrdinalIgnoreCase))) continue;
                items[current].Add(item);
            }
        }
        return labels.Select(l => new Section(l, items[l])).ToArray();
    }

    // Drops trailing items from the last non-empty section one at a time; when a single item
    // in a single section still overflows, that item is cut back at a word boundary so it fits.
    public static (IReadOnlyList<Section> Sections, bool Truncated) Fit(
        IReadOnlyList<Section> sections, int limit)
    {
        // Works on copies of the item lists, so the caller's sections are not changed.
        var s = sections.Select(x => (x.Label, Items: x.Items.ToList())).ToList();

        string Rendered() => Render(s.Select(x => new Section(x.Label, x.Items)));
        var truncated = false;
        while (Rendered().Length > limit)
        {
            var target = s.FindLastIndex(x => x.Items.Count > 0);
            if (target < 0) break;
            // Only one item is left in total. For limit 20, label "Skills" and item "Kubernetes
            // operators, Helm", allowed is 20 − 6 − 2 = 12. The item is cut to "Kubernetes o" and
            // then back to the last space, giving "Kubernetes".
            if (s.Count(x => x.Items.Count > 0) == 1 && s[target].Items.Count == 1)
            {
                var allowed = Math.Max(0, limit - s[target].Label.Length - 2);
                var last = s[target].Items[0];
                var shortened = last.Length > allowed ? last[..allowed] : last;
                var space = shortened.LastIndexOf(' ');
                if (space >= 0) shortened = shortened[..space];
                s[target].Items.Clear();
                if (shortened.Length > 0) s[target].Items.Add(shortened);
                truncated = true;
                break;
            }
            s[target].Items.RemoveAt(s[target].Items.Count - 1);
            truncated = true;
        }
        return (s.Select(x => new Section(x.Label, x.Items)).ToArray(), truncated);
    }

    /// <summary>
    /// The returned Removed count is the number Strip reports for the raw reply.
    /// </summary>
    public static (string Notes, bool Truncated, int Removed) Finalize(string raw, IEnumerable<string> deny, int limit = 2000, IReadOnlyList<string>? labels = null)
    {
        var stripped = ExperienceNotesGenerator.Strip(raw, deny);
        var (visible, vio) = Fit(Sections(stripped.Text, labels), limit);
        return (Render(visible), vio, stripped.Removed);
    }

    public static async Task<ExperienceNotesGenerator.Generated> GenerateAsync(
        IReadOnlyList<Source> sources,
        IReadOnlyList<string> denyTerms,
        IAnswerStreaming client,
        int maxUserChars,
        int maxTokens = MaxTokens,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // Deny terms are removed from file names and texts before anything is sent to the model.
        var request = Request(
            sources.Select(s => s with { Name = ExperienceNotesGenerator.Strip(s.Name, denyTerms).Text, Text = ExperienceNotesGenerator.Strip(s.Text, denyTerms).Text }).ToArray(),
            maxUserChars, maxTokens);
        var (content, usage, stop) = await ExperienceNotesGenerator.CollectAsync(
            request, client, timeout ?? Timeout, cancellationToken).ConfigureAwait(false);
        var (body, mode) = ExperienceNotesGenerator.SplitMode(content);
        // Do not let max_tokens produce a bare section label or half-title at the end.
        if (stop == "max_tokens")
        {
            // "Skills: C#; SQL; Kube" becomes "Skills: C#; SQL". A body with no ';' or newline is
            // kept whole.
            var boundary = Math.Max(body.LastIndexOf(';'), body.LastIndexOf('\n'));
            if (boundary >= 0) body = body[..boundary];
        }
        var (notes, truncated, removed) = Finalize(body, denyTerms);
        if (notes.Length == 0)
            throw new NotesGenerationException("AI notes came back empty after filtering.");
        // Truncated is also set when the model stopped at the token cap, even if Fit dropped
        // nothing.
        return new ExperienceNotesGenerator.Generated(notes, truncated || stop == "max_tokens", usage, removed, mode);
    }

    /// <summary>
    /// Trims the bullet markers, dashes, including en and em dashes, and trailing dots or commas
    /// that the model may put around items.
    /// </summary>
    private static readonly char[] ItemTrim = [' ', '.', ',', '-', '–', '—', '*', '_'];
}

/// Regex wrapper offering Python re-style operations: search, match, fullmatch, findall, sub and split.
internal sealed class PyRegex
{
    private readonly Regex _full;
    private readonly Regex _start;

    /// <summary>
    /// Compiles three versions of the pattern: Rx is unanchored, _full must cover the whole string,
    /// and _start uses \G, which anchors at index 0 when Match is called without a start position.
    /// The i flag adds IgnoreCase to all three.
    /// </summary>
    public PyRegex(string pattern, bool i = false)
    {
        var opts = RegexOptions.CultureInvariant | (i ? RegexOptions.IgnoreCase : RegexOptions.None);
        Rx = new Regex(pattern, opts);
        _full = new Regex(@"\A(?:" + pattern + @")\z", opts);
        _start = new Regex(@"\G(?:" + pattern + ")", opts);
    }

    public Regex Rx { get; }

    // Python re.search / re.match / re.fullmatch / re.findall / re.sub / re.split semantics.
    public Match? Search(string s) { var m = Rx.Match(s); return m is { Success: true } ? m : null; }
    public bool Found(string s) => Rx.IsMatch(s);
    public Match? MatchStart(string s) { var m = _start.Match(s); return m is { Success: true } ? m : null; }
    public Match? FullMatch(string s) { var m = _full.Match(s); return m is { Success: true } ? m : null; }
    public IReadOnlyList<Match> FindIter(string s) => Rx.Matches(s).ToArray();
    public string Sub(string s, string template) => Rx.Replace(s, template);
    public string Sub(string s, Func<string, string> f) =>
        Rx.Replace(s, m => f(m.Value));
    /// <summary>
    /// With keep set, each match's capture groups go between the pieces, and a group that did not
    /// match adds "". With the pattern "(,)", splitting "a,b" gives ["a", ",", "b"], or ["a", "b"]
    /// without keep.
    /// </summary>
    public List<string> Split(string s, bool keep = false)
    {
        var parts = new List<string>(); int last = 0;
        foreach (Match m in Rx.Matches(s))
        {
            parts.Add(s[last..m.Index]);
            if (keep) for (int i = 1; i < m.Groups.Count; i++) parts.Add(m.Groups[i].Success ? m.Groups[i].Value : "");
            last = m.Index + m.Length;
        }
        parts.Add(s[last..]); return parts;
    }
}
