using System.Globalization;
using System.Text;
using ValneLio.Live.Audio;

namespace ValneLio.Live.Answer;

/// <summary>
/// The writer's running note-taking. It keeps the transcript between syncs, and on a
/// timer asks the model to fold the new lines into what was said before, so the structured
/// context the composer receives stays a few hundred words however long the call runs.
/// </summary>
public sealed class ConversationSummarizer
{
    private readonly IAnswerStreaming _llm;
    private readonly Func<ulong> _now;
    private readonly Action<Summary> _onSummary;
    private readonly Action<Run> _onRun;
    private readonly object _gate = new();

    private List<Line> _lines = new();
    private int _newWords;
    private int _newCjk;
    private ulong _anchorNs;
    private Task? _inFlight;
    private CancellationTokenSource? _inFlightCts;
    private int _generation;
    private Summary? _latest;
    private int _requestsStarted;
    // The topic notes behind `_latest`, oldest first, pruned on the same clock as the words.
    private List<Note> _notes = new();
    // The commitments read out of the conversation so far, the anchors the rendering replays next to the notes.
    private List<string> _kept = new();
    // The number the next summary takes; the conversation markers in its id count from it too.
    private int _nextIndex = 1;

    /// <summary>
    /// Builds a summarizer over the session's writer. The clock must be a monotonic
    /// nanosecond source, the same one the rest of the live tab stamps its lines with.
    /// </summary>
    /// <param name="llm">The writer. Not disposed with the summarizer.</param>
    /// <param name="now">The clock, in monotonic nanoseconds.</param>
    /// <param name="config">The thresholds; the defaults run a call without work.</param>
    /// <param name="onSummary">Called once per summary that replaces <see cref="Latest"/>.</param>
    /// <param name="onRun">Called once per model run, good or not, for the stage counters.</param>
    public ConversationSummarizer(IAnswerStreaming llm, Func<ulong> now,
        Config? config = null, Action<Summary>? onSummary = null, Action<Run>? onRun = null)
    {
        _llm = llm;
        _now = now;
        Settings = config ?? new Config();
        _onSummary = onSummary ?? (_ => { });
        _onRun = onRun ?? (_ => { });
        // The anchor starts at construction, so the first request waits a full interval just like
        // every later one.
        _anchorNs = now();
    }

    /// <summary>The thresholds this summarizer waits for.</summary>
    public Config Settings { get; }

    /// <summary>The latest summary, or null until the first request finishes.</summary>
    public Summary? Latest { get { lock (_gate) return _latest; } }

    /// <summary>How many model requests this summarizer has begun; at most one per interval.</summary>
    public int RequestsStarted { get { lock (_gate) return _requestsStarted; } }

    /// <summary>Whether a request is out right now.</summary>
    public bool IsRunning { get { lock (_gate) return _inFlight is not null; } }

    /// <summary>Whether a request is out or anything is still kept (a wipe leaves neither).</summary>
    public bool IsActive => IsRunning || RetainedCount > 0;

    /// <summary>The lines, notes and summaries being kept; bounded, so this stays small.</summary>
    public int RetainedCount
    {
        get
        {
            lock (_gate)
                return _lines.Count + _notes.Count + _kept.Count + (_latest is null ? 0 : 1);
        }
    }

    /// <summary>
    /// The commitments read out of the conversation, oldest first, each trimmed to its
    /// budget. Empty when nothing load-bearing has been said.
    /// </summary>
    public IReadOnlyList<string> KeptFacts { get { lock (_gate) return _kept.ToArray(); } }

    /// <summary>Keeps a final line until the next sync folds it in.</summary>
    /// <param name="text">What was heard.</param>
    /// <param name="source">Who said it.</param>
    /// <param name="atNs">When it was heard, on the same clock the summarizer reads.</param>
    public void Ingest(string text, SourceId source, ulong atNs)
    {
        var cleaned = text.Trim();
        if (cleaned.Length is 0) return;
        // Counting is pure, so it happens outside the gate and keeps the lock short.
        var (w, cjk) = Count(cleaned);
        lock (_gate)
        {
            _lines.Add(new Line(atNs, source, cleaned));
            // Lines normally arrive in order; keep the window sorted when one did not.
            if (_lines.Count > 1 && _lines[^2].AtNs > atNs)
                _lines = new(_lines.OrderBy(l => l.AtNs));
            _newWords += w;
            _newCjk += cjk;
            // The prune runs against the clock rather than atNs, so a line stamped late cannot
            // hold older lines in the window.
            PruneLocked(_now());
        }
    }

