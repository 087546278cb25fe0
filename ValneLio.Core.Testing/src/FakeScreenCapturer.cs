using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>Screen capture, faked: returns a fixed-size image (unit tests exercise control flow,
/// not capture fidelity), records every request, and errors are injectable through ToThrow.</summary>
public sealed class FakeScreenCapturer : IScreenCapturer
{
    public List<(MonitorId Monitor, bool CropToWorkArea)> Captures { get; } = [];
    public int WarmUpCount { get; private set; }

    public Exception? ToThrow { get; set; }

    public Task<ICapturedImage> CaptureAsync(MonitorId monitor, bool cropToWorkArea, CancellationToken ct)
    {
        // Recorded before the throw check, so failed captures still appear.
        Captures.Add((monitor, cropToWorkArea));
        if (ToThrow is { } error) return Task.FromException<ICapturedImage>(error);
        // A new image every call, always 1920 by 1080.
        return Task.FromResult<ICapturedImage>(new FakeCapturedImage(1920, 1080, 1d));
    }

    public void WarmUp() => WarmUpCount++;
}
