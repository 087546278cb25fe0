/*
 * Counts down from a total in seconds against an injected clock, and can be paused and resumed
 * without losing time. Remaining time is measured from a mark (remaining value plus clock reading)
 * that Pause re-bases and Resume restarts. SecondsRemaining changes only when Tick is called,
 * while PreciseRemaining is recomputed on each read.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValneLio.Live.Session;

/// <summary>
/// Interruptible countdown.
/// </summary>
public sealed class LiveCallCountdown : ObservableObject
{
    private readonly Func<double> _clock;
    private double _remainingAtMark;
    private double _markTime;
    private bool _isPaused;
    private int _secondsRemaining;

    public LiveCallCountdown(double total, Func<double> clock)
    {
        Total = total;
        _clock = clock;
        _remainingAtMark = total;
        _markTime = clock();
        _secondsRemaining = (int)Math.Ceiling(total);
    }

    public double Total { get; }

    public bool IsPaused
    {
        get => _isPaused;
        private set => SetProperty(ref _isPaused, value);
    }

    public int SecondsRemaining
    {
        get => _secondsRemaining;
        private set => SetProperty(ref _secondsRemaining, value);
    }

    /// <summary>
    /// While running, the time since the mark is subtracted and the result floored at 0; e.g. total
    /// 20 after 7.5 seconds gives 12.5.
    /// </summary>
    public double PreciseRemaining => IsPaused
        ? _remainingAtMark
        : Math.Max(0.0, _remainingAtMark - (_clock() - _markTime));

    public double PreciseFraction => Total > 0 ? Math.Clamp(PreciseRemaining / Total, 0.0, 1.0) : 0.0;

    public double SteppedFraction => Total > 0 ? Math.Clamp(SecondsRemaining / (double)Total, 0.0, 1.0) : 0.0;

    public void Pause()
    {
        if (IsPaused) return;
        _remainingAtMark = PreciseRemaining;
        _markTime = _clock();
        IsPaused = true;
    }

    public void Resume()
    {
        if (!IsPaused) return;
        _markTime = _clock();
        IsPaused = false;
    }

    public void Tick()
    {
        // Rounds up, so 12.5 seconds left shows as 13, and 0 appears only once time has run out.
        SecondsRemaining = (int)Math.Ceiling(PreciseRemaining);
    }
}
