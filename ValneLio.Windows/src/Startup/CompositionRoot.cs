/*
 * Builds the application's object graph for one launch, choosing between the real Windows services
 * and a UI-testing set driven by command-line flags. Build sends both paths through one list of
 * disposables, so a failure partway through releases what was already built, and success hands
 * that list to the returned AppComposition. The real path wires settings, sign-in, capture, OCR,
 * overlays, the companion device service, the live session, call detection and live hotkeys around
 * one AppModel, joined by closures that read the model's current settings at call time. The
 * UI-testing path swaps in fakes, in-memory stores and a temporary sandbox directory.
 */
using System.Drawing;
using System.Text.Json;
using ValneLio.Core.Auth;
using ValneLio.Core.Analysis;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Notices;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Core.Companion;
using ValneLio.Core.Settings;
using ValneLio.Core.Testing;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Live.Config;
using ValneLio.Live.Answer;
using ValneLio.Live.Model;
using ValneLio.Live.Profile;
using ValneLio.Live.Companion;
using ValneLio.Live.Session;
using ValneLio.Windows;
using ValneLio.Windows.Audio;
using ValneLio.Windows.Capture;
using ValneLio.Windows.Companion;
using ValneLio.Windows.Imaging;
using ValneLio.Windows.Live;
using ValneLio.Windows.ViewModels;
using ValneLio.Windows.Ocr;
using ValneLio.Windows.Secrets;
using ValneLio.Windows.System;
using ValneLio.Windows.Triggers;

namespace ValneLio.Windows.Startup;

/// <summary>Wires the real services, or the UI-testing fakes when UI testing is requested.</summary>
public static class CompositionRoot
{
    /// <summary>
    /// Both paths join these names to a data directory: the real one to the caller's data root, the
    /// UI-testing one (legal file only) to its temporary sandbox.
    /// </summary>
    public const string SettingsFileName = "settings.v1.json";
    public const string LegalFileName = "legal-acceptance.v1.json";

    /// <summary>How long the warmup takes under the <c>warmup-slow</c> UI-testing flag.</summary>
    public static readonly TimeSpan SlowWarmUp = TimeSpan.FromSeconds(40);

    /// <summary>
    /// Both parameters are required, and the UI-testing options decide the path: when they are
    /// present, the real services are never constructed.
    /// </summary>
    public static AppComposition Build(StartupArgs args, CompositionInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(inputs);

        // Each builder appends disposable services here as it creates them, so the catch below can
        // release them if a later step throws.
        var owned = new List<IDisposable>();
        try
        {
            // The property pattern matches only a non-null UiTesting value, which binds it to ui.
            return args.UiTesting is { } ui ? BuildUiTesting(ui, inputs, owned) : BuildReal(inputs, owned);
        }
        catch
        {
            // Releases in reverse order of creation, so later services, which may hold earlier
            // ones, go first.
            for (var i = owned.Count - 1; i >= 0; i--)
            {
                try { owned[i].Dispose(); }
                catch (Exception) { } // releasing what was built; the failure being propagated is the important one
            }
            // The bare throw keeps the original exception and its stack trace.
            throw;
        }
    }

