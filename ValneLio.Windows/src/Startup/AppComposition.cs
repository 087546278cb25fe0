namespace ValneLio.Windows.Startup;

/// <summary>The wired application: holds every built service plus the list of owned
/// <c>IDisposable</c> services, which <see cref="Dispose"/> releases in reverse order.</summary>
public sealed class AppComposition : IDisposable
{
    /// <summary>
    /// Only entries in this list are disposed. The other constructor arguments are held but never
    /// released here.
    /// </summary>
    private readonly List<IDisposable> _owned;

    /// <summary>
    /// Nothing checks the live parameters against each other; any subset of them may be null.
    /// </summary>
    internal AppComposition(
        Core.Orchestration.AppModel model,
        Core.Orchestration.AppModelDependencies dependencies,
        Windows.System.ProtocolCallbackSource callbacks,
        bool uiTesting,
        Uri? baseUrl,
        List<IDisposable> owned,
        Core.Platform.IBrowserLauncher browser,
        ViewModels.AccountServices account,
        // Tri-state launch-at-login answer.
        Func<bool?> installerLaunchAtLoginChoice,
        // Live translation/transcription composition — null when not configured.
        global::ValneLio.Live.Session.LiveSessionController? live = null,
        global::ValneLio.Live.Session.LiveHotkeys? liveHotkeys = null,
        global::ValneLio.Live.Session.LiveCallCoordinator? liveCalls = null,
        global::ValneLio.Live.Session.LiveSetup? liveSetup = null,
        global::ValneLio.Live.Profile.LiveProfileService? liveProfile = null,
        global::ValneLio.Live.Speech.NvidiaLibraryStore? nvidiaLibraries = null)
    {
        NvidiaLibraries = nvidiaLibraries;
        this.Live = live;
        LiveProfile = liveProfile;
        LiveSetup = liveSetup;
        LiveHotkeys = liveHotkeys;
        LiveCalls = liveCalls;
        InstallerLaunchAtLoginChoice = installerLaunchAtLoginChoice;
        Model = model;
        Account = account;
        Dependencies = dependencies;
        Callbacks = callbacks;
        Browser = browser;
        UiTesting = uiTesting;
        BaseUrl = baseUrl;
        // The list is kept by reference, not copied, so anything added to it after construction is
        // disposed as well.
        _owned = owned;
    }

    public Core.Orchestration.AppModel Model { get; }

    public Core.Orchestration.AppModelDependencies Dependencies { get; }

    public Windows.System.ProtocolCallbackSource Callbacks { get; }

    public Core.Platform.IBrowserLauncher Browser { get; }

    public bool UiTesting { get; }

    public ViewModels.AccountServices Account { get; }

    public Func<bool?> InstallerLaunchAtLoginChoice { get; }

    /// <summary>The configured base URL (null if absent).</summary>
    public Uri? BaseUrl { get; }

    /// <summary>The live session controller — null unless live is configured.</summary>
    public global::ValneLio.Live.Session.LiveSessionController? Live { get; }

    /// <summary>The live session's hotkeys — null unless live is configured.</summary>
    public global::ValneLio.Live.Session.LiveHotkeys? LiveHotkeys { get; }

    /// <summary>The coordinator joining calls with live sessions — null unless
    /// live is configured.</summary>
    public global::ValneLio.Live.Session.LiveCallCoordinator? LiveCalls { get; }

    /// <summary>The wired live setup, or null when live is not configured.</summary>
    public global::ValneLio.Live.Session.LiveSetup? LiveSetup { get; }

    /// <summary>The wired profile service, or null when live is not configured.</summary>
    public global::ValneLio.Live.Profile.LiveProfileService? LiveProfile { get; }

    /// <summary>The wired NVIDIA-library store, or null when live is not configured.</summary>
    public global::ValneLio.Live.Speech.NvidiaLibraryStore? NvidiaLibraries { get; }

    public void Dispose()
    {
        // The walk runs backwards, so an entry added later, which may still use an earlier one, is
        // released before it.
        for (int i = _owned.Count - 1; i >= 0; i--)
        {
            // Disposal must not throw through the shell's exit path: one bad service must not
            // prevent the rest from releasing their threads/handles. Swallow and log.
            try { _owned[i].Dispose(); }
            catch (Exception ex)
            {
                Dependencies.Log.Log(Core.Platform.LogCategory.Composition, Core.Platform.LogLevel.Error,
                    "Dispose failed; errorType=" + ex.GetType().Name);
            }
        }
        // Emptying the list makes a second Dispose call do nothing. Because this is the caller's
        // list, not a copy, the caller's list is emptied too.
        _owned.Clear();
    }
}
