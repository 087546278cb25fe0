/*
 * Debounces slider changes: each Preview records the value and restarts a 250 ms wait, and a save
 * runs only when the wait ends without another preview or when CommitAsync is called. For previews
 * at 0, 100 and 200 ms, a single save of the last value runs near 450 ms.
 */
namespace ValneLio.Windows.ViewModels;

public sealed class SliderCommit
{
    public static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(250);

    private readonly Func<double, Task> _save;
    private readonly Func<TimeSpan, CancellationToken, Task> _wait;
    private CancellationTokenSource? _timer;

    public SliderCommit(Func<double, Task> save, Func<TimeSpan, CancellationToken, Task>? wait = null)
    {
        _save = save ?? throw new ArgumentNullException(nameof(save));
        _wait = wait ?? Task.Delay;
    }

    public double? Pending { get; private set; }

    public void Preview(double value)
    {
        Pending = value;
        _timer?.Cancel();

        var timer = new CancellationTokenSource();
        _timer = timer;
        _ = SaveAfterDelayAsync(timer);
    }

    public Task CommitAsync()
    {
        _timer?.Cancel();
        _timer = null;

        if (Pending is not { } value)
        {
            return Task.CompletedTask;
        }

        // Pending is cleared before saving so that a failed save can put the value back.
        Pending = null;
        return _save(value);
    }

    private async Task SaveAfterDelayAsync(CancellationTokenSource timer)
    {
        try
        {
            await _wait(Delay, timer.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Skips a wait that finished without honouring cancellation after a newer preview or a
        // commit replaced or cleared the timer.
        if (_timer != timer || timer.IsCancellationRequested)
        {
            return;
        }

        var value = Pending;
        try
        {
            await CommitAsync();
        }
        catch (Exception)
        {
            // Keep the value so the next commit can save it again.
            Pending ??= value;
        }
    }
}
