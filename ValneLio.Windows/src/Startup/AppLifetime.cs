using System;
using ValneLio.Core.Platform;
using ValneLio.Windows.System;

namespace ValneLio.Windows.Startup;

/// <summary>Orchestrates the shutdown order. Each step is isolated in its own try/catch — a
/// single failing step must not abort the remaining teardown.</summary>
public sealed class AppLifetime
{
    private readonly IUpdateService _updates;
    private readonly IDisposable _tray;
    private readonly Action _unregisterNotifications;
    private readonly IInstanceLease? _instance;
    private readonly Action _disposeRemaining;
    private readonly Action _exit;
    private readonly ILogSink _log;
    private bool _ran;

    public AppLifetime(
        IUpdateService updates,
        IDisposable tray,
        Action unregisterNotifications,
        IInstanceLease? instance,
        Action disposeRemaining,
        Action exit,
        ILogSink log)
    {
        _updates = updates;
        _tray = tray;
        _unregisterNotifications = unregisterNotifications;
        _instance = instance;
        _disposeRemaining = disposeRemaining;
        _exit = exit;
        _log = log;
    }

    public bool HasShutDown => _ran;

    /// <summary>Runs the shutdown order: updater, tray, notifications, instance lease,
    /// remaining resources, and finally the exit action. Every step is isolated — one throw
    /// cannot skip the rest. Runs only once.</summary>
    public void Shutdown()
    {
        if (_ran)
        {
            return;
        }

        // The flag is set before any step runs, so a call made from within a step returns
        // immediately.
        _ran = true;
        _log.Log(LogCategory.System, LogLevel.Information, "Shutting down");
        Step("updater", () =>
        {
            // The updater is disposed only if the concrete service implements IDisposable.
            if (_updates is IDisposable disposableUpdates)
            {
                disposableUpdates.Dispose();
            }
        });
        Step("tray", _tray.Dispose);
        Step("notifications", _unregisterNotifications);
        // Releasing the lease lets a later launch become the single instance. A null lease makes
        // this step a no-op.
        Step("instance", () => _instance?.Release());
        Step("resources", _disposeRemaining);
        // Exit runs last so every earlier teardown step has been attempted before the process may
        // end.
        Step("exit", _exit);
    }

    private void Step(string name, Action step)
    {
        try
        {
            step();
        }
        catch (Exception ex)
        {
            // Logs only the step name and the exception type, not the exception message.
            _log.Log(LogCategory.System, LogLevel.Error,
                $"Shutdown step failed; step={name} errorType={ex.GetType().Name}");
        }
    }
}
