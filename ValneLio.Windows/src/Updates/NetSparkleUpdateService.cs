using System.Diagnostics;
using NetSparkleUpdater;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;

namespace ValneLio.Windows.Updates;

/// <summary>
/// NetSparkle check → prompt → download → verify → install, behind the app's own update window. One per
/// process.
/// </summary>
/// <remarks>
/// While the screen is in use (<see cref="SetInterruptionActive"/>) the update window stays hidden, and a quit
/// for an installer that has already started waits until the screen is free. NetSparkle's events are handed
/// back through the post action before they touch any state.
/// </remarks>
public sealed class NetSparkleUpdateService : IUpdateService, IDisposable
{
    /// <summary>How often an automatic check may run.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// How long a held quit stays valid. After that the installer is started afresh instead of quitting.
    /// </summary>
    public static readonly TimeSpan HeldQuitLimit = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The installer runs no UI and finishes on its own.
    /// </summary>
    public const string InstallerArguments = "/SILENT /SP- /NORESTART /CLOSEAPPLICATIONS";

    /// <summary>
    /// The fixed name the installer is saved under.
    /// </summary>
    public const string DownloadFileName = "ValneLio-Update.exe";

    private readonly UpdateConfig _config;
    private readonly ILogSink _log;
    private readonly UpdateServiceOptions _options;
    private readonly Action<Action> _post;
    private readonly UpdatePreferencesStore _store;
    /// <summary>
    /// This is taken on the constructing thread. SetInterruptionActive treats that thread as the
    /// one that may change state directly.
    /// </summary>
    private readonly int _uiThreadId = Environment.CurrentManagedThreadId;

    private readonly SparkleUpdater? _sparkle;
    private UpdatePreferences _prefs;
    private UpdateState _state = UpdateState.Idle;
    private string? _availableVersion;

    // What the user is being asked about, kept so the dialog can be shown again without another check.
    private AppCastItem? _offer;
    private string? _offerNotes;
    private string? _downloadedPath;
    private bool _downloadCorrupt;
    private bool _cancelRequested;
    private bool _launchedInstaller;
    private InstallUpdateFailureReason? _installFailure;
    private bool _installing;

    // Set when the quit for a started installer waits for the screen to be free.
    private DateTimeOffset? _quitHeldSince;

    private bool _checking;
    private bool _userWaitingForCheck;
    private bool _started;
    private bool _dialogWanted;
    private bool _dialogShown;
    private bool _interrupted;
    private CancellationTokenSource? _schedule;
    private IUpdateDialogHost? _dialogs;
    private Action? _quitForInstall;
    private bool _disposed;

    public NetSparkleUpdateService(UpdateConfig config, ILogSink log, UpdateServiceOptions? options = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _options = options ?? new UpdateServiceOptions();
        if (_options.Post is { } post)
        {
            _post = post;
        }
        else
        {
            var context = SynchronizationContext.Current;
            if (context is not null)
            {
                _post = action => context.Post(_ => action(), null);
            }
            else
            {
                // Without a synchronization context, posted work runs inline on whichever thread
                // raised the event.
                _post = action => action();
            }
        }

        _store = new UpdatePreferencesStore(
            _options.PreferencesPath ?? Path.Combine(ValneLioPaths.DataRoot, "updates.json"), log);
        _prefs = _store.Load();
        // This subscribes before the updater exists, so responses work even when updates are off.
        Dialog.Responded += OnDialogResponded;

        if (_config.Enabled)
        {
            _sparkle = CreateUpdater();
        }
    }

    public UpdateDialogModel Dialog { get; } = new();

    /// <inheritdoc />
    public bool UpdatesAvailableInBuild => _sparkle is not null;

    /// <inheritdoc />
    public UpdateState State => _state;

    /// <inheritdoc />
    public string? AvailableVersion => _availableVersion;

    /// <inheritdoc />
    public DateTimeOffset? LastChecked => _prefs.LastChecked;

    /// <inheritdoc />
    public bool AutomaticChecks
    {
        get => _prefs.AutomaticChecks;
        set
        {
            // Setting the same value neither saves nor touches the schedule.
            if (_prefs.AutomaticChecks == value)
            {
                return;
            }

            _prefs = _prefs with { AutomaticChecks = value };
            _store.Save(_prefs);
            _log.Log(LogCategory.App, LogLevel.Information, $"Automatic update checks {(value ? "on" : "off")}");
            if (value)
            {
                // StartSchedule replaces any running loop, so turning checks on works out the
                // first wait again.
                StartSchedule();
            }
            else
            {
                StopSchedule();
            }
        }
    }

    /// <inheritdoc />
    public event Action? StateChanged;

