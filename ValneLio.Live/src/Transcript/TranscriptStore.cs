using ValneLio.Live.Audio;
using ValneLio.Live.Worker;

namespace ValneLio.Live.Transcript;

/// <summary>
/// What has been said, per utterance, across all sources.
/// </summary>
/// <remarks>
/// Ordered by first-seen time. Not thread-safe.
/// </remarks>
public sealed class TranscriptStore
{
    /// <summary>How long an utterance is kept after its last update.</summary>
    public const ulong DefaultRetentionNs = 300_000_000_000;

    /// <summary>
    /// Keys in first-seen order; only a new key is appended, so a later revision keeps its place.
    /// Entries before _head are dead and are dropped in bulk.
    /// </summary>
    private readonly List<UtteranceKey> _order = [];
    private readonly Dictionary<UtteranceKey, Utterance> _utterances = [];

    // Index of the first live entry in _order; entries before it were pruned.
    private int _head;

    public TranscriptStore(ulong retentionNs = DefaultRetentionNs)
    {
        RetentionNs = retentionNs;
    }

    /// <summary>Utterances currently held.</summary>
    public int Count => _utterances.Count;

    /// <summary>How long an utterance is kept after its last update.</summary>
    public ulong RetentionNs { get; }

    /// <summary>
    /// Every held utterance, oldest-first. Copies, so a caller may keep it.
    /// </summary>
    public IReadOnlyList<Utterance> All
    {
        get
        {
            // The live set after the head, never the whole order list.
            return _order.Skip(_head).Select(k => _utterances[k]).ToArray();
        }
    }

    /// <summary>The utterance's current state, or null if retention already removed it.</summary>
    public Utterance? Find(UtteranceKey key) => _utterances.GetValueOrDefault(key);

    /// <summary>Drops every held utterance.</summary>
    public void Clear()
    {
        _order.Clear();
        _utterances.Clear();
        _head = 0;
    }

    /// <summary>
    /// Drop utterances from the oldest end while their last update is older than the
    /// retention window; stops at the first one still inside it.
    /// </summary>
    public void Prune(ulong nowNs)
    {
        // Nothing can be older than the window yet, and the subtraction below would wrap around a
        // ulong.
        if (nowNs <= RetentionNs) return;
        ulong cutoff = nowNs - RetentionNs;

        while (_head < _order.Count)
        {
            var key = _order[_head];
            // Stops at the first live entry even if a later entry is stale: order is by
            // first-seen, not last update, so a stale utterance behind a fresh older one waits.
            if (_utterances.TryGetValue(key, out var u) && u.LastUpdateNs >= cutoff) break;

            _utterances.Remove(key);
            _head++;
        }
        // Compact the consumed prefix once it is large and at least half of the list.
        if (_head >= 256 && _head >= _order.Count / 2)
        {
            _order.RemoveRange(0, _head);
            _head = 0;
        }
    }

    /// <summary>
    /// Fold one recognizer event in. Returns the new state, or null when the event
    /// was stale and dropped.
    /// </summary>
    public Utterance? Apply(TranscriptEvent message, ulong receivedNs)
    {
        var key = new UtteranceKey(message.Source, message.Utterance);
        var existing = Find(key);

        // Monotonic: an update that does not advance the revision is dropped, and so is
        // an interim arriving after the utterance was finalized.
        if (existing is not null
            && (message.Revision <= existing.Revision
                || existing.IsFinal && !message.IsFinal))
            return null;
        var u = new Utterance(
            key,
            message.Text,
            message.IsFinal,
            message.Revision,
            Array.AsReadOnly(message.Words.ToArray()),
            // Later revisions keep the time the utterance was first seen.
            existing?.FirstSeenNs ?? receivedNs,
            receivedNs);

        _utterances[key] = u;
        if (existing is null) _order.Add(key);
        // The utterance just stored has LastUpdateNs == receivedNs, which is at or after the
        // cutoff, so the loop stops at or before it and never removes it.
        Prune(receivedNs);
        return u;
    }