    /// <summary>
    /// Starts a request if the delta clock and the word thresholds both allow it: nothing
    /// running, at least the interval since the last request, enough new content since it.
    /// </summary>
    /// <returns>Whether a request was started.</returns>
    public bool Tick()
    {
        AnswerRequest request;
        int gen;
        string[] labelled;
        ulong now;
        int words, cjk;
        ulong sentUntil;
        CancellationTokenSource cts;
        lock (_gate)
        {
            now = _now();
            PruneLocked(now);
            // Either threshold is enough. For example, 30 new words with 90 CJK characters starts
            // a request, because 90 reaches the 80 character default.
            if (_inFlight is not null || now < _anchorNs + Settings.IntervalNs
                || _lines.Count is 0
                || (_newWords < Settings.MinNewWords
                    && _newCjk < Settings.MinNewCjkChars)) return false;
            // The anchor moves when a request starts, not when it finishes, so the interval is
            // measured start to start and a failed run still waits a full interval before the next
            // one.
            _anchorNs = now;
            words = _newWords;
            cjk = _newCjk;
            _newWords = 0;
            _newCjk = 0;
            // The labelled copy is taken under the gate; the request is built from it, so Ingest
            // can keep adding lines while the model runs.
            labelled = _lines.Select(Label).ToArray();
            // This is the newest stamp the request saw. On success, only lines at or before it are
            // dropped, so lines ingested while the model was writing stay for the next update.
            sentUntil = _lines[^1].AtNs;
            request = Settings.NotesMode is null
                ? Request(labelled, Settings)
                : NotesRequest(labelled, _notes, now, Settings, _kept);
            gen = _generation;
            _requestsStarted++;
            cts = new();
            _inFlightCts = cts;
            // The task is stored while the gate is still held, and Finish takes the same gate, so
            // a run that ends at once cannot clear _inFlight before it is set; without this, a
            // finished task could stay recorded as running and block every later Tick.
            _inFlight = Task.Run(() => RunAsync(request, gen, labelled.Length, now, words, cjk, sentUntil, cts.Token));
        }
        return true;
    }

    private async Task RunAsync(AnswerRequest request, int gen, int lineCount,
        ulong startedNs, int words, int cjk, ulong sentUntil, CancellationToken token)
    {
        var text = new StringBuilder();
        var usage = new TokenUsage(null, null, null, null);
        ulong? first = null;
        var ok = false;
        try
        {
            // Only a MessageStop marks success. A stream that ends without one, or throws, leaves
            // ok false even when text arrived.
            await foreach (var ev in _llm.StreamAsync(request, token).WithCancellation(token).ConfigureAwait(false))
            {
                switch (ev)
                {
                    case AnswerStreamEvent.TextDelta d:
                        // First-token time is taken from the first text delta only; usage events
                        // do not set it.
                        first ??= _now();
                        text.Append(d.Text);
                        break;
                    case AnswerStreamEvent.Usage u:
                        usage = usage.Merge(u.Tokens);
                        break;
                    case AnswerStreamEvent.MessageStop:
                        ok = true;
                        break;
                }
                // Reading stops at MessageStop, so anything the stream sends after it is ignored.
                if (ok) break;
            }
        }
        catch (Exception) { ok = false; } // a dropped request is dropped output, exactly.
        if (token.IsCancellationRequested) ok = false; // Wipe spent these tokens at best.
        // Finish always runs, even after a failure, so the run is counted and the unused words go
        // back on the ledger.
        Finish(gen, text.ToString(), ok, usage, lineCount, startedNs, first, words, cjk, sentUntil);
    }

    private void Finish(int gen, string text, bool ok, TokenUsage usage, int lineCount, ulong startedNs,
        ulong? firstTokenNs, int words, int cjk, ulong sentUntil)
    {
        Summary? summary = null;
        Run run;
        lock (_gate)
        {
            // A run started before a Wipe lands here with an old generation and returns untouched.
            // It leaves _inFlight, the token source and the counters alone, because they may
            // already belong to a newer request, and it reports no Run.
            if (gen != _generation) return;
            _inFlight = null;
            _inFlightCts?.Dispose();
            _inFlightCts = null;
            var now = _now();
            int? index = null;
            if (Settings.NotesMode is { } keep)
            {
                // When the output parses to no note, nothing is removed and the same lines go out
                // again with the next request.
                if (ok && ParseNote(text, now) is { } note)
                {
                    // The lines this update was given now live in its note.
                    _lines.RemoveAll(l => l.AtNs <= sentUntil);
                    // The new note is stamped with now, so its age is zero and this prune only
                    // ages the older notes.
                    _notes = Prune(_notes.Append(note).ToArray(), now, keep).ToList();
                    // The commitments are replaced only when this update parsed; a malformed
                    // KEEP section leaves the previous list standing rather than dropping it.
                    if (keep.KeepFacts)
                        if (ParseKept(text, keep.MaxKeptFacts, keep.MaxKeptFactWords) is { } kept)
                            _kept = kept.ToList();
                    summary = new Summary(_nextIndex, Render(_notes, now, keep) ?? "", now)
                    {
                        NotesHeld = _notes.ToArray(),
                        Kept = _kept.ToArray()
                    };
                }
            }
            else if (ok && Clean(text, Settings.MaxSummaryChars) is { } cleaned)
            {
                // Rolling mode never removes lines on success. Each request resends the whole
                // window up to MaxInputChars, and only the age prune shrinks it.
                summary = new Summary(_nextIndex, cleaned, now);
            }
            if (summary is null)
            {
                // Failed or empty output counts for nothing: the inputs go back on the
                // ledger so the next update still sees them at full clock.
                _newWords += words;
                _newCjk += cjk;
            }
            if (summary is not null)
            {
                // The index moves only when a summary is produced, so failed runs leave no gaps in
                // the numbering.
                _nextIndex++;
                _latest = summary;
                index = summary.Index;
            }
            run = new Run(index, lineCount, startedNs, firstTokenNs, now, usage);
        }
        // The callbacks run outside the gate, so a slow handler cannot hold up Ingest or Tick.
        if (summary is not null) _onSummary(summary);
        _onRun(run);
    }