    /// <inheritdoc />
    public void Start(IUpdateDialogHost dialogs, Action quitForInstall)
    {
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(quitForInstall);
        // Start runs once. Later calls keep the first host and quit action, and a disposed service
        // never starts.
        if (_started || _disposed)
        {
            return;
        }

        _started = true;
        _dialogs = dialogs;
        _quitForInstall = quitForInstall;
        _log.Log(LogCategory.App, LogLevel.Information,
            $"Updater started; enabled={(_sparkle is not null ? "true" : "false")} automatic={(_prefs.AutomaticChecks ? "true" : "false")}");

        if (_sparkle is not null)
        {
            // Leftover installers from an earlier download. A background sweep, so a slow disk cannot hold the
            // window up.
            ClearOldDownloads();
        }

        StartSchedule();
        // A dialog asked for before Start, such as by an early CheckNow, had no host to show in.
        // It appears now, unless the screen is busy.
        if (_dialogWanted && !_interrupted)
        {
            Present();
        }
    }

    /// <inheritdoc />
    public void CheckNow()
    {
        _ = CheckAsync(userInitiated: true);
    }

    /// <inheritdoc />
    public void Install()
    {
        if (_disposed)
        {
            return;
        }

        switch (_state)
        {
            // If the state says Available but no offer is kept, this falls through to a new
            // check.
            case UpdateState.Available when _offer is not null:
                // A dialog was closed without choosing; this is how to come back to it.
                PromptAvailable();
                break;
            case UpdateState.Downloading:
                ShowDialog();
                break;
            case UpdateState.ReadyToInstall when _offer is not null && _downloadedPath is not null:
                PromptReady();
                break;
            default:
                CheckNow();
                break;
        }
    }

    /// <inheritdoc />
    public bool InterruptionActive => _interrupted;

    /// <inheritdoc />
    public void SetInterruptionActive(bool active)
    {
        if (Environment.CurrentManagedThreadId == _uiThreadId)
        {
            ApplyInterruption(active);
            return;
        }

        // Calls from any other thread are queued through the post action before state is touched.
        _post(() => ApplyInterruption(active));
    }

    private void ApplyInterruption(bool active)
    {
        // Repeating the current value does nothing, so the window is never hidden or shown twice.
        if (_disposed || _interrupted == active)
        {
            return;
        }

        _interrupted = active;
        if (active)
        {
            // Nothing is on screen to hide. _dialogWanted is left as it is, so a pending dialog
            // appears once the screen is free.
            if (!_dialogShown)
            {
                return;
            }

            // Leaves an update already being downloaded running; the window is hidden, not the work.
            _dialogShown = false;
            _dialogs?.Hide();
            _log.Log(LogCategory.App, LogLevel.Debug, "Update window held while the screen is in use");
            return;
        }

        // A held quit goes before re-showing a dialog. The window was already closed when the
        // installer started.
        if (_quitHeldSince is { } held)
        {
            _quitHeldSince = null;
            // The limit is inclusive. A quit held for 45 seconds still quits, but one held for 90
            // seconds starts the installer again instead.
            if (_options.Clock.UtcNow - held <= HeldQuitLimit)
            {
                QuitForInstall();
            }
            else
            {
                // The held quit is past its limit; start the installer afresh.
                _log.Log(LogCategory.App, LogLevel.Information, "Held update install restarting its helper");
                // InstallNowAsync returns at once while _installing is set, so it is cleared
                // first. The offer and the downloaded path are still set from the held install.
                _installing = false;
                _ = InstallNowAsync();
            }
            return;
        }

        if (_dialogWanted)
        {
            Present();
        }
    }

