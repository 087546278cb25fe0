using Microsoft.Win32;

namespace ValneLio.Windows.System;

/// <summary>
/// Per-user URL protocol registration for the sign-in callback scheme, written under
/// HKCU Software\Classes (never HKCR, which needs elevation). Idempotent: the keys are
/// rewritten only when missing or pointing at a different executable.
/// </summary>
public static class ProtocolRegistration
{
    public const string Scheme = "com.ixvanor.valnelio.oauth";

    /// <summary>
    /// Idempotent self-repair of the registration. Returns false when the registry write
    /// is denied or fails; the caller decides whether to surface it.
    /// </summary>
    public static bool EnsureRegistered(string exePath) =>
        EnsureRegistered(exePath, Scheme);

    /// <summary>
    /// Whether the Classes tree already maps <see cref="Scheme"/> to exactly
    /// "&lt;exePath&gt; %1" — key existence alone is not enough, since a prior
    /// install might point at a moved executable.
    /// </summary>
    public static bool IsRegistered(string exePath) =>
        IsRegistered(exePath, Scheme);

    /// <summary>
    /// Cold-launch argv scan: the first <see cref="Scheme"/> callback URI, case-insensitive
    /// scheme comparison per RFC 3986, ignoring any other argument.
    /// </summary>
    public static Uri? TryParseFromArgs(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        foreach (string arg in args)
        {
            // Arguments that are empty, not absolute URIs, or of another scheme are skipped, and
            // only the first match is returned.
            if (string.IsNullOrEmpty(arg)
                || !Uri.TryCreate(arg, UriKind.Absolute, out var uri)
                || !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return uri;
        }

        return null;
    }

    /// <summary>
    /// HKCU Software\Classes is merged into the HKCR view, so a per-user write is enough.
    /// </summary>
    private static string KeyPath(string scheme) => @"Software\Classes" + @"\" + scheme;

    /// <summary>
    /// Both the path and %1 are quoted, so a path with spaces and a URI with spaces each arrive as
    /// one argument. Example: C:\A B\t.exe gives "C:\A B\t.exe" "%1".
    /// </summary>
    private static string Command(string exePath) => $"\"{exePath}\" \"%1\"";

    internal static bool EnsureRegistered(string exePath, string scheme)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exePath);
        try
        {
            // A registration that is already correct returns true without writing to the registry.
            if (!IsRegistered(exePath, scheme))
            {
                Write(exePath, scheme);
            }

            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or global::System.Security.SecurityException or global::System.IO.IOException)
        {
            // This also covers a Write that fails partway. The next call sees the incomplete keys
            // as unregistered and rewrites them.
            return false;
        }
    }

    private static void Write(string exePath, string scheme)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath(scheme), writable: true);
        key.SetValue(string.Empty, "URL:ValneLio sign-in", RegistryValueKind.String);
        // The presence of "URL Protocol", even with an empty value, marks the key as a URL scheme
        // handler.
        key.SetValue("URL Protocol", string.Empty, RegistryValueKind.String);

        using var icon = key.CreateSubKey("DefaultIcon", writable: true);
        // ",0" selects the first icon resource in the executable.
        icon.SetValue(string.Empty, $"\"{exePath}\",0", RegistryValueKind.String);

        using var command = key.CreateSubKey(@"shell\open\command", writable: true);
        command.SetValue(string.Empty, Command(exePath), RegistryValueKind.String);
    }

    internal static bool IsRegistered(string exePath, string scheme)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exePath);
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath(scheme));
        // Only checks that the marker exists as a string; its content is not compared.
        if (key?.GetValue("URL Protocol") is not string)
        {
            return false;
        }

        using var command = key.OpenSubKey(@"shell\open\command");
        // The comparison is ordinal, so a path that differs only in case counts as unregistered
        // and triggers a rewrite.
        return command?.GetValue(string.Empty) is string current
            && string.Equals(current, Command(exePath), StringComparison.Ordinal);
    }
}

/// <summary>
/// Thrown when the OS call behind launch-at-login itself fails. Carries the underlying
/// exception so a caller can log/diagnose it without swallowing it whole.
/// </summary>
public sealed class LaunchAtLoginException : Exception
{
    public LaunchAtLoginException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
