namespace ValneLio.Live.Transcript;

using System.Globalization;
using ValneLio.Live.Audio;
using ValneLio.Live.Worker;
using static ValneLio.Live.Teleprompter.Graphemes;

/// <summary>
/// The live LLM's conversation context — what was said, by whom, and when — on one time axis.
/// The transcript line's [mm:ss], the window the live LLM reads and the frozen cut below it all ask
/// this one place.
///
/// <para>The channels do not start together, so a sample index is not a timestamp, and offsetting one
/// channel points at speech the other never said. Each source's sample clock is anchored to the host's
/// monotonic clock; from there a sample's time is its sample-count distance from that source's nearest
/// earlier anchor, and a jump away from the expected time opens a further anchor.</para></summary>
public sealed class ConversationTimeline
{
    private const long NsPerSample = 62500;  // 1 / 16 kHz

    public sealed record Config
    {
        public ulong WindowNs { get; init; } = 15 * 60 * Time.Second;
        public ulong CutNs { get; init; } = 60 * Time.Second;
        public int PhraseGapMs { get; init; } = 250;
        public int MaxBlockChars { get; init; } = 16_000;
        public int MaxTailChars { get; init; } = 4_000;

        /// <summary>True for text written with spaces between words; false for Chinese, whose words carry their own spacing.</summary>
        public bool Spaced { get; init; } = true;
    }

    private ulong? _originNs;
    public Config Settings { get; }

    public ConversationTimeline(Config? config = null) => Settings = config ?? new Config();

    /// <summary>Consecutive lines of one speaker that start within this of the previous line's end are joined.</summary>
    public const ulong JoinGapNs = 2_000_000_000;

    public enum Speaker { Me, Colleague, MeReading }

    /// <summary>One timed line of the conversation.</summary>
    public sealed record Line(Speaker Speaker, ulong StartNs, string Text)
    {
        public override string ToString() => $"Line {{ Speaker = {Speaker}, StartNs = {StartNs} }}";
    }

    /// <summary>The cut block (frozen) and the tail (sliding) — together the whole conversation.</summary>
    public sealed record Context(string? Block, string Tail)
    {
        public override string ToString() => $"Context {{ Block = {Block != null}, TailChars = {Tail.Length} }}";
    }

    /// <summary>An anchor: sample <see cref="Index"/> of a source was heard at host time <see cref="HostNs"/>.</summary>
    private readonly record struct Anchor(long Index, ulong HostNs);

    /// <summary>One channel's anchors, oldest first.</summary>
    private readonly Dictionary<SourceId, List<Anchor>> _anchors = [];

    /// <summary>The host time at which a source's audio at <paramref name="ms"/> was heard, or null before
    /// the source has an anchor.</summary>
    internal ulong? HostNs(SourceId source, int ms)
    {
        if (!_anchors.TryGetValue(source, out var anchors) || anchors.Count == 0) return null;
        var sample = ms * 16L;  // 16 samples per millisecond
        int lo = 0, hi = anchors.Count - 1;
        // The midpoint rounds up so lo always advances. It finds the last anchor at or before the
        // sample, or the first anchor when the sample precedes them all.
        while (lo < hi) { var mid = (lo + hi + 1) / 2; if (anchors[mid].Index <= sample) lo = mid; else hi = mid - 1; }
        var a = anchors[lo];
        // Example: an anchor at index 32000 heard at 5 s, asked for 1000 ms (sample 16000), gives
        // 5 s − 16000 × 62500 ns = 4 s. A negative result is clamped to 0.
        var ns = (long)a.HostNs + ((sample - a.Index) * NsPerSample);
        return (ulong)(ns > 0 ? ns : 0);
    }

