using ValneLio.Core.Models;
using ValneLio.Core.Platform;
using ValneLio.Core.Testing;
using ValneLio.Windows.Overlay;

namespace ValneLio.Windows.Startup;

/// <summary>
/// Where a launch or a second launch with no other work goes: onboarding while
/// setup is unfinished, Settings otherwise, nowhere for a launch at sign-in, and
/// the Account tab when a sign-in callback finds no sign-in waiting for it. The
/// collaborators are handed in, so the decision itself can be run as a plain
/// object.
/// </summary>
public sealed class LaunchRouter
{
    private IWindowCoordinator windows;
    private global::System.Func<AppSettings> currentSettings;
    private global::System.Func<global::System.Uri, bool> deliverCallback;
    private global::System.Func<bool> signInInProgress;
    private IOverlayScheduler scheduler;
    private ILogSink log;
    private global::System.Func<bool> termsOutdated;

    public LaunchRouter(
        IWindowCoordinator windows,
        global::System.Func<AppSettings> currentSettings,
        // Whether a waiting sign-in took the callback.
        global::System.Func<global::System.Uri, bool> deliverCallback,
        global::System.Func<bool> signInInProgress,
        IOverlayScheduler scheduler,
        ILogSink log,
        // Whether the current terms are not yet accepted; when not given, never.
        global::System.Func<bool>? termsOutdated = null)
    {
        this.windows = windows;
        this.currentSettings = currentSettings;
        this.deliverCallback = deliverCallback;
        this.signInInProgress = signInInProgress;
        this.scheduler = scheduler;
        this.log = log;
        this.termsOutdated = termsOutdated;
    }

    /// <summary>
    /// What a launch in this process's own command line gets after the startup
    /// sequence hands it over: somewhere to be, once.
    /// </summary>
    public void RouteLaunch(StartupArgs args)
    {
        global::System.ArgumentNullException.ThrowIfNull(args);
        // The launch window is routed first, and the terms check below reads the settings as they
        // stand afterwards. An unconfigured installation gets onboarding and no terms window.
        RouteLaunchWindow(args);
        // Launch only: on a configured installation whose current terms are not
        // yet accepted, the updated terms window follows.
        if (currentSettings().Configured && (termsOutdated?.Invoke() ?? false))
        {
            // Held back like the launch window, and checked again when it fires.
            Log("Current terms not yet accepted; scheduling the updated terms window");
            // The check runs again when the timer fires because the terms may be accepted during
            // the wait. If they have been, nothing opens.
            scheduler.After(TermsDelay, () => { if (termsOutdated?.Invoke() ?? false) windows.OpenUpdatedTerms(); });
        }
    }

    /// <summary>What the launch itself gets somewhere to be, once.</summary>
    private void RouteLaunchWindow(StartupArgs args)
    {
        // A callback is handled before the Configured check, so a sign-in hand-off is never
        // replaced by onboarding. RouteCallback makes that choice itself.
        var callback = args.ProtocolCallback;
        if (callback != null)
        {
            RouteCallback(callback);
            return;
        }

        // Nothing configured yet, so onboarding is what must open.
        if (!currentSettings().Configured)
        {
            Log("Launch opens onboarding");
            windows.OpenOnboarding();
            return;
        }

        // At login there is nobody asking for a window; the app stays in the tray.
        if (args.LaunchedAtLogin)
        {
            Log("Launched at sign-in; staying in the tray");
            return;
        }

        // The opening is held back by SettingsDelay below.
        Log("Launch opens Settings");
        scheduler.After(SettingsDelay, () => windows.OpenSettings());
    }

    /// <summary>What a second launch gets somewhere to be, once.</summary>
    public void RouteForwarded(string[] argv)
    {
        global::System.ArgumentNullException.ThrowIfNull(argv);

        var args = StartupArgs.Parse(argv);
        var callback = args.ProtocolCallback;
        if (callback != null)
        {
            RouteCallback(callback);
            return;
        }

        // A forwarded launch at sign-in opens nothing.
        if (args.LaunchedAtLogin)
        {
            // Here the sign-in check comes before the Configured check, so a forwarded sign-in
            // launch opens nothing even before setup is finished. A first launch at sign-in on an
            // unconfigured installation opens onboarding instead.
            Log("Forwarded sign-in launch ignored");
            return;
        }

        // Same rule as the first instance's launch above: with no configured
        // installation, onboarding is what comes forward.
        if (!currentSettings().Configured)
        {
            Log("Second launch brings onboarding forward");
            windows.OpenOnboarding();
            return;
        }

        Log("Second launch brings Settings forward");
        // There is no SettingsDelay here. The existing copy's window comes forward at once.
        windows.BringSettingsForward();
    }

    private void RouteCallback(global::System.Uri callback)
    {
        bool delivered;
        try
        {
            // A hand-off that throws counts as not delivered, so the fallbacks below still choose
            // where to go. Only the exception type is logged.
            delivered = deliverCallback(callback);
        }
        catch (global::System.Exception error)
        {
            log.Log(LogCategory.Startup, LogLevel.Warning,
                "Sign-in callback hand-off failed; errorType=" + error.GetType().Name);
            delivered = false;
        }
        if (delivered)
        {
            Log("Sign-in callback delivered");
            return;
        }
        // A sign-in in progress will claim the foreground itself, so no window
        // opens over it.
        if (signInInProgress())
        {
            Log("Sign-in callback held for the sign-in in progress");
            return;
        }
        // The order is fixed: a delivered callback first, then a sign-in in progress, then setup
        // state.
        if (!currentSettings().Configured)
        {
            Log("Sign-in callback had no sign-in waiting; setup not finished, opening onboarding");
            windows.OpenOnboarding();
            return;
        }
        Log("Sign-in callback had no sign-in waiting; opening Account");
        windows.OpenSettings(SettingsTab.Account, banner: SignInExpiredBanner);
    }

    private void Log(string message) => log.Log(LogCategory.Startup, LogLevel.Information, message);

    public const string SignInExpiredBanner = "Sign-in expired. Try again.";

    /// <summary>
    /// How long a launch waits before opening Settings.
    /// </summary>
    public static readonly global::System.TimeSpan SettingsDelay = global::System.TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// How long a launch waits before opening the updated terms window; longer
    /// than SettingsDelay, so the terms window follows the launch window.
    /// </summary>
    public static readonly global::System.TimeSpan TermsDelay = global::System.TimeSpan.FromMilliseconds(500);
}
