using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace ValneLio.Windows.System;

/// <summary>
/// Modal native error dialog with no owner window, so it can be shown before any UI
/// host exists.
/// </summary>
public static class NativeDialog
{
    /// <summary>
    /// MB_SETFOREGROUND brings the ownerless box to the front, and the call blocks until the box is
    /// dismissed.
    /// </summary>
    public static void ShowError(string title, string message) =>
        PInvoke.MessageBox(HWND.Null, message, title, MESSAGEBOX_STYLE.MB_ICONHAND | MESSAGEBOX_STYLE.MB_SETFOREGROUND);
}
