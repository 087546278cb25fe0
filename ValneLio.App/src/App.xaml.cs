using System.Diagnostics;
using System.Reflection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using ValneLio.App.Live;
using ValneLio.App.Overlay;
using ValneLio.App.Settings;
using ValneLio.App.Startup;
using ValneLio.App.Tray;
using ValneLio.App.Updates;
using ValneLio.Core.Auth;
using ValneLio.Core.Notices;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;
using ValneLio.Live.Audio;
using ValneLio.Live.Config;
using ValneLio.Live.Presentation;
using ValneLio.Live.Session;
using ValneLio.Live.Speech;
using ValneLio.Windows.Audio;
using ValneLio.Windows.Live;
using ValneLio.Windows.Logging;
using ValneLio.Windows.Notifications;
using ValneLio.Windows.Startup;
using ValneLio.Windows.System;
using ValneLio.Windows.Tray;
using ValneLio.Windows.Triggers;
using ValneLio.Windows.Updates;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App;

/// <summary>
/// WinUI application: tray utility first, activation-capable windows second.
/// </summary>
public partial class App : Application
{
    private const uint WM_SETTINGCHANGE = 0x001A; // Win32 protocol constant; WinUI exposes no enum for it.
    private const uint WM_DISPLAYCHANGE = 0x007E; // Same Win32 boundary as WM_SETTINGCHANGE.
#if DEBUG
    private const bool DebugBuild = true;
#else
    private const bool DebugBuild = false;
#endif

    private readonly CancellationTokenSource _startCts = new();
    private readonly List<IDisposable> _subscriptions = [];
    private RollingFileLog? _fileLog;
    private IInstanceLease? _instance;
    private MessageWindow? _messageWindow;
    private ILogSink _log = ValneLioEventSource.Log;
    private AppComposition? _composition;
    private TrayIconHost? _trayHost;
    private TrayIconController? _tray;
    private PopoverViewModel? _popoverModel;
    private TrayPopoverWindow? _popover;
    private Window? _lineKeysFixture;
    private LaunchRouter? _router;
    private AppLifetime? _lifetime;
    private WindowCoordinator? _windows;
    private LivePanelsController? _livePanels;
    private AudioOutputMonitor? _audioOutput;

