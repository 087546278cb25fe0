using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// A scriptable <see cref="IMonitorLocator"/>: a configurable monitor set
/// so tests can simulate multi-monitor layouts (via
/// <see cref="ScreenGeometryResolver"/>) without real hardware.
/// </summary>
public sealed class FakeMonitorLocator : IMonitorLocator
{
    /// <summary>A single 1920x1080 primary monitor at the origin.</summary>
    public static MonitorGeometry DefaultPrimary { get; } = new(
        Id: new MonitorId(1),
        Bounds: new RectI(0, 0, 1920, 1080),
        WorkArea: new RectI(0, 0, 1920, 1040),
        Scale: 1.0,
        IsPrimary: true,
        PhysicalSizeMm: null);

    public List<MonitorGeometry> Monitors { get; } = [DefaultPrimary];

    /// <summary>The monitor the pointer is "over".</summary>
    public MonitorGeometry UnderPointer { get; set; } = DefaultPrimary;

    /// <summary>
    /// Returns UnderPointer as set, without checking that it belongs to Monitors.
    /// </summary>
    public MonitorGeometry MonitorUnderPointer() => UnderPointer;

    /// <summary>
    /// First throws InvalidOperationException when no monitor in the list is primary.
    /// </summary>
    public MonitorGeometry Primary() => Monitors.First(m => m.IsPrimary);

    /// <summary>
    /// Returns the live list, so later edits to Monitors are visible to callers.
    /// </summary>
    public IReadOnlyList<MonitorGeometry> All() => Monitors;
}
