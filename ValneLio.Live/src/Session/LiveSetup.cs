using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Live.Config;
using ValneLio.Live.Model;
using ValneLio.Live.Speech;

namespace ValneLio.Live.Session;

/// <summary>
/// The setup flow for Live's speech model: download, install, verify and prepare speech
/// recognition. Construction never writes to disk or downloads.
/// </summary>
public sealed class LiveSetup : ObservableObject
{
    private readonly SpeechEngineSetup _engine;
    private readonly SynchronizationContext? _ui;
    /// <summary>
    /// Incremented by each Download, and by Select or Cancel mid-run. Callbacks compare their
    /// captured value and drop themselves on a mismatch, so an abandoned run can never overwrite
    /// State.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set from Download until the final result posts, or until Select or Cancel abandon the run.
    /// While it is set, Refresh leaves State to the flow.
    /// </summary>
    private bool _flowRunning;
    private CancellationTokenSource? _cts;

    public LiveSetup(SpeechEngineSetup engine, SynchronizationContext? uiContext = null)
    {
        _engine = engine;
        // With no context passed, the constructing thread's context is captured. If that is null
        // too, Post runs callbacks inline on the reporting thread.
        _ui = uiContext ?? SynchronizationContext.Current;
        // Refresh only reads the engine's status, which keeps construction free of disk writes and
        // downloads.
        Refresh();
    }

    /// <summary>
    /// The adapter ignores CheckEngine's first and third arguments and passes only the path to
    /// checkSpeech.
    /// </summary>
    public LiveSetup(
        ILiveModelSource models,
        Func<string, Task<bool>> checkSpeech,
        SynchronizationContext? uiContext = null,
        ILiveModelSource? multilingualModels = null)
        : this(new SpeechEngineSetup(new SpeechEngineSetupDependencies
        {
            Models = models,
            MultilingualModels = multilingualModels,
            Environment = () => new SpeechBackendEnvironment(),
            CheckEngine = (_, path, _) => checkSpeech(path),
        }), uiContext)
    { }

    /// <summary>Bytes as rounded decimal megabytes.</summary>
    public static long Megabytes(long bytes) => (bytes + 500_000) / 1_000_000;

    public SpeechEngineSetup Engine => _engine;
    public LiveModelSlot Slot => _engine.Slot;

    private LiveSetupState _state = LiveSetupState.NotInstalled;
    public LiveSetupState State { get => _state; private set => SetProperty(ref _state, value); }

    private bool _justFinished;
    /// <summary>True after setup finishes, until cleared by <see cref="AcknowledgeReady"/>.</summary>
    public bool JustFinished { get => _justFinished; private set => SetProperty(ref _justFinished, value); }

    private SpeechSetupNotice _notice;
    public SpeechSetupNotice Notice { get => _notice; private set => SetProperty(ref _notice, value); }

    public string? NoticeMessage => Notice switch
    {
        SpeechSetupNotice.NvidiaDownloadFailed =>
            "NVIDIA’s graphics card libraries didn’t download, so Live uses another speech engine for now. You can try again later",
        SpeechSetupNotice.NvidiaDiskSpace =>
            "There wasn’t enough disk space for NVIDIA’s graphics card libraries, so Live uses another speech engine for now",
        _ => null,
    };

    /// <summary>The selected model's download size, for "≈ NN MB".</summary>
    public long TotalBytes => _engine.Models.Manifest.Bytes;
    /// <summary>Another slot's model size.</summary>
    public long TotalBytesFor(LiveModelSlot slot) => _engine.ModelsFor(slot).Manifest.Bytes;
    /// <summary>Whether the page may show this slot's model as ready.</summary>
    public bool IsInstalled(LiveModelSlot slot) => _engine.IsInstalled(slot);
    /// <summary>Whether any slot's model is on disk.</summary>
    public bool HasAnyInstalledModel => LiveModelSlots.All.Any(IsInstalled);
    /// <summary>One-click switch: the other slot's model is already on disk.</summary>
    public bool OtherModelInstalled => IsInstalled(Slot == LiveModelSlot.English
        ? LiveModelSlot.Multilingual : LiveModelSlot.English);
    /// <summary>What setup still has to download, in one figure.</summary>
    public long DownloadBytes => _engine.PendingDownloadBytes;
    /// <summary>
    /// These read straight from the engine on every access. Nothing is cached, so a change of slot
    /// is seen at once.
    /// </summary>
    public string? InstalledModelPath => _engine.Models.InstalledModelPath;
    public SpeechEngineChoice? SavedChoice => _engine.SavedChoice;
    public bool NeedsSetup => _engine.NeedsSetup;

