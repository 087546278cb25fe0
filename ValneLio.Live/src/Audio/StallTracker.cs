namespace ValneLio.Live.Audio;

/// <summary>
/// Detects the audio hang as SILENCE rather than as any failure signal: the client stops receiving
/// buffers, so the one thing we can observe is that buffers have stopped arriving.
/// </summary>
/// <remarks>
/// Injected clock, so every decision is testable without sleeping. Measures from construction, and again
/// from every <see cref="NoteBuffer"/>.
/// </remarks>
public sealed class StallTracker
{
    private ulong _thresholdNs;
    private ulong _lastNs;
    private bool _reported;

    /// <summary>The default threshold is well above a normal gap between buffers.</summary>
    public StallTracker(ulong startNs, ulong thresholdNs = 3_000_000_000UL)
    {
        _thresholdNs = thresholdNs;
        _lastNs = startNs;
    }

    /// <summary>Any audio at all — either stream — proves the foreign side is alive.</summary>
    public void NoteBuffer(ulong nowNs)
    {
        // Clearing the report flag below lets the next stall be reported again.
        _lastNs = nowNs;
        _reported = false;
    }

    /// <returns>Seconds of silence the first time a stall is seen, <c>null</c> otherwise.</returns>
    public double? Poll(ulong nowNs)
    {
        // Also refuse to move BACKWARDS: a read taken out of order must not count as silence.
        if (_reported || nowNs < _lastNs || nowNs - _lastNs < _thresholdNs)
        {
            return null;
        }
        // Sticky until audio actually returns: the watchdog's job is one teardown, not a stream of them.
        _reported = true;
        // For example, 3_500_000_000 ns of silence reports 3.5.
        return (nowNs - _lastNs) / 1_000_000_000.0;
    }
}
