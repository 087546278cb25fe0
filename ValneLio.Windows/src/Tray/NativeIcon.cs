using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.WindowsAndMessaging;

namespace ValneLio.Windows.Tray;

public static class NativeIcon
{
    /// <summary>
    /// Builds a caller-owned <c>HICON</c> from straight-alpha BGRA pixels: a
    /// 32-bit color DIB carries the pixels and a 1-bit mask completes the
    /// icon, so the bitmap's alpha decides transparency (FR-067, FR-110).
    /// <paramref name="bgra"/> must be <c>size * size * 4</c> top-down bytes.
    /// </summary>
    public static unsafe nint FromBgra(ReadOnlySpan<byte> bgra, int size)
    {
        if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
        // Bytes past size * size * 4 are ignored. For example, size 16 needs at least 1024 bytes.
        if (bgra.Length < size * size * 4)
            throw new ArgumentException("Buffer is smaller than size x size BGRA.",
                nameof(bgra));

        var info = new BITMAPINFO();
        info.bmiHeader.biSize = (uint)sizeof(BITMAPINFOHEADER);
        info.bmiHeader.biWidth = size;
        info.bmiHeader.biHeight = -size; // negative height: top-down rows, like the buffer
        info.bmiHeader.biPlanes = 1;
        info.bmiHeader.biBitCount = 32;
        info.bmiHeader.biCompression = PInvoke.BI_RGB;

        void* bits;
        var color = PInvoke.CreateDIBSection(
            default, &info, DIB_USAGE.DIB_RGB_COLORS, &bits, default, 0);
        // Both the handle and the bits pointer must be valid before copying.
        if (color.IsNull || (nuint)(nint)bits == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // Copies only the icon's own bytes, so a longer buffer is allowed.
            bgra[..(size * size * 4)].CopyTo(new Span<byte>(bits, size * size * 4));
            // 1-bit AND mask; with a 32-bit color bitmap the alpha channel
            // decides transparency.
            var mask = PInvoke.CreateBitmap(size, size, 1, 1, null);
            if (mask.IsNull) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var iconInfo = new ICONINFO
                {
                    fIcon = true,
                    hbmColor = color,
                    hbmMask = mask,
                };
                var hicon = PInvoke.CreateIconIndirect(&iconInfo);
                if (hicon.IsNull) throw new Win32Exception(Marshal.GetLastWin32Error());
                return (nint)hicon.Value;
            }
            finally
            {
                // Deleted on both success and failure; the returned icon does not depend on it.
                PInvoke.DeleteObject(mask);
            }
        }
        finally
        {
            // CreateIconIndirect copies both bitmaps.
            PInvoke.DeleteObject(color);
        }
    }

    /// <summary>The small-icon edge for the window's DPI (FR-211), falling
    /// back to the system metric when the window's DPI is unavailable.</summary>
    public static int SmallIconSize(nint window)
    {
        // A zero handle skips the DPI query; a DPI of 0 means unavailable.
        var dpi = window == 0 ? 0 : PInvoke.GetDpiForWindow((HWND)window);
        // The per-DPI metric scales the small-icon edge with the window's DPI.
        return dpi != 0
            ? PInvoke.GetSystemMetricsForDpi(SYSTEM_METRICS_INDEX.SM_CXSMICON, dpi)
            : PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_CXSMICON);
    }

    /// <summary>Releases a caller-owned icon handle from <see cref="FromBgra"/>.</summary>
    public static void Destroy(nint icon)
    {
        // Zero is a no-op, so an unset handle can be passed.
        if (icon != 0) PInvoke.DestroyIcon((HICON)icon);
    }
}
