using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace ValneLio.Windows.System;

/// <summary>
/// `SetWindowDisplayAffinity` policy for own windows: excludes a window from screen capture
/// (Windows 10 2004+).
/// </summary>
public static class DisplayAffinity
{
    /// <summary>
    /// Throws Win32Exception when the call fails, including on systems older than the minimum.
    /// </summary>
    public static void ExcludeFromCapture(IntPtr hwnd)
    {
        // WDA_EXCLUDEFROMCAPTURE = 0x11, Win10 2004 minimum: captures render black/transparent.
        if (!PInvoke.SetWindowDisplayAffinity(new HWND(hwnd), WINDOW_DISPLAY_AFFINITY.WDA_EXCLUDEFROMCAPTURE))
        {
            throw new global::System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    /// <summary>Readback for tests and composition assertions.</summary>
    public static unsafe bool IsExcluded(IntPtr hwnd)
    {
        uint affinity;
        // False when the query fails or when any other affinity is set.
        return PInvoke.GetWindowDisplayAffinity(new HWND(hwnd), &affinity)
            && affinity == (uint)WINDOW_DISPLAY_AFFINITY.WDA_EXCLUDEFROMCAPTURE;
    }
}
