/*
 * Asks the Windows shell for a tray icon's screen rectangle, found by its owner window and GUID,
 * and turns the native left/top/right/bottom edges into a position-and-size RectI.
 */
using System;
using System.Runtime.InteropServices;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Tray;

public static partial class NotifyIconRect
{
    [StructLayout(LayoutKind.Sequential)]
    private struct NotifyIconIdentifier
    {
        public uint CbSize;
        public nint HWnd;
        public uint UId;
        public Guid GuidItem;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [LibraryImport("shell32.dll")]
    private static partial int Shell_NotifyIconGetRect(
        in NotifyIconIdentifier identifier, out NativeRect iconLocation);

    /// <summary>
    /// The icon's current screen rectangle, or null if the shell does not report
    /// one for the icon.
    /// </summary>
    public static RectI? Get(nint ownerWindow, Guid iconId)
    {
        // CbSize must carry the struct's own size for the shell to accept it; UId stays zero.
        var identifier = new NotifyIconIdentifier
        {
            CbSize = (uint)Marshal.SizeOf<NotifyIconIdentifier>(),
            HWnd = ownerWindow,
            GuidItem = iconId,
        };
        // A negative HRESULT means failure, so no rectangle is reported.
        if (Shell_NotifyIconGetRect(in identifier, out var rect) < 0)
            return null;
        // Edges become sizes: Left 100 and Right 124 give width 24.
        return new RectI(rect.Left, rect.Top,
            rect.Right - rect.Left, rect.Bottom - rect.Top);
    }
}