    /// <summary>Waits for a request in flight, if there is one, to finish.</summary>
    public async Task WaitForIdleAsync()
    {
        // This loops because a new request may start while the previous one is being awaited. It
        // returns only when none is recorded, which after a Wipe is at once, even though the
        // abandoned task may still be running.
        while (true)
        {
            Task? t;
            lock (_gate) t = _inFlight;
            if (t is null) return;
            await t.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops the transcript, the latest summary, and any result still in flight. The
    /// session's wipe calls this; invalidating the generation, rather than joining the
    /// task, lets a request that is blocked reading a dead connection run out on its own.
    /// </summary>
    public void Wipe()
    {
        lock (_gate)
        {
            // Bumping the generation is what makes the abandoned run's Finish do nothing.
            _generation++;
            _inFlightCts?.Cancel();
            _inFlightCts = null;
            _inFlight = null;
            _lines = new();
            _notes = new();
            _kept = new();
            _latest = null;
            _newWords = 0;
            _newCjk = 0;
        }
    }

    // Drops every line and note older than the retention. Called under the gate.
    private void PruneLocked(ulong nowNs)
    {
        // The cutoff is clamped at zero so an early clock does not underflow the unsigned value.
        // For example, at 100 s with a 600 s age limit the cutoff is 0 and nothing is dropped.
        var cutoff = nowNs > Settings.MaxAgeNs ? nowNs - Settings.MaxAgeNs : 0;
        // Lines are sorted, so everything before the first line at or after the cutoff is expired.
        // A line stamped exactly at the cutoff stays.
        var i = _lines.FindIndex(l => l.AtNs >= cutoff);
        if (i < 0) _lines = new();
        else if (i > 0) _lines.RemoveRange(0, i);
        if (Settings.NotesMode is { } keep)
        {
            // The notes age on the same clock as the lines, and the latest summary with them.
            _notes = Prune(_notes, nowNs, keep).ToList();
            // The summary ages with its notes and becomes null once every note and kept fact is
            // gone.
            _latest = _latest?.Pruned(nowNs, Settings);
        }
        else if (_latest is { } one && one.AtNs < cutoff) _latest = null;
    }

    /// <summary>One line for the prompt and the word count: who said it and what.</summary>
    private static string Label(Line l) =>
        (l.Source == SourceId.You ? "Me" : "Colleague") + ": " + l.Text;

    /// <summary>
    /// Counts a line's whitespace words, and its CJK characters counted one to a word:
    /// Japanese and Chinese prose divides without spaces, so a word threshold alone would
    /// leave a call there with no intermediary summaries at all.
    /// </summary>
    /// <param name="s">The text to count.</param>
    /// <returns>The word count and the CJK character count.</returns>
    public static (int Words, int Cjk) Count(string s)
    {
        var words = 0;
        var cjk = 0;
        // A token counts as a word only when it holds a letter or digit outside CJK. So "hello 東京"
        // gives 1 word and 2 CJK characters, and a token made only of punctuation counts nothing.
        foreach (var token in Tokens(s))
        {
            var word = false;
            foreach (var rune in token.EnumerateRunes())
            {
                if (IsHanOrKana(rune.Value)) cjk++;
                else if (Rune.IsLetter(rune) || Rune.IsNumber(rune)) word = true;
            }
            if (word) words++;
        }

        return (words, cjk);
    }

    /// <summary>Whether the code point is a CJK ideograph, kana or half-width kana.</summary>
    /// <param name="u">The code point.</param>
    /// <returns>True for those scripts.</returns>
    internal static bool IsHanOrKana(int u) =>
        u is >= 0x3041 and <= 0x309F or >= 0x30A1 and <= 0x30FF or >= 0x31F0 and <= 0x31FF
            or >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF or >= 0xF900 and <= 0xFAFF
            or >= 0xFF66 and <= 0xFF9F or >= 0x20000 and <= 0x2FFFF;

    /// <summary>Splits on whitespace; the one split for the count and the word caps.</summary>
    private static string[] Tokens(string s) =>
        s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The newest lines, oldest first, taken whole: the working context is capped on whole
    /// lines, never mid-word. The newest line is taken even when alone it is over
    /// the cap, so a single very long line still produces a request.
    /// </summary>
    private static List<string> Newest(IReadOnlyList<string> lines, int maxChars)
    {
        var chosen = new List<string>();
        var total = 0;
        for (var i = lines.Count - 1; i >= 0; i--)
        {
            // Each line costs its length plus one for the joining newline. With a 16,000 cap and
            // 100-character lines, 158 lines fit (15,958) and the 159th would reach 16,059.
            if (total + lines[i].Length + 1 > maxChars && chosen.Count > 0) break;
            chosen.Add(lines[i]);
            total += lines[i].Length + 1;
        }
        // Lines were collected newest first; reversing restores the oldest-first order the prompt
        // promises.
        chosen.Reverse();
        return chosen;
    }

    /// <summary>
    /// Builds the request for a batch of transcript lines: the fixed instruction as the
    /// system prompt, the lines, oldest first and prefixed with their speaker, as one user
    /// message.
    /// </summary>
    /// <param name="lines">The lines to note, oldest first.</param>
    /// <param name="config">The thresholds whose cap and token limit size the request.</param>
    /// <returns>The request.</returns>
    public static AnswerRequest Request(IReadOnlyList<string> lines, Config? config = null)
    {
        var settings = config ?? new Config();
        var body = string.Join("\n", Newest(lines, settings.MaxInputChars));
        return new(SystemPrompt, $"Conversation so far (oldest first):\n{body}\n\nWrite the summary now.",
            settings.MaxTokens)
        { Purpose = RelayPurpose.Summary };
    }

    /// <summary>
    /// The notes request: the new lines, the earlier notes inside the prompt horizon
    /// whatever their rendered level, and the label instruction. The earlier notes are
    /// context; the ask is for one note about the new lines only.
    /// </summary>
    /// <param name="newLines">The lines ingested since the last update, oldest first.</param>
    /// <param name="earlier">The notes behind the rendered summary, oldest first.</param>
    /// <param name="nowNs">The tick the update is taken at.</param>
    /// <param name="config">The thresholds, caps and vocabulary.</param>
    /// <param name="keptFacts">The commitments kept so far.</param>
    /// <returns>The request.</returns>
    public static AnswerRequest NotesRequest(IReadOnlyList<string> newLines,
        IReadOnlyList<Note> earlier, ulong nowNs, Config config,
        IReadOnlyList<string>? keptFacts = null)
    {
        var chosen = Newest(newLines, config.MaxInputChars);
        // Without a notes mode, the fallback keeps earlier notes for MaxAgeNs, in full for that
        // whole window, and with facts keeping off.
        var hold = config.NotesMode ?? new Notes(config.MaxAgeNs);
        // Earlier notes are pruned again at the request's tick, and a note past its full window is
        // shown only in its short form.
        var held = Prune(earlier, nowNs, hold).Select(n => $"[{n.Topic}] {n.Full ?? n.Short}").ToArray();
        var vocab = config.Vocabulary.Count is 0 ? ""
            : $"{VocabularyLead}{string.Join(", ", config.Vocabulary)}\n\n";
        var prior = held.Length is 0
            ? "" : $"Earlier notes (oldest first, context only; do not repeat them):\n{string.Join("\n", held)}\n\n";
        // The kept-commitments section rides along only when the toggle is on, and always
        // shows its list, even empty: the model updates what it was shown, and a reader of
        // the request sees the whole mechanism in either shape.
        var keeping = hold.KeepFacts;
        var standing = keptFacts ?? Array.Empty<string>();
        var shown = keeping
            ? $"Facts kept so far:\n{(standing.Count is 0 ? "(none)" : string.Join("\n", standing.Select(f => $"- {f}")))}\n\n"
            : "";
        return new AnswerRequest(keeping ? NotesSystemPrompt + KeepFactsInstruction : NotesSystemPrompt,
            $"{vocab}{prior}{shown}New lines (oldest first):\n{string.Join("\n", chosen)}"
                + (keeping ? "\n\nWrite the note and the facts to keep now." : "\n\nWrite the note now."),
            config.MaxTokens)
            { Purpose = RelayPurpose.Summary };
    }

    /// <summary>
    /// Parses the three labelled lines into a note stamped with the tick it was built at,
    /// or null when the model wrote nothing usable. The full note is capped on words and
    /// the short one on much fewer, and a missing topic becomes "General" rather than a null
    /// the renderer has to special-case.
    /// </summary>
    /// <param name="text">The model's raw output.</param>
    /// <param name="atNs">The tick to stamp the note with.</param>
    /// <returns>The note, or null.</returns>
    public static Note? ParseNote(string text, ulong atNs)
    {
        var topic = "";
        var full = "";
        var @short = "";
        // When a label repeats, the last line carrying it wins, and lines with no known label are
        // ignored.
        foreach (var raw in text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var l = raw.Trim();
            if (Labelled("TOPIC", ref l) is { } t) topic = t;
            else if (Labelled("NOTE", ref l) is { } f) full = f;
            else if (Labelled("SHORT", ref l) is { } s) @short = s;
        }

        // The full note is capped at 45 words. A missing SHORT is taken from the first 12 words of
        // the full note, and any short is then capped at 18.
        full = CapWords(full, 45);
        if (full.Length is 0) return null;
        if (@short.Length is 0) @short = CapWords(full, 12);
        // Brackets, quotes and spaces around the topic are trimmed before the four-word cap.
        topic = topic.Trim('[', ']', '"', '\'', ' ');
        return new Note(atNs, topic.Length is 0 ? "General" : CapWords(topic, 4), full, CapWords(@short, 18));
    }

    /// <summary>
    /// Parses the <c>KEEP:</c> block of an update into the updated commitment list, each
    /// item capped on words, deduped case-insensitively and kept to the item cap. Null
    /// when the output carries no KEEP line at all, so a malformed update changes nothing;
    /// an empty list (<c>KEEP: none</c>) is the conversation moving off everything kept.
    /// </summary>
    /// <param name="text">The model's raw output.</param>
    /// <param name="maxItems">The cap on items kept.</param>
    /// <param name="maxWords">The cap on each item's words.</param>
    /// <returns>The commitments, or null when none were found.</returns>
    public static IReadOnlyList<string>? ParseKept(string text, int maxItems = 12, int maxWords = 20)
    {
        var items = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var found = false;
        foreach (var raw in text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var l = raw.Trim();
            // The KEEP label is matched in any case, and any KEEP line at all marks the block as
            // found.
            if (!l.ToUpperInvariant().StartsWith("KEEP:", StringComparison.Ordinal)) continue;
            found = true;
            var item = l[5..].Trim();
            if (item.StartsWith("- ", StringComparison.Ordinal)) item = item[2..];
            // A "none" with any case or punctuation, or an empty item, is skipped but still counts
            // as found, so it empties the list rather than leaving the old one.
            if (item.Length is 0 || TrimPunctuation(item.ToLowerInvariant()) is "none") continue;
            item = CapWords(item, maxWords);
            // Items are deduplicated after the word cap and ignoring case, so two items that share
            // their first words collapse into one.
            if (seen.Add(item.ToLowerInvariant())) items.Add(item);
        }
        // The item cap applies after deduplication and keeps the earliest items, which are the
        // ones the model lists first.
        return found ? items.Take(maxItems).ToArray() : null;
    }

    /// <summary>
    /// Trims leading and trailing punctuation: the model writes "none." as often as "none"
    /// when the list is empty, and that has to read as empty, not as a fact.
    /// </summary>
    private static string TrimPunctuation(string s)
    {
        var a = 0;
        var b = s.Length;
        while (a < b && char.IsPunctuation(s[a])) a++;
        while (b > a && char.IsPunctuation(s[b - 1])) b--;
        return s[a..b];
    }

    /// <summary>
    /// The carried section a note rendering appends: the whole current list, one labelled
    /// line, which is what keeps it in the composer's context while the notes age.
    /// </summary>
    /// <param name="facts">The current commitments.</param>
    /// <returns>The line.</returns>
    public static string KeptLine(IReadOnlyList<string> facts) =>
        "Facts that still hold in this call: " + string.Join("; ", facts) + ".";

    /// <summary>The text one labelled output line carries, null when the label differs.</summary>
    /// <param name="key">The label, without the colon.</param>
    /// <param name="line">The trimmed line.</param>
    private static string? Labelled(string key, ref string line)
    {
        if (!line.ToUpperInvariant().StartsWith(key + ':', StringComparison.Ordinal)) return null;
        return line[(key.Length + 1)..].Trim();
    }

    /// <summary>
    /// The notes that are still kept at the given instant: short past the main window,
    /// gone past the retention. A note at exactly the edge still ages, like the line clock.
    /// </summary>
    /// <param name="notes">The notes, oldest first.</param>
    /// <param name="nowNs">The tick to prune against.</param>
    /// <param name="config">The two windows.</param>
    /// <returns>The same notes, with <see cref="Note.Full"/> dropped where due.</returns>
    public static IReadOnlyList<Note> Prune(IReadOnlyList<Note> notes, ulong nowNs, Notes config) =>
        notes.Select(n =>
            {
                // The age is clamped at zero, so a note stamped after nowNs counts as brand new.
                var age = nowNs > n.AtNs ? nowNs - n.AtNs : 0UL;
                // Retention is a strict bound and the full window an inclusive one. With 600 s and
                // 120 s windows, a 90 s old note stays full, a 300 s one is short, and a 601 s one
                // is gone.
                if (age > config.RetentionNs) return null;
                return age <= config.FullNs ? n : n with { Full = null };
            })
            .OfType<Note>().ToArray();

    /// <summary>
    /// The notes as the composer reads them: the current topic gets the longer render in
    /// full, older topics one short note each, newest topic first, nothing repeated. Null
    /// when there are no notes, so the session falls back to labelled recent lines.
    /// "Current" is what the newest note says, which is "what we are talking about now".
    /// </summary>
    /// <param name="notes">The notes, oldest first.</param>
    /// <param name="nowNs">The tick to prune against.</param>
    /// <param name="config">The prune windows and word caps.</param>
    /// <returns>The rendering, or null.</returns>
    public static string? Render(IReadOnlyList<Note> notes, ulong nowNs, Notes config)
    {
        var kept = Prune(notes, nowNs, config);
        if (kept.Count is 0) return null;
        // The current topic is the newest note's topic. Every kept note under that name, in any
        // case, is joined, and the last 60 words by default are kept.
        var current = kept[^1].Topic;
        var head = string.Join(" ", kept.Where(n => SameTopic(n.Topic, current)).Select(n => n.Full ?? n.Short));
        var text = $"Current topic ({current}): {CapWords(head, config.CurrentMaxWords, keepEnd: true)}";
        // Newest topic first, deduplicated by name, each capped: once the words left over
        // run out, the list stops.
        var order = new List<string>();
        // Topics are ordered by their newest note, each name once, and the current topic is left
        // out.
        foreach (var n in kept.Reverse())
            if (!SameTopic(n.Topic, current) && !order.Any(o => SameTopic(o, n.Topic))) order.Add(n.Topic);
        var parts = new List<string>();
        var remaining = config.EarlierMaxWords;
        foreach (var topic in order)
        {
            var ns = kept.Where(n => SameTopic(n.Topic, topic)).ToArray();
            var same = string.Join(" ", ns.Select(n => n.Full ?? n.Short));
            // Full forms that run over the per-topic cap are swapped for the short forms before
            // capping.
            if (WordCount(same) > config.EarlierTopicMaxWords)
                same = string.Join("; ", ns.Select(n => n.Short));
            // The budget shrinks as topics are added. With 60 overall and 30 per topic, a first
            // topic of 25 words leaves 35, the second gets 30, and a third gets only 5.
            same = CapWords(same, Math.Min(config.EarlierTopicMaxWords, remaining));
            if (same.Length is 0) break;
            if (remaining <= 0) break;
            parts.Add($"{topic}: {same}");
            remaining -= WordCount(same);
        }

        if (parts.Count > 0) text += $" Earlier topics: {string.Join(" | ", parts)}";
        return text;
    }

    /// <summary>The whitespace word count, the unit the render's caps are sized in.</summary>
    /// <param name="s">The text.</param>
    /// <returns>The count.</returns>
    internal static int WordCount(string s) => Tokens(s).Length;

    /// <summary>
    /// Caps on words rather than characters, so a card and the stream-health overlay never
    /// see a word cut in half. Keeps the start by default and the end when asked: the
    /// current topic's text should show what was said last, not what it began with.
    /// </summary>
    /// <param name="s">The text.</param>
    /// <param name="n">The word cap.</param>
    /// <param name="keepEnd">True to keep the last words rather than the first.</param>
    /// <returns>The capped text.</returns>
    internal static string CapWords(string s, int n, bool keepEnd = false)
    {
        var w = Tokens(s);
        // Words are rejoined with single spaces even under the cap, so whitespace always comes
        // back normalized.
        if (w.Length <= n) return string.Join(" ", w);
        // A negative cap is clamped to zero and yields an empty string. For example, with "a b c
        // d", n of 2 and keepEnd, the result is "c d".
        return string.Join(" ", keepEnd ? w[Math.Max(0, w.Length - n)..] : w[..Math.Max(0, n)]);
    }

    /// <summary>Equal names, ignoring case: the model does not repeat its own capitalisation.</summary>
    internal static bool SameTopic(string a, string b) =>
        string.Equals(a.ToLowerInvariant(), b.ToLowerInvariant(), StringComparison.Ordinal);

    /// <summary>
    /// Normalizes the model's text: collapses whitespace, drops a leading "Summary:" label,
    /// and caps the length at a word boundary. Returns null for empty output.
    /// </summary>
    /// <param name="text">The raw model output.</param>
    /// <param name="maxChars">The cap.</param>
    /// <returns>The cleaned summary, or null.</returns>
    public static string? Clean(string text, int maxChars)
    {
        var collapsed = string.Join(" ", text
            .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()).Where(l => l.Length > 0));
        // The label is matched case-sensitively, and only at the very start.
        if (collapsed.StartsWith("Summary:", StringComparison.Ordinal))
            collapsed = collapsed["Summary:".Length..].Trim();
        if (collapsed.Length is 0) return null;
        if (collapsed.Length > maxChars)
        {
            var head = collapsed[..maxChars];
            var cut = head.LastIndexOf(' ');
            // The cut falls at the last space inside the cap, so "alpha betagamma" capped at 10
            // gives "alpha". Text with no space is cut at exactly maxChars.
            collapsed = cut >= 0 ? head[..cut] : head;
        }
        return collapsed;
    }

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"ConversationSummarizer {{ Retained = {RetainedCount} }}");

