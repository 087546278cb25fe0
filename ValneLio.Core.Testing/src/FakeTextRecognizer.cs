using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>Text recognition, faked: returns configured fragments, counts warm-ups and recognitions,
/// throws <see cref="ToThrow"/>. <see cref="WarmUpResult"/> can simulate an unavailable provider;
/// <see cref="OnWarmUp"/> and <see cref="OnRecognize"/> run inside the calls for timing tests.</summary>
public sealed class FakeTextRecognizer : ITextRecognizer
{
    public string EngineName { get; set; } = "fake";
    public bool WarmUpResult { get; set; } = true;
    public IReadOnlyList<TextFragment> Fragments { get; set; } = [];
    public TimeSpan Delay { get; set; } = TimeSpan.Zero;
    public Func<CancellationToken, Task<bool>>? OnWarmUp { get; set; }
    public Func<CancellationToken, Task>? OnRecognize { get; set; }
    public Exception? ToThrow { get; set; }

    public int WarmUpCount { get; private set; }
    public int RecognizeCount { get; private set; }

    public Task<bool> WarmUpAsync(CancellationToken ct)
    {
        WarmUpCount++;
        // A set OnWarmUp replaces WarmUpResult entirely.
        return OnWarmUp is { } onWarmUp ? onWarmUp(ct) : Task.FromResult(WarmUpResult);
    }

    public async Task<IReadOnlyList<TextFragment>> RecognizeAsync(ICapturedImage image, CancellationToken ct)
    {
        // Counted before the hook, delay and throw, so failed recognitions still count.
        RecognizeCount++;
        if (OnRecognize is { } onRecognize) await onRecognize(ct);
        // Cancellation during the delay throws before ToThrow is reached.
        if (Delay > TimeSpan.Zero) await Task.Delay(Delay, ct);
        if (ToThrow is { } error) throw error;
        // The same configured list is returned on every call.
        return Fragments;
    }
}