    /// <summary>The check itself: asks the feed, works out what to offer, and reports the outcome.</summary>
    internal async Task CheckAsync(bool userInitiated)
    {
        if (_disposed)
        {
            return;
        }

        if (_sparkle is null)
        {
            if (userInitiated)
            {
                SetDialog(UpdateDialogKind.Unavailable,
                    title: "Updates aren’t available in this build",
                    message: "Download the newest version of ValneLio from the ValneLio website.",
                    primary: "OK",
                    secondary: null);
            }

            return;
        }

        // No check starts while an update is being downloaded, is ready, or is being installed.
        if (_installing || _state is UpdateState.Downloading or UpdateState.ReadyToInstall)
        {
            if (userInitiated)
            {
                Install();
            }

            return;
        }

        if (userInitiated)
        {
            // This is set before the in-flight test below. A user asking during an automatic check
            // still gets the result dialog when that check lands.
            _userWaitingForCheck = true;
            SetDialog(UpdateDialogKind.Checking, "Checking for updates…", message: null,
                primary: null, secondary: "Cancel", showProgress: true);
        }

        // Only one feed request runs at a time. A second call can only turn the running check into
        // one the user is waiting for.
        if (_checking)
        {
            return;
        }

        _checking = true;
        SetState(UpdateState.Checking, _availableVersion);
        _log.Log(LogCategory.App, LogLevel.Information, $"Update check started; userInitiated={(userInitiated ? "true" : "false")}");

        UpdateInfo result;
        try
        {
            result = await _sparkle.CheckForUpdatesQuietly(true);
        }
        catch (Exception ex)
        {
            // A check that throws counts as one whose outcome could not be determined.
            _log.Log(LogCategory.App, LogLevel.Warning, $"Update check threw; errorType={ex.GetType().Name}");
            result = new UpdateInfo(UpdateStatus.CouldNotDetermine);
        }

        _checking = false;
        // This is read after the await. Cancelling the Checking dialog clears the flag, so the
        // result is then reported without a dialog.
        var waiting = _userWaitingForCheck;
        _userWaitingForCheck = false;
        // The service may have been disposed while the feed was fetched.
        if (_disposed)
        {
            return;
        }

        // An update may have got under way while the feed was being fetched; it wins.
        if (_installing || _state is UpdateState.Downloading or UpdateState.ReadyToInstall)
        {
            _log.Log(LogCategory.App, LogLevel.Debug, "Update check result ignored; an update is already under way");
            return;
        }

        switch (result.Status)
        {
            case UpdateStatus.UpdateAvailable:
            {
                var item = Newest(result.Updates);
                if (item is null)
                {
                    // Every item points outside the download locations the update policy allows.
                    _log.Log(LogCategory.App, LogLevel.Warning, "Update refused; its download is not allowed by the update policy");
                    Fail(waiting, "ValneLio couldn’t check for updates", "Check your internet connection and try again.", UpdateState.Failed);
                    break;
                }

                // A downloaded installer is kept only while the offer is the same version. A
                // different version, or no earlier offer, needs a fresh download.
                if (_offer is null || _offer.Version != item.Version)
                {
                    _downloadedPath = null;
                }

                _offer = item;
                // This awaits again. Only disposal is checked once it completes.
                _offerNotes = await LoadNotesAsync(item);
                if (_disposed)
                {
                    return;
                }

                _log.Log(LogCategory.App, LogLevel.Information, "Update found");
                SetState(UpdateState.Available, DisplayVersion(item));
                PromptAvailable();
                break;
            }
            case UpdateStatus.UpdateNotAvailable:
            case UpdateStatus.UserSkipped:
                _log.Log(LogCategory.App, LogLevel.Information, "No update available");
                _offer = null;
                _offerNotes = null;
                SetState(UpdateState.Idle, null);
                if (waiting)
                {
                    SetDialog(UpdateDialogKind.UpToDate, "You’re up to date", UpdateCopy.UpToDateMessage("7.3.0"), "OK", null);
                }
                break;
            default:
                _log.Log(LogCategory.App, LogLevel.Warning, "Update check failed");
                Fail(waiting, "ValneLio couldn’t check for updates", "Check your internet connection and try again.", UpdateState.Failed);
                break;
        }
    }

    /// <summary>
    /// Newest release the feed offers whose download the update policy allows, by the highest version rather
    /// than the order the feed gave them in.
    /// </summary>
    private AppCastItem? Newest(List<AppCastItem>? updates)
    {
        if (updates is null)
        {
            return null;
        }

        // Links that are blank, relative or outside the policy are dropped before ordering. Items
        // with equal versions keep the feed's order, because OrderByDescending is stable.
        return updates
            .Where(item => !string.IsNullOrWhiteSpace(item.DownloadLink)
                && Uri.TryCreate(item.DownloadLink, UriKind.Absolute, out var link)
                && _config.Allows(link))
            .OrderByDescending(item => SemVerLike.Parse(item.Version))
            .FirstOrDefault();
    }

    /// <summary>
    /// The version the dialog shows: the feed's short version, or its full version when there is none.
    /// </summary>
    internal static string DisplayVersion(AppCastItem item)
    {
        var marketing = string.IsNullOrWhiteSpace(item.ShortVersion) ? null : item.ShortVersion.Trim();
        var raw = item.Version?.Trim() ?? "";

        if (marketing is null)
        {
            return raw;
        }

        // A release with the running version's short version is told apart by its build number.
        return marketing == "7.3.0" && Version.TryParse(raw, out var fourPart) && fourPart.Revision > 0
            ? $"{marketing} (build {fourPart.Revision})"
            : marketing;
    }

