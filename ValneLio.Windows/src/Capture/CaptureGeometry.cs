/*
 * Maps a monitor id to its current geometry and works out the pixel rectangle that trims a
 * captured frame to the monitor's work area. Resolve searches the locator's current list.
 * WorkAreaCrop clips the work area to the bounds, returns null when the crop would remove nothing
 * or more than 15% of the area, and scales the rest into the frame's pixel size.
 */
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Capture;

internal static class CaptureGeometry
{
    internal const double MaximumChromeCropFraction = 0.15d;

    internal static MonitorGeometry Resolve(IMonitorLocator monitors, MonitorId id)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        foreach (var candidate in monitors.All())
        {
            if (candidate.Id == id) return candidate;
        }
        throw new InvalidOperationException("The requested monitor is no longer attached.");
    }

    internal static RectI? WorkAreaCrop(MonitorGeometry monitor, int pixelWidth, int pixelHeight)
    {
        var bounds = monitor.Bounds;
        var work = monitor.WorkArea;
        if (bounds.Width <= 0 || bounds.Height <= 0 || pixelWidth <= 0 || pixelHeight <= 0) return null;
        if (work.Width <= 0 || work.Height <= 0 || work == bounds) return null;

        // Offsets are relative to the monitor origin; long keeps X + Width from overflowing int.
        var left = Math.Max((long)work.X, bounds.X) - bounds.X;
        var top = Math.Max((long)work.Y, bounds.Y) - bounds.Y;
        var right = Math.Min((long)work.X + work.Width, (long)bounds.X + bounds.Width) - bounds.X;
        var bottom = Math.Min((long)work.Y + work.Height, (long)bounds.Y + bounds.Height) - bounds.Y;
        if (right <= left || bottom <= top) return null;

        var visibleFraction = ((double)(right - left) * (bottom - top)) /
                              ((double)bounds.Width * bounds.Height);
        // Bounds 1920x1080 with a 1920x1040 work area gives 0.963, so the crop is kept; a 1920x900
        // work area gives 0.833 and returns null.
        if (visibleFraction < 1d - MaximumChromeCropFraction) return null;

        var wholeMonitor = left == 0 && top == 0 && right == bounds.Width && bottom == bounds.Height;
        if (wholeMonitor) return null;

        // A 3840x2160 frame on 1920x1080 bounds scales by 2, so a work-area bottom of 1040 becomes
        // pixel row 2080.
        var xScale = (double)pixelWidth / bounds.Width;
        var yScale = (double)pixelHeight / bounds.Height;
        var px = Math.Clamp((int)Math.Round(left * xScale), 0, pixelWidth);
        var py = Math.Clamp((int)Math.Round(top * yScale), 0, pixelHeight);
        var px1 = Math.Clamp((int)Math.Round(right * xScale), 0, pixelWidth);
        var py1 = Math.Clamp((int)Math.Round(bottom * yScale), 0, pixelHeight);
        if (px1 <= px || py1 <= py) return null;
        return new RectI(px, py, px1 - px, py1 - py);
    }
}