    /// <summary>
    /// Held utterances first seen at or after <paramref name="sinceNs"/>, newest-first,
    /// lazily. The scan stops at the first utterance older than the bound.
    /// </summary>
    public IEnumerable<Utterance> NewestFirst(ulong sinceNs)
    {
        for (int i = _order.Count - 1; i >= _head; i--)
        {
            var u = _utterances[_order[i]];
            // Correct only while callers pass non-decreasing receivedNs, so that _order position
            // matches FirstSeenNs.
            if (u.FirstSeenNs < sinceNs) yield break;
            yield return u;
        }
    }

    /// <summary>One finalized utterance per Me/Interviewer line, oldest-first.</summary>
    public IReadOnlyList<string> ConversationLines(ulong sinceNs)
    {
        // Filtered by last update, unlike NewestFirst, which filters by first-seen.
        return [.. All
            .Where(u => u.IsFinal && u.LastUpdateNs >= sinceNs)
            .Select(u => (u.Key.Source, u.Text.Trim()))
            .Where(x => x.Item2.Length > 0)
            .Select(x => (x.Source == SourceId.You ? "Me: " : "Interviewer: ") + x.Item2)];
    }

    /// <summary>
    /// The newest utterance, any device or one device. Null before any has arrived.
    /// </summary>
    public Utterance? Latest(SourceId? source = null)
    {
        IEnumerable<Utterance> seq = All;
        if (source is { } s) seq = seq.Where(u => u.Key.Source == s);

        // Null on an empty sequence. On a tie, the first maximum in first-seen order wins.
        return seq.MaxBy(u => u.LastUpdateNs);
    }

    /// <summary>
    /// The recent dialogue as a ready context block, newest last, for a consumer that
    /// grounds on the call without being handed the store.
    /// </summary>
    /// <remarks>
    /// Text only, no timestamps. The window is a trailing duration from
    /// <paramref name="nowNs"/>; the budget counts text elements, and the block keeps the
    /// most recent end when it does not fit. Empty when nothing is held.
    /// </remarks>
    public string ContextBundle(ulong nowNs, double windowSeconds = 45, int maxChars = 2000,
        UtteranceKey? excluding = null)
    {
        // The upper bound keeps windowSeconds * 1e9 inside ulong before the cast.
        if (!double.IsFinite(windowSeconds) || windowSeconds < 0 || windowSeconds >= (ulong.MaxValue / 1e9))
            throw new ArgumentOutOfRangeException(nameof(windowSeconds));
        ArgumentOutOfRangeException.ThrowIfNegative(maxChars);

        // Needed because elements[^0] would be out of range below.
        if (maxChars == 0) return "";

        ulong windowNs = (ulong)(windowSeconds * 1e9);
        // Clamps at zero so an early nowNs takes everything.
        ulong cutoff = nowNs > windowNs ? nowNs - windowNs : 0;

        // Oldest-first separated by newlines, so taking the tail of the string keeps
        // exactly the most recent dialogue when the budget runs out.
        string text = string.Join('\n',
            All
                .Where(u => u.Key != excluding && u.LastUpdateNs >= cutoff && !string.IsNullOrWhiteSpace(u.Text))
                .Select(u => (u.Key.Source == SourceId.You ? "Me" : "Colleague") + ": " + u.Text));

        // Cut on text-element boundaries so a surrogate pair or combining sequence is never split.
        var elements = System.Globalization.StringInfo.ParseCombiningCharacters(text);
        if (elements.Length <= maxChars) return text;
        // With 2500 elements and maxChars 2000, this starts at elements[500], the 501st element,
        // possibly mid-line.
        return text[elements[^maxChars]..];
    }

    public override string ToString() => $"TranscriptStore {{ Count = {Count} }}";
}