    private async Task<string?> LoadNotesAsync(AppCastItem item)
    {
        // Notes embedded in the feed are already inside its signature, so they need no further check.
        var embedded = ReleaseNotesText.FromAppcast(item.Description);
        if (embedded is not null)
        {
            return embedded;
        }

        if (string.IsNullOrWhiteSpace(item.ReleaseNotesLink) || _sparkle is null)
        {
            return null;
        }

        try
        {
            // Only notes the update policy also explicitly trusts, and only ones the feed signed.
            if (!Uri.TryCreate(new Uri(_config.AppcastUrl, "."), item.ReleaseNotesLink, out var link) || !_config.Allows(link))
            {
                return "Release notes couldn’t be loaded.";
            }

            var downloader = _sparkle.AppCastDataDownloader;
            if (downloader is null)
            {
                return "Release notes couldn’t be loaded.";
            }

            var content = await downloader.DownloadAndGetAppCastDataAsync(link.AbsoluteUri);

            // NetSparkle does not verify these for us, so the feed's signature has to gate them.
            var verdict = _sparkle.SignatureVerifier.VerifySignatureOfString(item.ReleaseNotesSignature ?? "", content ?? "");
            if (verdict != ValidationResult.Valid)
            {
                _log.Log(LogCategory.App, LogLevel.Warning, "Release notes refused; signature did not verify");
                return "Release notes couldn’t be loaded.";
            }

            // Notes that yield no text are reported the same way as notes that failed to load.
            return ReleaseNotesText.FromAppcast(content) ?? "Release notes couldn’t be loaded.";
        }
        catch (Exception ex)
        {
            _log.Log(LogCategory.App, LogLevel.Warning, $"Release notes unavailable; errorType={ex.GetType().Name}");
            return "Release notes couldn’t be loaded.";
        }
    }

    private void PromptAvailable()
    {
        if (_offer is null)
        {
            return;
        }

        SetDialog(UpdateDialogKind.Available,
            title: "A new version of ValneLio is available",
            message: UpdateCopy.AvailableMessage(DisplayVersion(_offer), "7.3.0"),
            primary: "Install update",
            secondary: "Later",
            releaseNotes: _offerNotes);
    }

    private void PromptReady()
    {
        if (_offer is null)
        {
            return;
        }

        SetDialog(UpdateDialogKind.ReadyToInstall,
            title: UpdateCopy.ReadyTitle(DisplayVersion(_offer)),
            message: "ValneLio will close, install the update and open again.",
            primary: "Install and relaunch",
            secondary: "Later");
    }

    private async Task DownloadAsync()
    {
        if (_sparkle is null || _offer is not { } item)
        {
            return;
        }

        // Both flags belong to one download and are reset each time one starts.
        _downloadCorrupt = false;
        _cancelRequested = false;
        SetState(UpdateState.Downloading, DisplayVersion(item));
        SetDialog(UpdateDialogKind.Downloading,
            title: UpdateCopy.DownloadingTitle(DisplayVersion(item)),
            message: null,
            primary: null,
            secondary: "Cancel",
            showProgress: true);
        _log.Log(LogCategory.App, LogLevel.Information, "Update download started");

        try
        {
            await _sparkle.InitAndBeginDownload(item);
        }
        catch (Exception ex)
        {
            _log.Log(LogCategory.App, LogLevel.Warning, $"Update download could not start; errorType={ex.GetType().Name}");
            // Available keeps the offer, so Install prompts again instead of checking again.
            Fail(true, "ValneLio couldn’t download the update", "Check your internet connection and try again later.", UpdateState.Available);
        }
    }

    private void OnDownloadProgress(object sender, AppCastItem item, NetSparkleUpdater.Events.ItemDownloadProgressEventArgs args)
    {
        _post(() =>
        {
            // Progress that arrives after the state or the dialog has moved on is dropped.
            if (_disposed || _state != UpdateState.Downloading || Dialog.Kind != UpdateDialogKind.Downloading)
            {
                return;
            }

            var total = args.TotalBytesToReceive;
            // An unknown total (zero or less) gives indeterminate progress, and the text shows
            // only what has arrived. For example, 5,242,880 of 10,485,760 bytes is 0.5 and "5.0 MB
            // of 10.0 MB".
            Dialog.Progress = total > 0 ? Math.Clamp((double)args.BytesReceived / total, 0, 1) : null;
            Dialog.ProgressText = total > 0
                ? $"{Megabytes(args.BytesReceived)} of {Megabytes(total)}"
                : Megabytes(args.BytesReceived);
        });
    }

    /// <summary>
    /// Binary megabytes, one decimal place: 1,572,864 bytes shows as "1.5 MB".
    /// </summary>
    private static string Megabytes(long bytes) => $"{bytes / 1024d / 1024d:0.0} MB";

