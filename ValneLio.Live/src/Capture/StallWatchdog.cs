using ValneLio.Live.Answer;
using ValneLio.Live.Audio;

namespace ValneLio.Live.Capture;

/// <summary>
/// Reports when capture buffers stop arriving, so a capture that has silently hung can be dealt with.
/// </summary>
/// <remarks>
/// A hung capture raises no error: it simply stops delivering. This polls how long it has been since the
/// last buffer and hands the silence to the injected handler, once per stall.
/// </remarks>
public sealed class StallWatchdog : IDisposable
{
    /// <summary>How often silence is measured. Well above any packet rate, so a busy capture does nothing.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    private readonly TimeProvider _time;
    private readonly ulong _thresholdNs;
    private readonly Action<double> _onStall;

    /// <summary>Guards the state below. Every entry point can arrive off the audio thread, and teardown must be idempotent.</summary>
    private readonly object _gate = new();

    private StallTracker _tracker;
    private ITimer? _timer;

    /// <param name="onStall">Receives seconds of silence. Injected because what the app does about it, and which thread it may use, are decisions this type must not make.</param>
    /// <param name="time">Injected so tests drive the clock rather than wait on it.</param>
    public StallWatchdog(Action<double> onStall, TimeProvider? time = null, double thresholdSeconds = 3)
    {
        _onStall = onStall;
        _time = time ?? TimeProvider.System;
        // For example, 3 seconds becomes 3_000_000_000 ns.
        _thresholdNs = (ulong)(thresholdSeconds * 1e9);
        // Built here so NoteBuffer has a tracker before Start. Start replaces it.
        _tracker = new StallTracker(NowNs(), _thresholdNs);
    }

    private ulong NowNs() => AnswerEngine.MonotonicNs(_time);

    /// <summary>Measure from NOW, so a capture that starts late is not reported as stalled from session start.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // A fresh tracker also clears any stall already reported, so a restart can report
            // again.
            _tracker = new StallTracker(NowNs(), _thresholdNs);
            // A repeated Start leaves only one timer running.
            _timer?.Dispose();
            _timer = _time.CreateTimer(OnTimerTick, null, PollInterval, PollInterval);
        }
    }

    /// <summary>Any audio at all, from either stream, proves the foreign side is alive.</summary>
    public void NoteBuffer()
    {
        lock (_gate) { _tracker.NoteBuffer(NowNs()); }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            // Null marks the watchdog stopped; a tick that is already queued checks this and
            // returns.
            _timer = null;
        }
    }

    public void Dispose() => Stop();

    /// <summary>Timer callback.</summary>
    /// <remarks>
    /// The stall is reported outside the lock, so a handler that stops the watchdog cannot deadlock on it.
    /// </remarks>
    private void OnTimerTick(object? _)
    {
        double? stalled;
        lock (_gate)
        {
            // A tick can queue while Stop waits on the provider's lock.
            if (_timer is null) { return; }
            stalled = _tracker.Poll(NowNs());
        }

        if (stalled is { } seconds)
        {
            // The handler runs on the timer's thread.
            _onStall(seconds);
        }
    }
}
