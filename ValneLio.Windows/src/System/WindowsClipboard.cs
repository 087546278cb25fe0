using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Memory;
using Windows.Win32.UI.WindowsAndMessaging;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.System;

/// <summary>
/// When a Win32 error was read, the inner exception carries it.
/// </summary>
public sealed class ClipboardException : Exception
{
    public ClipboardException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>Clipboard text writes marked as excluded from clipboard monitoring, history and
/// cloud sync. Uses the supplied owner window, or a hidden message-only window created on
/// demand.</summary>
public sealed class WindowsClipboard : IClipboard, IDisposable
{
    public const string ExcludeFormatName = "ExcludeClipboardContentFromMonitorProcessing";
    public const string HistoryFormatName = "CanIncludeInClipboardHistory";
    public const string CloudFormatName = "CanUploadToCloudClipboard";
    /// <summary>
    /// Standard clipboard format id for UTF-16 text.
    /// </summary>
    private const uint CF_UNICODETEXT = 13;

    /// <summary>
    /// Test hook: returning true for a format makes SetData free the memory and fail, as if
    /// SetClipboardData had failed.
    /// </summary>
    private readonly Func<uint, bool>? _injectFailure;
    // Guards the lazily created owner window against a racing Dispose: a created window is
    // not leaked, and a write after Dispose fails instead of using a released handle.
    private readonly object _ownerLock = new();
    private HWND _owner;
    private bool _ownsWindow;
    private bool _disposed;

    public WindowsClipboard()
    {
    }

    public WindowsClipboard(nint ownerWindow)
    {
        if (ownerWindow == 0)
        {
            throw new ArgumentException("Owner window handle must not be null", nameof(ownerWindow));
        }

        _owner = new HWND(ownerWindow);
    }

    internal WindowsClipboard(Func<uint, bool> injectFailure)
    {
        _injectFailure = injectFailure;
    }

    public void Dispose()
    {
        lock (_ownerLock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Only a window this instance created is destroyed. A caller-supplied owner stays
            // alive.
            if (_ownsWindow && !_owner.IsNull)
            {
                PInvoke.DestroyWindow(_owner);
            }

            _owner = HWND.Null;
            _ownsWindow = false;
        }
    }

    /// <summary>Lazily creates a hidden message-only owner window from the predefined STATIC
    /// class; no class registration is needed.</summary>
    private unsafe HWND Owner()
    {
        lock (_ownerLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_owner.IsNull)
            {
                return _owner;
            }

            // A null module name yields the handle of the running executable.
            var hinstance = (HINSTANCE)(nint)PInvoke.GetModuleHandle(default(PCWSTR)).Value;

            HWND created;
            fixed (char* pClass = "STATIC")
            {
                created = PInvoke.CreateWindowEx(
                    WINDOW_EX_STYLE.WS_EX_LEFT,
                    pClass,                              // predefined STATIC class
                    default,                             // no window text
                    WINDOW_STYLE.WS_POPUP,               // never shown
                    0, 0, 0, 0,
                    new HWND(-3),                        // HWND_MESSAGE: message-only window
                    HMENU.Null,
                    hinstance,
                    null);
            }

            if (created.IsNull)
            {
                throw Fail("Could not create clipboard owner window");
            }

            _owner = created;
            _ownsWindow = true;
            return _owner;
        }
    }

    /// <summary>
    /// The number changes on every clipboard content change. Callers use it to tell whether their
    /// write is still the latest.
    /// </summary>
    public long CurrentSequence => PInvoke.GetClipboardSequenceNumber();

    public long WriteText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The clipboard must be open before EmptyClipboard, which makes the owner window the
        // clipboard owner.
        Open(Owner());
        try
        {
            if (!PInvoke.EmptyClipboard())
            {
                throw Fail("EmptyClipboard failed");
            }

            try
            {
                // Exclusion formats are set before the text.
                SetData(PInvoke.RegisterClipboardFormat(ExcludeFormatName), AllocDword(0));
                // A DWORD 0 in the history and cloud markers means the content may not enter
                // clipboard history or cloud sync.
                SetData(PInvoke.RegisterClipboardFormat(HistoryFormatName), AllocDword(0));
                SetData(PInvoke.RegisterClipboardFormat(CloudFormatName), AllocDword(0));
                // Text goes last, so if any marker fails, the catch empties the clipboard before
                // any text was placed.
                SetData(CF_UNICODETEXT, AllocUtf16(text));
            }
            catch
            {
                // Do NOT publish a half-written payload (a sibling format but no CF_UNICODETEXT,
                // or the exclusion marker without the data) to other processes.
                PInvoke.EmptyClipboard();
                throw;
            }
        }
        finally
        {
            // Closing on every path keeps a failure from leaving the clipboard open and blocking
            // other processes.
            PInvoke.CloseClipboard();
        }

