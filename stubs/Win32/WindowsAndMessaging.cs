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
    public static explicit operator HMENU(nint value) => new(value);
    public static implicit operator nint(HMENU value) => value.Value;
}

public readonly struct HICON
{
    public readonly nint Value;
    public HICON(nint value) => Value = value;
    public static HICON Null => default;
    public bool IsNull => Value == 0;
    public static explicit operator HICON(nint value) => new(value);
    public static implicit operator nint(HICON value) => value.Value;
}

public readonly struct HCURSOR
{
    public readonly nint Value;
    public HCURSOR(nint value) => Value = value;
    public static HCURSOR Null => default;
    public bool IsNull => Value == 0;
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
    public WNDCLASS_STYLES style;
    public WNDPROC lpfnWndProc;
    public int cbClsExtra;
    public int cbWndExtra;
    public HINSTANCE hInstance;
    public HICON hIcon;
    public HCURSOR hCursor;
    public nint hbrBackground;
    public PCWSTR lpszMenuName;
    public PCWSTR lpszClassName;
    public HICON hIconSm;
}

[Flags]
public enum WNDCLASS_STYLES : uint
{
    CS_VREDRAW = 0x1,
    CS_HREDRAW = 0x2,
    CS_DBLCLKS = 0x8,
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
    WS_OVERLAPPED = 0x00000000,
    WS_POPUP = 0x80000000,
    WS_CHILD = 0x40000000,
    WS_VISIBLE = 0x10000000,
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
    GWLP_HINSTANCE = -6,
    GWLP_ID = -12,
    GWL_STYLE = -16,
    GWLP_USERDATA = -21,
    GWLP_WNDPROC = -4,
}

[Flags]
public enum SET_WINDOW_POS_FLAGS : uint
{
    SWP_NOSIZE = 0x0001,
    SWP_NOMOVE = 0x0002,
    SWP_NOZORDER = 0x0004,
    SWP_NOREDRAW = 0x0008,
    SWP_NOACTIVATE = 0x0010,
    SWP_FRAMECHANGED = 0x0020,
    SWP_SHOWWINDOW = 0x0040,
    SWP_HIDEWINDOW = 0x0080,
    SWP_NOOWNERZORDER = 0x0200,
    SWP_NOSENDCHANGING = 0x0400,
    SWP_ASYNCWINDOWPOS = 0x4000,
}

public enum GET_ANCESTOR_FLAGS : uint
{
    GA_PARENT = 1,
    GA_ROOT = 2,
    GA_ROOTOWNER = 3,
}

public enum WINDOW_MESSAGE_FILTER_ACTION : uint
{
    MSGFLT_RESET = 0,
    MSGFLT_ALLOW = 1,
    MSGFLT_DISALLOW = 2,
}

public struct CHANGEFILTERSTRUCT
{
    public uint cbSize;
    public uint ExtStatus;
}

public enum SYSTEM_METRICS_INDEX
{
    SM_CXSCREEN = 0,
    SM_CYSCREEN = 1,
    SM_CXICON = 11,
    SM_CYICON = 12,
    SM_CXSMICON = 49,
    SM_CYSMICON = 50,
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
    MB_OKCANCEL = 0x00000001,
    MB_YESNO = 0x00000004,
    MB_ICONHAND = 0x00000010,
    MB_ICONERROR = 0x00000010,
    MB_ICONQUESTION = 0x00000020,
    MB_ICONWARNING = 0x00000030,
    MB_ICONINFORMATION = 0x00000040,
    MB_TOPMOST = 0x00040000,
    MB_SETFOREGROUND = 0x00010000,
}

public enum MESSAGEBOX_RESULT
{
    IDOK = 1,
    IDCANCEL = 2,
    IDABORT = 3,
    IDRETRY = 4,
    IDIGNORE = 5,
    IDYES = 6,
    IDNO = 7,
}

public enum WINDOW_DISPLAY_AFFINITY : uint
{
    WDA_NONE = 0x00,
    WDA_MONITOR = 0x01,
    WDA_EXCLUDEFROMCAPTURE = 0x11,
}

[Flags]
public enum MENU_ITEM_FLAGS : uint
{
    MF_STRING = 0x0000,
    MF_ENABLED = 0x0000,
    MF_GRAYED = 0x0001,
    MF_DISABLED = 0x0002,
    MF_CHECKED = 0x0008,
    MF_POPUP = 0x0010,
    MF_SEPARATOR = 0x0800,
}

[Flags]
public enum TRACK_POPUP_MENU_FLAGS : uint
{
    TPM_LEFTALIGN = 0x0000,
    TPM_RIGHTBUTTON = 0x0002,
    TPM_CENTERALIGN = 0x0004,
    TPM_RIGHTALIGN = 0x0008,
    TPM_BOTTOMALIGN = 0x0020,
    TPM_NONOTIFY = 0x0080,
    TPM_RETURNCMD = 0x0100,
}
