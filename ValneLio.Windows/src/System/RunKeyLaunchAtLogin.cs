/*
 * Stores and checks a value under the per-user Run registry key whose data is the quoted
 * executable path followed by a launch flag, and wraps any read or write failure in
 * LaunchAtLoginException.
 */
using System;
using Microsoft.Win32;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.System;

/// <summary>Launch-at-login via the per-user Run key (no admin required).</summary>
public sealed class RunKeyLaunchAtLogin : ILaunchAtLogin
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string _valueName;
    private readonly string _command;

    public RunKeyLaunchAtLogin(string exePath) : this(exePath, "ValneLio")
    {
    }

    internal RunKeyLaunchAtLogin(string exePath, string valueName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exePath);
        _valueName = valueName;
        // The quotes keep paths with spaces intact, so C:\Program Files\App\app.exe becomes
        // "C:\Program Files\App\app.exe" --launched-at-login.
        _command = "\"" + exePath + "\" --launched-at-login";
    }

    public bool IsEnabled
    {
        get
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
                // Counts as enabled only when the value exists, is a string and matches this
                // command exactly, so an entry pointing at another path reads as disabled.
                return key?.GetValue(_valueName) as string is { } value && value == _command;
            }
            catch (Exception ex)
            {
                throw new LaunchAtLoginException("Could not read the Run key", ex);
            }
        }
    }

    public void SetEnabled(bool enabled)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (enabled)
            {
                key.SetValue(_valueName, _command, RegistryValueKind.String);
            }
            else
            {
                // Disabling when the value is already absent does not throw.
                key.DeleteValue(_valueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            throw new LaunchAtLoginException("Could not update the Run key", ex);
        }
    }
}
