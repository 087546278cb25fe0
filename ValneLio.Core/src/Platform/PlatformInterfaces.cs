using ValneLio.Core.Analysis;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;

namespace ValneLio.Core.Platform;

public interface IClock
{
    /// <summary>
    /// LeetCodeAnswerStream times its publish window against this value. With a clock that never
    /// advances, every delta after the first waits a full interval for the timer.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}

/// <summary>Text clipboard; every write returns the clipboard's change counter after it.</summary>
public interface IClipboard
{
    /// <summary>
    /// This reads the counter without writing. A value taken here and later passed to
    /// ClearIfUnchanged would clear whatever is on the clipboard now, not only ValneLio's own copy.
    /// </summary>
    long CurrentSequence { get; }
    /// <summary>
    /// The returned counter is what ClipboardTracker.Record keeps, so a later clear can tell
    /// whether anything was copied since this write.
    /// </summary>
    long WriteText(string text);
    /// <summary>Clears only when nothing was copied since <paramref name="sequence"/>.</summary>
    bool ClearIfUnchanged(long sequence);
}

public interface IAccessibilitySettings
{
    bool ReduceMotion { get; }
    bool ReduceTransparency { get; }
}

public interface IAppRelauncher
{
    void Relaunch();
}

public interface IBrowserLauncher
{
    Task OpenAsync(Uri url, CancellationToken ct);
}

/// <summary>A captured screen image; the platform owns its pixels.</summary>
public interface ICapturedImage : IDisposable
{
    int PixelWidth { get; }
    int PixelHeight { get; }
    double PointPixelScale { get; }
}

public interface IImageEncoder
{
    /// <summary>
    /// The image is passed by reference, so it must not be disposed until the returned task
    /// completes. The same holds for RecognizeAsync.
    /// </summary>
    Task<ReducedImage> EncodeAsync(ICapturedImage image, int longEdge, double jpegQuality, CancellationToken ct);
}

public interface ILaunchAtLogin
{
    bool IsEnabled { get; }
    void SetEnabled(bool enabled);
}

public interface ILogSink
{
    void Log(LogCategory category, LogLevel level, string message);
}

public interface IMainThread
{
    bool IsCurrent { get; }
    void Post(Action action);
    Task RunAsync(Func<Task> action);
}

public interface IMonitorLocator
{
    MonitorGeometry? MonitorUnderPointer();
    MonitorGeometry Primary();
    IReadOnlyList<MonitorGeometry> All();
}

public interface INotifier
{
    Task NotifyAsync(string title, string body, CancellationToken ct);
}

public interface IScreenCapturer
{
    Task<ICapturedImage> CaptureAsync(MonitorId monitor, bool cropToWorkArea, CancellationToken ct);
    void WarmUp();
}

public interface ISecretStore
{
    string? Read(string key);
    void Write(string key, string value);
    void Delete(string key);
}

public interface ISoundPlayer
{
    void Beep();
}

/// <summary>A result card that fills in while the answer streams.</summary>
public interface IStreamingResult
{
    bool IsOpen { get; }
    void Append(string text);
    void Finish(AnalysisResult result, bool copied);
    void Fail(string message);
}

public interface ITextRecognizer
{
    string EngineName { get; }
    Task<bool> WarmUpAsync(CancellationToken ct);
    Task<IReadOnlyList<TextFragment>> RecognizeAsync(ICapturedImage image, CancellationToken ct);
}

public interface ITriggerSource
{
    event Action<MonitorId>? Triggered;
    event Action? DwellStarted;
    void Configure(TriggerConfiguration config);
    void Stop();
}

public interface IUpdateService
{
    UpdateState State { get; }
    string? AvailableVersion { get; }
    DateTimeOffset? LastChecked { get; }
    bool InterruptionActive { get; }
    bool AutomaticChecks { get; set; }
    event Action? StateChanged;
    void CheckNow();
    void Install();
    void SetInterruptionActive(bool active);
}

public interface IHotKeyRegistrar
{
    IDisposable Register(HotKey key, Action onPressed);
    IDisposable RegisterEscape(Action onPressed);
    IDisposable RegisterOverlayKey(OverlayStepKey key, Action onPressed);
}

public enum LogCategory
{
    Account,
    App,
    Audio,
    Auth,
    Capture,
    Companion,
    Composition,
    Configuration,
    Events,
    Lifecycle,
    Live,
    Network,
    Overlay,
    Relay,
    Settings,
    Startup,
    State,
    System,
    Timing,
    Trigger,
    Ui,
}

public enum LogLevel
{
    /// <summary>
    /// Levels are declared from least to most severe, so their numeric values order by severity.
    /// </summary>
    Trace,
    Debug,
    Information,
    Notice,
    Warning,
    Error,
}

public enum UpdateState
{
    Idle,
    Checking,
    Available,
    Downloading,
    ReadyToInstall,
    Installing,
    Failed,
}

public enum UpdateNoticeKind
{
    Available,
    ReadyToInstall,
    Failed,
}

/// <summary>Where the device was found signed in elsewhere during an analysis.</summary>
public enum EvictedOrigin
{
    BeforeCapture,
    AfterUpload,
}

public enum AnalysisState
{
    Idle,
    Capturing,
    Analyzing,
    ShowingResult,
}
