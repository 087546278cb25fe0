using ValneLio.Live.Audio;

namespace ValneLio.Live.Worker;

/// <summary>The outstanding samples one stream holds, and the most it held.</summary>
public sealed class OutstandingAudioTracker
{
    private readonly Dictionary<SourceId, long> _sent = [];
    private readonly Dictionary<SourceId, long> _acked = [];
    private readonly Dictionary<SourceId, long> _peak = [];

    public OutstandingAudioTracker(long limitSamples = 32_000)
    {
        // Zero or negative limits throw, including limits passed through WorkerSessionGate.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limitSamples);
        LimitSamples = limitSamples;
    }

    public long LimitSamples { get; }
    public long Sent(SourceId source) => _sent.GetValueOrDefault(source);
    public long Outstanding(SourceId source) => Sent(source) - _acked.GetValueOrDefault(source);
    public long Peak(SourceId source) => _peak.GetValueOrDefault(source);

    /// <summary>Records a packet headed to the worker. False once the limit has
    /// been exceeded.</summary>
    public bool DidSend(SourceId source, long endSample)
    {
        _ = AudioFormat.WireName(source);
        // The end may stay level for an empty packet but never go back.
        if (endSample < Sent(source)) throw new ArgumentOutOfRangeException(nameof(endSample));
        _sent[source] = endSample;
        var outstanding = Outstanding(source);
        _peak[source] = Math.Max(Peak(source), outstanding);
        // Audio over the limit still counts as sent and raises the peak. For example, limit
        // 32_000, sent 40_000 and acked 5_000 give 35_000 outstanding and false.
        return outstanding <= LimitSamples;
    }

    /// <summary>False for an acknowledgement that is negative or past what was
    /// sent; those drive no state.</summary>
    public bool TryAcknowledge(SourceId source, long endSample)
    {
        if (endSample < 0 || endSample > Sent(source)) return false;
        // Max keeps a late, smaller acknowledgement from lowering the acknowledged count.
        _acked[source] = Math.Max(_acked.GetValueOrDefault(source), endSample);
        return true;
    }
}

/// <summary>What the session gate refused, and the amount involved.</summary>
public sealed record WorkerGateFailure(WorkerGateFailureKind Kind, SourceId Source, long OutstandingSamples);

/// <summary>
/// Everything a session's questions about the worker are answered from: which
/// session it serves, whether an event from the worker belongs to it, what an
/// acknowledgement means, and the outstanding-audio ceiling. It holds no process
/// or stream of its own.
/// </summary>
public sealed class WorkerSessionGate
{
    private long _limitSamples;
    private readonly Dictionary<SourceId, ulong> _nextSequence;
    private OutstandingAudioTracker _tracker;
    private bool _invalid;

    public WorkerSessionGate(long limitSamples = 32_000)
    {
        _limitSamples = limitSamples;
        _nextSequence = [];
        _tracker = new(_limitSamples);
    }

    public string? CurrentSession { get; private set; }

    /// <summary>Once set, every session event and packet is refused until the
    /// session changes.</summary>
    public bool IsInvalid => _invalid;

    public event Action<WorkerGateFailure>? Failed;

    /// <summary>Names the session and starts the ceiling from scratch.</summary>
    public void SetSession(string? session)
    {
        // Null clears the session, and a blank name throws.
        if (session is not null) ArgumentException.ThrowIfNullOrWhiteSpace(session);
        // Setting the same session again keeps the counters.
        if (string.Equals(CurrentSession, session, StringComparison.Ordinal)) return;
        CurrentSession = session;
        _tracker = new(_limitSamples);
        _nextSequence.Clear();
        _invalid = false;
    }

    public long Outstanding(SourceId source) => _tracker.Outstanding(source);
    public long Peak(SourceId source) => _tracker.Peak(source);

    /// <summary>True once the packet is accepted. False when nothing can be sent
    /// — invalid gate, no session, or another session's packet — and also when the
    /// packet was refused, in which case the failure carries why.</summary>
    public bool TrySend(AudioPacket packet, string session)
    {
        if (_invalid || CurrentSession is null || !string.Equals(CurrentSession, session, StringComparison.Ordinal)) return false;
        // Each packet must carry its source's next sequence and start where the last one ended.
        // For example, after sequence 0 ends at 1600, the next must be sequence 1 starting at
        // 1600.
        if (packet.Sequence != _nextSequence.GetValueOrDefault(packet.Source) || packet.FirstSampleIndex != _tracker.Sent(packet.Source))
            return Fail(WorkerGateFailureKind.DiscontinuousAudio, packet.Source);
        if (!_tracker.DidSend(packet.Source, packet.EndSample))
            return Fail(WorkerGateFailureKind.Overflow, packet.Source);
        // Sequences start at 0 per source. checked throws rather than wrapping at ulong.MaxValue.
        _nextSequence[packet.Source] = checked(packet.Sequence + 1);
        return true;
    }

    /// <summary>True when the event may be handled. An acknowledgement past what
    /// was sent invalidates the gate and is refused, so it drives no state.</summary>
    public bool Accept(WorkerEvent message)
    {
        // Only session-bound events are checked. All others pass even when the gate is invalid.
        if (message is not (AckEvent or TranscriptEvent or SpeechEndEvent)) return true;
        if (_invalid || CurrentSession is null || !string.Equals(CurrentSession, message.Session, StringComparison.Ordinal)) return false;
        // This rejects a first sample and count whose sum would exceed long.MaxValue, before the
        // tracker checks the end.
        if (message is AckEvent ack && (ack.FirstSample < 0 || ack.Count < 0 || ack.FirstSample > long.MaxValue - ack.Count || !_tracker.TryAcknowledge(ack.Source, ack.EndSample)))
            return Fail(WorkerGateFailureKind.InvalidAcknowledgement, ack.Source);
        return true;
    }

    private bool Fail(WorkerGateFailureKind kind, SourceId source)
    {
        // Any refusal invalidates the gate until SetSession names a different session.
        _invalid = true;
        Failed?.Invoke(new(kind, source, _tracker.Outstanding(source)));
        return false;
    }
}
