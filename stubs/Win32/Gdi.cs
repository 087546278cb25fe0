// Stand-in for CsWin32's Windows.Win32.Graphics.Gdi: GDI and monitor handles, DIB headers and
// the enums and callback the screen capture, tray icon and monitor code pass to GDI and user32.
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Gdi;

public readonly struct HDC
{
    public readonly nint Value;
    public HDC(nint value) => Value = value;
    public static HDC Null => default;
    public bool IsNull => Value == 0;
}

public readonly struct HGDIOBJ
{
    public readonly nint Value;
    public HGDIOBJ(nint value) => Value = value;
}

public readonly struct HBITMAP
{
    public readonly nint Value;
    public HBITMAP(nint value) => Value = value;
    public bool IsNull => Value == 0;
    public static implicit operator HGDIOBJ(HBITMAP value) => new(value.Value);
}

public readonly struct HMONITOR
{
    public readonly nint Value;
    public HMONITOR(nint value) => Value = value;
    public bool IsNull => Value == 0;
}

public struct BITMAPINFOHEADER
{
    public uint biSize;
    public int biWidth;
    public int biHeight;
    public ushort biPlanes;
    public ushort biBitCount;
    public uint biCompression;
    public uint biSizeImage;
    public int biXPelsPerMeter;
    public int biYPelsPerMeter;
    public uint biClrUsed;
    public uint biClrImportant;
}

public struct RGBQUAD
{
    public byte rgbBlue;
    public byte rgbGreen;
    public byte rgbRed;
    public byte rgbReserved;
}

public struct BITMAPINFO
{
    public BITMAPINFOHEADER bmiHeader;
    public RGBQUAD bmiColors;
}

public enum DIB_USAGE : uint
{
    DIB_RGB_COLORS = 0,
}

public enum ROP_CODE : uint
{
    SRCCOPY = 0x00CC0020,
}

public enum MONITOR_FROM_FLAGS : uint
{
    MONITOR_DEFAULTTONEAREST = 2,
}

public struct MONITORINFO
{
    public uint cbSize;
    public RECT rcMonitor;
    public RECT rcWork;
    public uint dwFlags;
}

[UnmanagedFunctionPointer(CallingConvention.Winapi)]
public unsafe delegate BOOL MONITORENUMPROC(HMONITOR hMonitor, HDC hdc, RECT* lprcMonitor, LPARAM dwData);
