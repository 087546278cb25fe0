/*
 * Drives the progress row shown while text recognition warm-up is Preparing. It listens for the
 * AppModel's WarmUp changes to show or hide the row, and while the row is shown it runs a
 * one-second tick that refreshes time left, progress and accessible name from the clock. Dispose
 * detaches from the model and stops the tick.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Windows.Overlay;

namespace ValneLio.Windows.ViewModels;

public sealed class WarmUpRowViewModel : ObservableObject, IDisposable
{
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);

    private readonly AppModel _model;
    private readonly IClock _clock;
    private readonly IOverlayScheduler _scheduler;
    private IDisposable? _tick;
    private bool _disposed;

    public WarmUpRowViewModel(AppModel model, IClock clock, IOverlayScheduler scheduler)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        _model.PropertyChanged += OnModelChanged;
        UpdateTicking();
    }

    public bool IsVisible => _model.WarmUp is TextRecognitionWarmUp.Preparing;

    public string Title => "Getting ValneLio ready";

    /// <summary>
    /// Empty when hidden, while AccessibleName is still built from the remaining seconds.
    /// </summary>
    public string TimeLeft =>
        IsVisible ? TextRecognitionWarmUpCopy.ShortTimeLeft(SecondsLeft) : "";

    public double Progress => _model.WarmUp.Progress(_clock.UtcNow);

    public string AccessibleName =>
        $"{Title}. {TextRecognitionWarmUpCopy.TimeLeft(SecondsLeft)}.";

    /// <summary>
    /// A missing remaining time reads as 0 seconds.
    /// </summary>
    private int SecondsLeft => _model.WarmUp.SecondsRemaining(_clock.UtcNow) ?? 0;

    private void OnModelChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property changed, so it is handled like a
        // WarmUp change.
        if (_disposed || e.PropertyName is not (null or "" or nameof(AppModel.WarmUp)))
        {
            return;
        }

        UpdateTicking();
        RaiseAll();
    }

    private void UpdateTicking()
    {
        if (IsVisible)
        {
            // ??= keeps a single tick subscription while visible; hiding disposes it.
            _tick ??= _scheduler.Every(TickInterval, OnTick);
        }
        else
        {
            _tick?.Dispose();
            _tick = null;
        }
    }

    private void OnTick()
    {
        // Ticks arriving after disposal are ignored.
        if (_disposed)
        {
            return;
        }

        OnPropertyChanged(nameof(TimeLeft));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(AccessibleName));
    }

    private void RaiseAll()
    {
        OnPropertyChanged(nameof(IsVisible));
        OnTick();
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _model.PropertyChanged -= OnModelChanged;
        _tick?.Dispose();
        _tick = null;
    }
}