    /// <summary>Tunables for <see cref="ConversationSummarizer"/>.</summary>
    public sealed record Config
    {
        /// <summary>The minimum gap between two requests: 60 s.</summary>
        public ulong IntervalNs { get; init; } = 60_000_000_000;
        /// <summary>New words required before a request, unless enough CJK characters arrived instead.</summary>
        public int MinNewWords { get; init; } = 40;
        /// <summary>The CJK-character equivalent of <see cref="MinNewWords"/>, for prose without spaces.</summary>
        public int MinNewCjkChars { get; init; } = 80;
        /// <summary>How long a line stays in the working context; the rest ages out: 600 s.</summary>
        public ulong MaxAgeNs { get; init; } = 600_000_000_000;
        /// <summary>The output cap in tokens.</summary>
        public int MaxTokens { get; init; } = 600;
        /// <summary>The input cap in characters; the newest lines win.</summary>
        public int MaxInputChars { get; init; } = 16_000;
        /// <summary>The hard cap on the summary's length, on a word boundary.</summary>
        public int MaxSummaryChars { get; init; } = 1200;
        /// <summary>
        /// The per-topic note hierarchy, or null for the single rolling-summary mode. Each
        /// update names a topic and its note, and the aging works note by note, so a topic
        /// that goes on for a long time keeps its earlier part in short form.
        /// </summary>
        public Notes? NotesMode { get; init; }
        /// <summary>
        /// The terms a note is asked to spell as listed when a misheard word means one of
        /// them, taken from the profile. Only the notes prompt reads it; empty keeps the
        /// prompt text and behavior unchanged.
        /// </summary>
        public IReadOnlyList<string> Vocabulary { get; init; } = [];
    }

