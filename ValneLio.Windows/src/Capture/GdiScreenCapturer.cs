/*
 * Captures one monitor with GDI, synchronously, returning an already completed task. The monitor
 * id is resolved to its current geometry and optionally narrowed to the work-area crop. BitBlt
 * then copies that screen rectangle into a top-down 32-bit DIB section. The DIB pixels go to
 * PixelBuffer.FromBgra, and the result is wrapped in a CapturedImage with the monitor's scale.
 * Each GDI handle taken in Blit is released in its own finally, in reverse order, whether or not a
 * later step throws.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Capture;

/// <summary>Per-monitor GDI screen capture into a top-down 32-bit BGRA frozen image.</summary>
public sealed class GdiScreenCapturer : IScreenCapturer
{
    private readonly IMonitorLocator _monitors;

    public GdiScreenCapturer(IMonitorLocator monitors)
    {
        _monitors = monitors ?? throw new ArgumentNullException(nameof(monitors));
    }

    public void WarmUp()
    {
        // BitBlt has no comparable startup cost.
    }

    public Task<ICapturedImage> CaptureAsync(
        MonitorId monitor, bool cropToWorkArea, CancellationToken ct)
    {
        var geometry = CaptureGeometry.Resolve(_monitors, monitor);
        return CaptureAsync(geometry, cropToWorkArea, ct);
    }

    internal Task<ICapturedImage> CaptureAsync(
        MonitorGeometry geometry, bool cropToWorkArea, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var bounds = geometry.Bounds;
        var source = bounds;
        // The bounds size is passed as the pixel size, so the crop stays at 1:1 and only needs the
        // bounds origin added: bounds at (1920,0) with crop (0,0,1920,1040) give source
        // (1920,0,1920,1040).
        if (cropToWorkArea && CaptureGeometry.WorkAreaCrop(geometry, bounds.Width, bounds.Height) is { } crop)
        {
            source = new RectI(bounds.X + crop.X, bounds.Y + crop.Y, crop.Width, crop.Height);
        }
        if (source.Width <= 0 || source.Height <= 0)
            throw new InvalidOperationException("The monitor reports an empty area.");

        // Cancellation is checked only before the blit; once copying starts it runs to completion.
        return Task.FromResult<ICapturedImage>(new CapturedImage(Blit(source), geometry.Scale));
    }

    private static unsafe global::Windows.Graphics.Imaging.SoftwareBitmap Blit(RectI source)
    {
        var desktop = PInvoke.GetDC(HWND.Null);
        if (desktop.IsNull) throw new Win32Exception("Could not get the screen device context.");
        try
        {
            var memory = PInvoke.CreateCompatibleDC(desktop);
            if (memory.IsNull) throw new Win32Exception("Could not create a memory device context.");
            try
            {
                var info = new BITMAPINFO();
                info.bmiHeader.biSize = (uint)sizeof(BITMAPINFOHEADER);
                info.bmiHeader.biWidth = source.Width;
                // A negative height selects top-down row order, so row 0 is the top of the screen;
                // compression 0 is uncompressed BI_RGB.
                info.bmiHeader.biHeight = -source.Height;
                info.bmiHeader.biPlanes = 1;
                info.bmiHeader.biBitCount = 32;
                info.bmiHeader.biCompression = 0;

                void* bits;
                var bitmap = PInvoke.CreateDIBSection(
                    memory, &info, DIB_USAGE.DIB_RGB_COLORS, &bits, HANDLE.Null, 0);
                if (bitmap.IsNull || bits == null)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    var previous = PInvoke.SelectObject(memory, new HGDIOBJ(bitmap.Value));
                    try
                    {
                        if (!PInvoke.BitBlt(
                            memory, 0, 0, source.Width, source.Height,
                            desktop, source.X, source.Y, ROP_CODE.SRCCOPY))
                        {
                            throw new COMException(
                                "BitBlt from the screen failed.", Marshal.GetHRForLastWin32Error());
                        }
                    }
                    finally
                    {
                        // The previous object is selected back before DeleteObject, because GDI
                        // does not delete a bitmap still selected into a DC.
                        PInvoke.SelectObject(memory, previous);
                    }
                    // The stride is width times 4 with no padding, since 32-bit DIB rows are
                    // already 4-byte aligned; this runs before the finally deletes the section.
                    return PixelBuffer.FromBgra((byte*)bits, source.Width * 4, source.Width, source.Height);
                }
                finally
                {
                    PInvoke.DeleteObject(new HGDIOBJ(bitmap.Value));
                }
            }
            finally
            {
                PInvoke.DeleteDC(memory);
            }
        }
        finally
        {
            PInvoke.ReleaseDC(HWND.Null, desktop);
        }
    }
}