    /// <summary>Anchor a source's sample clock to the host clock. A call within 30 ms of where the last
    /// anchor already puts this sample adds nothing; a restarted stream, calling with the resumed index
    /// and a fresh time, opens a new anchor.</summary>
    public void NoteAudio(SourceId source, long firstSampleIndex, ulong hostNs)
    {
        _originNs ??= hostNs;
        if (_anchors.TryGetValue(source, out var list) && list.Count > 0
            && Math.Abs((long)list[^1].HostNs + (firstSampleIndex - list[^1].Index) * NsPerSample - (long)hostNs) <= 30_000_000) return;
        if (list is not { Count: > 0 }) _anchors[source] = list = [];
        list.Add(new(firstSampleIndex, hostNs));
    }

    /// <summary>An answer the user read aloud, with the span its reading is estimated to have taken.</summary>
    private readonly record struct Spoken(ulong StartNs, ulong EndNs, string Text);
    private readonly List<Spoken> _spoken = [];

    public void NoteSpokenAnswer(string text, ulong nowNs)
    {
        if (text.Trim() is not { Length: > 0 } clean) return;
        // A conservative estimate of the reading: 350 ms a word.
        var words = Math.Max(1, clean.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        // The product is in nanoseconds: 4 words give 1.4 s. The start is clamped to 0 when nowNs
        // is shorter than the estimate.
        var readMs = (ulong)words * 350_000_000;
        _spoken.Add(new(nowNs > readMs ? nowNs - readMs : 0, nowNs, clean));
        // With no audio yet, the session's origin becomes the first reading's estimated start.
        _originNs ??= _spoken[0].StartNs;
        var horizon = nowNs > Settings.WindowNs ? nowNs - Settings.WindowNs : 0;
        var first = _spoken.FindIndex(s => s.EndNs >= horizon);
        // Reading items are keyed by list position ("a/0", "a/1"…), so removing passages shifts
        // every id and the frozen id set would no longer match. Dropping it forces a rebuild.
        // Trimming waits until more than 64 passages are out of the window.
        if (first > 64) { _spoken.RemoveRange(0, first); _frozen = null; }
    }

    /// <param name="excluding">An utterance to leave out of the context, if any.</param>
    private List<Item> Items(TranscriptStore store, ulong nowNs, UtteranceKey? excluding, Func<Utterance, bool> echo)
    {
        var horizon = nowNs > Settings.WindowNs ? nowNs - Settings.WindowNs : 0UL;
        // Day-scale bound: the verdict only matters while the utterance is in the context window.
        if (_echoVerdicts.Count > 4000) _echoVerdicts = [];
        var items = new List<Item>();
        foreach (var u in store.All)
        {
            if (excluding is { } gone && u.Key == gone) continue;
            if (u.Text.Trim().Length == 0) continue;
            if (u.Key.Source == SourceId.You && u.IsFinal)
            {
                // Once final, judged once (keyed by revision).
                var v = _echoVerdicts.TryGetValue(u.Key, out var cached) && cached.Rev == u.Revision ? cached.Echo : echo(u);
                _echoVerdicts[u.Key] = (u.Revision, v);
                if (v) continue;
            }
            var speaker = u.Key.Source == SourceId.You ? Speaker.Me : Speaker.Colleague;
            var phrases = Phrases(u);
            for (int i = 0; i < phrases.Count; i++)
            {
                var (start, end, text) = phrases[i];
                // A phrase that only ends before the horizon is dropped; one that straddles it is
                // kept.
                if (end < horizon) continue;
                // What the microphone heard while an answer was being read aloud is already in the
                // context as the reading itself.
                if (u.Key.Source == SourceId.You && OverlapsReading(start, end)) continue;
                // The id is source/utterance/phrase index, so it stays the same across calls while
                // the phrase grouping holds. The frozen set matches tail items against it.
                items.Add(new($"{AudioFormat.WireName(u.Key.Source)}/{u.Key.Id.ToString(CultureInfo.InvariantCulture)}/{i.ToString(CultureInfo.InvariantCulture)}", new(speaker, start, text), end, u.IsFinal));
            }
        }
        for (int i = 0; i < _spoken.Count; i++)
            if (_spoken[i].EndNs >= horizon)
                items.Add(new($"a/{i.ToString(CultureInfo.InvariantCulture)}", new(Speaker.MeReading, _spoken[i].StartNs, _spoken[i].Text), _spoken[i].EndNs, true));
        // Ties are broken by id, so equal start times keep one order on every call, and Render
        // joins the same lines.
        items.Sort((a, b) => { var c = a.Line.StartNs.CompareTo(b.Line.StartNs); return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id); });
        return items;
    }

