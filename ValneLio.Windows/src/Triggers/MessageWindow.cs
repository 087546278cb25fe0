/*
 * Runs a hidden popup window and its GetMessage loop on a dedicated background thread, so other
 * threads can marshal work onto it and attach handlers to its messages. The constructor blocks
 * until that thread has registered a uniquely named window class and created the window, and
 * rethrows the thread's error if either step fails. Post and Invoke queue WorkItems and post
 * WM_INVOKE. WndProc then drains the queue, routes the TaskbarCreated broadcast, and offers other
 * messages to registered handlers before DefWindowProc. Dispose posts WM_SHUTDOWN, which drains
 * once more and destroys the window. The loop then ends, leftover items fail with
 * ObjectDisposedException, and the class is unregistered.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using WNDPROC = Windows.Win32.UI.WindowsAndMessaging.WNDPROC;

namespace ValneLio.Windows.Triggers;

/// <summary>
/// Dedicated hidden window with its own message loop (FR-063). Tray-icon and
/// global-hot-key callbacks arrive here, on this window's own thread.
/// </summary>
public sealed class MessageWindow : ITaskbarCreatedSource, IDisposable
{
    private const uint WM_INVOKE = 0x8001; // WM_USER + 1: run queued actions on this thread
    private const uint WM_SHUTDOWN = 0x8002;
    private const uint WM_CLOSE = 0x0010;
    private readonly ConcurrentQueue<WorkItem> _queue = new();
    /// <summary>
    /// Handlers keyed by message id, guarded by _gate; WndProc calls a copy taken under the lock.
    /// </summary>
    private readonly Dictionary<uint, List<Func<nint, nint, bool>>> _handlers = new();
    private readonly Thread _thread;
    /// <summary>
    /// The GUID suffix gives each instance its own class registration.
    /// </summary>
    private readonly string _className = "ValneLio.MessageWindow." + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Held in a field so the delegate stays reachable while the native window class refers to it.
    /// </summary>
    private readonly WNDPROC _wndProc;
    private readonly object _gate = new();
    private uint _taskbarCreated;
    private nint _hwnd;
    private int _threadId;
    private uint _nativeThreadId;
    /// <summary>
    /// Set by WM_DESTROY so Run does not destroy the window a second time.
    /// </summary>
    private bool _windowDestroyed;
    private volatile bool _disposed;

    /// <summary>The explorer.exe TaskbarCreated broadcast, on the loop thread.</summary>
    public event Action? TaskbarCreated;

    /// <summary>Raised on the message loop thread when a handler throws.</summary>
    public event Action<Exception>? UnhandledException;

    public MessageWindow()
    {
        _wndProc = WndProc;
        var ready = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _thread = new Thread(() => Run(ready))
        {
            IsBackground = true,
            Name = "ValneLio message window",
        };
        _thread.Start();
        // Blocks the constructing thread until the window exists; a registration or creation error
        // is rethrown here.
        ready.Task.GetAwaiter().GetResult();
    }

    public nint Handle => _hwnd;

    /// <summary>
    /// Invoke uses this to run inline, since waiting on the loop from its own thread would never
    /// finish.
    /// </summary>
    internal bool IsMessageThread
        => Environment.CurrentManagedThreadId == Volatile.Read(in _threadId);

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        Enqueue(new WorkItem(action, null));
    }

    /// <summary>
    /// Runs <paramref name="action"/> on the message loop thread and waits for
    /// it (FR-063). Called from the loop thread itself, the action runs inline
    /// so nothing waits on its own loop.
    /// </summary>
    internal void Invoke(Action action)
    {
        if (IsMessageThread)
        {
            action();
            return;
        }

        var done = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(new WorkItem(action, done));
        // Blocks until Drain runs the action; an exception from the action is rethrown here.
        done.Task.GetAwaiter().GetResult();
    }

    public IDisposable AddHandler(uint msg, Func<nint, nint, bool> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_gate)
        {
            if (!_handlers.TryGetValue(msg, out var list))
                _handlers[msg] = list = new List<Func<nint, nint, bool>>();
            list.Add(handler);
        }
        // Removes this handler at most once, and drops the message's list when it becomes empty.
        return new Callback(() =>
        {
            lock (_gate)
            {
                if (_handlers.TryGetValue(msg, out var list)
                    && list.Remove(handler)
                    && list.Count == 0)
                    _handlers.Remove(msg);
            }
        });
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Only the first Dispose goes on to shut down.
            if (_disposed) return;
            _disposed = true;
        }
        // If the window post fails, WM_QUIT goes straight to the thread's queue, so GetMessage
        // still returns 0.
        if (!PInvoke.PostMessage((HWND)_hwnd, WM_SHUTDOWN, default, default))
            PInvoke.PostThreadMessage(Volatile.Read(in _nativeThreadId), PInvoke.WM_QUIT, default, default);
        // Waits at most five seconds, and is skipped on the loop thread because a thread cannot
        // join itself.
        if (!IsMessageThread) _thread.Join(TimeSpan.FromSeconds(5));
    }

    private void Enqueue(WorkItem item)
    {
        lock (_gate)
        {
            // Checked under the same lock that sets _disposed, so no item is queued after Dispose
            // has begun.
            ObjectDisposedException.ThrowIf(_disposed, this);
            _queue.Enqueue(item);
        }
        // If the post fails, the caller claims the item and faults its wait; if Drain claimed it
        // first, Drain completes it instead.
        if (!PInvoke.PostMessage((HWND)_hwnd, WM_INVOKE, default, default))
        {
            var error = Marshal.GetLastWin32Error();
            if (item.TryClaim()) item.Done?.TrySetException(new Win32Exception(error));
        }
    }

    private void Run(TaskCompletionSource ready)
    {
        // Published before readiness, for IsMessageThread and the WM_QUIT fallback in Dispose.
        Volatile.Write(ref _threadId, Environment.CurrentManagedThreadId);
        Volatile.Write(ref _nativeThreadId, PInvoke.GetCurrentThreadId());
        var instance = (HINSTANCE)PInvoke.GetModuleHandle(default(PCWSTR)).Value;
        HWND hwnd;
        unsafe
        {
            fixed (char* name = _className)
            {
                var cls = new WNDCLASSEXW
                {
                    cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                    lpfnWndProc = _wndProc,
                    hInstance = instance,
                    lpszClassName = name,
                };
                if (PInvoke.RegisterClassEx(cls) == 0)
                {
                    ready.SetException(
                        new Win32Exception(Marshal.GetLastWin32Error()));
                    return;
                }
                hwnd = PInvoke.CreateWindowEx(
                    WINDOW_EX_STYLE.WS_EX_TOOLWINDOW | WINDOW_EX_STYLE.WS_EX_NOACTIVATE,
                    name, default, WINDOW_STYLE.WS_POPUP,
                    0, 0, 0, 0, HWND.Null, HMENU.Null, instance, null);
            }
        }
        if (hwnd.IsNull)
        {
            var error = new Win32Exception(Marshal.GetLastWin32Error());
            UnregisterClass(instance);
            ready.SetException(error);
            return;
        }

        _hwnd = (nint)hwnd.Value;
        // Registration returns 0 on failure; otherwise the message filter is opened so the
        // broadcast can reach this window.
        _taskbarCreated = PInvoke.RegisterWindowMessage("TaskbarCreated");
        if (_taskbarCreated != 0)
            PInvoke.ChangeWindowMessageFilterEx(
                hwnd, _taskbarCreated, WINDOW_MESSAGE_FILTER_ACTION.MSGFLT_ALLOW);
        // Readiness is signalled only after _hwnd is set, so Post and Invoke never target a null
        // window.
        ready.SetResult(); // readiness waits until the window handle is usable

        // GetMessage returns 0 after WM_QUIT and -1 on error; both end the loop.
        while (PInvoke.GetMessage(out var msg, HWND.Null, 0, 0).Value > 0)
        {
            PInvoke.DispatchMessage(msg);
        }

        if (!_windowDestroyed) PInvoke.DestroyWindow(hwnd);
        // Items that arrive after the last drain fail rather than leaving Invoke callers waiting.
        while (_queue.TryDequeue(out var item))
        {
            if (item.TryClaim())
                item.Done?.TrySetException(new ObjectDisposedException(nameof(MessageWindow)));
        }
        UnregisterClass(instance);
    }

    private void UnregisterClass(HINSTANCE hInstance)
    {
        unsafe
        {
            fixed (char* name = _className)
            {
                PInvoke.UnregisterClass(name, hInstance);
            }
        }
    }

    private LRESULT WndProc(HWND hwnd, uint msg, WPARAM wParam, LPARAM lParam)
    {
        switch (msg)
        {
            case WM_INVOKE:
                Drain();
                return new LRESULT(0);
            case WM_SHUTDOWN:
                // Ignored until Dispose has set _disposed, so a stray WM_SHUTDOWN cannot tear the
                // window down.
                if (!_disposed) return new LRESULT(0);
                Drain();
                PInvoke.DestroyWindow(hwnd);
                return new LRESULT(0);
            case WM_CLOSE:
                // DefWindowProc would destroy the window on WM_CLOSE, so the message is swallowed
                // here.
                return new LRESULT(0); // keep the loop alive until shutdown
            case PInvoke.WM_DESTROY:
                _windowDestroyed = true;
                PInvoke.PostQuitMessage(0);
                return new LRESULT(0);
        }

        // The msg != 0 test matters because a failed registration leaves _taskbarCreated at 0.
        if (msg == _taskbarCreated && msg != 0)
        {
            Guard(() => TaskbarCreated?.Invoke());
            return new LRESULT(0);
        }

        // A snapshot lets handlers add or remove registrations while messages are being
        // dispatched.
        Func<nint, nint, bool>[]? handlers = null;
        lock (_gate)
        {
            if (_handlers.TryGetValue(msg, out var list)) handlers = list.ToArray();
        }
        if (handlers is not null)
        {
            var handled = false;
            // Every handler runs even after one has handled the message; any true result
            // suppresses DefWindowProc, and an exception is reported without stopping the others.
            foreach (var handler in handlers) Guard(() => handled |= handler((nint)(nuint)wParam, (nint)lParam));
            if (handled) return new LRESULT(0);
        }
        return PInvoke.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private void Drain()
    {
        while (_queue.TryDequeue(out var item))
        {
            // Items already claimed by a failed post are skipped.
            if (!item.TryClaim()) continue;
            // For waited items the exception goes to the waiter rather than to UnhandledException.
            if (item.Done is { } done)
            {
                try
                {
                    item.Run();
                    done.TrySetResult();
                }
                catch (Exception ex)
                {
                    done.TrySetException(ex);
                }
                continue;
            }
            Guard(item.Run);
        }
    }

    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex)
        {
            try { UnhandledException?.Invoke(ex); } catch { /* error sink must not kill the loop */ }
        }
    }

    /// <summary>A cross-thread message exactly one side consumes (FR-063).
    /// <see cref="TryClaim"/> decides the claim, so a withdrawn wait can
    /// never be left holding a result whose error was already raised.</summary>
    private sealed class WorkItem
    {
        /// <summary>
        /// Set from 0 to 1 by the first TryClaim; every later claim returns false.
        /// </summary>
        private int _claimed;
        public WorkItem(Action run, TaskCompletionSource? done)
        { Run = run; Done = done; }
        public Action Run { get; }
        public TaskCompletionSource? Done { get; }
        public bool TryClaim() => Interlocked.Exchange(ref _claimed, 1) == 0;
    }

    internal sealed class Callback(Action onDispose) : IDisposable
    {
        private Action? _onDispose = onDispose;
        /// <summary>
        /// Interlocked.Exchange runs the removal at most once, even under concurrent Dispose calls.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _onDispose, null)?.Invoke();
    }
}
