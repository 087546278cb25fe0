namespace ValneLio.Live.Answer;

/// <summary>
/// Lock-free single-winner latch: the first compare-exchange from -1 to an index latches
/// that index as the winner.
/// </summary>
internal sealed class WinnerBox
{
    /// <summary>
    /// -1 means nobody has latched, so real indices must be zero or greater. Value reports any
    /// negative as null.
    /// </summary>
    private int _value = -1;

    /// <summary>Claims this index as the winner; true if it won or had already won.</summary>
    public bool Claim(int index) => Interlocked.CompareExchange(ref _value, index, -1) is var seen && (seen == -1 || seen == index);

    /// <summary>The latched winner, or null when nobody has latched yet.</summary>
    public int? Value
    {
        // Volatile.Read lets a thread see an index latched by another thread's compare-exchange.
        get { var observed = Volatile.Read(ref _value); return observed >= 0 ? observed : null; }
    }
}
