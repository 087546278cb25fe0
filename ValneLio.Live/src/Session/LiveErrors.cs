
namespace ValneLio.Live.Session;

/// <summary>
/// Error-kind → display text for LiveWindow's single in-page
/// notice line (V2 spec A2.1: "Sign in to use Live", "Live
/// needs microphone access", "Live needs Windows 11…", "The
/// speech model could not be downloaded"). Kept here — not in
/// XAML — so the window and its VM share one mapping and
/// tests can pin it.
/// </summary>
public static class LiveErrors
{
    /// <summary>
    /// This is an extension method, so callers write error.Message(). Any value without its own arm
    /// falls to the default text, NotConfigured included, so a newly added LiveError shows
    /// "Download Live first" until it gets its own arm.
    /// </summary>
    public static string Message(this LiveError e) => e switch
    {
        LiveError.NotSignedIn => "Sign in to use Live",
        LiveError.MicDenied => "Live needs microphone access",
        LiveError.AppAudioUnsupported =>
            "Live needs Windows 11 to hear the meeting app",
        LiveError.ModelFailed =>
            "The speech model could not be downloaded",
        LiveError.LiveUnavailable => "Live is unavailable right now",
        LiveError.DailyLimit =>
            "Live paused: monthly limit reached",
        LiveError.Maintenance =>
            "ValneLio is down for maintenance",
        LiveError.WorkerFailed =>
            "The speech engine stopped unexpectedly",
        LiveError.Network =>
            "Can’t reach ValneLio. Check your connection",
        LiveError.UnsupportedLanguage =>
            "The speech model can’t transcribe the chosen " +
            "language. Choose another one in Audio",
        // NotConfigured never surfaces: if live isn't
        // configured, we don't call the backend at all — the
        // prompt says "Download Live" and stops.
        _ => "Download Live first",
    };
}
