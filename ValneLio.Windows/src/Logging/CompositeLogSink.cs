using ValneLio.Core.Platform;

namespace ValneLio.Windows.Logging;

public sealed class CompositeLogSink : ILogSink
{
    private readonly ILogSink[] _sinks;

    /// <summary>
    /// A null array means no sinks. Sinks receive each message in the order given.
    /// </summary>
    public CompositeLogSink(params ILogSink[] sinks) => _sinks = sinks ?? Array.Empty<ILogSink>();

    public void Log(LogCategory category, LogLevel level, string message)
    {
        foreach (var sink in _sinks)
        {
            try
            {
                sink.Log(category, level, message);
            }
            catch (Exception)
            {
                // The log must never become the failure: one unavailable sink cannot stop the others or the caller.
            }
        }
    }
}
