namespace ValneLio.Windows.Tray;

/// <summary>
/// 32-bit ARGB colours for the tray icon, for the two taskbar backgrounds Windows 11
/// actually has.
///
/// <para>
/// They cannot be read from the tray at runtime: the OS notification area has no theme
/// and no access to the app's resources.
/// </para>
/// </summary>
public static class TrayPalette
{
    /// <summary><c>Mark.Stem</c> — the outlined ring.</summary>
    public static TrayColor MarkStem(bool darkTaskbar) => TrayColor.FromArgb(darkTaskbar ? 0xFF6CD9D8 : 0xFF00717C);

    /// <summary><c>Mark.Pupil</c> — the capturing centre.</summary>
    public static TrayColor MarkPupil(bool darkTaskbar) => TrayColor.FromArgb(darkTaskbar ? 0xFF56E795 : 0xFF008C4E);

    /// <summary><c>Text.Secondary</c> — the paused ring and centre.</summary>
    public static TrayColor TextSecondary(bool darkTaskbar) => TrayColor.FromArgb(darkTaskbar ? 0x9EFFFFFF : 0x99000000);

    /// <summary><c>Warning.Icon</c>.</summary>
    public static TrayColor Warning(bool darkTaskbar) => TrayColor.FromArgb(darkTaskbar ? 0xFFF0B135 : 0xFF8E4A00);

    /// <summary><c>Status.Error.Text</c>.</summary>
    public static TrayColor DestructiveText(bool darkTaskbar) => TrayColor.FromArgb(darkTaskbar ? 0xFFFF9B92 : 0xFFB32228);

    // —— Notification badge ——

    /// <summary><c>Accent.Dot</c> — uncaptured activity.</summary>
    public static TrayColor AccentDot(bool darkTaskbar) => TrayColor.FromArgb(darkTaskbar ? 0xFF3DDC9A : 0xFF006E3C);

    // —— Live ——

    /// <summary><c>Live.Live</c> — the dot drawn while a live link is up.</summary>
    public static TrayColor LiveDot(bool darkTaskbar) => TrayColor.FromArgb(darkTaskbar ? 0xFFFF6B6B : 0xFFC82828);
}
