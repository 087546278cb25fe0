/*
 * Starts the installer helper process and returns at once, throwing when no process starts; the
 * Process object is disposed without waiting for the helper to exit.
 */
using System.Diagnostics;

namespace ValneLio.Windows.Updates;

public sealed class ProcessInstallerLauncher : IInstallerLauncher
{
    public void Start(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The installer helper did not start.");
    }
}
