using ValneLio.Live.Speech;

namespace ValneLio.Live.Session;

/// <summary>Why setup failed.</summary>
public enum LiveSetupFailure
{
    /// <summary>The disk can't hold the setup.</summary>
    InsufficientDiskSpace,
    /// <summary>The download didn't finish.</summary>
    Download,
    /// <summary>Speech setup didn't finish on this computer.</summary>
    SpeechSetup,
}

/// <summary>
/// Downloading, Verifying and PreparingSpeech count as running (see IsRunning). While running,
/// Download is a no-op and StageText names the stage.
/// </summary>
public enum LiveSetupStateKind
{
    /// <summary>Nothing installed and nothing started.</summary>
    NotInstalled,
    /// <summary>Downloading; progress 0…1.</summary>
    Downloading,
    /// <summary>Verifying or installing downloaded files.</summary>
    Verifying,
    /// <summary>Models are ready; preparing speech recognition.</summary>
    PreparingSpeech,
    /// <summary>Ready to start.</summary>
    Ready,
    /// <summary>Stopped; the failure explains why.</summary>
    Failed,
}

/// <summary>What the Live settings page renders for its model-setup section.</summary>
public sealed record LiveSetupState(
    LiveSetupStateKind Kind,
    double Fraction = 0,
    long Bytes = 0,
    long Total = 0,
    LiveSetupFailure? Failure = null,
    long Required = 0,
    long Available = 0,
    SpeechSetupStage? Stage = null)
{
    /// <summary>
    /// Shared instances. Records compare by value, so SetProperty raises no change when State is
    /// set to an equal value.
    /// </summary>
    public static LiveSetupState NotInstalled { get; } = new(LiveSetupStateKind.NotInstalled);
    public static LiveSetupState Verifying { get; } = new(LiveSetupStateKind.Verifying,
        Stage: SpeechSetupStage.Verifying);
    public static LiveSetupState PreparingSpeech { get; } = new(LiveSetupStateKind.PreparingSpeech,
        Stage: SpeechSetupStage.CheckingEngine);
    public static LiveSetupState Ready { get; } = new(LiveSetupStateKind.Ready);

    /// <summary>
    /// Fraction is expected in 0…1. The stage parameter lets the NVIDIA library download reuse the
    /// Downloading kind with its own label.
    /// </summary>
    public static LiveSetupState Downloading(
        double fraction,
        long bytes,
        long total,
        SpeechSetupStage stage = SpeechSetupStage.DownloadingModel) =>
        new(LiveSetupStateKind.Downloading, fraction, bytes, total,
            Stage: stage);

    /// <summary>
    /// Progress fields are zeroed. Required and Available matter only for InsufficientDiskSpace,
    /// where FailureMessage prints them in megabytes.
    /// </summary>
    public static LiveSetupState Failed(LiveSetupFailure failure, long required = 0, long available = 0)
        => new(LiveSetupStateKind.Failed, 0, 0, 0, failure,
            Required: required, Available: available,
            Stage: SpeechSetupStage.Failed);

    /// <summary>Map speech setup progress onto the page's state.</summary>
    public static LiveSetupState From(SpeechSetupProgress p) => p.Stage switch
    {
        SpeechSetupStage.DownloadingModel or SpeechSetupStage.DownloadingNvidia =>
            Downloading(p.Fraction, p.Bytes, p.TotalBytes, p.Stage),
        SpeechSetupStage.Verifying or SpeechSetupStage.Installing =>
            new LiveSetupState(LiveSetupStateKind.Verifying, p.Fraction, p.Bytes, p.TotalBytes,
                Stage: p.Stage),
        SpeechSetupStage.Done => Ready,
        SpeechSetupStage.Failed =>
            Failed(LiveSetupFailure.SpeechSetup),
        _ => new LiveSetupState(LiveSetupStateKind.PreparingSpeech, p.Fraction, p.Bytes, p.TotalBytes,
            Stage: p.Stage),
    };

    // Bindable conveniences: one source of truth so the page can't drift from the tests.
    public bool IsReady => Kind == LiveSetupStateKind.Ready;
    /// <summary>
    /// Failed, Ready and NotInstalled are not running, so Download may start again from any of
    /// them.
    /// </summary>
    public bool IsRunning => Kind is LiveSetupStateKind.Downloading or LiveSetupStateKind.Verifying
        or LiveSetupStateKind.PreparingSpeech;

    /// <summary>
    /// Rounds half up. For example, 1,499,999 bytes gives 1 MB and 1,500,000 bytes gives 2 MB.
    /// </summary>
    public long DownloadedMegabytes => LiveSetup.Megabytes(Bytes);
    public long TotalMegabytes => LiveSetup.Megabytes(Total);

    /// <summary>
    /// Null whenever Failure is null, which covers every kind except Failed.
    /// </summary>
    public string? FailureMessage => Failure switch
    {
        LiveSetupFailure.InsufficientDiskSpace =>
            $"Not enough disk space: Live needs {LiveSetup.Megabytes(Required)} MB free ({LiveSetup.Megabytes(Available)} MB available)",
        LiveSetupFailure.Download =>
            "The download didn’t finish. Check your connection and try again",
        LiveSetupFailure.SpeechSetup =>
            "Speech setup didn’t finish on this computer. Try again",
        _ => null,
    };

    /// <summary>What the page names beside the progress while setup runs. Only the stages that
    /// run during setup have a name.</summary>
    public string? StageText => IsRunning ? Stage switch
    {
        SpeechSetupStage.Detecting => "Checking this computer…",
        SpeechSetupStage.DownloadingModel => "Downloading the speech model…",
        SpeechSetupStage.DownloadingNvidia => "Downloading NVIDIA’s graphics card libraries…",
        SpeechSetupStage.Verifying => "Verifying…",
        SpeechSetupStage.Installing => "Installing…",
        SpeechSetupStage.CheckingEngine => "Setting up speech recognition…",
        SpeechSetupStage.MeasuringProcessor => "Checking this computer’s speed…",
        _ => null,
    } : null;
}
