using ValneLio.Core.Platform;

namespace ValneLio.Windows.Capture;

/// <summary>
/// Capture backend selection for <see cref="IScreenCapturer"/>. The primary backend is used until it fails;
/// the fallback backend is then used and its first use is recorded once in the log.
/// </summary>
public sealed class CaptureSelector : IScreenCapturer
{
    internal const string FallbackLogLine = "capture_backend=gdi";

    private readonly IScreenCapturer _primary;
    private readonly IScreenCapturer _fallback;
    private readonly ILogSink _log;
    /// <summary>
    /// Set only on NotSupportedException. Other backend failures fall back for this call only, and
    /// the next capture tries the primary again.
    /// </summary>
    private volatile bool _primaryUnsupported;
    private int _fallbackLogged;

    public CaptureSelector(IScreenCapturer primary, IScreenCapturer fallback, ILogSink log)
    {
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public async Task<ICapturedImage> CaptureAsync(
        MonitorId monitor, bool cropToWorkArea, CancellationToken ct)
    {
        if (!_primaryUnsupported)
        {
            try
            {
                // Failures after cancellation, and exceptions that are not backend failures,
                // propagate instead of falling back.
                return await _primary.CaptureAsync(monitor, cropToWorkArea, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (IsBackendFailure(e) && !ct.IsCancellationRequested)
            {
                if (e is NotSupportedException) _primaryUnsupported = true;
            }
        }

        // Logged once per selector; Interlocked keeps concurrent captures from logging twice.
        if (Interlocked.Exchange(ref _fallbackLogged, 1) == 0)
            _log.Log(LogCategory.Capture, LogLevel.Information, FallbackLogLine);
        return await _fallback.CaptureAsync(monitor, cropToWorkArea, ct).ConfigureAwait(false);
    }

    public void WarmUp()
    {
        if (_primaryUnsupported) return;
        try { _primary.WarmUp(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // CaptureAsync owns any later fallback decision and logs it there, not inside this warmup.
        }
    }

    /// <summary>
    /// COM failures, timeouts and NotSupportedException count as backend failures; anything else
    /// reaches the caller.
    /// </summary>
    internal static bool IsBackendFailure(Exception e) =>
        WgcScreenCapturer.IsComFailure(e) || e is NotSupportedException or TimeoutException;
}
