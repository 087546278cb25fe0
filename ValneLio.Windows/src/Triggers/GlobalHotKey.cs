using System.ComponentModel;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Triggers;

/// <summary>
/// Global hotkeys through <c>RegisterHotKey</c>, delivered as <c>WM_HOTKEY</c> to the app's
/// message window and posted back onto the thread that registered them.
/// </summary>
/// <remarks>
/// <para>
/// A conflict — the combination is already taken by another app — surfaces as
/// <see cref="HotKeyConflictException"/> with a plain sentence meant to be shown to the person.
/// </para>
/// <para>
/// Every combination is registered with <c>MOD_NOREPEAT</c>, the id arriving in <c>wParam</c>.
/// Callbacks run on the registering thread: a <see cref="SynchronizationContext"/> captured at
/// registration time posts them, and without a context they run inline on the pump.
/// </para>
/// </remarks>
public sealed class GlobalHotKey : IHotKeyRegistrar
{
    private readonly MessageWindow _window;
    private readonly Dictionary<int, Action> _handlers = [];

    // Unique per process at a time; ids recycle only after 49152 registrations.
    private static int s_nextId;

    /// <summary>The exact conflict sentence this type reports.</summary>
    internal const string ConflictMessage =
        "That keyboard shortcut is already used by Windows or another app.";

    public GlobalHotKey(MessageWindow window)
    {
        _window = window;
        _window.AddHandler(PInvoke.WM_HOTKEY, OnHotKey);
    }

    public IDisposable Register(HotKey key, Action onPressed)
    {
        ArgumentNullException.ThrowIfNull(key);
        return RegisterCore(VirtualKeys.Modifiers(key), VirtualKeys.FromKey(key.Key), onPressed);
    }

    /// <summary>
    /// Registers [Esc] alone — no modifiers — system-wide. Disposing releases only this
    /// registration.
    /// </summary>
    public IDisposable RegisterEscape(Action onPressed) =>
        RegisterCore(0, (ushort)VIRTUAL_KEY.VK_ESCAPE, onPressed);

    /// <summary>
    /// Registers one of the region overlay's adjustment keys system-wide, on behalf of the
    /// overlay that disposes the registration at exit.
    /// </summary>
    public IDisposable RegisterOverlayKey(OverlayStepKey key, Action onPressed)
    {
        var (modifiers, vk) = OverlayKeyCombo(key);
        return RegisterCore(modifiers, (ushort)vk, onPressed);
    }

    /// <summary>
    /// Registers with the virtual key given directly, for a specific combination rather than a
    /// settings value.
    /// </summary>
    internal IDisposable Register(
        HOT_KEY_MODIFIERS modifiers, VIRTUAL_KEY key, Action onPressed) =>
        RegisterCore(modifiers, (ushort)key, onPressed);

    /// <summary>
    /// The combination each overlay key gets: the bare arrows for width and height, Shift with
    /// the up and down arrows for the offset.
    /// </summary>
    internal static (HOT_KEY_MODIFIERS Modifiers, VIRTUAL_KEY Key) OverlayKeyCombo(OverlayStepKey key) =>
        key switch
        {
            OverlayStepKey.Left => (0, VIRTUAL_KEY.VK_LEFT),
            OverlayStepKey.Right => (0, VIRTUAL_KEY.VK_RIGHT),
            OverlayStepKey.Up => (0, VIRTUAL_KEY.VK_UP),
            OverlayStepKey.Down => (0, VIRTUAL_KEY.VK_DOWN),
            OverlayStepKey.ShiftUp => (HOT_KEY_MODIFIERS.MOD_SHIFT, VIRTUAL_KEY.VK_UP),
            OverlayStepKey.ShiftDown => (HOT_KEY_MODIFIERS.MOD_SHIFT, VIRTUAL_KEY.VK_DOWN),
            _ => throw new ArgumentOutOfRangeException(nameof(key)),
        };

    private IDisposable RegisterCore(
        HOT_KEY_MODIFIERS modifiers, uint vk, Action onPressed)
    {
        ArgumentNullException.ThrowIfNull(onPressed);

        // Ids stay in 0 to 0xBFFF. The mask clears the sign bit after Increment wraps, and the
        // counter reaching 49152 gives id 0 again.
        var id = (Interlocked.Increment(ref s_nextId) & int.MaxValue) % 0xC000;
        // Captured on the registering thread, before the work moves to the window's thread.
        var context = SynchronizationContext.Current;
        // Without a context, onPressed runs inline on the window's message pump. A static lambda
        // with onPressed as state avoids a second capture.
        Action dispatch = context is null
            ? onPressed
            : () => context.Post(static state => ((Action)state!)(), onPressed);

        _window.Invoke(() =>
        {
            if (!PInvoke.RegisterHotKey(
                new HWND(_window.Handle), id, modifiers | HOT_KEY_MODIFIERS.MOD_NOREPEAT, vk))
            {
                throw new HotKeyConflictException(ConflictMessage);
            }

            // The handler is stored only after RegisterHotKey succeeds, so a conflict leaves no
            // entry behind.
            _handlers[id] = dispatch;
        });

        return new MessageWindow.Callback(() =>
        {
            try
            {
                _window.Invoke(() =>
                {
                    // Removing the handler first means a WM_HOTKEY already queued for this id
                    // finds no entry and is ignored.
                    _handlers.Remove(id);
                    PInvoke.UnregisterHotKey(new HWND(_window.Handle), id);
                });
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Win32Exception)
            {
            }
        });
    }

    private bool OnHotKey(nint wParam, nint lParam)
    {
        // wParam carries the id given at registration. For unknown ids, false reports the message
        // as not handled here.
        if (!_handlers.TryGetValue((int)wParam, out var handler))
        {
            return false;
        }

        handler();
        return true;
    }
}
