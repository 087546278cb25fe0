using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// Hand-rolled <see cref="IAppRelauncher"/>: counts relaunch requests rather than killing the test
/// process.
/// </summary>
public sealed class FakeAppRelauncher : IAppRelauncher
{
    public int RelaunchCount { get; private set; }

    /// <summary>When non-null, <see cref="Relaunch"/> throws it after counting.</summary>
    public Exception? ToThrow { get; set; }

    public void Relaunch()
    {
        // Counted before the throw, so a failing relaunch still shows in RelaunchCount.
        RelaunchCount++;
        if (ToThrow is not null) throw ToThrow;
    }
}
