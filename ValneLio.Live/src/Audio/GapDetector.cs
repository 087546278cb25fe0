namespace ValneLio.Live.Audio;

/// <summary>
/// Detects discontinuities in a capture stream from the buffers' own timestamps: a buffer that starts
/// later than the previous one ended, by more than the tolerance, marks a gap.
/// </summary>
public sealed class GapDetector
{
    /// <param name="toleranceMs">How late a buffer may start before it counts as a gap.</param>
    public GapDetector(double toleranceMs = 40)
    {
        if (!double.IsFinite(toleranceMs) || toleranceMs < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(toleranceMs));
        }
        ToleranceMs = toleranceMs;
    }

    public double ToleranceMs { get; }

    /// <summary>
    /// Where the next buffer is expected to start. Tracked from every <see cref="Check"/>, so once the
    /// capture catches back up the comparison resumes on its own.
    /// </summary>
    private double? _expectedNextNs;

    /// <summary>
    /// The length of the gap in milliseconds, or <c>null</c> when this buffer is where the capture expected it to be.
    /// </summary>
    /// <param name="positionNs">Where this buffer starts, in the session's nanoseconds.</param>
    /// <param name="durationNs">How long this buffer covers.</param>
    public int? Check(double positionNs, double durationNs)
    {
        if (!double.IsFinite(positionNs) || positionNs < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(positionNs));
        }
        // The buffer's end must also be finite.
        if (!double.IsFinite(durationNs) || durationNs < 0 || !double.IsFinite(positionNs + durationNs))
        {
            throw new ArgumentOutOfRangeException(nameof(durationNs));
        }
        var expected = _expectedNextNs;
        // Updated before the early returns, so every buffer sets the next expectation, including
        // the first one and gap buffers.
        _expectedNextNs = positionNs + durationNs;

        // The first buffer after construction or Reset has nothing to compare against.
        if (expected is not { } expectedNs)
        {
            return null;
        }
        // For example, expected 1_000_000_000 and position 1_060_000_000 give 60 ms, which is over
        // the default 40 ms. A buffer that starts early gives a negative value and no gap.
        var gapMs = (positionNs - expectedNs) / 1_000_000.0;
        if (gapMs <= ToleranceMs)
        {
            return null;
        }
        // Elapsed time the capture saw but never delivered as audio.
        return (int)Math.Min(int.MaxValue, Math.Round(gapMs, MidpointRounding.AwayFromZero));
    }

    public void Reset() => _expectedNextNs = null;
}