    /// <summary>True when the model is on disk but speech setup still needs finishing. Drives only
    /// the setup page's phrasing.</summary>
    public bool IsFinishSetup => !_flowRunning
        && InstalledModelPath != null && NeedsSetup;

    /// <summary>Whether the selected mode wants NVIDIA's graphics card libraries.</summary>
    public bool NvidiaLibrariesWanted => _engine.NvidiaLibrariesWanted;

    /// <summary>May Live start? One gate for the Live controls.</summary>
    public bool AllowsStart => State.IsReady && InstalledModelPath != null;

    /// <summary>Switch the speech model to the <see cref="LiveModelSlot.English"/> or <see
    /// cref="LiveModelSlot.Multilingual"/> slot. Mid-setup: the pending flow stands down and its
    /// downloads are cancelled.</summary>
    public void Select(LiveModelSlot slot)
    {
        // Same slot: nothing to cancel and nothing to re-raise.
        if (slot == _engine.Slot) return;
        if (_flowRunning)
        {
            _generation++; // orphan the pending run's completion
            _flowRunning = false;
            // Cancels both the token given to the engine run and the engine's own downloads.
            _cts?.Cancel();
            _engine.CancelDownloads();
        }
        _engine.Slot = slot;
        // The one-shot belonged to the previous slot's finish.
        JustFinished = false;
        // These members have no backing field and read through _engine, so a slot change must
        // raise them by hand.
        OnPropertyChanged(nameof(Slot));
        OnPropertyChanged(nameof(TotalBytes));
        OnPropertyChanged(nameof(DownloadBytes));
        OnPropertyChanged(nameof(InstalledModelPath));
        OnPropertyChanged(nameof(OtherModelInstalled));
        // _flowRunning was cleared above, so Refresh recomputes State for the new slot.
        Refresh();
    }

    /// <summary>Re-check the computer. Safe to call when the settings page appears, even
    /// mid-download (then it doesn't intervene).</summary>
    public void Refresh()
    {
        if (_flowRunning) return; // the flow owns the state while it runs
        // NotInstalled also covers a model on disk with setup unfinished. IsFinishSetup tells
        // these apart only for phrasing.
        State = NeedsSetup ? LiveSetupState.NotInstalled : LiveSetupState.Ready;
        OnPropertyChanged(nameof(IsFinishSetup));
        OnPropertyChanged(nameof(SavedChoice));
        OnPropertyChanged(nameof(NvidiaLibrariesWanted));
    }

    /// <summary>The primary action: install whatever is missing through the engine's setup flow.
    /// No-op while already running.</summary>
    public void Download()
    {
        if (State.IsRunning || _flowRunning) return;
        // Captured before the run starts, so a later Select, Cancel or Download orphans this run.
        int generation = ++_generation;
        _flowRunning = true;
        JustFinished = false;
        Notice = SpeechSetupNotice.None;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Sets the first visible state before any progress arrives. With no model on disk it shows
        // Downloading at 0 of DownloadBytes; otherwise it goes straight to the Detecting stage.
        State = InstalledModelPath == null
            ? LiveSetupState.Downloading(0, 0, DownloadBytes, SpeechSetupStage.DownloadingModel)
            : LiveSetupState.PreparingSpeech with { Stage = SpeechSetupStage.Detecting };
        OnPropertyChanged(nameof(IsFinishSetup));
        // Fire-and-forget. RunAsync turns an engine exception into a failure result rather than
        // leaving the task faulted.
        _ = RunAsync(generation, token);
    }

    /// <summary>Retry after a failure: same flow as <see cref="Download"/>.</summary>
    public void Retry() => Download();

    /// <summary>Stop a download or verification in progress. A model already in place goes back
    /// to Ready.</summary>
    public void Cancel()
    {
        // Only Downloading and Verifying can be cancelled. During PreparingSpeech, or when not
        // running, Cancel does nothing.
        switch (State.Kind)
        {
            case LiveSetupStateKind.Downloading:
            case LiveSetupStateKind.Verifying:
                break;
            default:
                return;
        }
        _generation++; // orphan the pending run's completion
        _flowRunning = false;
        _cts?.Cancel();
        _engine.CancelDownloads();
        // A model already on disk → back to Ready, not "not installed".
        Refresh();
        if (State.IsReady)
            return;
        State = LiveSetupState.NotInstalled;
    }

