/*
 * Wraps Win32 and DWM calls that turn a window into an overlay and that query windows, the cursor
 * and focus on its behalf. Style changes read the current long, adjust bits and write the result
 * back through SetExStyle, which follows up with a frame-changed SetWindowPos so that the system
 * applies the change. SuppressNonClientFrame subclasses the window with a static procedure that
 * answers WM_NCCALCSIZE itself, so the whole window becomes client area. The remaining helpers
 * convert native rectangles and points into RectI and PointI, yielding default or null when a call
 * fails.
 */
using System;
using System.Drawing;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.WindowsAndMessaging;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Overlay;

public static class OverlayWindowStyles
{
    public const uint WS_DLGFRAME = 0x00400000;
    public const uint WS_THICKFRAME = 0x00040000;
    public const uint WS_SYSMENU = 0x00080000;
    public const uint WS_EX_TOPMOST = 0x00000008;
    public const uint WS_EX_TRANSPARENT = 0x00000020;
    public const uint WS_EX_TOOLWINDOW = 0x00000080;
    public const uint WS_EX_APPWINDOW = 0x00040000;
    public const uint WS_EX_LAYERED = 0x00080000;
    public const uint WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// HasFrameBits reports true if any one of these three bits is set.
    /// </summary>
    public const uint FrameBits = WS_DLGFRAME | WS_THICKFRAME | WS_SYSMENU;

    /// <summary>
    /// With SWP_FRAMECHANGED set and every other change suppressed, the window recalculates its
    /// frame without moving, resizing, reordering or activating.
    /// </summary>
    private const SET_WINDOW_POS_FLAGS RestyleFlags =
        SET_WINDOW_POS_FLAGS.SWP_FRAMECHANGED | SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE |
        SET_WINDOW_POS_FLAGS.SWP_NOMOVE | SET_WINDOW_POS_FLAGS.SWP_NOOWNERZORDER |
        SET_WINDOW_POS_FLAGS.SWP_NOSIZE | SET_WINDOW_POS_FLAGS.SWP_NOZORDER;

    private const uint DwmColorNone = 0xFFFFFFFE;
    private const nuint NcCalcSubclassId = unchecked((nuint)21573);
    private const uint WmNcCalcSize = 0x0083;

    public static uint Style(nint hwnd) => (uint)PInvoke.GetWindowLong(new HWND(hwnd), WINDOW_LONG_PTR_INDEX.GWL_STYLE);
    public static uint ExStyle(nint hwnd) => (uint)PInvoke.GetWindowLong(new HWND(hwnd), WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE);

    public static bool HasFrameBits(nint hwnd) => (Style(hwnd) & FrameBits) != 0;

    /// <summary>
    /// A tool window with WS_EX_APPWINDOW cleared stays off the taskbar; focusable decides whether
    /// WS_EX_NOACTIVATE is removed or added.
    /// </summary>
    public static void ApplyOverlayExStyles(nint hwnd, bool focusable)
    {
        var ex = ExStyle(hwnd);
        ex |= WS_EX_TOOLWINDOW;
        ex = focusable ? (ex & ~WS_EX_NOACTIVATE) : (ex | WS_EX_NOACTIVATE);
        ex &= ~WS_EX_APPWINDOW;
        SetExStyle(hwnd, ex);
    }

    /// <summary>
    /// Requests square corners and sets the border color attribute; the HRESULTs of both calls are
    /// ignored.
    /// </summary>
    public static unsafe void ApplyDwmFrame(nint hwnd)
    {
        var corner = DWM_WINDOW_CORNER_PREFERENCE.DWMWCP_DONOTROUND;
        PInvoke.DwmSetWindowAttribute(new HWND(hwnd), DWMWINDOWATTRIBUTE.DWMWA_WINDOW_CORNER_PREFERENCE,
            &corner, (uint)sizeof(DWM_WINDOW_CORNER_PREFERENCE));

        var none = DwmColorNone;
        PInvoke.DwmSetWindowAttribute(new HWND(hwnd), DWMWINDOWATTRIBUTE.DWMWA_BORDER_COLOR, &none, sizeof(uint));
    }

    /// <summary>
    /// The delegate is held in a static field so it is not collected while native code still calls
    /// it through the subclass.
    /// </summary>
    private static readonly SUBCLASSPROC s_noFrameProc = NoFrameSubclassProc;

    /// <summary>
    /// The SetWindowPos call makes the system send WM_NCCALCSIZE again, so the subclass takes
    /// effect at once; only the subclass result is returned.
    /// </summary>
    public static bool SuppressNonClientFrame(nint hwnd)
    {
        bool subclassed = PInvoke.SetWindowSubclass(new HWND(hwnd), s_noFrameProc, NcCalcSubclassId, 0);
        PInvoke.SetWindowPos(new HWND(hwnd), HWND.Null, 0, 0, 0, 0, RestyleFlags);
        return subclassed;
    }

