using ValneLio.Core.Platform;

namespace ValneLio.Windows.Startup;

/// <summary>
/// The answer the startup sequence gives App.xaml.cs: a command-line action
/// that needs no window at all, or the lease a normal launch owns.
/// </summary>
public sealed record EarlyStart(EarlyExit Exit, IInstanceLease? Instance);

/// <summary>
/// The part of application start-up that decides what a process is allowed to
/// do — reset, unregister, wait for a predecessor, and second-instance
/// handling — ordered as a unit.
///
/// The clean-start action needs the same lease a launch does before it deletes
/// anything, so a second copy cannot do that work underneath a window that is
/// already open; a refusal is an outcome, not an exception. After the reset or
/// unregister action the answer is an exit, not a launch.
/// </summary>
public static class StartupSequence
{
    public static readonly global::System.TimeSpan RelaunchWaitLimit = global::System.TimeSpan.FromSeconds(10);

    public static EarlyStart Run(
        StartupArgs args,
        string[] argv,
        IStartupHost host,
        ILogSink log)
    {
        global::System.ArgumentNullException.ThrowIfNull(args);
        global::System.ArgumentNullException.ThrowIfNull(argv);
        global::System.ArgumentNullException.ThrowIfNull(host);
        global::System.ArgumentNullException.ThrowIfNull(log);

        // Reset is checked before unregister, so when both flags are given only the reset runs.
        if (args.ResetSettings)
        {
            var lease = host.TryAcquire();
            if (lease == null)
            {
                // Deleting the working directory beneath a window that may
                // already be open is what this guard exists to refuse.
                log.Log(LogCategory.Startup, LogLevel.Warning, "Reset skipped; another copy is running");
                // A skipped reset still ends in an exit and never falls through to a normal
                // launch.
                return new EarlyStart(EarlyExit.ResetSettings, null);
            }
            try
            {
                log.Log(LogCategory.Startup, LogLevel.Information, "Resetting settings from the command line");
                // Guard swallows a failed reset, so the process still exits and the finally block
                // still releases the lease.
                Guard(host.ResetUserData, "Reset", log);
            }
            finally
            {
                lease.Release();
            }
            return new EarlyStart(EarlyExit.ResetSettings, null);
        }

        if (args.UnregisterLoginItem)
        {
            // Just the entry; no lease is taken and no data is removed.
            log.Log(LogCategory.Startup, LogLevel.Information, "Unregistering launch at sign-in from the command line");
            Guard(host.DisableLaunchAtLogin, "Unregister", log);
            return new EarlyStart(EarlyExit.UnregisteredLoginItem, null);
        }

        // Waiting before TryAcquire gives the predecessor time to give up its lease. A timeout
        // still continues, and a lease that is still held leads to forwarding below.
        if (args.RelaunchWaitPid is { } predecessor)
        {
            var exited = host.WaitForExit(predecessor, RelaunchWaitLimit);
            log.Log(LogCategory.Startup, exited ? LogLevel.Information : LogLevel.Warning,
                "Relaunch wait finished; parentExited=" + (exited ? "true" : "false"));
        }

        var instance = host.TryAcquire();
        if (instance != null)
        {
            return new EarlyStart(EarlyExit.None, instance);
        }

        // Even when forwarding fails the answer is Forwarded, so this copy never opens a window of
        // its own.
        var forwarded = host.Forward(argv);
        log.Log(LogCategory.Startup, forwarded ? LogLevel.Information : LogLevel.Warning,
            "Another copy is running; forwarded=" + (forwarded ? "true" : "false"));
        return new EarlyStart(EarlyExit.Forwarded, null);
    }

    private static void Guard(global::System.Action step, string name, ILogSink log)
    {
        try
        {
            // Exceptions are swallowed so a failed reset or unregister still ends in its exit.
            // Only the type name is logged.
            step();
        }
        catch (global::System.Exception error)
        {
            log.Log(LogCategory.Startup, LogLevel.Warning,
                name + " failed; errorType=" + error.GetType().Name);
        }
    }
}
