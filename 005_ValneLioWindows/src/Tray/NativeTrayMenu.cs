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
}
