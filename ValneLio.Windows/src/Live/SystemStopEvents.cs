/*
 * Turns system events seen by a message window into a stop callback with a fixed notice. The
 * events are power broadcasts carrying the suspend code, and session-change messages carrying a
 * lock or a console or remote disconnect. The constructor attaches both handlers and then asks
 * Windows to send session-change messages to the window's handle. Dispose undoes this in reverse:
 * it unregisters, when registration succeeded, and then disposes the handlers.
 */
using ValneLio.Windows.Triggers;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace ValneLio.Windows.Live;

/// <summary>Stops a running session when the machine suspends, the screen locks, or the session is disconnected by a user switch. Session-change delivery is requested explicitly and released on disposal.</summary>
public sealed class SystemStopEvents : IDisposable
{
    public const string SleepNotice = "Live stopped when the computer went to sleep";
    public const string LockNotice = "Live stopped when the screen locked";
    public const string SwitchNotice = "Live stopped when you switched users";

    private const uint WmPowerBroadcast = 0x0218;
    private const uint WmWtsSessionChange = 0x02B1;
    private const nint PbtApmSuspend = 4;
    private const nint WtsConsoleDisconnect = 2;
    private const nint WtsRemoteDisconnect = 4;
    private const nint WtsSessionLock = 7;

    private readonly MessageWindow _window;
    private readonly List<IDisposable> _handlers = new();
    /// <summary>
    /// Records whether the session notification request succeeded, so Dispose only unregisters what
    /// was actually registered.
    /// </summary>
    private readonly bool _registered;

    public SystemStopEvents(MessageWindow window, Action<string> onStop)
    {
        _window = window;
        _handlers.Add(window.AddHandler(WmPowerBroadcast, (wParam, _) =>
        {
            if (wParam == PbtApmSuspend)
            {
                onStop(SleepNotice);
            }
            return false;
        }));
        // Lock is tested before the two disconnect codes; any other session-change code, such as
        // an unlock, calls nothing.
        _handlers.Add(window.AddHandler(WmWtsSessionChange, (wParam, _) =>
        {
            if (wParam == WtsSessionLock)
            {
                onStop(LockNotice);
            }
            else if (wParam == WtsConsoleDisconnect || wParam == WtsRemoteDisconnect)
            {
                onStop(SwitchNotice);
            }
            return false;
        }));
        // Without this call the session-change handler never fires; if the call fails, only the
        // sleep path keeps working.
        _registered = PInvoke.WTSRegisterSessionNotification((HWND)window.Handle, 0 /* NOTIFY_FOR_THIS_SESSION */);
    }

    public void Dispose()
    {
        if (_registered)
        {
            PInvoke.WTSUnRegisterSessionNotification((HWND)_window.Handle);
        }
        foreach (var handler in _handlers)
        {
            handler.Dispose();
        }
        _handlers.Clear();
    }
}
