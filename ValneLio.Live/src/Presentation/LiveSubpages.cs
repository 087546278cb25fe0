using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValneLio.Live.Presentation;

public sealed record ContextHintMotion(TimeSpan Duration, bool Slides)
{
    /// <summary>
    /// Reduced motion gets a shorter transition (160 ms instead of 300 ms) and no slide.
    /// </summary>
    public static ContextHintMotion For(bool reduceMotion) =>
        new(TimeSpan.FromMilliseconds(reduceMotion ? 160 : 300), !reduceMotion);
}

/// Feedback when context lands: a toast naming the imported title, which
/// clears itself once LifetimeSeconds have passed.
public sealed class LiveContextHint : ObservableObject
{
    public const double LifetimeSeconds = 4.0;
    private readonly Func<double> _now;
    private double _shownAt;
    private string? _title;

    public LiveContextHint(Func<double>? now = null)
    {
        // Stopwatch ticks divided by Frequency give seconds from a monotonic clock. Tests can pass
        // their own clock instead.
        _now = now ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
    }

    /// The imported name — the toast's only content.
    public string? Title => _title;

    /// the full notice line for the title.
    public string? Text => _title is { } t ? LiveContextNotice.Format(t) : null;

    public void Show(string title)
    {
        // Showing the same title again restarts the lifetime without raising any change
        // notification.
        _shownAt = _now();
        SetTitle(title);
    }

    public void Tick()
    {
        if (_title is not null && _now() - _shownAt >= LifetimeSeconds)
        {
            Clear();
        }
    }

    public void Clear()
    {
        _shownAt = 0;
        SetTitle(null);
    }

    private void SetTitle(string? title)
    {
        // Text is derived from Title, so it is announced only when Title actually changed.
        if (SetProperty(ref _title, title, nameof(Title)))
        {
            OnPropertyChanged(nameof(Text));
        }
    }
}