    private static AppComposition BuildReal(CompositionInputs inputs, List<IDisposable> owned)
    {
        var log = inputs.Log;
        // Only the real path requires the message window; the UI-testing path runs without one and
        // then uses the fake desktop services.
        if (inputs.MessageWindow is null)
        {
            throw new ArgumentException("A real launch needs the message window.", nameof(inputs));
        }
        var myWindow = inputs.MessageWindow;

        var clock = SystemClock.Instance;
        // The result may be null; each client below checks it and uses an Unavailable
        // implementation or a fixed origin instead of a live endpoint.
        var baseUrl = ServiceEndpoint.Resolve(inputs.ConfiguredBaseUrl, inputs.DebugBuild, log);
        var monitors = new Monitors();

        var settingsStore = new JsonFileSettingsStore(Path.Combine(inputs.DataRoot, SettingsFileName), log);
        var legal = new LegalAcceptance(Path.Combine(inputs.DataRoot, LegalFileName));

        var secrets = new CredentialManagerSecretStore("ValneLio");
        var identity = new DeviceIdentity(secrets, new WindowsDeviceInfo());
        var callbacks = new ProtocolCallbackSource(log);

        // With no resolved base URL, the Unavailable implementations are used for sign-in and
        // analysis.
        IAuthApi authApi = baseUrl is { } url ? new AuthApiClient(url) : new UnavailableAuthApi();
        IAnalysisService analysis = baseUrl is { } a ? new AnalysisClient(a, clock: clock) : new UnavailableAnalysisService();

        var browser = new ShellBrowserLauncher();
        // The base URL parameter exists only so a UI-testing build can point every fetch at the fake server.
        var auth = new AuthenticationService(
            authApi, secrets, identity, browser, callbacks, clock, log,
            baseUrl: baseUrl ?? UnavailableAuthApi.PlaceholderOrigin);

        // Every consumer of capture goes through the Graphics-Capture-first selection. GDI stays the proven fallback.
        var capturer = new WgcScreenCapturer(monitors);
        // Only the Graphics Capture capturer is registered for disposal; the selector below wraps
        // it with a GDI capturer and logs through the same sink.
        owned.Add(capturer);
        var graphicsCapture = new CaptureSelector(capturer, new GdiScreenCapturer(monitors), log);
        var encoder = new JpegImageEncoder();
        // Recognition data is read from a tessdata folder beside the executable, not from the data
        // root.
        var ocr = new TesseractTextRecognizer(Path.Combine(AppContext.BaseDirectory, "tessdata"), log);
        owned.Add(ocr);
        // The hotkey registrar and clipboard both attach to the message window; the same registrar
        // is later shared by the overlays, the trigger source and the live hotkeys.
        var hotKeys = new GlobalHotKey(myWindow);
        var triggers = new WindowsTriggerSource(hotKeys, new HotCornerMonitor(monitors, clock), monitors, log);
        var clipboard = new WindowsClipboard(myWindow.Handle);
        owned.Add(clipboard);
        var notifier = inputs.Notifier;
        var accessibility = new UiSettingsAccessibility();
        var sound = new SystemSoundPlayer();
        // The relauncher is handed the caller's way to release the single-instance hold, plus an
        // empty action.
        var relauncher = new AppRelauncher(inputs.ReleaseSingleInstance, () => { }, log);

        var overlay = new JsonFileOverlayStepHintStore(Path.Combine(inputs.DataRoot, "overlay-hints.v1.json"));
        var cardPosition = new JsonFileOverlayCardPositionStore(Path.Combine(inputs.DataRoot, "overlay-card-position.v1.json"));

        // The overlay factory comes from the caller; whatever it returns is owned here only if it
        // turns out to be disposable.
        var presenter = inputs.CreateOverlays(new OverlayServices(monitors, accessibility, hotKeys, clipboard, inputs.MainThread, log, overlay, cardPosition));
        if (presenter is IDisposable disposable)
        {
            owned.Add(disposable);
        }

        // Companion. The device service is a long-lived member of the model: a link drop must not look the same as the
        // desktop app ending, and a pairing that survives a restart needs something alive at startup to deliver to it.
        var companionTokens = CompanionApiClient.TokenSource(auth);
        // The companion client takes the base URL even when it is null, and takes its tokens from
        // the authentication service.
        var companionApi = new CompanionApiClient(baseUrl, companionTokens, log: log);
        var companionKeys = new CompanionKeyStore(secrets);
        // The host name is sanitized once at startup and captured by the closures passed to the
        // companion service and the live binding.
        var hostName = CompanionWire.SanitizeName(Environment.MachineName);

        var lan = new CompanionTcpLocalLink(new CngX25519(), new DnsSdServiceAdvertiser(log), log);
        owned.Add(lan);
        var companion = new CompanionDeviceService(companionKeys, companionApi, lan, clock, inputs.MainThread, () => hostName, log: log);

        // The AppModelDependencies constructor takes the core services; the companion, notice and
        // maintenance members are optional and set in the initializer.
        var dependencies = new AppModelDependencies(settingsStore, legal, auth, analysis, graphicsCapture, encoder, ocr,
            monitors, presenter, triggers, clipboard,
            new RunKeyLaunchAtLogin(inputs.ExePath), notifier, sound, relauncher, inputs.Updates, accessibility, inputs.MainThread, clock, log, "7.3.0", inputs.DebugBuild)
        {
            CardPositions = cardPosition,
            Companion = companion,
            CompanionPairing = new CompanionPairingManager(companionApi, companionKeys, clock, log: log),
            // The websocket turns the paired list from something fetched once at startup into something that follows a
            // pair and a removal as they happen.
            CompanionEvents = baseUrl is null ? null : new CompanionEventLink(baseUrl, companionTokens, log: log),
            CompanionManaged = true,
            // Maintenance that starts while this app is open is rechecked on a cadence rather than once at sign-in.
            MaintenanceRecheckInterval = TimeSpan.FromSeconds(60),
            // Worth a step beyond the once-a-launch check: an announcement that went up while this app was already open
            // would otherwise never appear.
            ServiceStatusPollInterval = TimeSpan.FromSeconds(60),
            NoticeLedgerStore = new JsonFileNoticeLedgerStore(Path.Combine(inputs.DataRoot, "notices.v1.json")),
            MaintenanceAnnouncementStore = new JsonFileMaintenanceAnnouncementStore(Path.Combine(inputs.DataRoot, "maintenance-announcements.v1.json")),
        };
        // Everything below attaches to this model through closures, so they read its state at call
        // time rather than at composition time.
        var model = new AppModel(dependencies);

        var modelStore = LiveModelStore.CreateDefault();
        var ears = LiveModelStore.CreateDefaultOrUnavailable(LiveModelSlot.Multilingual);
        var nvidiaLibrary = WindowsLive.CreateNvidiaLibraryStore(log);

        // Reads the stored Live JSON, parses it, applies the change, merges the result back into
        // the stored value and saves. The read and the write both happen inside the main-thread
        // callback, so the change starts from the current settings, not from a copy taken earlier.
        Task ApplyLive(Func<LiveSettings, LiveSettings> change)
            => inputs.MainThread.RunAsync(() => model.UpdateSettingsAsync(
                model.Settings with { Live = change(LiveSettings.FromJson(model.Settings.Live)).MergeInto(model.Settings.Live) }));

        // A session counts here in every state except signed-out and signing-out, which is wider
        // than the signed-in test the live controller uses below.
        var profile = WindowsLive.CreateProfile(
            settings: () => LiveSettings.FromJson(model.Settings.Live),
            change: ApplyLive,
            dataRoot: inputs.DataRoot,
            hasSession: () => auth.State is not (AuthenticationState.SignedOut or AuthenticationState.SigningOut),
            tokens: auth,
            baseUrl: baseUrl,
            embedding: WindowsLive.CreateSentenceEmbedding());
        // Live settings are passed as the raw stored value here, while the profile and setup
        // receive them parsed.
        var live = WindowsLive.Create(() => model.Settings.Live,
            isSignedIn: () => auth.State is AuthenticationState.SignedIn,
            tokens: auth,
            baseUrl: baseUrl ?? UnavailableAuthApi.PlaceholderOrigin,
            log: log,
            debugBuild: inputs.DebugBuild,
            store: modelStore,
            termsAccepted: () => !model.NeedsLegalAcceptance,
            profile: profile.ProfileAsync,
            nvidia: nvidiaLibrary,
            changeLive: ApplyLive,
            multilingual: ears,
            usageLimit: () => model.LiveUsageLimit,
            underMaintenance: () => model.ServiceUnderMaintenance,
            // A learned bank turns a repeated question into the answer already worked out.
            preparedAnswers: profile.PreparedBankAsync);
        // The live controller is wired into the model before the setup and the event handlers
        // below depend on both.
        model.WireLiveCoding(live);

        var liveSetup = new LiveSetup(
            WindowsLive.CreateSpeechSetup(modelStore, nvidiaLibrary, () => LiveSettings.FromJson(model.Settings.Live), ApplyLive, ears),
            uiContext: null);

        // Leaves the speech-model selection alone while a live session is active. Because the
        // handlers below also run when the live state changes, a selection deferred during a
        // session is applied once the session ends.
        void SyncSetUp()
        {
            if (live.State.IsActive)
            {
                return;
            }
            // Picks the model slots the current live settings call for, then refreshes the setup
            // state against them.
            liveSetup.Select(LiveModelSlots.For(LiveSettings.FromJson(model.Settings.Live)));
            liveSetup.Refresh();
        }
        // Runs once now so the setup state is correct before any settings or state change arrives.
        SyncSetUp();

        model.LiveSetUpSource = () => liveSetup.State.IsReady;
        model.OpenMicrophoneSettings = () => WindowsLive.OpenMicrophoneSettings(log);
        // Reads the system microphone privacy setting on each call, and maps only an explicit
        // denial to Denied.
        model.MicrophoneSource = () => MicrophonePrivacy.Read() is MicrophoneAccess.Denied
            ? NoticeMicrophone.Denied : NoticeMicrophone.Authorized;
        // Only a Settings change resyncs; the model's other property changes are ignored.
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppModel.Settings))
            {
                SyncSetUp();
            }
        };
        live.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LiveSessionController.State))
            {
                SyncSetUp();
            }
        };

        // Captures whatever SynchronizationContext is current at composition time, which may be
        // null off the UI thread.
        CompanionLiveBinding.Bind(live, model, companion, () => hostName, CompanionLiveClock.Create(TimeProvider.System, SynchronizationContext.Current));

        // Call detection. Composition owns the SynchronizationContext in effect (the UI one when built on the UI thread) —
        // the model stays toolkit-free and forwards UI work as closures.
        var calls = new AudioSessionCallMonitor();
        owned.Add(calls);
        // A null context gives the coordinator no way to post UI work, so a null posting delegate
        // is passed.
        var ui = SynchronizationContext.Current;
        // The coordinator reads settings and setup readiness through closures at each call, and
        // notifications are raised with no cancellation.
        var liveCalls = new LiveCallCoordinator(live, calls,
            () => LiveSettings.FromJson(model.Settings.Live),
            () => liveSetup.AllowsStart,
            text => inputs.Notifier.NotifyAsync("ValneLio", text, CancellationToken.None),
            () => WindowsLive.OpenMicrophoneSettings(log),
            null,
            LiveSettingsViewModel.ShortName,
            ui is null ? null : action => ui.Post(_ => action(), null));
        // Set after the coordinator exists, since the coordinator is built from the live
        // controller and this closes the loop back to it.
        live.CallInProgress = () => liveCalls.CallInProgress;

        // The input closure is evaluated on demand, so each evaluation sees the current live
        // state, teleprompter, recording-shortcut flag and capture shortcut.
        var hotkeys = new LiveHotkeys(
            new WindowsLiveHotkeyRegistrar(hotKeys),
            () =>
            {
                var settings = model.Settings;
                var cardSettings = LiveSettings.FromJson(settings.Live);
                return new LiveHotkeyInputs(live.State.Kind, cardSettings.ShowTeleprompter, cardSettings.Hotkeys,
                    live.Teleprompter.HoldsAnswers, model.IsRecordingShortcut, LiveKeyCombo.FromCaptureShortcut(settings.HotKey));
            },
            action => LiveHotkeys.Perform(action, live));
        owned.Add(hotkeys);

        // The false flag here corresponds to true on the UI-testing path. Once returned, the owned
        // list belongs to the composition and Build's catch no longer covers it.
        return new AppComposition(model, dependencies, callbacks, false, baseUrl, owned,
            browser, AccountServices.Create(auth, authApi, clock, browser), InstallerLaunchAtLoginChoice.Read,
            live: live, liveHotkeys: hotkeys, liveCalls: liveCalls, liveSetup: liveSetup,
            liveProfile: profile, nvidiaLibraries: nvidiaLibrary);
    }

    /// <summary>
    /// Every option is a named flag checked with Has; flags that nothing reads here have no effect
    /// on this composition.
    /// </summary>
    private static AppComposition BuildUiTesting(UiTestingOptions ui, CompositionInputs inputs, List<IDisposable> owned)
    {
        var log = inputs.Log;
        log.Log(LogCategory.Lifecycle, LogLevel.Notice, "UI testing mode enabled");

        // Debug-only options are invalid outside a Debug build: the fakes invent captures, transcript,
        // analysis, sign-in, clipboard and notifications, so accepting them in RELEASE is silent data fabrication.
        if (!inputs.DebugBuild && ui.WithoutDebugOnlyFlags() is var safe && safe.Flags.Count != ui.Flags.Count)
        {
            log.Log(LogCategory.Lifecycle, LogLevel.Notice, "UI testing debug-only options ignored in a Release build");
            ui = safe;
        }

        var clock = SystemClock.Instance;
        // The fake API's base URL is used everywhere a URL is needed, so the unavailable branches
        // of the real path never apply here.
        var baseUrl = FakeAuthApi.DefaultBaseUrl;

        // Settings live only in memory, seeded from the options, so nothing persists between runs.
        var settingsStore = new InMemorySettingsStore(UiTestingSettings.Seed(ui));
        // The "N" format gives a GUID with no separators, so each run gets its own directory name.
        var sandbox = Path.Combine(Path.GetTempPath(), "ValneLio-ui-testing-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(sandbox);
        // Registered at once, so the sandbox is removed both after a failed build and when the
        // composition is disposed.
        owned.Add(new DeleteDirectory(sandbox));

        var legal = new LegalAcceptance(Path.Combine(sandbox, LegalFileName));
        // Terms are pre-accepted only for a configured launch, and never when the outdated-terms
        // case is requested.
        if (ui.Has("configured") && !ui.Has("terms-outdated"))
        {
            legal.Accept(clock);
        }

        var secrets = new FakeSecretStore();
        if (ui.SignedIn)
        {
            // A stored refresh record valid for thirty days places the session in the fake secret
            // store before authentication starts.
            secrets.Write("session", new SessionRecord("ui-testing-refresh", clock.UtcNow.AddDays(30), null).ToJson());
        }

        // The two-logins case copies the fixed user with Google and GitHub linked; otherwise only
        // GitHub is linked.
        var account = ui.Has("two-logins")
            ? UiTestingUser with { LinkedProviders = [AuthProvider.Google, AuthProvider.Github] }
            : UiTestingUser;

        var api = new FakeAuthApi(clock, baseUrl) { User = account, ValidInviteCode = ui.InviteCode };
        // Applies the most recent submitted update to the fake user, keeping any field that was
        // submitted as null: submitting a display name with a null handle changes only the name.
        api.UpdateProfile.Fallback = _ =>
        {
            var submitted = api.ProfileUpdates[^1];
            api.User = api.User with
            {
                DisplayName = submitted.DisplayName ?? api.User.DisplayName,
                Handle = submitted.Handle ?? api.User.Handle,
            };
            return Task.FromResult(api.User);
        };
        // The providers cases are exclusive and checked in order, so hold wins over none, and none
        // over down.
        if (ui.Has("providers=hold"))
        {
            api.Providers.Fallback = async ct =>
            {
                // An infinite delay ends only through cancellation, which throws, so the request
                // waits until its token is cancelled.
                await Task.Delay(Timeout.InfiniteTimeSpan, ct);
                return default;
            };
        }
        else if (ui.Has("providers=none"))
        {
            api.Providers.AlwaysReturns(new ProvidersResponse([], SignupMode.Open));
        }
        else if (ui.Has("providers=down"))
        {
            api.Providers.AlwaysThrows(new AuthUnavailableException());
        }

        // Applied after the providers cases above and sets the provider list to three entries with
        // signup closed.
        if (ui.Has("signup-closed"))
        {
            api.Providers.AlwaysReturns(new ProvidersResponse([AuthProvider.Google, AuthProvider.Facebook, AuthProvider.Github], SignupMode.Closed));
        }

        if (ui.Has("takeover"))
        {
            // Completing sign-in then reports that a takeover is required instead of finishing
            // normally.
            api.Complete.Fallback = _ => Task.FromResult(CompleteOutcome.TakeoverRequired(api.Prompt("tk_TICKET")));
        }

        var callbacks = new ProtocolCallbackSource(log);
        // Both flags need a browser that answers through the callback source; otherwise the fake
        // launcher is used.
        IBrowserLauncher browser = ui.Has("takeover") || ui.Has("browser-callback")
            ? new UiTestingCallbackBrowser(callbacks) : new FakeBrowserLauncher();

        var auth = new AuthenticationService(
            api, secrets, new DeviceIdentity(secrets, new FakeDeviceInfo()), browser, callbacks, clock, log, baseUrl);

        // No usage flag means zero percent, and a value of 100 or more marks the limit as reached.
        var usagePercent = ui.UsagePercent ?? 0;
        var isMonthly = ui.Has("usage-window=month");
        // The reset is midnight UTC of the current day plus one day, or plus fifteen for the
        // monthly window; at 10:30 UTC the daily reset is the next 00:00 UTC.
        var usageResetsAt = new DateTimeOffset(clock.UtcNow.UtcDateTime.Date.AddDays(isMonthly ? 15 : 1), TimeSpan.Zero);
        var analysis = new UiTestingAnalysisService(
            ui, new DailyUsage(usagePercent, usagePercent >= 100, usageResetsAt, isMonthly ? UsageWindow.Month : UsageWindow.Day));

        var monitors = new Monitors();
        IAccessibilitySettings accessibility = ui.Has("reduce-transparency")
            ? new ReducedTransparencyAccessibility(new UiSettingsAccessibility()) : new UiSettingsAccessibility();

        // Returns fakes unless a Debug build asked for the real desktop services and the message
        // window exists.
        var desktop = DesktopServices(ui, inputs, monitors, clock, log, owned);
        // Only the privacy-coding case persists step hints, and then only inside the sandbox;
        // otherwise an in-memory store is seeded from the learned-steps flag.
        IOverlayStepHintStore overlay = ui.Has("privacy-coding")
            ? new JsonFileOverlayStepHintStore(Path.Combine(sandbox, "overlay-hints.v1.json"))
            : new InMemoryOverlayStepHintStore(ui.Has("learned-steps"));
        // The saved-position case starts with a bottom-right anchor; otherwise no position is
        // stored.
        var cardPosition = new InMemoryOverlayCardPositionStore(
            ui.Has("saved-position") ? new OverlayCardAnchor(OverlayCardCorner.BottomRight, 0.05, 0.05) : null);
        var presenter = inputs.CreateOverlays(new OverlayServices(monitors, accessibility, desktop.HotKeys, desktop.Clipboard, inputs.MainThread, log, overlay, cardPosition));
        if (presenter is IDisposable disposable)
        {
            owned.Add(disposable);
        }

        // Unlike the real path, no companion device service, event link, notice stores or poll
        // intervals are set, and pairing is omitted under no-companion.
        var dependencies = new AppModelDependencies(
            settingsStore, legal, auth, analysis, desktop.Capturer, desktop.Encoder, desktop.Ocr,
            monitors, presenter, desktop.Triggers, desktop.Clipboard, new FakeLaunchAtLogin(),
            desktop.Notifier, desktop.Sound, new FakeAppRelauncher(), inputs.Updates, accessibility, inputs.MainThread, clock, log, "7.3.0", inputs.DebugBuild)
        {
            CardPositions = cardPosition,
            CompanionPairing = ui.Has("no-companion") ? null : new CompanionPairingManager(
                new UiTestingCompanionApi(!ui.Has("companion-unavailable")), new CompanionKeyStore(secrets), clock, log: log),
        };
        var model = new AppModel(dependencies);
        // The flag is read once, so the reported microphone access stays fixed for the run.
        var micOff = ui.Has("mic-off");
        model.MicrophoneSource = () => micOff ? NoticeMicrophone.Denied : NoticeMicrophone.Authorized;
        // Opening microphone settings only writes a log line here.
        model.OpenMicrophoneSettings = () => log.Log(LogCategory.Lifecycle, LogLevel.Notice, "UI testing: microphone settings not opened");
        // Records a phone disconnection before the composition is returned, so it is already in
        // the model at launch.
        if (ui.Has("phone-ended"))
        {
            model.RecordPhoneDisconnected();
        }

        // The launch-at-login choice always reads as null, and no live services are passed.
        return new AppComposition(model, dependencies, callbacks, true, baseUrl, owned,
            browser, AccountServices.Create(auth, api, clock, browser), () => null);
    }

    /// <summary>The services the feature flags replace on the UI-testing build, as one record so one call can assign
    /// them.</summary>
    private sealed record Desktop(
        IScreenCapturer Capturer,
        IImageEncoder Encoder,
        ITextRecognizer Ocr,
        ITriggerSource Triggers,
        IHotKeyRegistrar HotKeys,
        IClipboard Clipboard,
        INotifier Notifier,
        ISoundPlayer Sound);

    /// <summary>The fakes unless the sandbox is allowed to drive the real desktop services. The allowance needs a Debug
    /// build, a `desktop` flag in the command line and the message window — so a Release build always gets the fakes.</summary>
    /// <remarks>Clipboard and hotkeys reach for the message window's handle: a window that is created but never shown.</remarks>
    private static Desktop DesktopServices(
        UiTestingOptions ui, CompositionInputs inputs, Monitors monitors, IClock clock, ILogSink log, List<IDisposable> owned)
    {
        if (!inputs.DebugBuild || !ui.Has("desktop") || inputs.MessageWindow is not { } window)
        {
            // The fake recognizer reports the Tesseract engine name, so the UI shows the same
            // engine label as a real launch.
            var fakeRecognizer = new FakeTextRecognizer { EngineName = "Tesseract" };
            if (ui.Has("warmup-slow"))
            {
                // Slow warmup is only wired into the fake recognizer; the real-desktop branch
                // ignores that flag.
                fakeRecognizer.OnWarmUp = SlowWarmUpAsync;
            }
            return new Desktop(new FakeScreenCapturer(), new FakeImageEncoder(), fakeRecognizer,
                new FakeTriggerSource(), new FakeHotKeyRegistrar(), new FakeClipboard(), new FakeNotifier(), new FakeSoundPlayer());
        }

        log.Log(LogCategory.Lifecycle, LogLevel.Notice, "UI testing uses the real desktop services");

        // Mirrors the real path's capture, OCR, hotkey and clipboard wiring, registering the same
        // disposables.
        var capturer = new WgcScreenCapturer(monitors);
        owned.Add(capturer);
        var ocr = new TesseractTextRecognizer(Path.Combine(AppContext.BaseDirectory, "tessdata"), log);
        owned.Add(ocr);
        var hotKeys = new GlobalHotKey(window);
        var clipboard = new WindowsClipboard(window.Handle);
        owned.Add(clipboard);

        return new Desktop(
            new CaptureSelector(capturer, new GdiScreenCapturer(monitors), log),
            new JpegImageEncoder(),
            ocr,
            new WindowsTriggerSource(hotKeys, new HotCornerMonitor(monitors, clock), monitors, log),
            hotKeys,
            clipboard,
            inputs.Notifier,
            new SystemSoundPlayer());
    }

    private static async Task<bool> SlowWarmUpAsync(CancellationToken ct)
    {
        // The wait honours cancellation, which throws instead of returning true.
        await Task.Delay(SlowWarmUp, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>Stands in for the browser: delivers the sign-in callback for the requested transaction after a short
    /// delay, so the browser leg is asynchronous and only the callback channel answers it.</summary>
    private sealed class UiTestingCallbackBrowser(ProtocolCallbackSource callbacks) : IBrowserLauncher
    {
        public Task OpenAsync(Uri url, CancellationToken ct)
        {
            // Finds the first query parameter named t; splitting on the first equals sign keeps
            // any later equals sign in the value.
            var pair = url.Query.TrimStart('?').Split('&')
                .Select(p => p.Split('=', 2)).FirstOrDefault(p => p[0] == "t");
            // A missing or valueless t parameter falls back to a fixed transaction id, so
            // "?t=abc&x=1" yields "abc" and "?x=1" yields "transaction-1".
            var id = pair is { Length: 2 } ? pair[1] : "transaction-1";
            // The callback is fire-and-forget on the default scheduler, delivered 400 ms later;
            // the returned task has already completed, so the caller never waits for it.
            _ = Task.Delay(TimeSpan.FromMilliseconds(400), CancellationToken.None)
                .ContinueWith(_ => callbacks.Deliver(new Uri("com.ixvanor.valnelio.oauth://callback?transaction_id=" + id + "&handoff_code=ho_ui-testing")),
                    TaskScheduler.Default);
            return Task.CompletedTask;
        }
    }

    /// <summary>Best effort: the OS still holds a file under some transient locks, and a sandbox that survives one run
    /// is wasted disk, not a broken run — the next process has a fresh (GUID) name of its own.</summary>
    private sealed class DeleteDirectory(string path) : IDisposable
    {
        /// <summary>
        /// Only IO and access failures are swallowed; any other exception still propagates from
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Checking first makes a second Dispose, or a directory already removed, a no-op.
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>An accessibility reader that reports the user's real motion preference but always reports reduced
    /// transparency.</summary>
    private sealed class ReducedTransparencyAccessibility(IAccessibilitySettings system) : IAccessibilitySettings
    {
        /// <summary>
        /// Motion still follows the wrapped reader, so only transparency is forced.
        /// </summary>
        public bool ReduceMotion => system.ReduceMotion;
        public bool ReduceTransparency => true;
    }

    /// <summary>
    /// The fixed account every UI-testing session uses, linked to GitHub alone unless the
    /// two-logins case adds Google.
    /// </summary>
    public static UserSummary UiTestingUser { get; } = new("Ada Lovelace", "ada@example.invalid", [AuthProvider.Github], "ada", true, true);
}
