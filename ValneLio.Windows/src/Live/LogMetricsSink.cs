/*
 * Forwards each live metric event to the app log as an Information entry in the Live category,
 * with its JSON text appended.
 */
using ValneLio.Core.Platform;
using ValneLio.Live.Metrics;

namespace ValneLio.Windows.Live;

/// <summary>Sends live observations to the app log.</summary>
public sealed class LogMetricsSink : ILiveMetricsSink
{
    private readonly ILogSink _log;

    public LogMetricsSink(ILogSink log) => _log = log;

    public void Record(LiveMetricEvent metric)
        => _log.Log(LogCategory.Live, LogLevel.Information, "Live metric; " + metric.JsonString);
}
