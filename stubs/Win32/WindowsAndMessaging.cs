// Stand-in for CsWin32's Windows.Win32.UI.WindowsAndMessaging: window classes and messages,
// window styles and positions, menus, icons, message boxes and system metrics as user32 takes them.
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.UI.WindowsAndMessaging;

public readonly struct HMENU
{
    public readonly nint Value;
    public HMENU(nint value) => Value = value;
    public static HMENU Null => default;
    public bool IsNull => Value == 0;
}

public readonly struct HICON
{
    public readonly nint Value;
    public HICON(nint value) => Value = value;
    public bool IsNull => Value == 0;
    public static explicit operator HICON(nint value) => new(value);
}

[UnmanagedFunctionPointer(CallingConvention.Winapi)]
public delegate LRESULT WNDPROC(HWND hWnd, uint msg, WPARAM wParam, LPARAM lParam);

/// <summary>
/// The window class; <see cref="lpfnWndProc"/> is a delegate, so user32 receives its function
/// pointer and the caller keeps the delegate alive for as long as the class is registered.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct WNDCLASSEXW
{
    public uint cbSize;
    public uint style;
    public WNDPROC lpfnWndProc;
    public int cbClsExtra;
    public int cbWndExtra;
    public HINSTANCE hInstance;
    public HICON hIcon;
    public nint hCursor;
    public nint hbrBackground;
    public PCWSTR lpszMenuName;
    public PCWSTR lpszClassName;
    public HICON hIconSm;
}

public struct MSG
{
    public HWND hwnd;
    public uint message;
    public WPARAM wParam;
    public LPARAM lParam;
    public uint time;
    public global::System.Drawing.Point pt;
}

[Flags]
public enum WINDOW_STYLE : uint
{
    WS_POPUP = 0x80000000,
    WS_DLGFRAME = 0x00400000,
    WS_SYSMENU = 0x00080000,
    WS_THICKFRAME = 0x00040000,
}

[Flags]
public enum WINDOW_EX_STYLE : uint
{
    WS_EX_LEFT = 0x00000000,
    WS_EX_TOPMOST = 0x00000008,
    WS_EX_TRANSPARENT = 0x00000020,
    WS_EX_TOOLWINDOW = 0x00000080,
    WS_EX_APPWINDOW = 0x00040000,
    WS_EX_LAYERED = 0x00080000,
    WS_EX_NOACTIVATE = 0x08000000,
}

public enum WINDOW_LONG_PTR_INDEX
{
    GWL_EXSTYLE = -20,
    GWL_STYLE = -16,
}

[Flags]
public enum SET_WINDOW_POS_FLAGS : uint
{
    SWP_NOSIZE = 0x0001,
    SWP_NOMOVE = 0x0002,
    SWP_NOZORDER = 0x0004,
    SWP_NOACTIVATE = 0x0010,
    SWP_FRAMECHANGED = 0x0020,
    SWP_NOOWNERZORDER = 0x0200,
}

public enum GET_ANCESTOR_FLAGS : uint
{
    GA_ROOT = 2,
}

public enum WINDOW_MESSAGE_FILTER_ACTION : uint
{
    MSGFLT_ALLOW = 1,
}

public enum SYSTEM_METRICS_INDEX
{
    SM_CXSMICON = 49,
}

public struct ICONINFO
{
    public BOOL fIcon;
    public uint xHotspot;
    public uint yHotspot;
    public global::Windows.Win32.Graphics.Gdi.HBITMAP hbmMask;
    public global::Windows.Win32.Graphics.Gdi.HBITMAP hbmColor;
}

[Flags]
public enum MESSAGEBOX_STYLE : uint
{
    MB_OK = 0x00000000,
    MB_ICONHAND = 0x00000010,
    MB_SETFOREGROUND = 0x00010000,
}

public enum WINDOW_DISPLAY_AFFINITY : uint
{
    WDA_EXCLUDEFROMCAPTURE = 0x11,
}

[Flags]
public enum MENU_ITEM_FLAGS : uint
{
    MF_STRING = 0x0000,
    MF_ENABLED = 0x0000,
    MF_GRAYED = 0x0001,
    MF_SEPARATOR = 0x0800,
}

[Flags]
public enum TRACK_POPUP_MENU_FLAGS : uint
{
    TPM_LEFTALIGN = 0x0000,
    TPM_RIGHTBUTTON = 0x0002,
    TPM_RIGHTALIGN = 0x0008,
    TPM_BOTTOMALIGN = 0x0020,
    TPM_RETURNCMD = 0x0100,
}