    /// <summary>The hierarchy's two windows and caps: notes short past the main window, gone past the retention.</summary>
    public sealed record Notes
    {
        /// <summary>Builds the windows; the main window never exceeds the retention.</summary>
        /// <param name="retentionNs">How long a note is kept at all; past this the note is deleted.</param>
        /// <param name="fullNs">How long a note keeps its longer render; null for the whole retention.</param>
        public Notes(ulong retentionNs, ulong? fullNs = null)
        {
            RetentionNs = retentionNs;
            // The full window is clamped to the retention, so a note never stays full after it
            // should have been deleted.
            FullNs = Math.Min(fullNs ?? retentionNs, retentionNs);
        }

        /// <summary>How long a note is kept at all.</summary>
        public ulong RetentionNs { get; }
        /// <summary>How long a note keeps its longer render before it is shortened.</summary>
        public ulong FullNs { get; }
        /// <summary>Word cap for the current note's longer render.</summary>
        public int CurrentMaxWords { get; init; } = 60;
        /// <summary>Word cap for the whole earlier-topics part of the rendering.</summary>
        public int EarlierMaxWords { get; init; } = 60;
        /// <summary>The per-topic cap inside it, so one long topic cannot starve the others.</summary>
        public int EarlierTopicMaxWords { get; init; } = 30;
        /// <summary>
        /// Keep the list of commitments the conversation has become load-bearing on: the
        /// same update that writes the note reads out what still holds, and the rendering
        /// carries it whole to the end because losing it to the ageing strands the answer.
        /// </summary>
        public bool KeepFacts { get; init; }
        /// <summary>The cap on kept commitments; the rest age off like any content.</summary>
        public int MaxKeptFacts { get; init; } = 12;
        /// <summary>The word cap on one kept commitment, so a long one cannot starve the rest.</summary>
        public int MaxKeptFactWords { get; init; } = 20;
    }

