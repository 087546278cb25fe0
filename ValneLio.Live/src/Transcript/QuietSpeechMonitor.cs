namespace ValneLio.Live.Transcript;

using ValneLio.Live.Audio;

/// <summary>
/// Detects silent speech: repeated <see cref="VadActivity.Ended"/> conversation-channel
/// spans with no text enqueued.
/// </summary>
public sealed class QuietSpeechMonitor
{
    private const ulong SpeechWindowNs = 30_000_000_000UL;
    private const ulong MinGapNs = 60_000_000_000UL;

    private readonly Dictionary<SourceId, ulong> _lastText = new();
    private readonly Dictionary<SourceId, ulong> _lastEnd = new();
    private readonly Dictionary<SourceId, List<ulong>> _emptyEnds = new();
    private readonly Dictionary<SourceId, ulong> _lastHint = new();

    public void NoteText(SourceId source, ulong atNs) => _lastText[source] = atNs;

    /// <summary>
    /// Classify a conversation-channel Ended span. True when at least two spans
    /// without text ended within <see cref="SpeechWindowNs"/> and no hint was given
    /// during the last <see cref="MinGapNs"/>.
    /// </summary>
    public bool NoteSpeechEnd(SourceId source, ulong atNs)
    {
        // On a source's first span prevEnd is zero, so any text noted after time zero marks that
        // span as not empty.
        var prevEnd = _lastEnd.GetValueOrDefault(source);
        _lastEnd[source] = atNs;
        if (!_emptyEnds.TryGetValue(source, out var empty))
        {
            empty = _emptyEnds[source] = new List<ulong>();
        }

        // Text arrived since the previous span — that span was not empty.
        if (_lastText.TryGetValue(source, out var lastText) && lastText > prevEnd)
        {
            empty.Clear();
            return false;
        }

        // Drop empties that fall outside the speech window.
        empty.RemoveAll(t => atNs < t || atNs - t > SpeechWindowNs);
        empty.Add(atNs);

        if (empty.Count < 2)
        {
            return false;
        }

        // At most one hint per minimum gap.
        if (_lastHint.TryGetValue(source, out var last))
        {
            // Same wrap guard: a hint at 100 s blocks further hints until 160 s.
            if (atNs < last || atNs - last < MinGapNs)
            {
                return false;
            }
        }

        _lastHint[source] = atNs;
        // Emptying the list means another hint needs two fresh empty spans.
        empty.Clear();
        return true;
    }

    public void Clear()
    {
        _lastText.Clear();
        _lastEnd.Clear();
        _emptyEnds.Clear();
        _lastHint.Clear();
    }
}