        return PInvoke.GetClipboardSequenceNumber();
    }

    public bool ClearIfUnchanged(long sequence)
    {
        Open(Owner());
        try
        {
            // Compares the sequence and empties while the clipboard is open, so no writer can slip
            // in between. Returns false if the sequence changed or EmptyClipboard failed.
            return PInvoke.GetClipboardSequenceNumber() == sequence && PInvoke.EmptyClipboard();
        }
        finally
        {
            PInvoke.CloseClipboard();
        }
    }

    private static void Open(HWND owner)
    {
        // Up to 5 attempts with 50 ms pauses between them, about 200 ms in total, before giving
        // up.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            if (PInvoke.OpenClipboard(owner))
            {
                return;
            }

            if (attempt < 4)
            {
                Thread.Sleep(50);
            }
        }

        throw new ClipboardException("Clipboard is unavailable (held by another process)");
    }

    /// <summary>
    /// Must be called right after the failing API call, before another call overwrites the last
    /// error.
    /// </summary>
    private static ClipboardException Fail(string what) =>
        new(what, new Win32Exception(Marshal.GetLastWin32Error()));

    private unsafe void SetData(uint format, HGLOBAL mem)
    {
        if (_injectFailure?.Invoke(format) is true)
        {
            PInvoke.GlobalFree(mem);
            throw new ClipboardException("SetClipboardData failed (injected)");
        }
        if (PInvoke.SetClipboardData(format, new HANDLE(mem.Value)).IsNull)
        {
            // Ownership NOT transferred on failure -> clipboard keeps previous content; free ours.
            // Read the error before GlobalFree can overwrite it.
            int lastError = Marshal.GetLastWin32Error();
            PInvoke.GlobalFree(mem);
            throw lastError == 0 ? new ClipboardException("SetClipboardData failed") : new ClipboardException("SetClipboardData failed", new Win32Exception(lastError));
        }
    }

    private static HGLOBAL Alloc(nuint bytes)
    {
        // Memory passed to SetClipboardData must be moveable global memory.
        HGLOBAL mem = PInvoke.GlobalAlloc(GLOBAL_ALLOC_FLAGS.GMEM_MOVEABLE, bytes);
        if (mem.IsNull)
        {
            throw Fail("GlobalAlloc failed");
        }

        return mem;
    }

    private static unsafe HGLOBAL AllocUtf16(string text)
    {
        // UTF-16 code units plus one terminator. For example, "abc" gives (3 + 1) * 2 = 8 bytes.
        nuint bytes = (nuint)((text.Length + 1) * sizeof(char));
        HGLOBAL mem = Alloc(bytes);
        var ptr = (char*)PInvoke.GlobalLock(mem);
        if ((nuint)(nint)ptr == 0u)
        {
            PInvoke.GlobalFree(mem);
            throw Fail("GlobalLock failed");
        }

        text.AsSpan().CopyTo(new Span<char>(ptr, text.Length));
        ptr[text.Length] = '\0';
        // Unlocked before returning, because the clipboard takes the handle unlocked.
        PInvoke.GlobalUnlock(mem);
        return mem; // ownership passes to the clipboard on successful SetClipboardData
    }

    private static unsafe HGLOBAL AllocDword(uint value)
    {
        // One 4-byte DWORD, holding the marker value.
        HGLOBAL mem = Alloc(sizeof(uint));
        var ptr = (uint*)PInvoke.GlobalLock(mem);
        if ((nuint)(nint)ptr == 0u)
        {
            PInvoke.GlobalFree(mem);
            throw Fail("GlobalLock failed");
        }

        *ptr = value;
        PInvoke.GlobalUnlock(mem);
        return mem;
    }
}