    /// <summary>
    /// One topic note: what was said and the short form kept after aging, stamped with the
    /// tick it was written. Topic is the model's own label, capped and normalized; two
    /// updates in the same match keep the same label.
    /// </summary>
    public sealed record Note(ulong AtNs, string Topic, string? Full, string Short)
    {
        public override string ToString() => $"Note {{ AtNs = {AtNs} }}";
    }

    /// <summary>A summary, stamped with the tick it was produced at and the update number the conversation anchors against.</summary>
    /// <param name="Index">The update number; the first summary of a session is 1, counted per session.</param>
    /// <param name="Text">The rendered text.</param>
    /// <param name="AtNs">The tick it was produced at.</param>
    public sealed record Summary(int Index, string Text, ulong AtNs)
    {
        /// <summary>
        /// The notes this summary was rendered from, kept at their longest known form so the
        /// session can rebuild the card's text at the instant a draft is requested instead of
        /// reading a stamp that has sat still between syncs. Empty for the rolling mode.
        /// </summary>
        public IReadOnlyList<Note> NotesHeld { get; init; } = Array.Empty<Note>();

        /// <summary>The commitments read out with the notes; empty when keeping is off.</summary>
        public IReadOnlyList<string> Kept { get; init; } = Array.Empty<string>();

        /// <summary>
        /// The summary's text at a given instant: the notes re-rendered on the same clock the
        /// lines age on, so a minute-old summary still in the store and carried across the
        /// composer's flip handoff reaches its context already aged. The constructor's text
        /// is the answer for the rolling mode; null when the notes have all aged out and
        /// there is nothing left to show.
        /// </summary>
        /// <param name="nowNs">The tick to render at.</param>
        /// <param name="config">The mode and its windows.</param>
        /// <returns>The text, or null.</returns>
        public string? TextAt(ulong nowNs, Config config)
        {
            // Rolling mode returns the stored text whatever its age; aging there happens through
            // Pruned.
            if (config.NotesMode is not { } hold) return Text;
            var notes = ConversationSummarizer.Render(NotesHeld, nowNs, hold);
            if (Kept.Count is 0) return notes;
            // notes all aged out, the load-bearing facts remain
            return notes is null ? KeptLine(Kept) : $"{notes} {KeptLine(Kept)}";
        }

