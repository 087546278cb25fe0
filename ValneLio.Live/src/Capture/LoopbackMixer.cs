namespace ValneLio.Live.Capture;

/// <summary>
/// Turns the loopback's simultaneous per-application streams into a single mixed "others" stream.
/// A captured process TREE plays through several streams at once, and missing any one of them would lose
/// the part of the remote voice that process plays. Pure: no COM, no I/O.
/// </summary>
public sealed class LoopbackMixer
{
    /// <summary>Nanoseconds per sample at 16 kHz.</summary>
    private const long SampleNs = 62_500;

    private readonly Input[] _inputs;
    private readonly ulong _startNs;
    private long _emitted;

    /// <param name="inputs">Number of simultaneous streams the loopback was opened with.</param>
    /// <param name="startNs">The session's zero, shared with the microphone and every other track.</param>
    public LoopbackMixer(int inputs, ulong startNs)
    {
        // At least one stream is required; with none, Drain would have no EndIndex to take a
        // maximum over.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inputs);
        _inputs = Enumerable.Range(0, inputs).Select(_ => new Input()).ToArray();
        _startNs = startNs;
    }

    /// <summary>Streams that have not yet ended.</summary>
    public int ActiveInputs => _inputs.Count(i => !i.Ended);

    /// <summary>Adds one buffer from one stream. Nothing is added once the stream has <see cref="End"/>ed.</summary>
    /// <param name="hostNs">Capture time of the buffer's first sample.</param>
    public void Append(int input, ReadOnlySpan<float> samples, ulong hostNs)
    {
        var state = _inputs[input];
        if (state.Ended || samples.IsEmpty) { return; }

        // Sample index from the session zero, rounded to the nearest sample. For example, 100_000
        // ns after start gives (100_000 + 31_250) / 62_500 = 2. Buffers stamped at or before the
        // zero land at index 0.
        var startIndex = hostNs <= _startNs
            ? 0
            : (long)((hostNs - _startNs + SampleNs / 2) / SampleNs);

        // A stream that ends before what has already been mixed continues from the mixed point,
        // not from its own old end.
        var streamEnd = Math.Max(state.EndIndex, _emitted);
        if (startIndex > streamEnd)
        {
            // A silent gap for this stream, mixed in as silence so the voice stays where it was spoken.
            state.Pending.AddRange(new float[startIndex - streamEnd]);
        }
        else if (startIndex < streamEnd)
        {
            // The part already handed out is settled; mixing it again would double it.
            samples = samples[(int)Math.Min(streamEnd - startIndex, samples.Length)..];
        }
        // EndIndex is the exclusive end of this stream's audio on the shared timeline, counting
        // any silence padding added above.
        state.EndIndex = Math.Max(streamEnd, startIndex) + samples.Length;

        foreach (var sample in samples) { state.Pending.Add(sample); }
    }

    /// <summary>This stream has gone away for good.</summary>
    /// <remarks>
    /// A dead stream must not hold the others hostage. Ending here is what lets the survivors drain.
    /// </remarks>
    public void End(int input) => _inputs[input].Ended = true;

    /// <summary>
    /// The next stretch of mixed audio, or <c>null</c> while there is not enough buffered across every live
    /// stream to draw the next one from.
    /// </summary>
    /// <remarks>
    /// Once every input has ended, whatever they still hold is drained. <see cref="ActiveInputs"/> is 0
    /// exactly when there is nothing left to wait for.
    /// </remarks>
    public TimedSamples? Drain()
    {
        var live = _inputs.Where(i => !i.Ended).ToArray();
        // A stream that has gone away caps nothing. Pending still holds anything it buffered before it
        // ended, and is what gets drained.
        var end = live.Length != 0 ? live.Min(i => i.EndIndex) : _inputs.Max(i => i.EndIndex);
        // Nothing past what was already returned, so no new mix yet.
        if (end <= _emitted) { return null; }

        var count = (int)(end - _emitted);
        var mix = new float[count];
        foreach (var input in _inputs)
        {
            // A stream holding fewer samples than count adds only those; the rest of the stretch
            // gets nothing from it.
            var shared = Math.Min(count, input.Pending.Count);
            for (var i = 0; i < shared; i++) { mix[i] += input.Pending[i]; }
            input.Pending.RemoveRange(0, shared);
        }

        // Independent streams can stack past the rail. Clamp rather than let them wrap.
        for (var i = 0; i < count; i++) { mix[i] = Math.Clamp(mix[i], -1f, 1f); }

        // Timestamp of the first mixed sample. For example, after 320 samples it is startNs +
        // 20_000_000.
        var hostNs = _startNs + (ulong)(_emitted * SampleNs);
        _emitted = end;
        return new TimedSamples(mix, hostNs);
    }

    private sealed class Input
    {
        public readonly List<float> Pending = [];
        public long EndIndex;
        public bool Ended;
    }
}
