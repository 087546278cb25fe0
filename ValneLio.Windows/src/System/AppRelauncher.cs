using System.Diagnostics;

namespace ValneLio.Windows.System;

/// <summary>
/// Why the relaunch could not start.
/// </summary>
public sealed class RelaunchException : Exception
{
    /// <summary>
    /// Wraps both the unresolved-executable case and a failed process start.
    /// </summary>
    public RelaunchException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Restarts the app. Launch-then-exit: the new instance is started with <c>--relaunch-wait</c>
/// and this process's id, so it can wait for this process before taking the single-instance mutex.
/// </summary>
public sealed class AppRelauncher : Core.Platform.IAppRelauncher
{
    private readonly Func<bool> _releaseSingleInstance;
    private readonly Action _exit;
    private readonly Func<string?> _exePath;
    private readonly Action<string, string> _start;
    private readonly Core.Platform.ILogSink? _log;

    public AppRelauncher(Func<bool> releaseSingleInstance, Action exit, Core.Platform.ILogSink? log = null)
        : this(releaseSingleInstance, exit, exePath: () => Environment.ProcessPath, log: log) { }

    /// <summary>
    /// Lets the process start and executable lookup be replaced, so Relaunch runs without spawning
    /// or exiting.
    /// </summary>
    internal AppRelauncher(
        Func<bool> releaseSingleInstance,
        Action exit,
        Func<string?> exePath,
        Action<string, string>? start = null,
        Core.Platform.ILogSink? log = null)
    {
        _start = start ?? DefaultStart;
        _log = log;
        _releaseSingleInstance = releaseSingleInstance;
        _exit = exit;
        _exePath = exePath;
    }

    /// <summary>
    /// Disposing only frees this process's handle to the child; the child keeps running.
    /// </summary>
    private static void DefaultStart(string exe, string args) =>
        Process.Start(exe, args)?.Dispose();

    /// <summary>
    /// Spawns the replacement FIRST, releases the mutex, THEN exits. A failed release is logged;
    /// the exit still happens.
    /// </summary>
    public void Relaunch()
    {
        // A missing or deleted executable throws before anything starts, so this instance keeps
        // running and keeps the mutex.
        var exe = _exePath();
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
        {
            throw new RelaunchException("Current executable could not be resolved");
        }
        // The replacement starts before the mutex is released. If the start fails, this instance
        // throws and neither releases nor exits.
        try
        {
            _start(exe, $"--relaunch-wait {Environment.ProcessId}");
        }
        catch (Exception ex)
        {
            throw new RelaunchException("Relaunch failed", ex);
        }
        // The replacement waits on this process id, so a failed release is only logged and the
        // exit still follows.
        if (!_releaseSingleInstance())
        {
            _log?.Log(
                Core.Platform.LogCategory.Lifecycle,
                Core.Platform.LogLevel.Error,
                "relaunch_release_failed");
        }
        _exit();
    }
}
