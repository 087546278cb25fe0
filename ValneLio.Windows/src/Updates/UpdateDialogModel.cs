/*
 * UpdateCopy holds the fixed strings and small formatters for the update dialog, and
 * UpdateDialogModel holds the observable state a window binds to. A caller moves the dialog
 * between states with Set, which replaces title, message, notes, progress and both button labels
 * in one call. The window reports button presses through Respond, which raises Responded for
 * whatever code drives the update.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValneLio.Windows.Updates;

/// <summary>
/// Every string the update dialog shows.
/// </summary>
public static class UpdateCopy
{
    /// <summary>
    /// The single, stable window title the dialog always opens with.
    /// </summary>
    public const string WindowTitle = "ValneLio updates";

    /// <summary>
    /// Titles and messages use the typographic apostrophe (’) rather than the ASCII one.
    /// </summary>
    public const string CheckingTitle = "Checking for updates…";
    public const string UpToDateTitle = "You’re up to date";
    public const string UnavailableTitle = "Updates aren’t available in this build";
    public const string UnavailableMessage = "Download the newest version of ValneLio from the ValneLio website.";
    public const string AvailableTitle = "A new version of ValneLio is available";
    public const string ReadyMessage = "ValneLio will close, install the update and open again.";

    /// <summary>
    /// Each failure has its own title and message pair: check, download, verify and install.
    /// </summary>
    public const string CheckFailedTitle = "ValneLio couldn’t check for updates";
    public const string CheckFailedMessage = "Check your internet connection and try again.";
    public const string DownloadFailedTitle = "ValneLio couldn’t download the update";
    public const string DownloadFailedMessage = "Check your internet connection and try again later.";
    public const string VerifyFailedTitle = "The update couldn’t be verified";
    public const string VerifyFailedMessage = "ValneLio didn’t install it. Try again later.";
    public const string InstallFailedTitle = "ValneLio couldn’t start the installer";
    public const string InstallFailedMessage =
        "Try again later, or download the newest version from the ValneLio website.";

    public const string NotesUnavailable = "Release notes couldn’t be loaded.";

    /// <summary>
    /// Button labels, passed to Set as the primary and secondary labels.
    /// </summary>
    public const string Ok = "OK";
    public const string Cancel = "Cancel";
    public const string Later = "Later";
    public const string InstallUpdate = "Install update";
    public const string InstallAndRelaunch = "Install and relaunch";
    public const string Installing = "Installing…";
    public const string TryAgain = "Try again";

    /// <summary>
    /// The version is inserted as given, e.g. UpToDateMessage("1.4.2") gives "ValneLio 1.4.2 is the
    /// newest version."
    /// </summary>
    public static string UpToDateMessage(string version) =>
        $"ValneLio {version} is the newest version.";

    /// <summary>
    /// The available version comes first, e.g. AvailableMessage("1.5.0", "1.4.2") gives "ValneLio
    /// 1.5.0 is available. You have 1.4.2. Your settings and sign-in are kept."
    /// </summary>
    public static string AvailableMessage(string available, string installed) =>
        $"ValneLio {available} is available. You have {installed}. Your settings and sign-in are kept.";

    /// <summary>
    /// DownloadingTitle("1.5.0") gives "Downloading ValneLio 1.5.0…", with the version inserted as
    /// given.
    /// </summary>
    public static string DownloadingTitle(string version) => $"Downloading ValneLio {version}…";

    public static string ReadyTitle(string version) => $"ValneLio {version} is ready to install";
}

/// <summary>
/// The state behind the update dialog's window.
/// </summary>
/// <remarks>
/// Nothing here touches the network, starts a check or starts an installer.
/// </remarks>
public sealed class UpdateDialogModel : ObservableObject
{
    /// <summary>
    /// Every property below writes through SetProperty, which raises PropertyChanged only when the
    /// new value differs from the stored one.
    /// </summary>
    private UpdateDialogKind _kind;
    private string _title = "";
    private string? _message;
    private string? _releaseNotes;
    private bool _showProgress;
    private double? _progress;
    private string? _progressText;
    private string? _primaryLabel;
    /// <summary>
    /// Starts true, so the primary button is usable before the first Set.
    /// </summary>
    private bool _primaryEnabled = true;
    private string? _secondaryLabel;

    /// <summary>
    /// Which state the dialog is showing.
    /// </summary>
    public UpdateDialogKind Kind
    {
        get => _kind;
        set => SetProperty(ref _kind, value);
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string? Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    public string? ReleaseNotes
    {
        get => _releaseNotes;
        set => SetProperty(ref _releaseNotes, value);
    }

    public bool ShowProgress
    {
        get => _showProgress;
        set => SetProperty(ref _showProgress, value);
    }

    /// <summary>
    /// Set resets this to null; it only holds a value when a caller assigns one after Set.
    /// </summary>
    public double? Progress
    {
        get => _progress;
        set => SetProperty(ref _progress, value);
    }

    public string? ProgressText
    {
        get => _progressText;
        set => SetProperty(ref _progressText, value);
    }

    public string? PrimaryLabel
    {
        get => _primaryLabel;
        set => SetProperty(ref _primaryLabel, value);
    }

    public bool PrimaryEnabled
    {
        get => _primaryEnabled;
        set => SetProperty(ref _primaryEnabled, value);
    }

    public string? SecondaryLabel
    {
        get => _secondaryLabel;
        set => SetProperty(ref _secondaryLabel, value);
    }

    public event Action<UpdateDialogResponse>? Responded;

    /// <summary>
    /// With no subscriber, the response is dropped.
    /// </summary>
    public void Respond(UpdateDialogResponse response) => Responded?.Invoke(response);

    /// <summary>
    /// Replaces the whole visible state, so no field from the previous state survives unless it is
    /// passed again.
    /// </summary>
    internal void Set(
        UpdateDialogKind kind,
        string title,
        string? message,
        string? primary,
        string? secondary,
        string? releaseNotes = null,
        bool showProgress = false)
    {
        // Each assignment raises its own change notification, so a listener can briefly see the
        // new Kind alongside the old title and labels.
        Kind = kind;
        Title = title;
        Message = message;
        ReleaseNotes = releaseNotes;
        ShowProgress = showProgress;
        // Cleared so a previous download's numbers do not carry into the new state.
        Progress = null;
        ProgressText = null;
        PrimaryLabel = primary;
        // Re-enabled here because an earlier state may have disabled the primary button.
        PrimaryEnabled = true;
        SecondaryLabel = secondary;
    }
}