    public App()
    {
        InitializeComponent();
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        UnhandledException += (_, e) => LogCrash("Unhandled UI exception", e.Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogCrash("Unobserved task exception", e.Exception.InnerException ?? e.Exception);
            e.SetObserved();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash("Unhandled exception", e.ExceptionObject as Exception);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs launch)
    {
        var rawArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
        // Release embeds a Release fence before startup diagnostics can enable
        // UI-testing surfaces; Debug may opt in explicitly for local fixtures.
        var args = StartupArgs.Parse(rawArgs).ForBuild(DebugBuild, out var ignoredDebugOptions);
        var launcherPath = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "ValneLio.exe");
        var early = StartupSequence.Run(args, rawArgs, new WindowsStartupHost(launcherPath), _log);
        if (early.Exit != EarlyExit.None || early.Instance is null)
        {
            Exit();
            return;
        }
        _instance = early.Instance;
        var instance = _instance;
        CaptureExcludedWindow.OverlaysVisibleInCaptureForScreenshots = args.OverlaysVisibleInCapture;

        var queue = DispatcherQueue.GetForCurrentThread();
        var scheduler = new DispatcherQueueScheduler(queue);
        instance.ArgsReceived += forwarded => scheduler.Post(() =>
        {
            var command = StartupArgs.Parse(forwarded).ForBuild(DebugBuild, out _).LiveDebugCommand;
            if (command is not null)
            {
                _log.Log(LogCategory.Startup, LogLevel.Information, $"Live debug command; command={command}");
                if (command == "start") _composition?.Live?.Activate();
                else if (command == "settings") _windows?.OpenSettings(SettingsTab.Live);
                else _composition?.Live?.Deactivate();
                return;
            }
            _router?.RouteForwarded(forwarded);
        });
        OpenLogFile();
        _log.Log(LogCategory.Startup, LogLevel.Information,
            $"ValneLio launched; version=7.3.0 build=1 launchedAtLogin={Bool(args.LaunchedAtLogin)} uiTesting={Bool(args.UiTesting is not null)}");
        if (ignoredDebugOptions) _log.Log(LogCategory.Startup, LogLevel.Information, "UI testing debug-only options ignored in a Release build");

        var testing = args.UiTesting is not null;
        ValneLio.App.Theme.ValneLioTheme.IsUiTesting = testing;
        if (!testing && !ProtocolRegistration.EnsureRegistered(launcherPath))
        {
            _log.Log(LogCategory.Startup, LogLevel.Warning, "Sign-in URI scheme could not be registered");
        }

        var notifier = new ToastNotifier(_log);
        if (!testing) notifier.Register();

        var messageWindow = _messageWindow = new MessageWindow();
        messageWindow.UnhandledException += e => LogCrash("Message window handler failed", e);
        var updater = CreateUpdater(args, scheduler);
        var updates = (testing ? (IUpdateService?)UiTestingUpdateService.For(args.UiTesting!, DateTimeOffset.UtcNow) : null) ?? updater;
        try
        {
            _composition = CompositionRoot.Build(args, new CompositionInputs(
                MainThread: new DispatcherQueueMainThread(queue),
                Log: _log,
                Updates: updates,
                Notifier: notifier,
                CreateOverlays: services => new OverlayPresenter(services.Monitors, services.Accessibility, services.HotKeys,
                    services.Clipboard, services.MainThread, services.Log, queue: queue,
                    stepHints: services.StepHints, cardPositions: services.CardPositions),
                MessageWindow: messageWindow,
                ReleaseSingleInstance: instance.Release,
                DataRoot: ValneLioPaths.DataRoot,
                ExePath: launcherPath,
                ConfiguredBaseUrl: ConfiguredBaseUrl(),
                DebugBuild: DebugBuild));
        }
        catch (SettingsReadException readFailure)
        {
            LogCrash("Settings could not be read; exiting", readFailure);
            NativeDialog.ShowError("ValneLio",
                "ValneLio couldn’t read its settings, so it closed to keep them safe. Open ValneLio again in a moment.");
            notifier.Unregister();
            instance.Release();
            messageWindow.Dispose();
            _fileLog?.Dispose();
            Exit();
            return;
        }
        var composition = _composition;
        var model = _composition.Model;
        if (_composition.Live is not null && _composition.LiveSetup is not null)
        {
            _audioOutput = new AudioOutputMonitor(
                _composition.UiTesting
                    ? new FixedAudioOutputWatcher(args.UiTesting?.Has("live-speakers") == true
                        ? AudioOutputKind.Speakers
                        : AudioOutputKind.Headphones)
                    : new CoreAudioOutputWatcher(),
                callback => queue.TryEnqueue(() => callback()), _log);
        }
        var live = _composition.Live;
        var liveServices = live is not null && _composition.LiveSetup is { } liveSetup
            ? new LiveSettingsServices(
                liveSetup,
                live,
                WindowsLive.RunningWindowedApps,
                WindowsLive.AppPath,
                () => WindowsLive.OpenMicrophoneSettings(_log),
                _composition.LiveHotkeys,
                _composition.LiveProfile,
                GpuAdapters.Enumerate,
                _audioOutput)
            : null;
        if (_composition.UiTesting && args.UiTesting is { } testingLive && testingLive.Has("live-fixture"))
        {
            var profile = testingLive.Flags.FirstOrDefault(f => f.StartsWith("profile=", StringComparison.Ordinal))?["profile=".Length..];
            liveServices = new UiTestingProfileFixture(model, profile, testingLive.Has("live-speakers")).Services;
        }
        var windows = _windows = new WindowCoordinator(
            model,
            _composition.Dependencies,
            _composition.Browser,
            updates,
            SystemClock.Instance,
            queue,
            _log,
            _composition.Account,
            _composition.InstallerLaunchAtLoginChoice,
            liveServices,
            scheduler => MicrophoneTestFactory.Create(
                composition.UiTesting,
                scheduler,
                _log,
                composition.UiTesting
                    ? args.UiTesting?.Flags
                        .FirstOrDefault(f => f.StartsWith("mic-test=", StringComparison.Ordinal))?["mic-test=".Length..]
                    : null));
        var announcer = new MaintenanceAnnouncementWindow(
            () => model.Settings.UseDarkAppearance, _composition.Dependencies.Monitors, _log);
        model.MaintenanceAnnouncer = announcer;
        if (_composition.UiTesting)
        {
            var shown = args.UiTesting?.Flags
                .FirstOrDefault(flag => flag.StartsWith("announce=", StringComparison.Ordinal))
                ?.Substring("announce=".Length);
            if (shown is not null && Enum.TryParse<MaintenanceAnnouncementKind>(
                shown, ignoreCase: true, out var kind))
            {
                var now = DateTimeOffset.UtcNow;
                var starts = kind switch
                {
                    MaintenanceAnnouncementKind.Scheduled => now.AddDays(3),
                    MaintenanceAnnouncementKind.Soon => now.AddMinutes(45),
                    _ => now.AddMinutes(-2)
                };
                var announcement = new MaintenanceAnnouncement(kind, starts);
                queue.TryEnqueue(() => announcer.Present(announcement,
                    MaintenanceAnnouncementLogic.Content(announcement, now, TimeZoneInfo.Local,
                        System.Globalization.CultureInfo.CurrentCulture), _ => { }));
            }
        }
        model.OpenSettingsRequested += () => windows.OpenSettings();
        model.NotificationsRequested += () => windows.OpenNotifications();
        model.OpenAccountRequested += () => windows.OpenSettings(SettingsTab.Account);
        _trayHost = new TrayIconHost(_log);
        var tray = _tray = new TrayIconController(model, updates, messageWindow, _trayHost,
            new NativeTrayMenu(() => _trayHost!.OwnerWindow), scheduler, _log,
            _composition.Live,
            // Tray interactions open the frosted popover on demand
            () => _composition.Dependencies.Accessibility.ReduceMotion);
        if (_composition.Live is { } liveController)
        {
            WireLive(liveController, _composition.LiveHotkeys, model,
                _composition.Dependencies.Auth, messageWindow, scheduler);
            liveController.TermsRequired += windows.OpenUpdatedTerms;
            var panels = _livePanels = new LivePanelsController(
                liveController,
                () => LiveSettings.FromJson(model.Settings.Live),
                _composition.Dependencies.Monitors,
                () => model.Settings.UseDarkAppearance,
                queue,
                _log);
            model.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppModel.Settings)) panels.Refresh();
            };
            panels.Suppressed = model.IsCompanionDeliveryActive;
            panels.SetWritingCode(model.LiveCoding.IsWritingCode);
            model.LiveWritingCodeChanged += panels.SetWritingCode;
            model.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppModel.IsCompanionDeliveryActive))
                    panels.Suppressed = model.IsCompanionDeliveryActive;
            };
            // Call detection watches only when it can do something about a
            // call: settings realize entitlement, Off/sign-out stop it.
            var calls = _composition.LiveCalls;
            if (calls is not null)
            {
                var watching = -1;
                void apply()
                {
                    calls.Refresh();
                    var count = calls.MonitoredApps?.Count ?? 0;
                    if (count != watching)
                        _log.Log(LogCategory.Startup, LogLevel.Debug, $"Live call monitoring; apps={count}");
                    watching = count;
                }
                liveController.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(LiveSessionController.State)) calls.SessionStateChanged(liveController.State);
                };
                model.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName is nameof(AppModel.Settings)
                        or nameof(AppModel.NeedsLegalAcceptance)) apply();
                };
                calls.PromptPresented += () =>
                    _log.Log(LogCategory.Startup, LogLevel.Debug, "Live call prompt shown");
                apply();
            }
        }
        var popoverLive = _composition.Live is { } popoverSession && _composition.LiveSetup is { } popoverSetup
            ? new PopoverLiveServices(popoverSession, popoverSetup, _composition.LiveCalls,
                () => composition.Dependencies.Auth.State.IsSignedIn,
                tab => windows.OpenSettings(tab))
            : null;
        var callFixture = _composition.UiTesting && args.UiTesting?.Has("call-prompt") == true
            ? new UiTestingLiveFixture(model, tab => windows.OpenSettings(tab))
            : null;
        popoverLive ??= callFixture?.Services;
        var popoverModel = _popoverModel = new PopoverViewModel(model, updates, tray, SystemClock.Instance,
            scheduler, scheduler.Post, null, popoverLive);
        TrayPopoverWindow PopoverWindow()
            => _popover ??= new TrayPopoverWindow(popoverModel, tray.IconRect,
                composition.Dependencies.Monitors, SystemClock.Instance, _log, queue,
                visible: !composition.UiTesting
                    || args.UiTesting?.Has("popover-visible") != true);
        tray.PopoverRequested += () => PopoverWindow().Toggle();
        if (_composition.LiveCalls is { } promptCalls)
        {
            promptCalls.PromptPresented += () => PopoverWindow().Show();
            promptCalls.PromptDismissed += () => _popover?.Hide(animated: false);
        }
        queue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            try
            {
                var popover = PopoverWindow();
                var ui = args.UiTesting;
                var showPopover = ui?.Has("popover-result") == true
                    || ui?.Has("popover") == true
                    || ui?.Has("popover-dropdown") == true
                    || callFixture is not null;
                if (composition.UiTesting && ui?.Has("line-keys") == true)
                    _lineKeysFixture = UiTestingTeleprompter.Show();
                if (composition.UiTesting && ui?.Has("popover-companion") == true)
                    popoverModel.CompanionOffered = true;
                if (args.UiTesting?.Has("popover-result") == true)
                    model.AnalyzeCurrentDisplay();
                if (showPopover)
                {
                    queue.TryEnqueue(DispatcherQueuePriority.Low, async () =>
                    {
                        await Task.Delay(2000);
                        callFixture?.ReportCall();
                        popover.Show();
                        if (ui?.Has("popover-dropdown") == true) popoverModel.ToggleTriggerDropdown();
                    });
                }
            }
            catch (Exception e)
            {
                LogCrash("Popover could not be built", e);
            }
        });
        var presenter = _composition.Dependencies.Overlays as OverlayPresenter;
        _subscriptions.Add(messageWindow.AddHandler(WM_SETTINGCHANGE, (wParam, _) =>
        {
            // Task-bar layout changes also arrive via WM_SETTINGCHANGE with
            // SPI_SETWORKAREA. Local notifications use WM_SETTINGCHANGE (0);
            // WorkAreaChanged (47) may invalidate overlay monitor geometry.
            var workAreaChanged = wParam == 47;
            scheduler.Post(() =>
            {
                _trayHost!.RefreshTheme();
                if (workAreaChanged) presenter?.MonitorsChanged();
            });
            return false;
        }));
        Action? displayChanged = null;
        _subscriptions.Add(messageWindow.AddHandler(WM_DISPLAYCHANGE, (_, _) =>
        {
            // Win32 can emit bursts while a display mode settles; one coalesced
            // command publishes one immutable monitor snapshot.
            scheduler.Post(displayChanged ??= () =>
            {
                _trayHost!.RefreshTheme();
                presenter?.MonitorsChanged();
            });
            return false;
        }));
        _lifetime = new AppLifetime(updater, tray,
            notifier.Unregister, instance, DisposeRemaining, Exit, _log);
        model.QuitRequested += _lifetime.Shutdown;
        updater.Start(new WinUiUpdateUiFactory(windows), model.Quit);
        if (_composition.UiTesting && args.UiTesting?.Has("updates-check") == true)
        {
            async void checkForFixture()
            {
                // Let startup finish rendering before checkForUpdates presents a native dialog.
                await Task.Delay(1500);
                updater.CheckNow();
            }
            queue.TryEnqueue(DispatcherQueuePriority.Low, checkForFixture);
        }
        _router = new LaunchRouter(windows, () => model.Settings, _composition.Callbacks.Deliver,
            () => _composition.Dependencies.Auth.State is AuthenticationState.Authorizing,
            scheduler, _log, () => model.NeedsLegalAcceptance);
        queue.TryEnqueue(DispatcherQueuePriority.Low, () => OverlayWarmUp.Run(_log));
        _ = StartModelAsync(model);

        // Commands already in the launch command line share the forwarded-argument path.
        _router.RouteLaunch(args);
        if (_composition.UiTesting && args.UiTesting?.Has("analyze") == true)
            queue.TryEnqueue(DispatcherQueuePriority.Low,
                async () =>
                {
                    try { await Task.Delay(3000); model.AnalyzeCurrentDisplay(); }
                    catch (Exception e) { _log.Log(LogCategory.Startup, LogLevel.Warning, $"UI-testing analyze fixture failed; errorType={e.GetType().Name}"); }
                });
        if (_composition.UiTesting && args.UiTesting is { } fixtureRequest)
            UiTestingFixtures.Schedule(fixtureRequest, windows, queue, _log);
        if (_composition.UiTesting && args.UiTesting is { } cards
            && UiTestingCards.Requested(cards) is { } card)
        {
            queue.TryEnqueue(DispatcherQueuePriority.Low, async () =>
            {
                try
                {
                    await Task.Delay(1500);
                    UiTestingCards.Show(card, _composition.Dependencies.Overlays, model.Settings,
                        _composition.Dependencies.Monitors.Primary().Id, SystemClock.Instance,
                        cutOff: cards.Has("cut-off"), longAnswer: cards.Has("long"),
                        confirmAlone: cards.Has("alone"), confirmExpires: cards.Has("expire"),
                        codeLanguage: cards.Flags.FirstOrDefault(f => f.StartsWith("lang=", StringComparison.Ordinal))?["lang=".Length..]);
                    if (_composition.Dependencies.Overlays is OverlayPresenter shown)
                    {
                        if (cards.Has("tab")) shown.Controller.ShowCardTabForTesting();
                        if (cards.Has("expanded")) { await Task.Delay(400); shown.Controller.ToggleCardExpansion(); }
                    }
                }
                catch (Exception e) { _log.Log(LogCategory.Startup, LogLevel.Warning, $"UI-testing card fixture failed; errorType={e.GetType().Name}"); }
            });
        }
    }

    private async Task StartModelAsync(AppModel model)
    {
        try
        {
            await model.StartAsync(_startCts.Token);
        }
        catch (OperationCanceledException) when (_startCts.IsCancellationRequested)
        {
            // Quit during model startup is expected: the lease/process exit owns the stop.
        }
        catch (Exception e)
        {
            LogCrash("Startup failed", e);
        }
    }

    private void WireLive(LiveSessionController live, LiveHotkeys? hotkeys,
        AppModel model, ValneLio.Core.Auth.AuthenticationService auth, MessageWindow messageWindow,
        DispatcherQueueScheduler scheduler)
    {
        // The hold-to-answer binding fires only while a companion answer is
        // deliverable.
        if (hotkeys is not null)
        {
            live.Teleprompter.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(TeleprompterModel.HoldsAnswers))
                    hotkeys.Refresh();
            };
            model.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(AppModel.Settings)
                    or nameof(AppModel.IsRecordingShortcut))
                    hotkeys.Refresh();
            };
        }
        live.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(LiveSessionController.State))
                return;
            hotkeys?.Refresh();
            model.SetLiveActive(live.BlocksUpdates);
            _log.Log(LogCategory.Startup, LogLevel.Information,
                $"Live state; state={live.State.Kind} error={live.State.Error?.ToString() ?? "none"}");
        };
        model.LiveCapture = live;
        auth.SessionCleared += reason => scheduler.Post(live.HandleSessionCleared);
        live.Unauthorized += () =>
        {
            if (auth.PresentedUser is not null)
            {
                auth.HandleUnauthorized(SignOutReason.Expired);
            }
        };
        live.DeviceEvicted += () =>
        {
            if (auth.PresentedUser is not null)
            {
                auth.HandleUnauthorized(SignOutReason.Evicted);
            }
        };
        live.Maintenance += message => model.NoteLiveMaintenance(message);
        live.UsageLimitReached += (_, resetsAt) => model.NoteLiveUsageLimitReached(resetsAt);
        live.DailyLimitReached += () => model.RefreshUsageAsync();
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppModel.ServiceUnderMaintenance)
                && model.ServiceUnderMaintenance && live.State.IsActive)
                scheduler.Post(() => live.SystemStop("Live stopped: ValneLio is down for maintenance"));
        };
        _subscriptions.Add(new SystemStopEvents(messageWindow,
            notice => scheduler.Post(() => live.SystemStop(notice))));
    }

    private void OpenLogFile()
    {
        try
        {
            _fileLog = new RollingFileLog(ValneLioPaths.LogsDirectory, SystemClock.Instance, 14);
            _log = new CompositeLogSink(_fileLog, ValneLioEventSource.Log);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The event log remains; only the local troubleshooting mirror was unavailable.
            _log.Log(LogCategory.Startup, LogLevel.Warning, $"Log file unavailable; errorType={e.GetType().Name}");
        }
    }

    private void DisposeRemaining()
    {
        _startCts.Cancel();
        _composition?.LiveCalls?.Stop();
        _livePanels?.Dispose();
        _audioOutput?.Dispose();
        // Stop mic and call producers before tearing down their shared pipeline.
        _composition?.Live?.ApplicationWillExit();
        foreach (var subscription in _subscriptions) subscription.Dispose();
        _subscriptions.Clear();
        _popover?.Dispose();
        _popoverModel?.Dispose();
        _windows?.Dispose();
        _composition?.Dispose();
        _messageWindow?.Dispose();
        _log = ValneLioEventSource.Log;
        _fileLog?.Dispose();
    }

    private static string? ConfiguredBaseUrl() => BuildSetting("ValneLioApiBaseUrl");

    /// <summary>
    /// Lookup over string metadata declared in the project file. Used for
    /// publish-time URL and public-key configuration.
    /// </summary>
    private static string? BuildSetting(string key) =>
        typeof(App).Assembly
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)
            ?.Value;

    private NetSparkleUpdateService CreateUpdater(StartupArgs args, DispatcherQueueScheduler scheduler)
    {
        var testing = args.UiTesting is not null;
        var config = testing && args.UiTesting?.Has("updates") != true
            ? UpdateConfig.Disabled
            : UpdateConfig.Resolve(BuildSetting("ValneLioAppcastUrl"),
                BuildSetting("ValneLioUpdatePublicKey"), debugBuild: false, _log);
        return new NetSparkleUpdateService(config, _log, new UpdateServiceOptions
        {
            PreferencesPath = testing
                ? Path.Combine(Path.GetTempPath(), "ValneLio-ui-testing", "updates.json")
                : null,
            Post = scheduler.Post
        });
    }

    private void LogCrash(string what, Exception? exception)
    {
        try
        {
            var stack = DebugBuild && exception is not null ? "; frames=" + CrashFrames(exception) : "";
            _log.Log(LogCategory.Startup, LogLevel.Warning, $"{what}; errorType={exception?.GetType().Name ?? "unknown"}{stack}");
        }
        catch (Exception)
        {
            // Never mask the original exception with a failure inside diagnostics.
        }
    }

    private static string CrashFrames(Exception exception) =>
        string.Join(">", new StackTrace(exception, false).GetFrames().Select(f => f.GetMethod())
            .Where(m => m is not null).Take(8).Select(m => (m!.DeclaringType?.Name ?? "?") + "." + m.Name));

    private static string Bool(bool value) => value ? "true" : "false";
}
