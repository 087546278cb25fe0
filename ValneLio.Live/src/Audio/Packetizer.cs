/*
 * Gathers audio samples into packets of a fixed size and stamps each with the source, a running
 * sequence number, its offset in samples and a start time. Append fills one pending buffer, emits
 * a packet each time it fills, and carries any remainder into the next call. Flush sends a partly
 * filled buffer, and Clear restarts numbering from zero.
 */
using System;
using System.Collections.Generic;

namespace ValneLio.Live.Audio;

public sealed class Packetizer
{
    private readonly float[] _pending;
    private int _count;
    private ulong _pendingStartNs;

    public Packetizer(SourceId source, int packetSamples = 320)
    {
        AudioFormat.WireName(source);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(packetSamples);
        Source = source;
        _pending = new float[packetSamples];
    }

    public SourceId Source { get; }
    public int PacketSamples => _pending.Length;
    public ulong NextSequence { get; private set; }
    public long EmittedSamples { get; private set; }

    public IReadOnlyList<AudioPacket> Append(ReadOnlySpan<float> samples, ulong hostTimeNs)
    {
        // Every sample is checked before any is buffered, so one non-finite value rejects the
        // whole call and leaves the state unchanged.
        foreach (float sample in samples)
            if (!float.IsFinite(sample))
                throw new ArgumentException("Audio samples must be finite.", nameof(samples));

        // The host time only stamps a fresh packet; samples that continue a partial packet keep
        // its earlier start time.
        if (_count == 0)
            _pendingStartNs = hostTimeNs;

        var packets = new List<AudioPacket>();
        while (!samples.IsEmpty)
        {
            // With 320-sample packets and 300 pending, appending 50 fills 20, emits a packet, and
            // leaves 30 pending.
            int count = Math.Min(PacketSamples - _count, samples.Length);
            var slice = samples[..count];
            slice.CopyTo(_pending.AsSpan(_count));
            _count += count;
            samples = samples[count..];

            if (_count == PacketSamples)
                packets.Add(Emit());
        }
        return packets;
    }

    public AudioPacket? Flush()
    {
        return _count == 0 ? null : Emit();
    }

    public void Clear()
    {
        Array.Clear(_pending);
        _count = 0;
        _pendingStartNs = 0;
        NextSequence = 0;
        EmittedSamples = 0;
    }

    private AudioPacket Emit()
    {
        var packet = new AudioPacket(Source, NextSequence, EmittedSamples,
            _pending.AsSpan(0, _count), _pendingStartNs);
        NextSequence = checked(NextSequence + 1);
        EmittedSamples = checked(EmittedSamples + _count);
        // Each sample advances the next start by 62,500 ns, so a full 320-sample packet moves it
        // on by 20 ms.
        _pendingStartNs = checked(_pendingStartNs + (ulong)_count * 62500UL);
        Array.Clear(_pending, 0, _count);
        _count = 0;
        return packet;
    }
}