    /// <summary>The page has shown the headline: clear the one-shot.</summary>
    public void AcknowledgeReady() => JustFinished = false;

    /// <summary>
    /// ConfigureAwait(false) means the continuation may run off the UI thread, so every write to
    /// observable state goes through Post.
    /// </summary>
    private async Task RunAsync(int generation, CancellationToken ct)
    {
        SpeechSetupResult result;
        try
        {
            result = await _engine.RunAsync(p => Post(() =>
            {
                // Drops progress from a run that Select, Cancel or a newer Download has replaced,
                // and a late report (the store raises its statuses on the thread pool) that lands
                // after the run's final result.
                if (generation != _generation || !_flowRunning) return;
                // Failure and cancel wind-down reports are left to the final result below.
                if (p.Stage is SpeechSetupStage.Failed or SpeechSetupStage.Cancelled) return;
                State = LiveSetupState.From(p);
            }), ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any exception, a cancellation one included, becomes a speech setup failure. After
            // Select or Cancel, the generation has already moved on, so the post below drops it.
            result = new SpeechSetupResult(null, SpeechSetupFailure.SpeechSetup,
                SpeechSetupNotice.None, 0, 0, false);
        }

        Post(() =>
        {
            if (generation != _generation) return;
            // Cleared first so that Refresh and Download work again once the result is applied.
            _flowRunning = false;
            Notice = result.Notice;
            // Cancelled is checked before Failure, so a cancelled result shows NotInstalled even
            // if it also carries a failure.
            if (result.Cancelled) { State = LiveSetupState.NotInstalled; }
            else if (result.Failure is { } failure)
            {
                // Engine failures other than disk space and download map to SpeechSetup. Required
                // and Available pass through for the disk-space message.
                State = LiveSetupState.Failed(failure switch
                {
                    SpeechSetupFailure.InsufficientDiskSpace => LiveSetupFailure.InsufficientDiskSpace,
                    SpeechSetupFailure.Download => LiveSetupFailure.Download,
                    _ => LiveSetupFailure.SpeechSetup,
                }, result.Required, result.Available);
            }
            else
            {
                State = LiveSetupState.Ready;
                // Set only on success, so the page's headline appears once per finished setup.
                JustFinished = true;
            }
            OnPropertyChanged(nameof(IsFinishSetup));
            OnPropertyChanged(nameof(SavedChoice));
            OnPropertyChanged(nameof(NvidiaLibrariesWanted));
            // SetProperty on Notice raises only Notice, so the derived message must be raised
            // here.
            OnPropertyChanged(nameof(NoticeMessage));
        });
    }

    private void Post(Action action)
    {
        // Runs inline when there is no UI context or the caller is already on it. Otherwise it is
        // queued, so progress and the final result apply in the context's queue order.
        if (_ui is null || SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => action(), null);
    }

    public override string ToString() => $"LiveSetup {{ State = {State.Kind} }}";
}

/// <summary>What started Live; <see cref="LiveStartModes.Resolve"/> turns it into a mode.</summary>
public enum LiveStartTrigger
{
    /// <summary>A start button.</summary>
    StartButton,
    /// <summary>A call starting.</summary>
    CallStart,
    /// <summary>The Practice button: a mock interview.</summary>
    Practice,
}

public static class LiveStartModes
{
    /// <summary>The one resolver. A call start means Meeting and Practice means a mock interview;
    /// otherwise a call in progress gives Meeting and Interview is the default.</summary>
    public static LiveStartMode Resolve(bool callInProgress, LiveStartTrigger trigger) => trigger switch
    {
        LiveStartTrigger.CallStart => LiveStartMode.Meeting,
        LiveStartTrigger.Practice => LiveStartMode.MockInterview,
        _ => callInProgress ? LiveStartMode.Meeting : LiveStartMode.Interview,
    };

    /// <summary>How the speaker's lines are captured for a resolved <see cref="LiveStartMode"/>:
    /// Meeting listens to the meeting; every other mode uses the practice source.</summary>
    public static LiveAudioSource AudioSource(this LiveStartMode mode)
        => mode == LiveStartMode.Meeting ? LiveAudioSource.Meeting : LiveAudioSource.Practice;
}

/// <summary>When a Test Live session shows its one-time intro.</summary>
public static class TestLiveIntroRule
{
    /// <summary>True exactly when the session started in Test Live and the user has not already
    /// dismissed the intro.</summary>
    public static bool ShouldShow(LiveStartMode startedAs, bool dismissed)
        => startedAs == LiveStartMode.TestLive && !dismissed;
}
