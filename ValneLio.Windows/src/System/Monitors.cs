using ValneLio.Core.Platform;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.HiDpi;

namespace ValneLio.Windows.System;

/// <summary>
/// Win32 monitor enumeration. Bounds and work area come from GetMonitorInfo, per-monitor
/// scale from the effective DPI (96 DPI = 1.0), and the physical panel size from the
/// monitor's own EDID (see <see cref="MonitorPhysicalSizes"/>), or <c>null</c> (geometry
/// unknown) when the monitor cannot be mapped to its device.
/// </summary>
public sealed class Monitors : IMonitorLocator
{
    /// <summary>
    /// The monitor nearest the mouse cursor, or <c>null</c> when the cursor position or
    /// its monitor cannot be read.
    /// </summary>
    public MonitorGeometry? MonitorUnderPointer()
    {
        // Without a cursor position there is no point to resolve.
        if (!PInvoke.GetCursorPos(out var cursor))
        {
            return null;
        }

        // DEFAULTTONEAREST maps a point in a gap between monitors to the closest monitor.
        HMONITOR monitor = PInvoke.MonitorFromPoint(cursor, MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST);
        // The device map is built fresh on every call, so a newly attached panel is picked up.
        return monitor.IsNull ? null : Describe(monitor, MonitorPhysicalSizes.DevicePathsByGdiName());
    }

    public MonitorGeometry Primary()
    {
        IReadOnlyList<MonitorGeometry> all = All();
        return PickPrimary(all);
    }

    /// <summary>
    /// Pure rule, kept apart from the Win32 calls so it is unit-testable: the flagged
    /// monitor, else the first of the enumeration, else fail LOUDLY -- never a fabricated
    /// default geometry when no real display exists.
    /// </summary>
    internal static MonitorGeometry PickPrimary(IReadOnlyList<MonitorGeometry> all)
    {
        if (all.Count == 0)
        {
            throw new InvalidOperationException("No display monitor is attached.");
        }

        // Example: with three monitors and none flagged, the first one enumerated is returned.
        return all.FirstOrDefault(static m => m.IsPrimary) ?? all[0];
    }

    public unsafe IReadOnlyList<MonitorGeometry> All()
    {
        var handles = new List<HMONITOR>();
        // The callback only collects handles. All describing happens after enumeration ends.
        PInvoke.EnumDisplayMonitors(HDC.Null, (RECT?)null, (h, _, _, _) =>
        {
            handles.Add(h);
            return true;
        }, default);

        var monitors = new List<MonitorGeometry>(handles.Count);
        // Queried once and shared by every handle in this enumeration.
        Dictionary<string, string> devices = MonitorPhysicalSizes.DevicePathsByGdiName();
        foreach (HMONITOR handle in handles)
        {
            MonitorGeometry? monitor = Describe(handle, devices);
            // A handle whose monitor vanished after enumeration is dropped instead of failing the
            // whole list.
            if (monitor is not null)
            {
                monitors.Add(monitor);
            }
        }

        return monitors;
    }

    /// <summary>
    /// Builds one monitor entry from its Win32 monitor info; <c>null</c> when the handle
    /// no longer describes a monitor.
    /// </summary>
    private static unsafe MonitorGeometry? Describe(HMONITOR monitor, IReadOnlyDictionary<string, string> devices)
    {
        var info = new MONITORINFO { cbSize = (uint)sizeof(MONITORINFO) };
        if (!PInvoke.GetMonitorInfo(monitor, ref info))
        {
            return null;
        }

        double scale = 1.0;
        // Only the horizontal DPI is used. For example, 144 DPI gives 1.5, while a failed call or
        // zero DPI leaves 1.0.
        if (PInvoke.GetDpiForMonitor(monitor, MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI, out uint dpiX, out _).Succeeded && dpiX > 0)
        {
            scale = dpiX / 96.0;
        }

        RectI bounds = ToRect(info.rcMonitor);
        string? gdiName = MonitorPhysicalSizes.GdiName((nint)monitor.Value);
        // The physical size needs both the GDI name and a matching device path; without either,
        // geometry is unknown.
        SizeMm? physicalSize = gdiName is not null && devices.TryGetValue(gdiName, out string? devicePath)
            ? MonitorPhysicalSizes.ForDevicePath(devicePath, bounds.Width, bounds.Height)
            : null;

        // MONITORINFOF_PRIMARY
        bool isPrimary = (info.dwFlags & 1u) != 0;

        return new MonitorGeometry(
            new MonitorId((long)(nint)monitor.Value),
            bounds,
            ToRect(info.rcWork),
            scale,
            isPrimary,
            physicalSize);
    }

    /// <summary>
    /// Right and bottom are exclusive, so width is right minus left. A monitor spanning -1920 to 0
    /// is 1920 wide.
    /// </summary>
    private static RectI ToRect(RECT r) => new(r.left, r.top, r.right - r.left, r.bottom - r.top);
}
