namespace ValneLio.Windows.Tray;

/// <summary>
/// One tray-menu entry. A separator has no <see cref="Command"/> and no title; a disabled item is
/// still listed but cannot be chosen.
/// </summary>
public sealed record TrayMenuItem(TrayCommand? Command, string Title, bool Enabled, bool IsSeparator = false)
{
    /// <summary>The separator entry between groups of items.</summary>
    public static TrayMenuItem Separator { get; } = new(null, "", false, true);
}

/// <summary>
/// The tray icon's context-menu model. Pure: it decides the commands, their titles and which are
/// enabled from the current settings/state, and the native renderer draws it — so the menu's wording
/// and enablement rules are testable without a tray icon or window.
/// </summary>
public static class TrayMenu
{
    /// <summary>Analyses the current display.</summary>
    public const string AnalyzeTitle = "Analyze Current Display";
    /// <summary>Shown while analysis is on.</summary>
    public const string PauseTitle = "Pause ValneLio";
    /// <summary>Shown while paused.</summary>
    public const string ResumeTitle = "Resume ValneLio";
    /// <summary>Opens the local settings surface.</summary>
    public const string SettingsTitle = "Settings…";
    /// <summary>Shows the test overlay.</summary>
    public const string TestOverlayTitle = "Show Test Overlay";
    /// <summary>Copies the last result.</summary>
    public const string CopyLastTitle = "Copy Last Result";
    /// <summary>Shows the last result again.</summary>
    public const string ShowLastTitle = "Show Last Result Again";
    /// <summary>Runs diagnostics.</summary>
    public const string DiagnosticsTitle = "Run Diagnostics";

    /// <summary>Shown while no update is offered.</summary>
    public const string CheckForUpdatesTitle = "Check for Updates…";
    /// <summary>Shown instead once an update is offered.</summary>
    public const string InstallUpdateTitle = "Install Update…";
    /// <summary>Leaves the app.</summary>
    public const string QuitTitle = "Quit ValneLio";
    /// <summary>Starts a live session.</summary>
    public const string StartLiveTitle = "Start Live";
    /// <summary>Ends it.</summary>
    public const string StopLiveTitle = "Stop Live";
    /// <summary>Shown only in maintenance.</summary>
    public const string MaintenanceNotice = "ValneLio is down for maintenance";

    /// <summary>The menu for the current settings/state.</summary>
    public static IReadOnlyList<TrayMenuItem> Build(
        Core.Models.AppSettings settings,
        bool hasLastResult,
        Core.Platform.UpdateState updateState,
        global::ValneLio.Live.Session.LiveState? live = null,
        bool underMaintenance = false,
        Core.Analysis.LiveUsageLimit? liveUsageLimit = null,
        bool isSignedIn = true)
    {
        // A null settings object fails fast here, before any item is built.
        ArgumentNullException.ThrowIfNull(settings);

        // Analyze can only be chosen when the app is configured, not paused and not in
        // maintenance. The pause toggle is always enabled, and its title shows the action it would
        // take.
        var items = new List<TrayMenuItem>
        {
            new(TrayCommand.AnalyzeCurrentDisplay, AnalyzeTitle, !settings.Paused && settings.Configured && !underMaintenance),
            new(TrayCommand.TogglePause, settings.Paused ? ResumeTitle : PauseTitle, true),
        };
        // The live entry is listed only when a live state is passed. Without one, the menu has no
        // live item at all.
        if (live is not null)
        {
            // Stop stays clickable while live is active; starting needs no pending attention, no
            // maintenance and, for a signed-in user, no reached usage limit.
            var exhausted = !live.IsActive && isSignedIn ? liveUsageLimit : null;
            // A usage limit counts only for a signed-in user who is not already live. If the limit
            // has Title "Daily Limit", the title reads "Start Live (daily limit)".
            var liveTitle = live.IsActive ? StopLiveTitle : exhausted is { } limit ? $"{StartLiveTitle} ({limit.Title.ToLowerInvariant()})" : StartLiveTitle;
            // An active session can always be stopped. Starting is blocked by NeedsAttention,
            // maintenance or a reached limit.
            var liveEnabled = live.IsActive || (live.Kind != global::ValneLio.Live.Session.LiveStateKind.Error && !underMaintenance && exhausted is null);
            items.Add(new TrayMenuItem(TrayCommand.ToggleLive, liveTitle, liveEnabled));
        }
        // The maintenance notice appears only in maintenance, just above the disabled activation
        // line. Otherwise the activation line follows the first separator directly.
        items.AddRange([
            TrayMenuItem.Separator,
            .. (underMaintenance
                ? [new TrayMenuItem(null, MaintenanceNotice, Enabled: false)]
                : Array.Empty<TrayMenuItem>()),
            new(null, ActivationTitle(settings), Enabled: false),
            TrayMenuItem.Separator,
            new(TrayCommand.Settings, SettingsTitle, true),
            new(TrayCommand.ShowTestOverlay, TestOverlayTitle, true),
            new(TrayCommand.CopyLastResult, CopyLastTitle, hasLastResult),
            new(TrayCommand.ShowLastResultAgain, ShowLastTitle, hasLastResult),
            new(TrayCommand.RunDiagnostics, DiagnosticsTitle, true),
            new(TrayCommand.Updates, UpdateOffered(updateState) ? InstallUpdateTitle : CheckForUpdatesTitle, true),
            TrayMenuItem.Separator,
            new(TrayCommand.Quit, QuitTitle, true),
        ]);
        return items;
    }

    /// <summary>
    /// Whether an update is available or ready — the menu then offers the install.
    /// </summary>
    public static bool UpdateOffered(Core.Platform.UpdateState state) =>
        state is Core.Platform.UpdateState.Available or Core.Platform.UpdateState.ReadyToInstall;

    /// <summary>The activation summary line — which corner, or which shortcut.</summary>
    public static string ActivationTitle(Core.Models.AppSettings settings) => settings.ActivationMode switch
    {
        Core.Models.ActivationMode.HotCorner => $"Activation: {CornerLabel(settings.Corner)} Corner",
        _ => $"Activation: {ShortcutLabel(settings.HotKey)}",
    };

    /// <summary>The settings corner names, in settings' own order.</summary>
    public static string CornerLabel(Core.Models.ScreenCorner corner) => corner switch
    {
        Core.Models.ScreenCorner.TopLeft => "Top Left",
        Core.Models.ScreenCorner.TopRight => "Top Right",
        Core.Models.ScreenCorner.BottomLeft => "Bottom Left",
        _ => "Bottom Right",
    };

    /// <summary>A shortcut's key caps, e.g. <c>Ctrl+Alt+Shift+Z</c> — modifiers in the menu's own order.</summary>
    public static string ShortcutLabel(Core.Models.HotKey hotKey)
    {
        // Capacity 5 is the four modifiers plus the key.
        var parts = new List<string>(5);
        if (hotKey.Control) parts.Add("Ctrl");
        if (hotKey.Alt) parts.Add("Alt");
        if (hotKey.Shift) parts.Add("Shift");
        if (hotKey.Win) parts.Add("Win");
        // A null key adds an empty last part, so Control alone gives "Ctrl+". Control and Shift
        // with key "z" give "Ctrl+Shift+Z".
        parts.Add((hotKey.Key ?? "").ToUpperInvariant());
        return string.Join('+', parts);
    }
}
