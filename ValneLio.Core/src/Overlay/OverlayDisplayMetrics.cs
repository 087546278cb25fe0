using ValneLio.Core.Platform;

namespace ValneLio.Core.Overlay;

/// <summary>A monitor's physical size and its width in points.</summary>
public readonly record struct OverlayDisplayMetrics(double PhysicalWidthMm, double PhysicalHeightMm, double PointWidth)
{
    /// <summary>The metrics of a monitor, or <c>null</c> when its physical size is unknown.</summary>
    public static OverlayDisplayMetrics? Of(MonitorGeometry? monitor)
    {
        if (monitor?.PhysicalSizeMm is not { } size) return null;

        // A zero or negative scale is treated as 1, so the width is never divided by it.
        var scale = monitor.Scale > 0 ? monitor.Scale : 1;
        // For example, a bounds width of 2880 at scale 2 gives 1440 points.
        return new OverlayDisplayMetrics(size.Width, size.Height, monitor.Bounds.Width / scale);
    }
}
