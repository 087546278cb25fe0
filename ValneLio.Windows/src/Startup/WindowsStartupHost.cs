using System.ComponentModel;
using System.Diagnostics;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;
using ValneLio.Windows.Secrets;
using ValneLio.Windows.System;

namespace ValneLio.Windows.Startup;

/// <summary>Startup host actions shared by both Windows entry points.</summary>
public sealed class WindowsStartupHost : IStartupHost
{
    private readonly string? exePath;

    public WindowsStartupHost(string? exePath) => this.exePath = exePath;

    /// <summary>
    /// Passes the same "ValneLio" prefix as the store's default, so a reset reaches the credentials
    /// saved under that prefix.
    /// </summary>
    public void ResetUserData() =>
        ResetSupport.ResetUserData(ValneLioPaths.DataRoot, new CredentialManagerSecretStore("ValneLio"));

    public void DisableLaunchAtLogin() => new RunKeyLaunchAtLogin(exePath).SetEnabled(false);

    /// <summary>Waits for the process to exit; a process that is already gone counts as exited.</summary>
    public bool WaitForExit(int pid, TimeSpan timeout)
    {
        Process process;
        try
        {
            // Throws ArgumentException when no process has this id, which counts as already
            // exited.
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            return true;
        }

        using (process)
        {
            try
            {
                // Returns false only when the timeout elapses first.
                return process.WaitForExit(timeout);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                // The process can no longer be waited on, so it is reported as exited rather than
                // failing startup.
                return true;
            }
        }
    }

    /// <summary>
    /// The "Local\" prefix scopes the name to the current session, so only instances in the same
    /// session contend for it.
    /// </summary>
    public IInstanceLease TryAcquire() => SingleInstance.TryAcquire("Local\\ValneLio.Instance");

    public bool Forward(string[] argv) => SingleInstance.ForwardArgs(argv);
}
