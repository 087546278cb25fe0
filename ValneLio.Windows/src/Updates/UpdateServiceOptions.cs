/*
 * Holds the update service's settings, with defaults for the installed version, clock, installer
 * launcher, delay function and a 30-second startup grace, each replaceable through init.
 */
using ValneLio.Core.Platform;
using ValneLio.Windows.System;

namespace ValneLio.Windows.Updates;

public sealed record UpdateServiceOptions
{
    public string? PreferencesPath { get; init; }

    public string? DownloadDirectory { get; init; }

    /// <summary>Informational updater version: semver plus the additive .NET revision.</summary>
    public string InstalledVersion { get; init; } =
        $"{AppConstants.Version}.{AppConstants.BuildNumber}";

    public IClock Clock { get; init; } = SystemClock.Instance;

    public IInstallerLauncher Launcher { get; init; } = new ProcessInstallerLauncher();

    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;

    public TimeSpan StartupGrace { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Has no default and stays null unless a caller supplies one.
    /// </summary>
    public Action<Action>? Post { get; init; }
}
