namespace ValneLio.Live.Answer;

/// <summary>A one-way stop signal that can be set from any thread.</summary>
internal sealed class StopFlag
{
    /// <summary>
    /// Volatile so a Set on one thread is seen by readers elsewhere without a lock. Nothing clears
    /// it.
    /// </summary>
    private volatile bool _set;

    public void Set() => _set = true;

    public bool IsSet => _set;
}
