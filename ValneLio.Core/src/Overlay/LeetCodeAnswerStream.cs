using ValneLio.Core.Platform;

namespace ValneLio.Core.Overlay;

/// <summary>
/// The answer stream behind the card: incoming text is held and flushed on a
/// clock, at most once per publish interval; <see cref="Finish"/> publishes
/// the authoritative text.
/// </summary>
public sealed class LeetCodeAnswerStream
{
    public const string CutOffMessage = "The answer was cut off. Try again.";
    /// <summary>
    /// 50 ms limits flushes to about 20 per second.
    /// </summary>
    public static readonly TimeSpan DefaultPublishInterval = TimeSpan.FromMilliseconds(50);

    private readonly object _gate = new();
    private readonly IClock _clock;
    private readonly TimeSpan _interval;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private long _seq, _lastRaised;
    private string _text = "", _pending = "";
    private DateTimeOffset? _lastPublish;
    private CancellationTokenSource? _flushCts;
    private LeetCodeStreamPhase _phase;

    public LeetCodeAnswerStream(
        IClock clock,
        TimeSpan? publishInterval = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _clock = clock;
        _interval = publishInterval ?? DefaultPublishInterval;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>A flush: the card's whole visible text, in published order.</summary>
    public event Action<string>? Published;

    // Test-only: invoked with seq before the publish fence, so a test can
    // publish between seq reservation and delivery.
    internal Action<long>? BeforeRaise { get; set; }

    public LeetCodeStreamPhase Phase
    {
        get { lock (_gate) return _phase; }
    }

    public string Text
    {
        get { lock (_gate) return _text; }
    }

    public string Assembled
    {
        get { lock (_gate) return _text + _pending; }
    }

    public void Append(string delta)
    {
        string? raise = null;
        long seq = 0;
        lock (_gate)
        {
            // Deltas after Finish or Fail are ignored, so the final or cut-off text never changes.
            // Empty deltas neither flush nor start a timer.
            if (_phase != LeetCodeStreamPhase.Streaming || delta.Length == 0) return;
            _pending += delta;
            // With no earlier publish, the gap is MaxValue, so the first delta flushes at once.
            // Example: interval 50 ms, last publish 20 ms ago → the timer waits 30 ms.
            var since = _lastPublish is { } p ? _clock.UtcNow - p : TimeSpan.MaxValue;
            // The seq is reserved under the gate so that delivery order matches flush order, even
            // though Raise runs outside it.
            if (since >= _interval) { raise = FlushLocked(); seq = ++_seq; }
            else if (_flushCts is null)
            {
                var cts = _flushCts = new CancellationTokenSource();
                _ = FlushLaterAsync(cts, _interval - since);
            }
        }
        if (raise is not null) Raise(seq, raise);
    }

    public void Finish(string authoritative)
    {
        long seq;
        lock (_gate)
        {
            if (_phase != LeetCodeStreamPhase.Streaming) return;
            // Taking a seq above every flush already reserved means a late timer publish can't
            // overwrite the authoritative text.
            seq = ++_seq;
            CancelFlushLocked();
            _pending = "";
            // The authoritative text replaces the streamed text rather than extending it, and held
            // deltas are discarded.
            _text = authoritative;
            _phase = LeetCodeStreamPhase.Done;
            _lastPublish = _clock.UtcNow;
        }
        Raise(seq, authoritative);
    }

    public void Fail()
    {
        string? raise = null;
        long seq = 0;
        lock (_gate)
        {
            if (_phase != LeetCodeStreamPhase.Streaming) return;
            CancelFlushLocked();
            // Held text is published once before the cut-off, so the card keeps everything
            // received. The cut-off message itself is not published here.
            if (_pending.Length > 0) { raise = FlushLocked(); seq = ++_seq; }
            _phase = LeetCodeStreamPhase.CutOff;
        }
        if (raise is not null) Raise(seq, raise);
    }

    // Callers hold _gate.
    private string FlushLocked()
    {
        CancelFlushLocked();
        _text += _pending;
        _pending = "";
        _lastPublish = _clock.UtcNow;
        return _text;
    }

    /// <summary>
    /// The field is cleared before cancelling, so a timer that wakes later fails the
    /// ReferenceEquals check.
    /// </summary>
    private void CancelFlushLocked() => Interlocked.Exchange(ref _flushCts, null)?.Cancel();

    // The pending timer: sleep out the window, re-check under the gate that no
    // newer flush superseded it, and publish.
    private async Task FlushLaterAsync(CancellationTokenSource cts, TimeSpan wait)
    {
        try { await _delay(wait, cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        string? raise = null;
        long seq = 0;
        lock (_gate)
        {
            // The timer stops if it was cancelled, replaced by a newer timer, or the stream has
            // ended.
            if (cts.IsCancellationRequested || !ReferenceEquals(_flushCts, cts) || _phase != LeetCodeStreamPhase.Streaming) return;
            if (_pending.Length > 0) { raise = FlushLocked(); seq = ++_seq; }
            else _flushCts = null;
        }
        if (raise is not null) Raise(seq, raise);
    }

    // A late timer may arrive after a newer seq was raised; raising it then
    // would replace newer text.
    private void Raise(long seq, string text)
    {
        // The hook runs outside both locks.
        BeforeRaise?.Invoke(seq);
        lock (_raiseGate)
        {
            // Handlers run inside _raiseGate, so two publishes never overlap.
            if (seq <= _lastRaised) return;
            _lastRaised = seq;
            Published?.Invoke(text);
        }
    }

    private readonly object _raiseGate = new();
}

/// <summary>
/// Decline classification for a live coding decision.
/// </summary>
public static class LiveCodingDecisionExtensions
{
    /// <summary>A decline: the user answered No, a new situation superseded
    /// it, or the confirmation auto-dismissed.</summary>
    public static bool Declines(this LiveCodingDecision decision)
        => decision is LiveCodingDecision.Declined
            or LiveCodingDecision.Superseded
            or LiveCodingDecision.Expired;
}
