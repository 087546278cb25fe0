using Windows.Win32.UI.Input.KeyboardAndMouse;
using ValneLio.Core.Platform;
using ValneLio.Live.Session;
using ValneLio.Windows.Triggers;

namespace ValneLio.Windows.Live;

/// <summary>
/// Registers the courtesy hotkey through the global hotkeys we already own, rather than
/// standing up a second message loop. A genuine conflict (another app holds it) is reported as
/// a non-registration, which the caller turns into "remote works, hotkey does not".
/// </summary>
public sealed class WindowsLiveHotkeyRegistrar : ILiveHotkeyRegistrar
{
    private readonly GlobalHotKey _hotkeys;
    public WindowsLiveHotkeyRegistrar(GlobalHotKey hotkeys) => _hotkeys = hotkeys;

    /// <summary>
    /// Returns the registration handle to dispose later, or null only on a conflict. Any other
    /// failure propagates to the caller.
    /// </summary>
    public IDisposable? TryRegister(LiveKeyCombo combo, Action onPressed)
    {
        try
        {
            return _hotkeys.Register(Modifiers(combo), Key(combo), onPressed);
        }
        catch (HotKeyConflictException)
        {
            return null;
        }
    }

    /// <summary>
    /// With no modifier flags set the result is zero, which registers the bare key.
    /// </summary>
    internal static HOT_KEY_MODIFIERS Modifiers(LiveKeyCombo c)
    {
        var m = (HOT_KEY_MODIFIERS)0u;
        if (c.Control) m |= HOT_KEY_MODIFIERS.MOD_CONTROL;
        if (c.Alt) m |= HOT_KEY_MODIFIERS.MOD_ALT;
        if (c.Shift) m |= HOT_KEY_MODIFIERS.MOD_SHIFT;
        if (c.Win) m |= HOT_KEY_MODIFIERS.MOD_WIN;
        return m;
    }

    // The arrows are mapped here; every other key goes through VirtualKeys.FromKey.
    internal static VIRTUAL_KEY Key(LiveKeyCombo c) => c.Key switch
    {
        "Left" => VIRTUAL_KEY.VK_LEFT,
        "Right" => VIRTUAL_KEY.VK_RIGHT,
        "Up" => VIRTUAL_KEY.VK_UP,
        "Down" => VIRTUAL_KEY.VK_DOWN,
        _ => (VIRTUAL_KEY)(ushort)VirtualKeys.FromKey(c.Key),
    };
}