    private void OnDownloadFinished(AppCastItem item, string path)
    {
        _post(() =>
        {
            if (_disposed || _state != UpdateState.Downloading)
            {
                return;
            }

            if (_cancelRequested)
            {
                // The download reports completion even when it was cancelled, so the cancel is decided here.
                SetState(UpdateState.Available, DisplayVersion(item));
                CloseDialog();
                return;
            }

            _downloadedPath = path;
            _log.Log(LogCategory.App, LogLevel.Information, "Update downloaded and verified");
            SetState(UpdateState.ReadyToInstall, DisplayVersion(item));
            PromptReady();
        });
    }

    private void OnDownloadCorrupt(AppCastItem item, string path)
    {
        // Noted so that the download error which follows is reported as a verification failure.
        _post(() => _downloadCorrupt = true);
    }

    private void OnDownloadError(AppCastItem item, string path, Exception exception)
    {
        _post(() =>
        {
            if (_disposed || _state != UpdateState.Downloading)
            {
                return;
            }

            if (_cancelRequested)
            {
                _log.Log(LogCategory.App, LogLevel.Information, "Update download canceled");
                SetState(UpdateState.Available, DisplayVersion(item));
                CloseDialog();
                return;
            }

            // A download that failed verification is reported as such and not offered again.
            if (_downloadCorrupt)
            {
                _log.Log(LogCategory.App, LogLevel.Warning, "Update download refused; signature did not verify");
                // With no offer, Install falls through to a fresh check instead of offering the
                // refused download.
                _offer = null;
                Fail(true, "The update couldn’t be verified", "ValneLio didn’t install it. Try again later.", UpdateState.Failed);
                return;
            }

            _log.Log(LogCategory.App, LogLevel.Warning, $"Update download failed; errorType={exception.GetType().Name}");
            Fail(true, "ValneLio couldn’t download the update", "Check your internet connection and try again later.", UpdateState.Available);
        });
    }

    private void OnDownloadCanceled(AppCastItem item, string path)
    {
        _post(() =>
        {
            if (_disposed || _state != UpdateState.Downloading)
            {
                return;
            }

            _log.Log(LogCategory.App, LogLevel.Information, "Update download canceled");
            SetState(UpdateState.Available, DisplayVersion(item));
            CloseDialog();
        });
    }

    private async Task InstallNowAsync()
    {
        // A second Install click while one is running does nothing.
        if (_sparkle is null || _offer is not { } item || _downloadedPath is not { } path || _installing)
        {
            return;
        }

        _installing = true;
        _launchedInstaller = false;
        _installFailure = null;
        // The buttons are disabled here. OnDialogResponded also leaves the window open while
        // _installing is set.
        Dialog.PrimaryLabel = "Installing…";
        Dialog.PrimaryEnabled = false;
        Dialog.SecondaryLabel = null;

        _log.Log(LogCategory.App, LogLevel.Information, "Update install requested");
        try
        {
            // OnInstallerAboutToStart starts the installer through our launcher and returns false, so
            // NetSparkle does not start it itself.
            await _sparkle.InstallUpdate(item, path);
        }
        catch (Exception ex)
        {
            _log.Log(LogCategory.App, LogLevel.Warning, $"Update install failed; errorType={ex.GetType().Name}");
        }

        if (_disposed)
        {
            return;
        }

        // This is set by OnInstallerAboutToStart, which runs inside InstallUpdate above.
        if (_launchedInstaller)
        {
            CloseDialog();
            if (_interrupted)
            {
                // The installer is running; the quit waits until the screen is no longer in use.
                _quitHeldSince = _options.Clock.UtcNow;
                _log.Log(LogCategory.App, LogLevel.Information, "Installer started; quit held while the screen is in use");
                return;
            }

            QuitForInstall();
            return;
        }

        // _installing is reset only when no installer was launched. After a launch it stays set,
        // so checks stay blocked until the app quits.
        _installing = false;
        if (_installFailure is InstallUpdateFailureReason.ValidationFailed)
        {
            // NetSparkle's verification before installing refused the download; it is dropped.
            _log.Log(LogCategory.App, LogLevel.Warning, "Update install refused; signature did not verify");
            _offer = null;
            _downloadedPath = null;
            Fail(true, "The update couldn’t be verified", "ValneLio didn’t install it. Try again later.", UpdateState.Failed);
            return;
        }

        _log.Log(LogCategory.App, LogLevel.Warning, $"Installer did not start; reason={_installFailure?.ToString() ?? "LaunchFailed"}");
        Fail(true, "ValneLio couldn’t start the installer",
            "Try again later, or download the newest version from the ValneLio website.",
            _installFailure is InstallUpdateFailureReason.InstallerNotFound ? UpdateState.Available : UpdateState.ReadyToInstall);
        if (_installFailure is InstallUpdateFailureReason.InstallerNotFound)
        {
            _downloadedPath = null;
        }
    }

