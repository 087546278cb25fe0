namespace ValneLio.Live.Answer;

/// <summary>
/// A stream's progress signal: records the time of the last delta and reports a stall once
/// the stream has been silent for a given time while armed.
/// </summary>
internal sealed class StreamWatch(bool armed, TimeProvider time)
{
    private readonly object _gate = new();
    /// <summary>
    /// The silence clock starts at construction. A stream that never sends a delta is measured as
    /// stalled from creation.
    /// </summary>
    private long _last = time.GetTimestamp();
    private bool _armed = armed;
    private int _polls;

    public void Delta()
    {
        lock (_gate)
        {
            _last = time.GetTimestamp();
        }
    }

    /// <summary>Disarms the stall check.</summary>
    public void Disarm()
    {
        // Nothing here re-arms, so once disarmed, Stalled always returns false.
        lock (_gate) _armed = false;
    }

    public bool IsArmed
    {
        get { lock (_gate) return _armed; }
    }

    /// <summary>Counts a poll.</summary>
    public void Poll()
    {
        // Poll counts are kept apart from delta timing and never affect Stalled.
        lock (_gate) _polls++;
    }

    public int Polls
    {
        get { lock (_gate) return _polls; }
    }

    /// <summary>True when armed and no delta has arrived for at least the given seconds.</summary>
    public bool Stalled(double seconds)
    {
        lock (_gate)
            return _armed && time.GetElapsedTime(_last).TotalSeconds >= seconds;
    }
}
