namespace ValneLio.Windows.Startup;

/// <summary>
/// The built services and loose parameters the composition root assembles, consumed grouped.
/// The overlay's windowing, accessibility and layout boundaries are grouped into their own
/// sibling type (<see cref="OverlayServices"/>), which this group depends on.
/// </summary>
/// <param name="MainThread">The main thread Core actions marshal onto.</param>
/// <param name="Log">The diagnostic log every built collaborator writes to.</param>
/// <param name="Updates">Update-check plumbing.</param>
/// <param name="Notifier">The tray's notifier.</param>
/// <param name="CreateOverlays">Presentation via the <see cref="Core.Platform.IOverlayPresenter"/>
/// boundary — the services it needs are passed in as <see cref="OverlayServices"/>.</param>
/// <param name="MessageWindow">The invisible message window of this instance.</param>
/// <param name="ReleaseSingleInstance">Gives up the single-instance claim so a relaunch
/// can win.</param>
/// <param name="DataRoot">Data root (settings, logs, caches), or null.</param>
/// <param name="ExePath">Location of this executable, or null.</param>
/// <param name="ConfiguredBaseUrl">The configured base URL, or null.</param>
/// <param name="DebugBuild">True in a debug build.</param>
public sealed record CompositionInputs(
    Core.Platform.IMainThread MainThread,
    Core.Platform.ILogSink Log,
    Core.Platform.IUpdateService Updates,
    Core.Platform.INotifier Notifier,
    Func<OverlayServices, Core.Platform.IOverlayPresenter> CreateOverlays,
    Triggers.MessageWindow MessageWindow,
    Func<bool> ReleaseSingleInstance,
    string? DataRoot,
    string? ExePath,
    string? ConfiguredBaseUrl,
    bool DebugBuild);
