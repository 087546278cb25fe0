// Stand-in for CsWin32's generated Windows.Win32.PInvoke class: the user32, gdi32, kernel32,
// comctl32, dwmapi, wtsapi32, advapi32, shcore and dxgi functions and constants ValneLio.Windows calls, as
// DllImport declarations with the friendly overloads callers use (string for PCWSTR, a SafeHandle
// snapshot, a generic CreateDXGIFactory1). They only run on Windows.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.Security.Credentials;
using Windows.Win32.System.Diagnostics.ToolHelp;
using Windows.Win32.System.Memory;
using Windows.Win32.System.Power;
using Windows.Win32.UI.HiDpi;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.WindowsAndMessaging;
using Point = global::System.Drawing.Point;

namespace Windows.Win32;

public static unsafe partial class PInvoke
{
    public const uint BI_RGB = 0;
    public const uint WM_DESTROY = 0x0002;
    public const uint WM_QUIT = 0x0012;
    public const uint WM_HOTKEY = 0x0312;

    private const string User32 = "user32.dll";
    private const string Gdi32 = "gdi32.dll";
    private const string Kernel32 = "kernel32.dll";

    // Windows and messages
    [DllImport(User32, EntryPoint = "GetWindowLongW", ExactSpelling = true, SetLastError = true)]
    public static extern int GetWindowLong(HWND hWnd, WINDOW_LONG_PTR_INDEX nIndex);

    [DllImport(User32, EntryPoint = "SetWindowLongW", ExactSpelling = true, SetLastError = true)]
    public static extern int SetWindowLong(HWND hWnd, WINDOW_LONG_PTR_INDEX nIndex, int dwNewLong);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL SetWindowPos(HWND hWnd, HWND hWndInsertAfter, int X, int Y, int cx, int cy, SET_WINDOW_POS_FLAGS uFlags);

    [DllImport(User32, ExactSpelling = true)]
    public static extern HWND GetForegroundWindow();

    [DllImport(User32, ExactSpelling = true)]
    public static extern BOOL SetForegroundWindow(HWND hWnd);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL AllowSetForegroundWindow(uint dwProcessId);

    [DllImport(User32, ExactSpelling = true)]
    public static extern BOOL IsWindow(HWND hWnd);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetCursorPos(out Point lpPoint);

    [DllImport(User32, ExactSpelling = true)]
    public static extern HWND WindowFromPoint(Point Point);

    [DllImport(User32, ExactSpelling = true)]
    public static extern HWND GetAncestor(HWND hwnd, GET_ANCESTOR_FLAGS gaFlags);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetWindowRect(HWND hWnd, out RECT lpRect);