    private void QuitForInstall()
    {
        _log.Log(LogCategory.App, LogLevel.Information, "Installer started; quitting for the update");
        _quitForInstall?.Invoke();
    }

    // Starts the installer NetSparkle prepared through the app's launcher and returns false, so NetSparkle does
    // not start it a second time.
    private bool OnInstallerAboutToStart(Process process, string downloadFilePath)
    {
        try
        {
            // Only the prepared StartInfo is used. The Process object NetSparkle built is never
            // started here.
            _options.Launcher.Start(process.StartInfo);
            _launchedInstaller = true;
        }
        catch (Exception ex)
        {
            _log.Log(LogCategory.App, LogLevel.Warning, $"Installer helper could not start; errorType={ex.GetType().Name}");
        }

        return false;
    }

    // Once our launcher has started the installer, NetSparkle reporting that it did not start the process
    // itself is not a failure.
    private bool OnInstallFailed(InstallUpdateFailureReason reason, string installPath)
    {
        // A Canceled report after our launcher started the installer is expected, because
        // OnInstallerAboutToStart returns false. Any other reason, or Canceled with nothing
        // launched, is kept as the failure.
        if (reason != InstallUpdateFailureReason.Canceled || !_launchedInstaller)
        {
            _installFailure = reason;
        }

        return true;
    }

    private void OnDialogResponded(UpdateDialogResponse response)
    {
        if (_disposed)
        {
            return;
        }

        // Read before the close below discards it.
        var kind = Dialog.Kind;
        if (response == UpdateDialogResponse.Closed)
        {
            // A closed window is no longer wanted or shown.
            _dialogWanted = false;
            _dialogShown = false;
        }

        switch (kind)
        {
            case UpdateDialogKind.Checking:
                _userWaitingForCheck = false;
                // A Closed response already cleared the flags above, so the host is not asked to
                // close again.
                if (response != UpdateDialogResponse.Closed)
                {
                    CloseDialog();
                }
                break;
            case UpdateDialogKind.Available when response == UpdateDialogResponse.Primary:
                _ = DownloadAsync();
                break;
            case UpdateDialogKind.Downloading:
                if (response == UpdateDialogResponse.Secondary)
                {
                    _cancelRequested = true;
                    _sparkle?.CancelFileDownload();
                }
                break;
            case UpdateDialogKind.ReadyToInstall when response == UpdateDialogResponse.Primary:
                _ = InstallNowAsync();
                break;
            // Only the check-failure error offers Try again, and it is matched by its label.
            case UpdateDialogKind.Error when response == UpdateDialogResponse.Primary && Dialog.PrimaryLabel == "Try again":
                CloseDialog();
                CheckNow();
                break;
            default:
                // While installing, a response never closes the window. The install path closes it
                // itself.
                if (response != UpdateDialogResponse.Closed && !_installing)
                {
                    CloseDialog();
                }
                break;
        }

    }

    private void SetDialog(UpdateDialogKind kind, string title, string? message, string? primary, string? secondary,
        string? releaseNotes = null, bool showProgress = false)
    {
        Dialog.Set(kind, title, message, primary, secondary, releaseNotes, showProgress);
        ShowDialog();
    }

    private void ShowDialog()
    {
        _dialogWanted = true;
        if (_interrupted || _dialogs is null)
        {
            return;
        }

        Present();
    }

    private void Present()
    {
        if (_dialogs is null)
        {
            return;
        }

        _dialogShown = true;
        _dialogs.Show(Dialog);
    }

    private void CloseDialog()
    {
        _dialogWanted = false;
        _dialogShown = false;
        _dialogs?.Close();
    }

    private void Fail(bool tellUser, string title, string message, UpdateState state)
    {
        // The available version is kept only for states that still refer to an offer. Failed and
        // Idle clear it.
        SetState(state, state is UpdateState.Available or UpdateState.ReadyToInstall ? _availableVersion : null);
        if (tellUser)
        {
            SetDialog(UpdateDialogKind.Error, title, message,
                primary: state == UpdateState.Failed && title == "ValneLio couldn’t check for updates" ? "Try again" : "OK",
                secondary: state == UpdateState.Failed && title == "ValneLio couldn’t check for updates" ? "Cancel" : null);
        }
        else if (Dialog.Kind == UpdateDialogKind.Checking && _dialogWanted)
        {
            // An automatic check that failed leaves nothing on screen.
            CloseDialog();
        }
    }

