namespace ValneLio.Live.Audio;

/// <summary>
/// The wire format of captured audio: 16 kHz mono, sent in packets of 320 samples.
/// </summary>
public static class AudioFormat
{
    /// <summary>16 kHz mono, FLOAT.</summary>
    public const int SampleRate = 16000;
    public const int PacketSamples = 320;
    /// <summary>
    /// 1_000_000_000 / 16000 = 62_500 ns per sample, so a 320-sample packet spans 20 ms.
    /// </summary>
    public const ulong NanosecondsPerSample = Time.Second / SampleRate;

    /// <summary>The wire name of a source.</summary>
    public static string WireName(this SourceId source) => source switch
    {
        SourceId.You => "you",
        SourceId.Others => "others",
        _ => throw new ArgumentOutOfRangeException(nameof(source)),
    };
}

/// <summary>One capture buffer, already converted to the wire format.</summary>
/// <remarks>
/// <see cref="FirstSampleIndex"/> is the cumulative sample index from the start of the STREAM.
/// </remarks>
public sealed class AudioPacket
{
    public AudioPacket(SourceId source, ulong sequence, long firstSampleIndex, ReadOnlySpan<float> samples, ulong captureHostTimeNs)
    {
        // Called only for its exception, so a SourceId with no wire name is rejected.
        _ = source.WireName();
        ArgumentOutOfRangeException.ThrowIfNegative(firstSampleIndex);
        if (samples.IsEmpty)
        {
            throw new ArgumentException("An audio packet must contain samples.", nameof(samples));
        }
        // NaN and infinities are rejected.
        foreach (var sample in samples)
        {
            if (!float.IsFinite(sample))
            {
                throw new ArgumentException("Audio samples must be finite.", nameof(samples));
            }
        }
        // Overflow here throws at construction, so EndSample cannot overflow later.
        _ = checked(firstSampleIndex + samples.Length);

        Source = source;
        Sequence = sequence;
        FirstSampleIndex = firstSampleIndex;
        // ToArray copies the samples, so the caller may reuse its buffer.
        Samples = samples.ToArray();
        CaptureHostTimeNs = captureHostTimeNs;
    }

    public SourceId Source { get; }
    public ulong Sequence { get; }
    public long FirstSampleIndex { get; }
    /// <summary>Finite FLOAT samples.</summary>
    public ReadOnlyMemory<float> Samples { get; }
    /// <summary>Monotonic nanoseconds; informational only.</summary>
    public ulong CaptureHostTimeNs { get; }
    /// <summary>The exclusive end of this packet's cumulative sample range.</summary>
    public long EndSample => checked(FirstSampleIndex + Samples.Length);

    /// <summary>Never formats the samples.</summary>
    public override string ToString() =>
        $"AudioPacket {{ Source = {Source}, Sequence = {Sequence}, Count = {Samples.Length} }}";
}
