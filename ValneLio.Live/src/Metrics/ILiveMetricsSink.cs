namespace ValneLio.Live.Metrics;

/// <summary>Where the session's allowed metric events go.</summary>
public interface ILiveMetricsSink
{
    void Record(LiveMetricEvent metric);
}
