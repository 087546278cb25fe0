using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// A settable clock for tests (TS-006, TS-006L).
/// </summary>
public sealed class FakeClock : IClock
{
    private readonly object _gate = new();
    /// <summary>
    /// A fixed start instant keeps every derived expiry identical from run to run.
    /// </summary>
    private DateTimeOffset _now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public DateTimeOffset UtcNow
    {
        get { lock (_gate) return _now; }
        set { lock (_gate) _now = value; }
    }

    public void Advance(TimeSpan by)
    {
        lock (_gate) _now += by;
    }
}

/// <summary>
/// A scriptable clipboard (TS-006L): records the last write and its
/// sequence, and honors the sequence-guarded clear exactly like the real
/// Win32 implementation — the sequence moves on any other write.
/// </summary>
public sealed class FakeClipboard : IClipboard
{
    /// <summary>Current text, or null when empty.</summary>
    public string? Text { get; private set; }

    /// <summary>The monotonically increasing write sequence.</summary>
    public long CurrentSequence { get; private set; }

    /// <summary>When set, writes and clears throw it (for failure-surfacing tests).</summary>
    public Exception? ToThrow { get; set; }

    public long WriteText(string text)
    {
        // Throws before touching Text, so a failed write leaves both the text and the sequence
        // unchanged.
        if (ToThrow is { } e) throw e;
        Text = text;
        // Pre-increment: the first write returns 1, so a sequence returned by a write never equals
        // the starting 0.
        return ++CurrentSequence;
    }

    public bool ClearIfUnchanged(long sequence)
    {
        if (ToThrow is { } e) throw e;
        if (sequence != CurrentSequence)
            return false; // someone else copied something since — leave it alone
        Text = null;
        // Clearing also advances the sequence, so a second clear with the same value returns
        // false.
        CurrentSequence++;
        return true;
    }
}
