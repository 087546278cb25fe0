using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// A recording <see cref="ILaunchAtLogin"/>: keeps the last answer and the
/// order of calls so a confirmed-write test can assert exact values
/// (TS-018).
/// </summary>
public sealed class FakeLaunchAtLogin : ILaunchAtLogin
{
    /// <summary>Whether the app was asked to start at login.</summary>
    public bool IsEnabled { get; private set; }

    /// <summary>Every value applied, in order; never includes failed writes.</summary>
    public List<bool> Calls { get; } = [];

    /// <summary>When set, <see cref="SetEnabled"/> throws it instead.</summary>
    public Exception? ToThrow { get; set; }

    public void SetEnabled(bool enabled)
    {
        // Throws before any state changes: IsEnabled keeps its previous value and Calls omits the
        // failed write.
        if (ToThrow is { } e)
            throw e;

        IsEnabled = enabled;
        // Repeating the same value logs it again, so Calls shows every applied write.
        Calls.Add(enabled);
    }
}
