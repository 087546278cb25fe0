using Windows.Win32;
using Windows.Win32.Foundation;

namespace ValneLio.Windows.System;

/// <summary>
/// Per-monitor DPI helpers: the WinAPI-facing conversion and scale query.
/// </summary>
public static class Dpi
{
    /// <summary>Logical → physical px.</summary>
    public static double LogicalToPhysical(double logical, double scale) => logical * scale;

    /// <summary>
    /// Scale factor for a window (GetDpiForWindow / 96.0). A zero hwnd reports 1.
    /// </summary>
    public static double ScaleOfWindow(IntPtr hwnd)
    {
        // A zero hwnd skips the call and takes the same 1.0 path as a failed query.
        var dpi = hwnd == 0 ? 0U : PInvoke.GetDpiForWindow(new HWND(hwnd));
        // A failed query reports 0; fall back to 96 (1:1).
        return dpi == 0 ? 1.0 : dpi / 96.0;
    }

    /// <summary>
    /// Places a logical rect on physical px against a monitor's work area.
    /// </summary>
    public static Core.Platform.RectI ToPhysical(Core.Platform.RectD logical, Core.Platform.MonitorGeometry m) => new(
        m.WorkArea.X + (int)Math.Round(LogicalToPhysical(logical.X, m.Scale)),
        m.WorkArea.Y + (int)Math.Round(LogicalToPhysical(logical.Y, m.Scale)),
        (int)Math.Round(LogicalToPhysical(logical.Width, m.Scale)),
        (int)Math.Round(LogicalToPhysical(logical.Height, m.Scale)));
}
