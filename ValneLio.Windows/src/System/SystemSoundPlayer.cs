/*
 * Plays the system default beep through the Win32 MessageBeep call for ISoundPlayer.
 */
using ValneLio.Core.Platform;
using Windows.Win32;
using Windows.Win32.UI.WindowsAndMessaging;

namespace ValneLio.Windows.System;

public sealed class SystemSoundPlayer : ISoundPlayer
{
    public void Beep() => PInvoke.MessageBeep(MESSAGEBOX_STYLE.MB_OK);
}