    /// <summary>A <b>partial always returns its whole text as one phrase</b> — a recogniser's partial is
    /// a hypothesis, and grouping one would seal a fragment as a line.</summary>
    private List<(ulong Start, ulong End, string Text)> Phrases(Utterance u)
    {
        var whole = u.Text.Trim();
        // Without words or an anchor, the utterance falls back to the times it was first seen and
        // last updated.
        if (!u.IsFinal || u.Words.Count == 0 || HostNs(u.Key.Source, u.Words[0].StartMs) is not { } s0) return [(u.FirstSeenNs, u.LastUpdateNs, whole)];
        var groups = new List<List<WordTiming>> { new() { u.Words[0] } };
        foreach (var w in u.Words.Skip(1))
        {
            var last = groups[^1].Count > 0 ? groups[^1][^1].EndMs : w.StartMs;
            // The gap runs from the previous word's end. A word ending at 1000 ms followed by one
            // starting at 1250 ms opens a new phrase.
            if (w.StartMs - last >= Settings.PhraseGapMs) groups.Add([w]); else groups[^1].Add(w);
        }
        if (groups.Count == 1)
        {
            var end0 = HostNs(u.Key.Source, u.Words[^1].EndMs) ?? s0;
            return [(s0, end0, whole)];
        }
        var sep = Settings.Spaced ? " " : "";
        return groups.Select(g =>
        {
            var start = HostNs(u.Key.Source, g[0].StartMs) ?? s0;
            var end = HostNs(u.Key.Source, g[^1].EndMs) ?? start;
            return (start, end, string.Join(sep, g.Select(w => w.Text)));
        }).ToList();
    }

    /// <summary>Does this microphone speech overlap an answer read aloud by at least half its length,
    /// allowing <see cref="DelayNs"/> of slack on either side of the reading?</summary>
    private bool OverlapsReading(ulong s, ulong e)
    {
        // The length is at least 1 ns, so zero-length speech counts as overlapping whenever any
        // overlap exists.
        var length = Math.Max(e > s ? e - s : 0, 1UL);
        for (var i = _spoken.Count - 1; i >= 0; i--)
        {
            var passage = _spoken[i];
            // Newest first: once a passage ended JoinGapNs before this speech began, nothing older
            // reaches it, and the scan ends rather than walking a session of passages.
            if (passage.EndNs + JoinGapNs < s) break;
            var from = Math.Max(s, passage.StartNs > DelayNs ? passage.StartNs - DelayNs : 0);
            var to = Math.Min(e, passage.EndNs + DelayNs);
            // Example: a reading from 10 s to 13 s and speech from 13.5 s to 14.5 s overlap from
            // 13.5 s to 14 s. Since 0.5 s × 2 ≥ 1 s, the speech is dropped.
            if (to > from && (to - from) * 2 >= length) return true;
        }
        return false;
    }

    /// <summary>Slack around a reading's estimated span for capture and recognition delay.</summary>
    private const ulong DelayNs = Time.Second;

    // ── [mm:ss] since the session's origin ──

    internal string Format(ulong ns)
    {
        var origin = _originNs ?? ns;
        // Minutes do not wrap: 3725 s renders as 62:05. Before any origin, every time renders as
        // 00:00.
        var sec = ns > origin ? (long)((ns - origin) / Time.Second) : 0;
        return string.Create(CultureInfo.InvariantCulture, $"{sec / 60:00}:{sec % 60:00}");
    }

    public static string Label(Speaker s) => s switch { Speaker.Me => "Me", Speaker.Colleague => "Colleague", _ => "Me (reading the answer)" };

