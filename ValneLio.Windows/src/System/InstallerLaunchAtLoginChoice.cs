using Microsoft.Win32;

namespace ValneLio.Windows.System;

/// <summary>
/// Sole reader for the installer's per-user handoff value. Absent or malformed input yields no
/// choice so the app keeps its default; this type writes nothing.
/// </summary>
public static class InstallerLaunchAtLoginChoice
{
    public const string KeyPath = "Software\\ValneLio";
    public const string ValueName = "InstallerLaunchAtLoginChoice";

    public static bool? Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // Only an int value (a registry DWORD) is read. A string or QWORD value yields null.
            return key?.GetValue(ValueName) is int raw ? Interpret(raw) : null;
        }
        catch (Exception ex) when (
            ex is global::System.Security.SecurityException or global::System.IO.IOException or UnauthorizedAccessException)
        {
            // An unreadable value is treated as no handoff value.
            return null;
        }
    }

    /// <summary>
    /// Only 0 and 1 are choices; any other number means no choice.
    /// </summary>
    public static bool? Interpret(int value) => value switch
    {
        0 => false,
        1 => true,
        _ => null,
    };
}
