/*
 * Opens and tracks one settings, onboarding, updated-terms and update window at a time: each open
 * method reuses the window held in its field, or builds a new window and view model and stores it.
 * Every window goes through Show, which applies the theme and icon, optionally excludes it from
 * screen capture, places it, activates it and tries to bring it to the foreground. Each Closed
 * handler clears its field only while the field still holds that window. Model changes re-theme
 * every open window and close the terms window once acceptance is no longer needed, and Dispose
 * unsubscribes and closes everything.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using ValneLio.App.Onboarding;
using ValneLio.App.Overlay;
using ValneLio.App.Settings;
using ValneLio.App.Theme;
using ValneLio.App.Updates;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Windows.System;
using ValneLio.Windows.Updates;
using ValneLio.Windows.ViewModels;
using WindowsDpi = ValneLio.Windows.System.Dpi;
using WindowsDisplayAffinity = ValneLio.Windows.System.DisplayAffinity;
using WindowsOverlayScheduler = ValneLio.Windows.Overlay.IOverlayScheduler;
using WindowsOverlayStyles = ValneLio.Windows.Overlay.OverlayWindowStyles;
using WindowsStartup = ValneLio.Windows.Startup;

namespace ValneLio.App.Startup;

/// <summary>
/// All state lives on the dispatcher queue's thread: the window fields are read and replaced by the
/// open methods, the Closed handlers and the model event handlers without locking.
/// </summary>
public sealed class WindowCoordinator : WindowsStartup.IWindowCoordinator, IDisposable
{
    private readonly AppModel _model;
    private readonly LiveSettingsServices _live;
    private readonly AppModelDependencies _deps;
    private readonly IBrowserLauncher _browser;
    private readonly IUpdateService _updates;
    private readonly IClock _clock;
    private readonly DispatcherQueue _queue;
    /// <summary>
    /// Built from the same queue as _queue, so work scheduled through it by view models and the
    /// microphone test runs on that queue's thread.
    /// </summary>
    private readonly WindowsOverlayScheduler _scheduler;
    private readonly ILogSink _log;
    private readonly AccountServices _account;
    /// <summary>
    /// Passed to the onboarding launch-at-login calculation.
    /// </summary>
    private readonly Func<bool?> _installerLaunchChoice;
    /// <summary>
    /// Optional factory for the onboarding microphone test; when null, the default factory in
    /// OpenOnboarding is used.
    /// </summary>
    private readonly Func<WindowsOverlayScheduler, ValneLio.Live.Audio.MicrophoneTestModel>? _microphoneTest;
    private SettingsWindow? _settings;
    private OnboardingWindow? _onboarding;
    private UpdatedTermsWindow? _terms;
    private UpdateWindow? _update;
    private bool _disposed;

    /// <summary>
    /// Every argument except live and microphoneTest throws ArgumentNullException when null. The
    /// two model subscriptions are made last, after every check has passed, and Dispose removes
    /// them.
    /// </summary>
    public WindowCoordinator(
        AppModel model,
        AppModelDependencies dependencies,
        IBrowserLauncher browser,
        IUpdateService updates,
        IClock clock,
        DispatcherQueue queue,
        ILogSink log,
        AccountServices account,
        Func<bool?> installerLaunchChoice,
        LiveSettingsServices? live = null,
        Func<WindowsOverlayScheduler, ValneLio.Live.Audio.MicrophoneTestModel>? microphoneTest = null)
    {
        _live = live;
        _microphoneTest = microphoneTest;
        _installerLaunchChoice = installerLaunchChoice ?? throw new ArgumentNullException(nameof(installerLaunchChoice));
        _account = account ?? throw new ArgumentNullException(nameof(account));
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _deps = dependencies ?? throw new ArgumentNullException(nameof(dependencies));
        _browser = browser ?? throw new ArgumentNullException(nameof(browser));
        _updates = updates ?? throw new ArgumentNullException(nameof(updates));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _scheduler = new DispatcherQueueScheduler(queue);
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _model.PropertyChanged += OnModelChanged;
        _model.LegalAcceptanceRequested += OpenUpdatedTerms;
    }

    internal SettingsWindow? SettingsWindow => _settings;
    internal OnboardingWindow? OnboardingWindow => _onboarding;

    /// <summary>
    /// Does nothing after Dispose. Passing a tab or banner to an already open window forwards them
    /// to its view model and brings it forward without moving or resizing it.
    /// </summary>
    public void OpenSettings(WindowsStartup.SettingsTab? tab = null, string? banner = null)
    {
        if (_disposed)
        {
            return;
        }
        Log("Settings window requested; tab=" + (tab?.ToString() ?? "default") + " banner=" + (banner is null ? "false" : "true"));

        var open = _settings;
        if (open is not null)
        {
            open.ViewModel.OpenedAsync(tab, banner);
            Show(open, open.RootElement, () => WindowsStartup.WindowPlacement.Settings, place: false);
            return;
        }

        // The callback posts to the dispatcher queue.
        var vm = new SettingsViewModel(
            _model,
            _updates,
            _clock,
            _account,
            _scheduler,
            action => Post(action),
            () => _deps.Accessibility.ReduceTransparency,
            _log,
            live: _live);
        var window = new SettingsWindow(vm);
        _settings = window;
        // The identity check keeps a closing window from clearing the field once it holds a
        // different window, and the view model is disposed here because nothing else owns it.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_settings, window))
            {
                _settings = null;
            }
            vm.Dispose();
            Log("Settings window closed");
        };
        // The view model is told about the tab and banner before Show, so the first placement and
        // activation happen with the requested tab already chosen.
        vm.OpenedAsync(tab, banner);
        Show(window, window.RootElement, () => WindowsStartup.WindowPlacement.Settings, place: true);
    }

    /// <summary>
    /// Always opens or raises the settings window first; the notifications panel is opened only
    /// when settings are configured, and the null-conditional covers a settings field that is empty
    /// at that point.
    /// </summary>
    public void OpenNotifications()
    {
        if (_disposed)
        {
            return;
        }
        OpenSettings();
        if (_model.Settings.Configured)
        {
            _settings?.ViewModel.Notifications.Open();
        }
    }

    public void OpenOnboarding()
    {
        if (_disposed)
        {
            return;
        }
        Log("Onboarding window requested");

        var open = _onboarding;
        if (open is not null)
        {
            Show(open, open.RootElement, () => WindowsStartup.WindowPlacement.Onboarding, place: false);
            return;
        }

        // The launch-at-login value onboarding starts with comes from the current launch-at-login
        // dependency and the installer's choice.
        var initialLaunch = ValneLio.Windows.System.OnboardingLaunchAtLogin.Initial(
            _deps.LaunchAtLogin,
            _installerLaunchChoice,
            _log);

        var accountCard = new AccountViewModel(
            _model,
            _account,
            _clock,
            action => Post(action),
            log: _log);
        // An injected factory wins; otherwise the default factory is used with this coordinator's
        // scheduler and log.
        var microphoneTest = _microphoneTest?.Invoke(_scheduler)
            ?? ValneLio.Windows.Audio.MicrophoneTestFactory.Create(true, _scheduler, _log);
        var vm = new OnboardingViewModel(
            _model,
            accountCard,
            _browser,
            _clock,
            _scheduler,
            _log,
            launchAtLoginAtStart: initialLaunch,
            microphoneTest: microphoneTest);
        var window = new OnboardingWindow(vm);
        _onboarding = window;
        // Lets the view model close its own window, which then runs the Closed handler below.
        vm.CloseRequested += () => window.Close();
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_onboarding, window))
            {
                _onboarding = null;
            }
            vm.Dispose();
            Log("Onboarding window closed");
        };
        Show(window, window.RootElement, () => WindowsStartup.WindowPlacement.Onboarding, place: true);
    }

    /// <summary>
    /// Unconfigured settings send the user to onboarding instead, so settings are never shown
    /// before setup is done.
    /// </summary>
    public void BringSettingsForward()
    {
        if (!_model.Settings.Configured)
        {
            OpenOnboarding();
            return;
        }
        OpenSettings();
    }

    /// <summary>
    /// Also the handler for the model's LegalAcceptanceRequested event. It returns early when no
    /// acceptance is pending, so a late request can't open the terms window.
    /// </summary>
    public void OpenUpdatedTerms()
    {
        if (_disposed || !_model.NeedsLegalAcceptance)
        {
            return;
        }
        Log("Updated terms window requested");

        var open = _terms;
        if (open is not null)
        {
            // Reshown windows keep capture exclusion requested; Show skips the native call when
            // the window is already excluded.
            Show(open, open.RootElement, () => TermsSize(open), place: false, excludeFromCapture: true);
            return;
        }

        var vm = new UpdatedTermsViewModel(_model, _browser, _log);
        var window = new UpdatedTermsWindow(vm);
        _terms = window;
        vm.CloseRequested += () => window.Close();
        // Unlike settings and onboarding, no view model is disposed when this window closes.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_terms, window))
            {
                _terms = null;
            }
            Log("Updated terms window closed");
        };
        ApplyTheme(window, window.RootElement);
        Show(window, window.RootElement, () => TermsSize(window), place: true, excludeFromCapture: true);
    }

    /// <summary>
    /// When a window already exists, the dialog argument is used only for the log line and the open
    /// window keeps its content. AppWindow.Show is needed because HideUpdateWindow may have hidden
    /// it.
    /// </summary>
    internal void ShowUpdateWindow(UpdateDialogModel dialog)
    {
        if (_disposed)
        {
            return;
        }
        Log($"Update window requested; step={dialog.Kind}");

        var open = _update;
        if (open is not null)
        {
            open.AppWindow.Show();
            Show(open, open.RootElement, () => UpdateSize(open), place: false, excludeFromCapture: true);
            return;
        }

        var window = new UpdateWindow(dialog);
        _update = window;
        // Each content change queues a resize so the window height follows the measured content.
        window.ContentChanged += () => FitUpdateWindow(window);
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_update, window))
            {
                _update = null;
            }
            Log("Update window closed");
        };
        ApplyTheme(window, window.RootElement);
        Show(window, window.RootElement, () => UpdateSize(window), place: true, excludeFromCapture: true);
    }

    /// <summary>
    /// Hides without closing, so the instance and field survive and a later ShowUpdateWindow shows
    /// the same window again.
    /// </summary>
    internal void HideUpdateWindow()
    {
        var open = _update;
        if (open is null)
        {
            return;
        }
        open.AppWindow.Hide();
        Log("Update window held");
    }

    /// <summary>
    /// The field is cleared by the Closed handler set up in ShowUpdateWindow, not here.
    /// </summary>
    internal void CloseUpdateWindow()
    {
        _update?.CloseFromUpdater();
    }

    /// <summary>
    /// Width is fixed at 482 logical units and height is the measured content plus 34; content
    /// measuring 300 gives a logical size of 482 by 334.
    /// </summary>
    private static WindowsStartup.LogicalSize UpdateSize(UpdateWindow window)
    {
        return new WindowsStartup.LogicalSize(
            482d,
            window.MeasureContentHeight() + 32d + 2d);
    }

    /// <summary>
    /// Runs at low priority on the queue, skips a window that is no longer the current update
    /// window, converts the logical size with the window's own DPI scale, and logs only the
    /// exception type on failure.
    /// </summary>
    private void FitUpdateWindow(UpdateWindow window)
    {
        _queue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            try
            {
                if (!ReferenceEquals(_update, window))
                {
                    return;
                }
                var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
                var physical = WindowsStartup.WindowPlacement.Physical(UpdateSize(window), ValneLio.Windows.System.Dpi.ScaleOfWindow(hwnd));
                window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32(physical.Width, physical.Height));
            }
            catch (Exception error)
            {
                _log.Log(LogCategory.Ui, LogLevel.Warning, "Update window resize failed; errorType=" + error.GetType().Name);
            }
        });
    }

    /// <summary>
    /// Same shape as UpdateSize with a width of 522; content measuring 400 gives 522 by 434.
    /// </summary>
    private static WindowsStartup.LogicalSize TermsSize(UpdatedTermsWindow window)
    {
        return new WindowsStartup.LogicalSize(
            522d,
            window.MeasureContentHeight() + 32d + 2d);
    }

    /// <summary>
    /// A window is placed synchronously before Activate and then once more from the queue at low
    /// priority. Because size is a delegate, that second pass measures content again. Reused
    /// windows pass place false and keep their current position and size.
    /// </summary>
    private void Show(
        Microsoft.UI.Xaml.Window window,
        FrameworkElement root,
        Func<WindowsStartup.LogicalSize> size,
        bool place,
        bool excludeFromCapture = false)
    {
        ApplyTheme(window, root);
        SetIcon(window);
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
        // A Win32Exception from the exclusion call is logged with its native code and the window
        // is still shown.
        if (excludeFromCapture && !WindowsDisplayAffinity.IsExcluded(hwnd))
        {
            try
            {
                WindowsDisplayAffinity.ExcludeFromCapture(hwnd);
            }
            catch (System.ComponentModel.Win32Exception error)
            {
                _log.Log(LogCategory.Ui, LogLevel.Warning, $"Window capture exclusion failed; error={error.NativeErrorCode}");
            }
        }
        if (place)
        {
            Place(window, hwnd, size());
        }
        window.Activate();
        window.AppWindow.MoveInZOrderAtTop();
        // Taking the foreground is tried only when the window doesn't already have it, and a
        // refusal is logged rather than thrown.
        if (WindowsOverlayStyles.ForegroundWindow() != hwnd
            && !WindowsOverlayStyles.TakeForeground(hwnd))
        {
            Log("Window shown without the foreground");
        }
        if (!place)
        {
            return;
        }
        // Only windows placed on this call get the second placement; its errors are logged by
        // exception type so the dispatcher callback never throws.
        _queue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            try { Place(window, hwnd, size()); }
            catch (Exception error) { _log.Log(LogCategory.Ui, LogLevel.Warning, $"Window placement failed; errorType={error.GetType().Name}"); }
        });
    }

    /// <summary>
    /// With no target monitor, the window is only resized at its own DPI scale and keeps its
    /// position. Otherwise the computed rectangle is applied for that monitor, and the final size
    /// is logged with the monitor and window scales.
    /// </summary>
    private void Place(Microsoft.UI.Xaml.Window window, nint hwnd, WindowsStartup.LogicalSize size)
    {
        var monitor = WindowsStartup.WindowPlacement.TargetMonitor(_deps.Monitors);
        if (monitor is null)
        {
            var physical = WindowsStartup.WindowPlacement.Physical(size, WindowsDpi.ScaleOfWindow(hwnd));
            window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32(physical.Width, physical.Height));
            // In this branch the current window rectangle serves as both the requested and the
            // actual rectangle for the visible-frame correction.
            if (SizesVisibleFrame(window))
            {
                var correction = WindowsStartup.WindowPlacement.ForVisibleFrame(
                    WindowsOverlayStyles.WindowRect(hwnd), WindowsOverlayStyles.WindowRect(hwnd), WindowsOverlayStyles.VisibleFrame(hwnd));
                window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32(correction.Width, correction.Height));
            }
            return;
        }
        var rect = WindowsStartup.WindowPlacement.Place(size, monitor);
        window.AppWindow.Move(new global::Windows.Graphics.PointInt32(rect.X, rect.Y));
        window.AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(rect.X, rect.Y, rect.Width, rect.Height));
        if (SizesVisibleFrame(window))
        {
            var corrected = WindowsStartup.WindowPlacement.ForVisibleFrame(
                rect, WindowsOverlayStyles.WindowRect(hwnd), WindowsOverlayStyles.VisibleFrame(hwnd));
            // The second move-and-resize is skipped when the visible-frame correction leaves the
            // rectangle unchanged.
            if (corrected != rect)
            {
                window.AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(corrected.X, corrected.Y, corrected.Width, corrected.Height));
            }
        }
        var actual = window.AppWindow.Size;
        _log.Log(LogCategory.Ui, LogLevel.Debug, WindowsStartup.WindowPlacement.PlacedLogLine(rect.X, rect.Y, actual.Width, actual.Height, monitor.Scale, WindowsDpi.ScaleOfWindow(hwnd)));
    }

    /// <summary>
    /// Only settings and onboarding windows are corrected for their visible frame; the terms and
    /// update windows are sized from measured content alone.
    /// </summary>
    private static bool SizesVisibleFrame(Microsoft.UI.Xaml.Window window)
        => window is SettingsWindow || window is OnboardingWindow;

    /// <summary>
    /// Reads the dark-appearance setting on every call, so both the title bar and the element theme
    /// follow the current settings rather than the settings at creation time.
    /// </summary>
    private void ApplyTheme(Microsoft.UI.Xaml.Window window, FrameworkElement root)
    {
        var dark = _model.Settings.UseDarkAppearance;
        ValneLioTheme.ApplyTitleBar(window, dark);
        root.RequestedTheme = ValneLioTheme.ElementThemeFor(dark);
    }

    /// <summary>
    /// The icon is loaded from the Assets folder under the app's base directory; a missing file
    /// leaves the window's default icon.
    /// </summary>
    private static void SetIcon(Microsoft.UI.Xaml.Window window)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "ValneLio.ico");
        if (File.Exists(path))
        {
            window.AppWindow.SetIcon(path);
        }
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only changes to Settings or NeedsLegalAcceptance are handled; any other property name
        // returns at once.
        if (args.PropertyName is not (nameof(AppModel.Settings) or nameof(AppModel.NeedsLegalAcceptance)))
        {
            return;
        }
        if (_settings is { } settings)
        {
            ApplyTheme(settings, settings.RootElement);
        }
        if (_onboarding is { } onboarding)
        {
            ApplyTheme(onboarding, onboarding.RootElement);
        }
        if (_update is { } update)
        {
            ApplyTheme(update, update.RootElement);
        }
        if (_terms is { } terms)
        {
            ApplyTheme(terms, terms.RootElement);
            // Closing here runs the terms window's Closed handler, which clears _terms.
            if (!_model.NeedsLegalAcceptance)
            {
                terms.Close();
            }
        }
    }

    /// <summary>
    /// Given to the settings and account view models so their callbacks run later on the queue's
    /// thread.
    /// </summary>
    private void Post(Action action)
    {
        _queue.TryEnqueue(() => action());
    }

    private void Log(string message)
    {
        _log.Log(LogCategory.Ui, LogLevel.Information, message);
    }

    /// <summary>
    /// Repeated calls return at once. The flag is set first so every open method that checks it
    /// returns early afterwards. The model subscriptions are removed before the windows are closed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _model.PropertyChanged -= OnModelChanged;
        _model.LegalAcceptanceRequested -= OpenUpdatedTerms;
        _settings?.Close();
        _onboarding?.Close();
        _terms?.Close();
        _update?.CloseFromUpdater();
    }
}
