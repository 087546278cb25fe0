namespace ValneLio.Core.Platform;

/// <summary>A hot key that conflicts with another registration.</summary>
public sealed class HotKeyConflictException : Exception
{
    /// <summary>
    /// The message passes through unchanged, so callers supply all the wording.
    /// </summary>
    public HotKeyConflictException(string message) : base(message)
    {
    }
}
