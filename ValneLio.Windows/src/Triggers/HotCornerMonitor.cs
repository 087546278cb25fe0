/*
 * Polls the pointer on a periodic timer and reports when it has stayed inside one configured
 * corner of the monitor under it for a dwell period. Start installs a new Run, which holds the
 * settings and the timer, under _gate and starts a background loop for it. Each tick checks that
 * its Run is still the current one, so late ticks from a replaced or stopped run change nothing.
 * The entry state (entry time, monitor, fired flag) is shared under _gate. Events are raised
 * outside the lock, after a second check that the run is still current.
 */
using ValneLio.Core.Models;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Triggers;

/// <summary>
/// Fires when the pointer has stayed in one configured screen corner for the
/// dwell period.
/// </summary>
public sealed class HotCornerMonitor
{
    /// <summary>
    /// Minimum gap between DwellStarted raises: raised at t=0, a re-entry at t=1.5s stays silent,
    /// while one at t=2.0s raises again.
    /// </summary>
    internal static readonly TimeSpan DwellStartedInterval = TimeSpan.FromSeconds(2);

    private readonly IMonitorLocator _monitors;
    private readonly IClock _clock;
    private readonly Func<(int X, int Y)> _cursor;
    private Run? _run;
    private DateTimeOffset? _enteredAt;
    private MonitorId? _entryMonitor;
    private bool _firedForEntry;
    /// <summary>
    /// Not cleared by ResetEntry, so the throttle spans separate entries and restarts.
    /// </summary>
    private DateTimeOffset? _lastDwellStarted;
    private readonly object _gate = new();

    /// <summary>Fires once per eligible dwell, on the monitor that fired.</summary>
    public event Action<MonitorId>? Fired;

    /// <summary>Fires on entering the corner, at most once every two seconds.</summary>
    public event Action? DwellStarted;

    internal event Action? Ticked;

    public HotCornerMonitor(
        IMonitorLocator monitors,
        IClock clock,
        Func<(int, int)>? cursor = null)
    {
        _monitors = monitors;
        _clock = clock;
        _cursor = cursor ?? ReadCursor;
    }

    internal bool IsRunning
    {
        get { lock (_gate) return _run is not null; }
    }

    public void Start(
        ScreenCorner corner, double cornerSizeLogical, TimeSpan dwell, TimeSpan poll)
    {
        // A non-positive poll period is rejected before any state changes.
        if (poll <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(poll));
        var run = new Run(corner, cornerSizeLogical, dwell, new PeriodicTimer(poll));
        Run? previous;
        lock (_gate)
        {
            previous = _run;
            _run = run;
            // A new configuration always starts a fresh dwell.
            ResetEntry();
        }
        // Reconfiguration disables the previous timer before its final tick.
        previous?.Timer.Dispose();
        // Not awaited; the loop ends once this run's timer is disposed.
        _ = Task.Run(() => LoopAsync(run));
    }

    public void Stop()
    {
        Run? run;
        // The run is detached under the lock; its timer is disposed outside it.
        lock (_gate) { run = _run; _run = null; ResetEntry(); }
        run?.Timer.Dispose();
    }

    private async Task LoopAsync(Run run)
    {
        // Returns false after the timer is disposed, which ends the loop.
        while (await run.Timer.WaitForNextTickAsync().ConfigureAwait(false))
        {
            try { Tick(run); }
            catch (Exception) { /* a monitor-query failure must not kill the timer */ }
        }
    }

    /// <summary>Synchronous poll step for deterministic tests.</summary>
    internal void Tick()
    {
        Run? run;
        lock (_gate) run = _run;
        if (run is not null) Tick(run);
    }

    private void Tick(Run run)
    {
        // The pointer and monitor are read before taking the lock, because both call out of this
        // class.
        var (x, y) = _cursor();
        var monitor = _monitors.MonitorUnderPointer();
        bool emitStarted = false;
        MonitorId? firedOn = null;

        lock (_gate)
        {
            // A tick from a replaced or stopped run is dropped.
            if (!ReferenceEquals(_run, run)) return;

            // The corner size is logical and is scaled to pixels: 5 logical units on a 1.5 scale
            // monitor give 7.5 px.
            if (monitor is null || !IsInside(
                    x, y, monitor.Bounds, run.Corner, run.CornerSize * monitor.Scale))
            {
                ResetEntry();
            }
            else
            {
                var now = _clock.UtcNow;
                // A new entry begins on first arrival, or when the pointer reaches the corner of a
                // different monitor.
                if (_enteredAt is null || _entryMonitor != monitor.Id)
                {
                    _enteredAt = now;
                    _entryMonitor = monitor.Id;
                    _firedForEntry = false;
                    if (_lastDwellStarted is not { } lastStarted
                        || now - lastStarted >= DwellStartedInterval)
                    {
                        _lastDwellStarted = now;
                        emitStarted = true;
                    }
                }

                // Fires once per entry: with a 1s dwell and a 0.25s poll, entering at t=0 fires on
                // the t=1.0 tick, and later ticks stay silent until the pointer leaves.
                if (!_firedForEntry && now - _enteredAt.Value >= run.Dwell)
                {
                    _firedForEntry = true;
                    firedOn = monitor.Id;
                }
            }
        }

        // A Stop or Start that happened after the lock was released suppresses both events. Ticked
        // is raised either way.
        if (emitStarted && IsCurrent(run)) DwellStarted?.Invoke();
        if (firedOn is { } monitorId && IsCurrent(run)) Fired?.Invoke(monitorId);
        Ticked?.Invoke();
    }

    internal static bool IsInside(
        int x, int y, RectI bounds, ScreenCorner corner, double tolerancePx)
    {
        // Bounds are inclusive: X=0 and Width=1920 give right=1919, so x=1915 counts as east for a
        // tolerance of 5 (1919-1915=4).
        var right = bounds.X + bounds.Width - 1;
        var bottom = bounds.Y + bounds.Height - 1;
        if (x < bounds.X || x > right || y < bounds.Y || y > bottom) return false;
        var west = x - bounds.X <= tolerancePx;
        var east = right - x <= tolerancePx;
        var north = y - bounds.Y <= tolerancePx;
        var south = bottom - y <= tolerancePx;
        return corner switch
        {
            ScreenCorner.TopLeft => west && north,
            ScreenCorner.TopRight => east && north,
            ScreenCorner.BottomLeft => west && south,
            ScreenCorner.BottomRight => east && south,
            _ => false,
        };
    }

    private bool IsCurrent(Run run)
    {
        lock (_gate) return ReferenceEquals(_run, run);
    }

    private void ResetEntry()
    {
        _enteredAt = null;
        _entryMonitor = null;
        _firedForEntry = false;
    }

    /// <summary>
    /// A failed read yields int.MinValue for both coordinates, which IsInside rejects for any
    /// bounds starting above that value, so the entry resets.
    /// </summary>
    private static (int X, int Y) ReadCursor()
        => global::Windows.Win32.PInvoke.GetCursorPos(out var p)
            ? (p.X, p.Y)
            : (int.MinValue, int.MinValue);

    /// <summary>
    /// Each Start makes a new instance, and its reference identity marks which run is current.
    /// </summary>
    private sealed class Run(
        ScreenCorner corner, double cornerSize, TimeSpan dwell, PeriodicTimer timer)
    {
        public ScreenCorner Corner { get; } = corner;
        public double CornerSize { get; } = cornerSize;
        public TimeSpan Dwell { get; } = dwell;
        public PeriodicTimer Timer { get; } = timer;
    }
}
