namespace ValneLio.Live.Answer;

/// <summary>
/// A volatile box around the last captured <see cref="CaptureContext"/>.
/// </summary>
public sealed class CaptureContextSlot
{
    /// <summary>
    /// Volatile makes a reader on another thread see the latest context without a lock.
    /// </summary>
    private volatile CaptureContext? _value;

    /// <summary>The current context, or <see langword="null"/> when none is set.</summary>
    public CaptureContext? Current => _value;

    /// <summary>Replaces the slot's context, discarding any prior capture.</summary>
    public void Set(CaptureContext context) => _value = context;

    /// <summary>Drops the saved context.</summary>
    public void Clear() => Set(null!);

    /// <summary>
    /// Reports only whether a context is set.
    /// </summary>
    public override string ToString() => $"CaptureContextSlot {{ Set = {Current is not null} }}";
}
