using System.Runtime.ExceptionServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace ValneLio.Windows.Tray;

/// <summary>
/// The tray's context menu as a native popup menu owned by the given window
/// (FR-068).
/// </summary>
public sealed class NativeTrayMenu : ITrayMenu
{
    /// <summary>
    /// Values of the Win32 TrackPopupMenu flags with the same names.
    /// </summary>
    private const uint TPM_LEFTALIGN = 0x0;
    private const uint TPM_RIGHTBUTTON = 0x2;
    private const uint TPM_RIGHTALIGN = 0x8;
    private const uint TPM_BOTTOMALIGN = 0x20;
    private const uint TPM_RETURNCMD = 0x100;
    /// <summary>
    /// Read when needed, not at construction, so the owner handle can come from a window created
    /// later.
    /// </summary>
    private Func<nint> _ownerWindow;

    public NativeTrayMenu(Func<nint> ownerWindow)
    {
        _ownerWindow = ownerWindow;
    }

    /// <summary>
    /// Shows the items at the pointer and waits for the choice. Item ids are the list index plus
    /// one, since TrackPopupMenu answers 0 for a dismissed menu.
    /// </summary>
    public unsafe TrayCommand? Show(IReadOnlyList<TrayMenuItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var menu = PInvoke.CreatePopupMenu();
        if (menu.IsNull) throw new global::System.ComponentModel.Win32Exception();
        try
        {
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item.IsSeparator)
                {
                    PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_SEPARATOR, 0, null);
                    continue;
                }
                var flags = MENU_ITEM_FLAGS.MF_STRING
                    | (item.Enabled && item.Command is not null ? MENU_ITEM_FLAGS.MF_ENABLED : MENU_ITEM_FLAGS.MF_GRAYED);
                PInvoke.AppendMenu(menu, flags, (nuint)(i + 1), item.Title);
            }
            PInvoke.GetCursorPos(out var at);
            var owner = new HWND(_ownerWindow());
            // The owner must be foreground, or the menu stays open after a click elsewhere.
            PInvoke.SetForegroundWindow(owner);
            var chosen = PInvoke.TrackPopupMenu(menu,
                (TRACK_POPUP_MENU_FLAGS)(TPM_RIGHTALIGN | TPM_BOTTOMALIGN | TPM_RIGHTBUTTON | TPM_RETURNCMD),
                at.X, at.Y, 0, owner, null);
            // The documented follow-up that lets a second right click open the menu again.
            PInvoke.PostMessage(owner, WM_NULL, default, default);
            var index = chosen.Value - 1;
            return index >= 0 && index < items.Count ? items[index].Command : null;
        }
        finally
        {
            PInvoke.DestroyMenu(menu);
        }
    }

    private const uint WM_NULL = 0x0000;
}