        /// <summary>
        /// The same summary with its notes aged to the given instant, or null when every
        /// note and commitment is gone: what the session holds after a line is ingested,
        /// so a minute-old summary that never wins a new request cannot win the composer's
        /// next flip either.
        /// </summary>
        /// <param name="nowNs">The tick to prune against.</param>
        /// <param name="config">The mode and its windows; its retention is the expiry window.</param>
        /// <returns>The pruned summary, this summary, or null when it is entirely expired.</returns>
        public Summary? Pruned(ulong nowNs, Config config)
        {
            if (config.NotesMode is not { } hold)
                return nowNs > AtNs && nowNs - AtNs > config.MaxAgeNs ? null : this;
            var kept = Prune(NotesHeld, nowNs, hold);
            // A summary whose notes have all aged out survives while it still carries kept facts,
            // and TextAt then renders those facts alone.
            return kept.Count is 0 && Kept.Count is 0 ? null : this with { NotesHeld = kept };
        }

        public override string ToString() => $"Summary {{ Index = {Index}, Notes = {NotesHeld.Count} }}";
    }

    /// <summary>
    /// What one model run cost, for the summary stage counters.
    /// </summary>
    /// <param name="Index">The summary it produced, or null when it produced none.</param>
    /// <param name="Lines">The lines it was given.</param>
    /// <param name="StartedNs">When the request was sent.</param>
    /// <param name="FirstTokenNs">When the first text token arrived, when any did.</param>
    /// <param name="EndedNs">When the stream ended, clean or not.</param>
    /// <param name="Usage">Its token counts.</param>
    public sealed record Run(
        int? Index,
        int Lines,
        ulong StartedNs,
        ulong? FirstTokenNs,
        ulong EndedNs,
        TokenUsage Usage)
    {
        /// <summary>A run succeeded when it produced a summary, which is what gives it an index.</summary>
        public bool Ok => Index is not null;
    }