    private List<string> Render(IEnumerable<Item> items)
    {
        var segs = new List<(Speaker S, ulong Start, ulong End, string T)>();
        var sep = Settings.Spaced ? " " : "";
        foreach (var it in items)
        {
            // The gap is measured from the segment's latest end, and the end only grows, so a
            // short line inside it cannot pull it back.
            if (segs.Count > 0 && segs[^1].S == it.Line.Speaker && it.Line.StartNs <= segs[^1].End + JoinGapNs)
            {
                var last = segs[^1];
                segs[^1] = (last.S, last.Start, Math.Max(last.End, it.EndNs), last.T + sep + it.Line.Text);
            }
            else segs.Add((it.Line.Speaker, it.Line.StartNs, it.EndNs, it.Line.Text));
        }
        return segs.Select(s => $"[{Format(s.Start)}] {Label(s.S)}: {s.T}").ToList();
    }

    /// <summary>Drop whole lines from the front until the block fits; if the last line alone is still too
    /// long, keep only its final graphemes.</summary>
    public static string Capped(IReadOnlyList<string> lines, int maxChars)
    {
        int from = 0, total = lines.Sum(l => Count(l) + 1);
        while (lines.Count - from > 1 && total > maxChars) total -= Count(lines[from++]) + 1;
        var block = string.Join("\n", lines.Skip(from));
        var g = Of(block);
        // Cutting on grapheme boundaries keeps combined characters whole when the last line alone
        // is over the cap.
        return g.Length <= maxChars ? block : string.Concat(g[^maxChars..]);
    }

    /// <summary>One render unit: enough to decide exclusion, identity, end time and finality.</summary>
    private readonly record struct Item(string Id, Line Line, ulong EndNs, bool Final);
    public Context ContextFor(TranscriptStore store, ulong nowNs, UtteranceKey? excluding, Func<Utterance, bool> echo)
    {
        var all = Items(store, nowNs, excluding, echo);
        // The boundary moves only when the next whole cut IS entered — in steps of CutNs. The
        // most recent CutNs of speech stays in the moving tail until it too is a whole cut behind.
        ulong cut = 0;
        // The cut trails now by one to two CutNs. With origin 0 and CutNs 60 s: now 119 s gives
        // cut 0, now 125 s gives 60 s, and now 150 s still gives 60 s.
        if (_originNs is { } origin && nowNs > origin + Settings.CutNs)
        {
            var elapsed = nowNs - origin - Settings.CutNs;
            cut = origin + elapsed / Settings.CutNs * Settings.CutNs;
        }
        // The block is rebuilt only when the cut moves or it was cleared. Between moves, anything
        // that becomes final before the cut stays in the tail, because its id is not in the frozen
        // set.
        if (_frozen is not { } f || f.Cut != cut)
        {
            // Partials never freeze; only final items that end before the cut do.
            var closed = all.Where(i => i.Final && i.EndNs < cut).ToList();
            _frozen = (cut, closed.Count == 0 ? null : Capped(Render(closed), Settings.MaxBlockChars), closed.Select(i => i.Id).ToHashSet(StringComparer.Ordinal));
        }
        var ids = _frozen?.Ids;
        var tail = all.Where(i => ids == null || !ids.Contains(i.Id));
        return new(_frozen?.Block, Capped(Render(tail), Settings.MaxTailChars));
    }

    private (ulong Cut, string? Block, HashSet<string> Ids)? _frozen;   // invalidated when the cut moves or readings are trimmed
    private Dictionary<UtteranceKey, (int Rev, bool Echo)> _echoVerdicts = [];   // judged once per revision

    /// <summary>Forget the session: origin, anchors, readings, cached verdicts and the frozen block.</summary>
    public void RemoveAll()
    {
        _originNs = null;
        _anchors.Clear();
        _spoken.Clear();
        _echoVerdicts = [];
        _frozen = null;
    }

    public override string ToString() => $"ConversationTimeline {{ Spoken = {_spoken.Count} }}";
}
