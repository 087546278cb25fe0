using ValneLio.Core.Models;
using Windows.Win32.UI.Input.KeyboardAndMouse;

namespace ValneLio.Windows.Triggers;

internal static class VirtualKeys
{
    /// <summary>A configured key is one ASCII letter or digit, which is the same
    /// byte the Win32 virtual-key table reports for it.</summary>
    public static uint FromKey(string key)
    {
        // The list pattern requires exactly one character, so empty and longer strings are
        // rejected.
        if (key is not [var one] || !char.IsAsciiLetterOrDigit(one))
            throw new ArgumentException(
                "A hotkey key is one ASCII letter or digit.", nameof(key));
        // Letter key codes match uppercase ASCII. For example, "q" gives 0x51 and "7" gives 0x37.
        return char.ToUpperInvariant(one);
    }

    public static HOT_KEY_MODIFIERS Modifiers(HotKey key)
    {
        HOT_KEY_MODIFIERS modifiers = 0;
        if (key.Control) modifiers |= HOT_KEY_MODIFIERS.MOD_CONTROL;
        if (key.Alt) modifiers |= HOT_KEY_MODIFIERS.MOD_ALT;
        if (key.Shift) modifiers |= HOT_KEY_MODIFIERS.MOD_SHIFT;
        if (key.Win) modifiers |= HOT_KEY_MODIFIERS.MOD_WIN;
        return modifiers;
    }
}
