using System.Threading;
using ValneLio.Core.Models;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Triggers;

/// <summary>
/// Composes the corner detector and the thread-owned hotkey into one
/// reconfigurable trigger signal. Raises are delivered on the synchronization
/// context current at configuration: dwell from the detector's poll thread,
/// hotkeys from the message loop (FR-061, FR-224).
/// </summary>
public sealed class WindowsTriggerSource : ITriggerSource
{
    private readonly GlobalHotKey _hotkeys;
    private readonly HotCornerMonitor _corner;
    private readonly IMonitorLocator _monitors;
    private readonly ILogSink? _log;
    private IDisposable? _hotkey;
    private Action<MonitorId>? _cornerFired;
    private Action? _cornerDwell;
    private int _generation;

    /// <summary>
    /// Every activation raised for the configured mode; the controller's
    /// central trigger control decides whether it becomes an action.
    /// </summary>
    public event Action<MonitorId>? Triggered;

    /// <summary>Hover preparation; corner mode only. The controller may warm
    /// in response and never commits an action from this signal.</summary>
    public event Action? DwellStarted;

    public WindowsTriggerSource(
        GlobalHotKey hotkeys, HotCornerMonitor corner, IMonitorLocator monitors,
        ILogSink? log = null)
    {
        _hotkeys = hotkeys;
        _corner = corner;
        _monitors = monitors;
        _log = log;
    }

    public void Configure(TriggerConfiguration config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Releases the previous subscriptions and hotkey and advances the generation before the
        // new configuration starts.
        Stop();
        var generation = Interlocked.Increment(ref _generation);
        // Handlers re-check the generation on the application thread, so a
        // trigger queued before Stop can never surface after Stop returns.
        var context = SynchronizationContext.Current;
        // Any other mode leaves the source idle after Stop.
        switch (config.Mode)
        {
            case ActivationMode.HotCorner:
                // Stored so Stop can unsubscribe these exact delegate instances.
                _cornerFired = id => Deliver(context, generation,
                    () => Triggered?.Invoke(id));
                _cornerDwell = () => Deliver(context, generation,
                    () => DwellStarted?.Invoke());
                _corner.Fired += _cornerFired;
                _corner.DwellStarted += _cornerDwell;
                // A non-positive PollSeconds makes Start throw.
                _corner.Start(config.Corner, config.CornerSize,
                    TimeSpan.FromSeconds(config.DwellSeconds),
                    TimeSpan.FromSeconds(config.PollSeconds));
                break;
            case ActivationMode.Hotkey:
                _hotkey = _hotkeys.Register(
                    config.HotKey, () => Deliver(context, generation, RaiseForPointer));
                break;
        }
    }

    public void Stop()
    {
        // Invalidate first, so a trigger already queued cannot surface after
        // Stop returns; teardown of the old configuration never raises.
        Interlocked.Increment(ref _generation);
        // Stopped first so no new tick fires while the handlers are being detached.
        _corner.Stop();
        if (_cornerFired is not null) _corner.Fired -= _cornerFired;
        if (_cornerDwell is not null) _corner.DwellStarted -= _cornerDwell;
        _cornerFired = null;
        _cornerDwell = null;
        var hotkey = _hotkey;
        _hotkey = null;
        try { hotkey?.Dispose(); } catch (Exception) { /* a failed unregistration must not stop teardown */ }
    }

    private void Deliver(
        SynchronizationContext? context, int generation, Action raise)
    {
        // Already on the target context, so it raises inline without a post.
        if (context is null || SynchronizationContext.Current == context)
        {
            RaiseIfCurrent(generation, raise);
            return;
        }
        context.Post(_ => RaiseIfCurrent(generation, raise), null);
    }

    private void RaiseIfCurrent(int generation, Action raise)
    {
        // Checked when the raise runs on the target thread, not when it was queued.
        if (Volatile.Read(ref _generation) != generation) return;
        try
        {
            raise();
        }
        // A misbehaving subscriber must not break the controller's trigger
        // control for the rest of the process.
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Log(LogCategory.Lifecycle, LogLevel.Error,
                $"Trigger handler failed; errorType={ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Runs in the hotkey callback (FR-224, FR-061) and triggers on the
    /// monitor under the pointer, or the primary monitor.
    /// </summary>
    private void RaiseForPointer()
    {
        MonitorGeometry monitor;
        // Primary throws when no monitor is found. The trigger is logged and dropped.
        try { monitor = _monitors.MonitorUnderPointer() ?? _monitors.Primary(); }
        catch (InvalidOperationException ex)
        {
            _log?.Log(LogCategory.Lifecycle, LogLevel.Error,
                $"Trigger ignored: no monitor; errorType={ex.GetType().Name}");
            return;
        }
        Triggered?.Invoke(monitor.Id);
    }
}