    /// <summary>
    /// Returns false without any call if the window is already topmost; otherwise it passes -1
    /// (HWND_TOPMOST) as the insert-after window and returns true regardless of the SetWindowPos
    /// outcome.
    /// </summary>
    public static bool EnsureTopmost(nint hwnd)
    {
        if ((ExStyle(hwnd) & WS_EX_TOPMOST) != 0)
        {
            return false;
        }
        PInvoke.SetWindowPos(new HWND(hwnd), new HWND((nint)(-1)), 0, 0, 0, 0,
            SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOMOVE |
            SET_WINDOW_POS_FLAGS.SWP_NOSIZE);
        return true;
    }

    /// <summary>
    /// The layered and transparent bits are set or cleared together, and nothing is written when
    /// they already match, which avoids an extra frame-change pass.
    /// </summary>
    public static void SetClickThrough(nint hwnd, bool on)
    {
        var old = ExStyle(hwnd);
        var ex = on ? (old | WS_EX_LAYERED | WS_EX_TRANSPARENT) : (old & ~(WS_EX_LAYERED | WS_EX_TRANSPARENT));
        if (ex != old)
        {
            SetExStyle(hwnd, ex);
        }
    }

    /// <summary>
    /// Only the transparent bit is checked, not the layered bit.
    /// </summary>
    public static bool IsClickThrough(nint hwnd) => (ExStyle(hwnd) & WS_EX_TRANSPARENT) != 0;

    public static nint ForegroundWindow() => (nint)PInvoke.GetForegroundWindow().Value;

    public static bool TakeForeground(nint hwnd) => PInvoke.SetForegroundWindow(new HWND(hwnd));

    /// <summary>
    /// Focus goes back only when the previous window is nonzero, differs from self, still exists,
    /// and self is still the foreground window; the checks short-circuit in that order.
    /// </summary>
    public static bool RestoreForeground(nint self, nint previous) =>
        previous != 0 && previous != self
        && PInvoke.GetForegroundWindow() == new HWND(self)
        && PInvoke.IsWindow(new HWND(previous))
        && PInvoke.SetForegroundWindow(new HWND(previous));

    public static PointI? CursorPosition() => PInvoke.GetCursorPos(out var p) ? new PointI(p.X, p.Y) : null;

    /// <summary>
    /// Climbs from the window under the point to its top-level root; returns 0 when no window is
    /// there.
    /// </summary>
    public static unsafe nint RootWindowFromPoint(int x, int y)
    {
        var hwnd = PInvoke.WindowFromPoint(new Point(x, y));
        return hwnd.IsNull ? 0 : PInvoke.GetAncestor(hwnd, GET_ANCESTOR_FLAGS.GA_ROOT).Value;
    }

    /// <summary>
    /// Converts left/top/right/bottom into x, y, width and height, for example (10,20,110,70)
    /// becomes 100x50 at (10,20); a failed call gives default.
    /// </summary>
    public static RectI WindowRect(nint hwnd) =>
        PInvoke.GetWindowRect(new HWND(hwnd), out var r) ? new RectI(r.left, r.top, r.right - r.left, r.bottom - r.top) : default;

    /// <summary>
    /// Extended frame bounds leave out the invisible resize borders that GetWindowRect includes; a
    /// failed HRESULT gives default.
    /// </summary>
    public static unsafe RectI VisibleFrame(nint hwnd)
    {
        var r = default(RECT);
        return PInvoke.DwmGetWindowAttribute(new HWND(hwnd), DWMWINDOWATTRIBUTE.DWMWA_EXTENDED_FRAME_BOUNDS,
            &r, (uint)sizeof(RECT)).Failed
            ? default
            : new RectI(r.left, r.top, r.right - r.left, r.bottom - r.top);
    }

    /// <summary>
    /// Windows caches frame styles, so the SetWindowPos with RestyleFlags is needed for the new
    /// extended style to take effect.
    /// </summary>
    private static void SetExStyle(nint hwnd, uint ex)
    {
        PInvoke.SetWindowLong(new HWND(hwnd), WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE, unchecked((int)ex));
        PInvoke.SetWindowPos(new HWND(hwnd), HWND.Null, 0, 0, 0, 0, RestyleFlags);
    }

    /// <summary>
    /// Returning 0 for WM_NCCALCSIZE with a nonzero wParam leaves the client area equal to the
    /// window rectangle, so no non-client frame is drawn; every other message goes to the next
    /// handler.
    /// </summary>
    private static LRESULT NoFrameSubclassProc(HWND hwnd, uint msg, WPARAM wParam, LPARAM lParam, nuint id, nuint data)
    {
        if (msg == WmNcCalcSize && wParam.Value != 0)
        {
            return new LRESULT(0);
        }
        return PInvoke.DefSubclassProc(hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Diagnostic text that shows both style values as eight hex digits.
    /// </summary>
    public static string Describe(nint hwnd) => $"style=0x{Style(hwnd):X8} ex=0x{ExStyle(hwnd):X8}";
}