    private void SetState(UpdateState state, string? version)
    {
        // StateChanged fires only when the state or the version really changes.
        if (_state == state && _availableVersion == version)
        {
            return;
        }

        _state = state;
        _availableVersion = version;
        StateChanged?.Invoke();
    }

    private void StartSchedule()
    {
        if (!_started || _disposed || _sparkle is null || !_prefs.AutomaticChecks)
        {
            return;
        }

        // The previous schedule's token is cancelled, so at most one loop keeps running.
        StopSchedule();
        var cts = _schedule = new CancellationTokenSource();
        _ = RunScheduleAsync(cts.Token);
    }

    private void StopSchedule()
    {
        _schedule?.Cancel();
        _schedule?.Dispose();
        _schedule = null;
    }

    private async Task RunScheduleAsync(CancellationToken ct)
    {
        try
        {
            var wait = FirstWait();
            while (!ct.IsCancellationRequested)
            {
                // Cancelling throws OperationCanceledException, which is caught below.
                await _options.Delay(wait, ct);
                if (ct.IsCancellationRequested || _disposed)
                {
                    break;
                }

                // An automatic check during a download, while ready or while installing, returns
                // at once without reporting anything.
                await CheckAsync(userInitiated: false);
                // After the first check, the wait is a fixed interval from its end, whatever
                // LastChecked says.
                wait = CheckInterval;
            }
        }
        catch (OperationCanceledException)
        {
            // Normal: the schedule has been stopped or replaced.
        }
        catch (Exception ex)
        {
            _log.Log(LogCategory.App, LogLevel.Warning, $"Update schedule stopped; errorType={ex.GetType().Name}");
        }
    }

    /// <summary>
    /// How long the first automatic check waits. A launch soon after the last check waits until an interval has
    /// passed since it; a launch with no record of one, or with a check already due, waits the short startup
    /// grace rather than stacking a network request on the startup work.
    /// </summary>
    internal TimeSpan FirstWait()
    {
        if (_prefs.LastChecked is not { } lastChecked)
        {
            return _options.StartupGrace;
        }

        // Example: last check 20 hours ago leaves 4 hours. Last check 30 hours ago gives minus 6
        // hours, so the grace applies. Last check 2 hours ahead gives 26 hours, capped at 24.
        var elapsed = _options.Clock.UtcNow - lastChecked;
        var remaining = CheckInterval - elapsed;
        // A last check recorded in the future must not put the first check more than an interval away.
        if (remaining > CheckInterval)
        {
            remaining = CheckInterval;
        }

        // The first check never comes sooner than the startup grace.
        return remaining <= _options.StartupGrace ? _options.StartupGrace : remaining;
    }

    private SparkleUpdater? CreateUpdater()
    {
        // Ed25519, verifying the downloaded software.
        var verifier = new Ed25519Checker(SecurityMode.OnlyVerifySoftwareDownloads, _config.PublicKey);
        // Without a usable key, _sparkle stays null. Every user check then shows the Unavailable
        // dialog, and no schedule runs.
        if (!verifier.HasValidKeyInformation())
        {
            _log.Log(LogCategory.App, LogLevel.Warning, "Update public key unusable; update checks are off");
            return null;
        }

        // The running executable is what restarts after the update. Both parts of its path are escaped, since
        // NetSparkle writes them into the script that runs the installer.
        var exePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ValneLio.exe");
        var sparkle = new BatchSafeSparkleUpdater(_config.AppcastUrl.AbsoluteUri, verifier)
        {
            // Our dialog, not NetSparkle's windows; log writes go nowhere.
            LogWriter = SilentSparkleLog.Instance,
            UIFactory = null,
            UserInteractionMode = UserInteractionMode.NotSilent,
            CheckServerFileName = false,
            RelaunchAfterUpdate = true,
            // The installer runs silently behind our own update window.
            CustomInstallerArguments = InstallerArguments,
            ShouldKillParentProcessWhenStartingInstaller = true,
            // One fixed name so the download and the install find the same file.
            TmpDownloadFilePath = DownloadDirectory,
            TmpDownloadFileNameWithExtension = DownloadFileName,
        };
        sparkle.RestartExecutablePath = BatchText.EscapeQuoted(Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory);
        sparkle.RestartExecutableName = BatchText.EscapeQuoted(Path.GetFileName(exePath));

        // The installed version comes from the options, not from the executable.
        sparkle.Configuration = new SparkleConfiguration(new ValneLioAssemblyAccessor(_options.InstalledVersion), OnCheckCompleted);
        sparkle.DownloadMadeProgress += OnDownloadProgress;
        sparkle.DownloadFinished += OnDownloadFinished;
        sparkle.DownloadedFileIsCorrupt += OnDownloadCorrupt;
        sparkle.DownloadHadError += OnDownloadError;
        sparkle.DownloadCanceled += OnDownloadCanceled;
        sparkle.InstallerProcessAboutToStart += OnInstallerAboutToStart;
        sparkle.InstallUpdateFailed += OnInstallFailed;
        return sparkle;
    }

