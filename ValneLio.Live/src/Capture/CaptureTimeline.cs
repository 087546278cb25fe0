using System;
using System.Collections.Generic;
using ValneLio.Live.Audio;

namespace ValneLio.Live.Capture;

/// <summary>
/// One captured block with a TIMELINE position in host nanoseconds. The
/// position is where the block belongs on the session clock -- not
/// necessarily when it arrived.
/// </summary>
public readonly record struct TimedSamples(float[] Samples, ulong HostNs);

/// <summary>
/// Decides each captured block's timeline position once, so source order,
/// clock and fill all agree. In fill mode, holes between blocks are
/// filled with silence up to <see cref="MaxFillSeconds"/>; without fill,
/// blocks keep their arrival time and holes are only reported.
/// </summary>
public sealed class CaptureTimeline
{
    /// 16 kHz mono. The one rate the whole product shares.
    public const ulong NsPerSample = Time.Second / AudioFormat.SampleRate;

    /// <summary>
    /// A hole bigger than this is treated as a delivery stall, not
    /// prosody: the cursor resyncs and the hole is reported instead of
    /// being filled with silence.
    /// </summary>
    public const double MaxFillSeconds = 5.0;

    private readonly bool _fill;
    private readonly ulong _holdbackNs;
    private readonly GapDetector _gaps;

    // Positions are assigned at the held-back edge. Without fill the
    // next position follows the source arrival cadence itself.
    private ulong? _nextNs;

    /// <summary>
    /// The timeline stays <paramref name="holdbackMs"/> BEHIND "now" when
    /// filling silence, so a position is never at the live edge. Without
    /// fill the hold-back is not consulted.
    /// </summary>
    public CaptureTimeline(bool fillSilence, double toleranceMs = 40, double holdbackMs = 100)
    {
        if (!double.IsFinite(holdbackMs) || holdbackMs < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(holdbackMs));
        }

        _fill = fillSilence;
        _gaps = new GapDetector(toleranceMs);
        // The default 100 ms becomes 100,000,000 ns.
        _holdbackNs = (ulong)(holdbackMs * 1_000_000.0);
    }

    public ulong? NextNs => _nextNs;

    /// <summary>A new session starts past its own boundary edge.</summary>
    public void Start(ulong nowNs)
    {
        _gaps.Reset();
        // Without fill there is no cursor until the first block arrives.
        _nextNs = _fill ? nowNs : null;
    }

    /// <summary>One arriving block, timed where it belongs.</summary>
    public IReadOnlyList<TimedSamples> Append(float[] samples, ulong hostNs, out int? gapMs)
    {
        gapMs = null;
        if (samples.Length == 0)
        {
            return Array.Empty<TimedSamples>();
        }

        // Example: 1600 samples × 62,500 ns per sample = 100 ms.
        ulong duration = (ulong)samples.Length * NsPerSample;
        if (!_fill)
        {
            // Arrival cadence, plus the hole signal.
            gapMs = _gaps.Check(hostNs, duration);
            _nextNs = hostNs + duration;
            return new[] { new TimedSamples(samples, hostNs) };
        }

        // Once the cursor exists, fill mode ignores hostNs, so arrival jitter never moves a block
        // or leaves overlaps.
        ulong start = _nextNs ?? hostNs;
        _nextNs = start + duration;
        return new[] { new TimedSamples(samples, start) };
    }

    /// <summary>
    /// SILENCE being counted -- the fill path only, called on
    /// every drain so a cluster followed by quiet still accumulates the
    /// sentence end. A far-behind cursor resyncs with the hole reported
    /// rather than filling it: that much silence is the stall case.
    /// </summary>
    public IReadOnlyList<TimedSamples> Tick(ulong nowNs, out int? gapMs)
    {
        gapMs = null;
        // Nothing is filled until now is at least the hold-back past the cursor.
        if (!_fill || _nextNs is not { } next || nowNs < next + _holdbackNs)
        {
            return Array.Empty<TimedSamples>();
        }

        ulong through = nowNs - _holdbackNs;
        // A hole over 5 s is reported in ms, capped at int.MaxValue, and the cursor jumps to the
        // held-back edge.
        if (through - next > (ulong)(MaxFillSeconds * 1e9))
        {
            gapMs = (int)Math.Min(int.MaxValue, (through - next) / 1_000_000);
            _nextNs = through;
            return Array.Empty<TimedSamples>();
        }

        // Only whole samples are filled. For example, 150,000 ns gives 2 samples, and the leftover
        // 25,000 ns carries to the next tick.
        int total = (int)((through - next) / NsPerSample);
        if (total == 0)
        {
            return Array.Empty<TimedSamples>();
        }

        List<TimedSamples> out_ = new();
        const int max = 16000; // 1 s per block.
        // Silence is emitted in blocks of at most 1 s. For example, 2.5 s becomes 16000, 16000 and
        // 8000 samples at consecutive positions.
        for (int done = 0; done < total; done += max)
        {
            out_.Add(new TimedSamples(new float[Math.Min(max, total - done)],
                next + (ulong)done * NsPerSample));
        }

        _nextNs = next + (ulong)total * NsPerSample;
        return out_;
    }
}