    /// <summary>
    /// One line of the conversation, heard or spoken, aligned to its tick.
    /// </summary>
    /// <param name="AtNs">The monotonic tick the line was heard.</param>
    /// <param name="Source">Whose line it is.</param>
    /// <param name="Text">What was said.</param>
    private sealed record Line(ulong AtNs, SourceId Source, string Text);

    /// <summary>The instruction is fixed text, not a setting.</summary>
    public const string NotesSystemPrompt =
        "You take running notes of a live work conversation for an assistant that answers " +
        "questions in it. The lines come from live speech recognition, so some words may be " +
        "misheard, technical terms and product names most of all (\"cuban eats\" or " +
        "\"Kubernetis\" for Kubernetes, \"Pementservice\" for payment service, " +
        "\"Prometteux\" for Prometheus): write the word that was meant whenever the sound, " +
        "the earlier notes, the profile's terms or the topic make it clear. Write one note " +
        "about the NEW lines only, in English whatever language the conversation is in. " +
        "Reply in exactly three lines:\n" +
        "TOPIC: the topic in 1-3 words; reuse an earlier topic's name exactly when the new " +
        "lines continue it\n" +
        "NOTE: at most 30 words: what was said, with technologies, products, names, numbers " +
        "and decisions verbatim, and any open question\n" +
        "SHORT: at most 12 words: the same note's key facts (names and numbers)\n" +
        "No other text. \"Me\" is the person the assistant helps.";

    /// <summary>Leads the vocabulary line; the Vocabulary setting's terms are listed after it.</summary>
    public const string VocabularyLead =
        "Names and terms from this person's profile (spell them like this when a misheard " +
        "word means one of them): ";

    /// <summary>
    /// The keeping block the notes instruction gains when kept commitments are on; it means
    /// nothing with the toggle off.
    /// </summary>
    public const string KeepFactsInstruction =
        "\nThen write the FACTS TO KEEP for the rest of the call: the complete, updated list, " +
        "one per line, each line starting with KEEP: and at most 20 words. Keep only what " +
        "must still hold later: hard constraints and requirements (must, only, never, " +
        "cannot), conditions and limits (numbers, budgets, deadlines, scale), decisions " +
        "agreed, the FINAL value after a correction (drop the corrected one), things ruled " +
        "out or denied (\"not Kubernetes, uses ECS\"), and what the other person explicitly " +
        "asked for. Start from the facts kept so far: keep each one unchanged unless the " +
        "new lines correct, reverse or retract it, then replace or drop it. At most 12, " +
        "most important first. Keep only facts about the work, system or problem being " +
        "discussed that a later answer must respect; never facts about the interview or " +
        "hiring process, schedules, the office, the team's routines, or small talk, and " +
        "never Me's own background. If there are none, write exactly KEEP: none.";

    /// <summary>
    /// The rolling-summary instruction: what the model is asked for and what it may not do.
    /// Committed text, not a setting, because changing it changes how every call is summarized.
    /// </summary>
    public const string SystemPrompt =
        "You keep a short running summary of a live work conversation, for an assistant that " +
        "answers questions in it. The lines come from live speech recognition, so some words " +
        "may be misheard. Write at most 80 words, in English whatever language the conversation " +
        "is in: what is being discussed, decisions, the technologies, products, names and " +
        "numbers mentioned, and any open questions. Keep technical terms, product names, " +
        "commands and numbers verbatim, but correct obvious misrecognitions when the context " +
        "makes the intended word clear. \"Me\" is the person the assistant helps. Plain text in " +
        "one paragraph: no lists, no headings, no preamble, and never mention the transcription.";
}
