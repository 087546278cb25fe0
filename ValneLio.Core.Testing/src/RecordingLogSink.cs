using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>A <see cref="ILogSink"/> that records entries for tests to assert on.</summary>
public sealed class RecordingLogSink : ILogSink
{
    /// <summary>
    /// Entries in the order logged; every level is kept.
    /// </summary>
    public List<(LogCategory Category, LogLevel Level, string Message)> Entries { get; } = [];

    public void Log(LogCategory category, LogLevel level, string message)
        => Entries.Add((category, level, message));
}