    private string DownloadDirectory => _options.DownloadDirectory
        ?? Path.Combine(Path.GetTempPath(), "ValneLio", "Updates");

    private void OnCheckCompleted()
    {
        // TouchCheckTime calls this for every check NetSparkle completes, automatic or not, so
        // FirstWait on the next launch sees it.
        _prefs = _prefs with { LastChecked = _options.Clock.UtcNow };
        _store.Save(_prefs);
    }

    private void ClearOldDownloads()
    {
        var directory = DownloadDirectory;
        // This is not awaited; Start returns while files are still being deleted.
        _ = Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    return;
                }

                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // An installer still running from an earlier run holds its own file open.
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The directory is recreated by the next download.
            }
        });
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // This is set first, so callbacks posted after this point find it and return.
        _disposed = true;
        StopSchedule();
        Dialog.Responded -= OnDialogResponded;
        if (_sparkle is not null)
        {
            _sparkle.DownloadMadeProgress -= OnDownloadProgress;
            _sparkle.DownloadFinished -= OnDownloadFinished;
            _sparkle.DownloadedFileIsCorrupt -= OnDownloadCorrupt;
            _sparkle.DownloadHadError -= OnDownloadError;
            _sparkle.DownloadCanceled -= OnDownloadCanceled;
            _sparkle.InstallerProcessAboutToStart -= OnInstallerAboutToStart;
            _sparkle.InstallUpdateFailed -= OnInstallFailed;
            try
            {
                _sparkle.Dispose();
            }
            catch (Exception ex)
            {
                _log.Log(LogCategory.App, LogLevel.Warning, $"Updater dispose failed; errorType={ex.GetType().Name}");
            }
        }

        // The host is asked to close only when something was shown or waiting to be shown.
        if (_dialogShown || _dialogWanted)
        {
            _dialogs?.Close();
        }

        _dialogShown = _dialogWanted = false;
    }
}

/// <summary>
/// NetSparkle's configuration, reporting each completed check and doing no skipping or reloading.
/// </summary>
file sealed class SparkleConfiguration : Configuration
{
    private readonly Action _checked;

    public SparkleConfiguration(NetSparkleUpdater.Interfaces.IAssemblyAccessor accessor, Action @checked)
        : base(accessor)
    {
        _checked = @checked;

        // Every launch counts as a normal run with checks on.
        CheckForUpdate = true;
        // Marking the app as already run keeps NetSparkle from treating any launch as a first run.
        DidRunOnce = true;
        IsFirstRun = false;
    }

    public override void TouchCheckTime()
    {
        base.TouchCheckTime();
        _checked();
    }

    // Skipping is not offered.
    public override void SetVersionToSkip(string version)
    {
    }

    // Nothing to reload.
    public override void Reload()
    {
    }
}

/// <summary>
/// What NetSparkle reads the installed version from: the version the options give, not the executable's
/// assembly version.
/// </summary>
file sealed class ValneLioAssemblyAccessor : NetSparkleUpdater.Interfaces.IAssemblyAccessor
{
    private readonly string _version;

    public ValneLioAssemblyAccessor(string version) => _version = version;

    public string AssemblyCompany => "ValneLio";
    public string AssemblyCopyright => "";
    public string AssemblyDescription => "";
    public string AssemblyTitle => "ValneLio";
    public string AssemblyProduct => "ValneLio";
    public string AssemblyVersion => _version;
}

/// <summary>
/// Quotes the installer path escaped, so a character in the downloaded file's path cannot break out of the
/// quoted string in the script NetSparkle writes.
/// </summary>
file sealed class BatchSafeSparkleUpdater : SparkleUpdater
{
    public BatchSafeSparkleUpdater(string appcastUrl, NetSparkleUpdater.Interfaces.ISignatureVerifier verifier)
        : base(appcastUrl, verifier)
    {
    }

    protected override string GetWindowsInstallerCommand(string downloadFilePath)
    {
        // The escaped path is then wrapped in quotes, so spaces in it stay one argument.
        return "\"" + BatchText.EscapeQuoted(downloadFilePath) + "\"";
    }
}

/// <summary>
/// Discards NetSparkle's log messages.
/// </summary>
file sealed class SilentSparkleLog : NetSparkleUpdater.Interfaces.ILogger
{
    public static readonly SilentSparkleLog Instance = new();

    public void PrintMessage(string message, params object[] arguments)
    {
    }
}
