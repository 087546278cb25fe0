/*
 * Publishes log entries as events from an EventSource named ValneLio, with one event method per
 * log category, all through the single static instance. The ILogSink path checks IsEnabled first,
 * so nothing is formatted or written while no listener has enabled the provider. It then routes
 * each entry by category and passes the level as an upper-case string.
 */
using System.Diagnostics.Tracing;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Logging;

/// <summary>Diagnostics only: events are written only while a listener has enabled the provider.</summary>
[EventSource(Name = "ValneLio")]
public sealed class ValneLioEventSource : EventSource, ILogSink
{
    /// <summary>
    /// This is the only instance, since the constructor is private.
    /// </summary>
    public static readonly ValneLioEventSource Log = new();

    private ValneLioEventSource()
    {
    }

    /// <summary>
    /// Each event ID in the attribute must equal the number passed to WriteEvent, as EventSource
    /// requires; here the IDs run 1 through 7.
    /// </summary>
    [Event(1, Level = EventLevel.Informational)]
    public void Lifecycle(string level, string message) => WriteEvent(1, level, message);

    [Event(2, Level = EventLevel.Informational)]
    public void Settings(string level, string message) => WriteEvent(2, level, message);

    [Event(3, Level = EventLevel.Informational)]
    public void Trigger(string level, string message) => WriteEvent(3, level, message);

    [Event(4, Level = EventLevel.Informational)]
    public void Capture(string level, string message) => WriteEvent(4, level, message);

    [Event(5, Level = EventLevel.Informational)]
    public void Network(string level, string message) => WriteEvent(5, level, message);

    [Event(6, Level = EventLevel.Informational)]
    public void Overlay(string level, string message) => WriteEvent(6, level, message);

    [Event(7, Level = EventLevel.Informational)]
    public void Timing(string level, string message) => WriteEvent(7, level, message);

    void ILogSink.Log(LogCategory category, LogLevel level, string message)
    {
        if (!IsEnabled())
        {
            return;
        }
        var lvl = level.ToString().ToUpperInvariant();
        var msg = message ?? "";
        // A category value with no case below writes no event, and a null message is sent as empty
        // text.
        switch (category)
        {
            case LogCategory.Lifecycle:
                Lifecycle(lvl, msg);
                break;
            case LogCategory.Settings:
                Settings(lvl, msg);
                break;
            case LogCategory.Trigger:
                Trigger(lvl, msg);
                break;
            case LogCategory.Capture:
                Capture(lvl, msg);
                break;
            case LogCategory.Network:
                Network(lvl, msg);
                break;
            case LogCategory.Overlay:
                Overlay(lvl, msg);
                break;
            case LogCategory.Timing:
                Timing(lvl, msg);
                break;
        }
    }
}