    [DllImport(User32, EntryPoint = "PostMessageW", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL PostMessage(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam);

    [DllImport(User32, EntryPoint = "PostThreadMessageW", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL PostThreadMessage(uint idThread, uint Msg, WPARAM wParam, LPARAM lParam);

    [DllImport(User32, EntryPoint = "RegisterClassExW", ExactSpelling = true, SetLastError = true)]
    public static extern ushort RegisterClassEx(in WNDCLASSEXW param0);

    [DllImport(User32, EntryPoint = "UnregisterClassW", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL UnregisterClass(PCWSTR lpClassName, HINSTANCE hInstance);

    [DllImport(User32, EntryPoint = "CreateWindowExW", ExactSpelling = true, SetLastError = true)]
    public static extern HWND CreateWindowEx(WINDOW_EX_STYLE dwExStyle, PCWSTR lpClassName, PCWSTR lpWindowName, WINDOW_STYLE dwStyle,
        int X, int Y, int nWidth, int nHeight, HWND hWndParent, HMENU hMenu, HINSTANCE hInstance, void* lpParam);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL DestroyWindow(HWND hWnd);

    [DllImport(User32, EntryPoint = "DefWindowProcW", ExactSpelling = true)]
    public static extern LRESULT DefWindowProc(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam);

    [DllImport(User32, EntryPoint = "RegisterWindowMessageW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint RegisterWindowMessage(string lpString);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL ChangeWindowMessageFilterEx(HWND hwnd, uint message, WINDOW_MESSAGE_FILTER_ACTION action, nint pChangeFilterStruct = 0);

    [DllImport(User32, EntryPoint = "GetMessageW", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetMessage(out MSG lpMsg, HWND hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport(User32, EntryPoint = "DispatchMessageW", ExactSpelling = true)]
    public static extern LRESULT DispatchMessage(in MSG lpMsg);

    [DllImport(User32, ExactSpelling = true)]
    public static extern void PostQuitMessage(int nExitCode);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL RegisterHotKey(HWND hWnd, int id, HOT_KEY_MODIFIERS fsModifiers, uint vk);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL UnregisterHotKey(HWND hWnd, int id);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL SetWindowDisplayAffinity(HWND hWnd, WINDOW_DISPLAY_AFFINITY dwAffinity);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetWindowDisplayAffinity(HWND hWnd, uint* pdwAffinity);

    [DllImport(User32, EntryPoint = "MessageBoxW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern int MessageBox(HWND hWnd, string lpText, string lpCaption, MESSAGEBOX_STYLE uType);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL MessageBeep(MESSAGEBOX_STYLE uType);

    // Popup menus
    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern HMENU CreatePopupMenu();

    [DllImport(User32, EntryPoint = "AppendMenuW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern BOOL AppendMenu(HMENU hMenu, MENU_ITEM_FLAGS uFlags, nuint uIDNewItem, string? lpNewItem);

    /// <summary>With TPM_RETURNCMD the result's Value is the chosen item id, 0 when dismissed.</summary>
    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL TrackPopupMenu(HMENU hMenu, TRACK_POPUP_MENU_FLAGS uFlags, int x, int y, int nReserved, HWND hWnd, RECT* prcRect);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL DestroyMenu(HMENU hMenu);

    // DPI, metrics and icons
    [DllImport(User32, ExactSpelling = true)]
    public static extern uint GetDpiForWindow(HWND hwnd);

    [DllImport(User32, ExactSpelling = true)]
    public static extern int GetSystemMetrics(SYSTEM_METRICS_INDEX nIndex);

    [DllImport(User32, ExactSpelling = true)]
    public static extern int GetSystemMetricsForDpi(SYSTEM_METRICS_INDEX nIndex, uint dpi);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern HICON CreateIconIndirect(ICONINFO* piconinfo);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL DestroyIcon(HICON hIcon);

    // Monitors
    [DllImport(User32, ExactSpelling = true)]
    public static extern HMONITOR MonitorFromPoint(Point pt, MONITOR_FROM_FLAGS dwFlags);

    [DllImport(User32, EntryPoint = "GetMonitorInfoW", ExactSpelling = true)]
    public static extern BOOL GetMonitorInfo(HMONITOR hMonitor, ref MONITORINFO lpmi);

    [DllImport(User32, ExactSpelling = true)]
    public static extern BOOL EnumDisplayMonitors(HDC hdc, RECT* lprcClip, MONITORENUMPROC lpfnEnum, LPARAM dwData);

    public static BOOL EnumDisplayMonitors(HDC hdc, RECT? lprcClip, MONITORENUMPROC lpfnEnum, LPARAM dwData)
    {
        var clip = lprcClip.GetValueOrDefault();
        return EnumDisplayMonitors(hdc, lprcClip.HasValue ? &clip : null, lpfnEnum, dwData);
    }

    [DllImport("shcore.dll", ExactSpelling = true)]
    public static extern HRESULT GetDpiForMonitor(HMONITOR hmonitor, MONITOR_DPI_TYPE dpiType, out uint dpiX, out uint dpiY);

    // GDI
    [DllImport(User32, ExactSpelling = true)]
    public static extern HDC GetDC(HWND hWnd);

    [DllImport(User32, ExactSpelling = true)]
    public static extern int ReleaseDC(HWND hWnd, HDC hDC);

    [DllImport(Gdi32, ExactSpelling = true, SetLastError = true)]
    public static extern HDC CreateCompatibleDC(HDC hdc);

    [DllImport(Gdi32, ExactSpelling = true)]
    public static extern BOOL DeleteDC(HDC hdc);

    [DllImport(Gdi32, ExactSpelling = true, SetLastError = true)]
    public static extern HBITMAP CreateDIBSection(HDC hdc, BITMAPINFO* pbmi, DIB_USAGE usage, void** ppvBits, HANDLE hSection, uint offset);

    [DllImport(Gdi32, ExactSpelling = true, SetLastError = true)]
    public static extern HBITMAP CreateBitmap(int nWidth, int nHeight, uint nPlanes, uint nBitCount, void* lpBits);

    [DllImport(Gdi32, ExactSpelling = true)]
    public static extern HGDIOBJ SelectObject(HDC hdc, HGDIOBJ h);

    [DllImport(Gdi32, ExactSpelling = true)]
    public static extern BOOL DeleteObject(HGDIOBJ ho);

    [DllImport(Gdi32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL BitBlt(HDC hdc, int x, int y, int cx, int cy, HDC hdcSrc, int x1, int y1, ROP_CODE rop);

    // Window subclassing and DWM
    [DllImport("comctl32.dll", ExactSpelling = true)]
    public static extern BOOL SetWindowSubclass(HWND hWnd, SUBCLASSPROC pfnSubclass, nuint uIdSubclass, nuint dwRefData);

    [DllImport("comctl32.dll", ExactSpelling = true)]
    public static extern LRESULT DefSubclassProc(HWND hWnd, uint uMsg, WPARAM wParam, LPARAM lParam);

    [DllImport("dwmapi.dll", ExactSpelling = true)]
    public static extern HRESULT DwmSetWindowAttribute(HWND hwnd, DWMWINDOWATTRIBUTE dwAttribute, void* pvAttribute, uint cbAttribute);

    [DllImport("dwmapi.dll", ExactSpelling = true)]
    public static extern HRESULT DwmGetWindowAttribute(HWND hwnd, DWMWINDOWATTRIBUTE dwAttribute, void* pvAttribute, uint cbAttribute);

    // Clipboard and global memory
    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL OpenClipboard(HWND hWndNewOwner);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL CloseClipboard();

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL EmptyClipboard();

    [DllImport(User32, ExactSpelling = true)]
    public static extern uint GetClipboardSequenceNumber();

    [DllImport(User32, EntryPoint = "RegisterClipboardFormatW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint RegisterClipboardFormat(string lpszFormat);

    [DllImport(User32, ExactSpelling = true, SetLastError = true)]
    public static extern HANDLE SetClipboardData(uint uFormat, HANDLE hMem);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern HGLOBAL GlobalAlloc(GLOBAL_ALLOC_FLAGS uFlags, nuint dwBytes);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern HGLOBAL GlobalFree(HGLOBAL hMem);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern void* GlobalLock(HGLOBAL hMem);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GlobalUnlock(HGLOBAL hMem);

    // Process, module, thread, power
    [DllImport(Kernel32, EntryPoint = "GetModuleHandleW", ExactSpelling = true, SetLastError = true)]
    public static extern HMODULE GetModuleHandle(PCWSTR lpModuleName);

    [DllImport(Kernel32, ExactSpelling = true)]
    public static extern uint GetCurrentThreadId();

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetNamedPipeServerProcessId(HANDLE Pipe, uint* ServerProcessId);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetSystemPowerStatus(out SYSTEM_POWER_STATUS lpSystemPowerStatus);

    [DllImport(Kernel32, EntryPoint = "CreateToolhelp32Snapshot", ExactSpelling = true, SetLastError = true)]
    private static extern nint CreateToolhelp32SnapshotNative(CREATE_TOOLHELP_SNAPSHOT_FLAGS dwFlags, uint th32ProcessID);

    /// <summary>The snapshot as an owned handle; an INVALID_HANDLE_VALUE result reads as IsInvalid.</summary>
    public static SafeFileHandle CreateToolhelp32Snapshot_SafeHandle(CREATE_TOOLHELP_SNAPSHOT_FLAGS dwFlags, uint th32ProcessID) =>
        new(CreateToolhelp32SnapshotNative(dwFlags, th32ProcessID), ownsHandle: true);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL Process32FirstW(SafeHandle hSnapshot, ref PROCESSENTRY32W lppe);

    [DllImport(Kernel32, ExactSpelling = true, SetLastError = true)]
    public static extern BOOL Process32NextW(SafeHandle hSnapshot, ref PROCESSENTRY32W lppe);

    // Session notifications
    [DllImport("wtsapi32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL WTSRegisterSessionNotification(HWND hWnd, uint dwFlags);

    [DllImport("wtsapi32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL WTSUnRegisterSessionNotification(HWND hWnd);

    // Credential Manager
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern BOOL CredReadNative(string TargetName, CRED_TYPE Type, uint Flags, out CREDENTIALW* Credential);

    public static BOOL CredRead(string TargetName, CRED_TYPE Type, out CREDENTIALW* Credential) =>
        CredReadNative(TargetName, Type, 0, out Credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL CredWrite(in CREDENTIALW Credential, uint Flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern BOOL CredDelete(string TargetName, CRED_TYPE Type, uint Flags = 0);

    [DllImport("advapi32.dll", ExactSpelling = true)]
    public static extern void CredFree(void* Buffer);

    // DXGI
    [DllImport("dxgi.dll", ExactSpelling = true)]
    public static extern HRESULT CreateDXGIFactory1(in Guid riid, out nint ppFactory);

    /// <summary>Creates the factory as the COM interface <typeparamref name="T"/> names.</summary>
    public static HRESULT CreateDXGIFactory1<T>(out T? ppFactory) where T : class
    {
        var hr = CreateDXGIFactory1(typeof(T).GUID, out nint unknown);
        ppFactory = null;
        if (hr.Succeeded && unknown != 0)
        {
            try
            {
                ppFactory = (T)Marshal.GetObjectForIUnknown(unknown);
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }
        return hr;
    }
}
