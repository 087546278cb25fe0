using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Live.Answer;
using ValneLio.Live.Audio;

namespace ValneLio.Live.Presentation;

/// <summary>
/// One rendered transcript line: the source plus its derived speaker byline
/// (Mic=You and System=Them). Main-thread only, like every panel view model.
/// </summary>
public sealed record LiveCaption(SourceId Source, string Text)
{
    /// You for the microphone lane, Them for system audio: always both sources exist,
    /// so the byline never keys off which lanes are enabled.
    public string SpeakerLabel => SpeakerLabelFor(Source);

    /// <summary>
    /// Every source other than Microphone is labelled Them.
    /// </summary>
    public static string SpeakerLabelFor(SourceId source) =>
        source == SourceId.You ? "You" : "Them";

    /// <summary>
    /// Leaves the caption text out of the string form.
    /// </summary>
    public override string ToString() => $"LiveCaption {{ Source = {Source} }}";
}

/// <summary>
/// Off-thread caption publisher: final segments arrive on capture lane threads and must
/// reach the UI without one marshal per segment. While enabled the latest caption sits in the
/// gate and at most one main-thread pump is scheduled at a time (newest wins), so a
/// burst of utterances collapses into a single render. When off (no main-thread panel needs
/// it) an offered caption is dropped for free: the gate never queues background work.
/// </summary>
public sealed class LiveCaptionGate
{
    private readonly object _gate = new();
    private bool _enabled;
    private bool _scheduled;
    private LiveCaption? _pending;

    /// Burst-collapse window for UI-bound publishes: at most one main-thread render per this
    /// interval. A display rate (~12/s) still reads as instant to the eye and caps the UI work
    /// of non-stop speech at a fixed rate.
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1.0 / 12);

    public bool IsEnabled
    {
        get { lock (_gate) return _enabled; }
    }

    /// Main thread: turning the publisher off also forgets any pending caption, so
    /// a re-enable never replays a stale line.
    public void SetEnabled(bool on)
    {
        lock (_gate)
        {
            _enabled = on;
            // _scheduled stays set, so a pump already queued still runs. Its Take then returns
            // null and re-arms the gate.
            if (!on) _pending = null;
        }
    }

    /// Capture thread: offer a caption. Returns true when the caller must schedule exactly one
    /// pump (transition from idle).
    public bool Offer(SourceId source, string text)
    {
        lock (_gate)
        {
            // Empty text is dropped without replacing the pending caption or scheduling a pump.
            if (!_enabled || text.Length == 0) return false;
            _pending = new LiveCaption(source, text);
            // A pump is already queued: the newer caption overwrites the pending one, and the
            // caller must not schedule another.
            if (_scheduled) return false;
            _scheduled = true;
            return true;
        }
    }

    /// Main thread pump: takes the caption to render and resets the gate. Null when the
    /// publisher was turned off between schedule and pump.
    public LiveCaption? Take()
    {
        lock (_gate)
        {
            // Clearing the flag here lets the next Offer schedule a fresh pump, even when this
            // Take returns null.
            _scheduled = false;
            var caption = _enabled ? _pending : null;
            _pending = null;
            return caption;
        }
    }

    /// Main thread: forget everything (session end).
    public void Reset()
    {
        lock (_gate)
        {
            // _enabled is left as it was; only the queued caption and the schedule flag are
            // dropped.
            _pending = null;
            _scheduled = false;
        }
    }
}

/// <summary>
/// Observable transcript feed for the teleprompter. It owns watch/fade state; the answers panel
/// does not consume transcript state. Empty (watch off) is a clean resting state.
///
/// The teleprompter question is the highlighted answer card's question (exact
/// text), null while the answer stream holds no card for the question.
///
/// Main-thread only, like every panel view model.
/// </summary>
public sealed class LiveTranscriptFeed : ObservableObject
{
    /// How long a caption stays readable after its latest utterance, measured as time since
    /// the last transcript line.
    public const double FadeAfterSeconds = 4;

    private readonly Func<double> _now;
    private bool _enabled;
    private bool _captionVisible;
    private string? _question;
    private LiveCaption? _caption;
    private double _lastCaptionAt;

    /// Injectable seconds source (defaults to the presentation clock); tests pin the fade.
    public LiveTranscriptFeed(Func<double>? now = null) => _now = now ?? PresentationClock.UptimeS;

    /// True while the Watch Transcript source is on: the coordinator routes finals here.
    public bool Enabled
    {
        get => _enabled;
        private set => SetProperty(ref _enabled, value);
    }

    /// The answered question's text, null when nothing is on screen for it.
    public string? TeleprompterQuestion
    {
        get => _question;
        private set => SetProperty(ref _question, value);
    }

    /// The current caption; null until the first utterance (and after a session's end).
    public LiveCaption? Caption
    {
        get => _caption;
        private set => SetProperty(ref _caption, value);
    }

    /// Single CaptionVisible projection, read by the teleprompter panel
    /// (no second mirrored copy of the fade rule can diverge). Flips to false once the
    /// caption has gone unupdated for <see cref="FadeAfterSeconds"/>; never true while the feed is
    /// off. Fades in instantly when a caption arrives.
    public bool CaptionVisible
    {
        get => _captionVisible;
        private set => SetProperty(ref _captionVisible, value);
    }

    /// Coordinator: turn the feed on or off. Turning it off clears it, so toggling the
    /// switch off and on starts a fresh fade.
    public void SetEnabled(bool on)
    {
        // Setting the same value again is a no-op, so a repeated off does not clear twice and a
        // repeated on keeps the current caption.
        if (on == Enabled) return;
        Enabled = on;
        if (!on) Clear();
    }

    /// Coordinator (main thread): a committed caption from the transcript publisher. Shows the
    /// caption, restarts the fade clock and makes it visible (fade-in).
    public void Receive(LiveCaption caption)
    {
        // Captions that arrive while the feed is off are discarded, not buffered.
        if (!Enabled) return;
        Caption = caption;
        _lastCaptionAt = _now();
        CaptionVisible = true;
    }

    /// One fade tick (main thread): hide after <see cref="FadeAfterSeconds"/> of silence.
    /// Every received caption re-anchors the clock.
    public void Tick()
    {
        // Hides at exactly the limit: a caption at 10.0 s stays visible on a tick at 13.9 s and
        // hides on a tick at 14.0 s.
        if (CaptionVisible && _now() - _lastCaptionAt >= FadeAfterSeconds)
            CaptionVisible = false;
    }

    /// Coordinator: the highlighted card's question text (null = nothing to show).
    /// Mirrors the presented card's question once known.
    public void SetQuestion(int? cardId, IReadOnlyList<AnswerCard> cards)
    {
        // Null when the feed is off, when no card is highlighted, or when the id matches no card
        // in the list.
        TeleprompterQuestion = Enabled && cardId is { } id
            ? cards.FirstOrDefault(c => c.Id == id)?.Question
            : null;
    }

    /// Session end: back to the resting state.
    public void Clear()
    {
        Caption = null;
        CaptionVisible = false;
        TeleprompterQuestion = null;
        // With CaptionVisible false, Tick does nothing until the next Receive sets a new anchor.
        _lastCaptionAt = 0;
    }

    public override string ToString() => $"LiveTranscriptFeed {{ Enabled = {Enabled} }}";
}
