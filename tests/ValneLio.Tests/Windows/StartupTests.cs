using ValneLio.Core.Models;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Tests.Desktop;
using ValneLio.Windows.Startup;
using ValneLio.Windows.System;

namespace ValneLio.Tests.Windows;

public sealed class StartupArgsTests
{
    [Fact]
    public void Parse_reads_every_flag_and_the_testing_options()
    {
        // Mixes every startup flag with the comma-separated testing options in one parse.
        var args = StartupArgs.Parse(["--launched-at-login", "--reset-settings", "--relaunch-wait", "42",
            "--ui-testing,signed-in,usage=150,invite=START,desktop", "--live-debug=start"]);

        Assert.True(args.LaunchedAtLogin);
        Assert.True(args.ResetSettings);
        Assert.Equal(42, args.RelaunchWaitPid);
        Assert.Equal("start", args.LiveDebugCommand);
        // Usage 150 is expected back as 100.
        Assert.Equal(new UiTestingOptions(true, 100, "START", ["desktop"]), args.UiTesting);
    }

    [Fact]
    public void A_bad_relaunch_pid_is_not_consumed()
    {
        // A relaunch wait without a number leaves the next token to be read as a flag.
        var args = StartupArgs.Parse(["--relaunch-wait", "--unregister-login-item"]);

        Assert.Null(args.RelaunchWaitPid);
        Assert.True(args.UnregisterLoginItem);
    }

    [Fact]
    public void A_sign_in_callback_launch_carries_only_the_callback()
    {
        var args = StartupArgs.Parse(["--reset-settings",
            ProtocolRegistration.Scheme + "://callback?transaction_id=t1&handoff_code=h"]);

        // A callback launch keeps only the callback; every other flag, reset included, is dropped.
        Assert.Equal(StartupArgs.Empty with { ProtocolCallback = args.ProtocolCallback }, args);
        Assert.Equal("callback", args.ProtocolCallback!.Host);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void The_release_fence_drops_debug_only_options(bool debugBuild, bool ignored)
    {
        // A release build drops the desktop option and live-debug but keeps signed-in, and reports
        // the drop.
        var args = StartupArgs.Parse(["--ui-testing,desktop,signed-in", "--live-debug=stop"])
            .ForBuild(debugBuild, out var dropped);

        Assert.Equal(ignored, dropped);
        Assert.Equal(debugBuild, args.UiTesting!.Has("desktop"));
        Assert.True(args.UiTesting.SignedIn);
        Assert.Equal(debugBuild ? "stop" : null, args.LiveDebugCommand);
    }
}

public sealed class StartupSequenceTests
{
    [Fact]
    public void Unregistering_the_login_item_takes_no_lease_and_resets_nothing()
    {
        using var root = new DataRoot();
        var host = new StartupHost { Root = root.Path };

        var early = StartupSequence.Run(StartupArgs.Parse(["--unregister-login-item"]), [], host, new RecordingLogSink());

        Assert.Equal(new EarlyStart(EarlyExit.UnregisteredLoginItem, null), early);
        Assert.True(host.Unregistered);
        // The data root stays, and the lease is still free to take.
        Assert.True(Directory.Exists(root.Path));
        Assert.NotNull(host.TryAcquire());
    }
}

public sealed class LaunchRouterTests
{
    private readonly Timers _scheduler = new();
    private readonly RecordingWindows _windows = new();
    private AppSettings _settings = AppSettings.Defaults with { Configured = true };
    private bool _signingIn;
    private bool _termsOutdated;

    /// <summary>
    /// Settings, sign-in and terms are read through delegates, so each test sets fields before
    /// building the router.
    /// </summary>
    private LaunchRouter Router() => new(_windows, () => _settings, _ => false, () => _signingIn,
        _scheduler, new RecordingLogSink(), () => _termsOutdated);

    [Fact]
    public void A_first_launch_opens_onboarding_and_a_configured_one_opens_settings_after_the_delay()
    {
        _settings = _settings with { Configured = false };
        Router().RouteLaunch(StartupArgs.Empty);
        Assert.Equal(["onboarding"], _windows.Calls);

        _settings = _settings with { Configured = true };
        Router().RouteLaunch(StartupArgs.Empty);
        // A configured launch waits SettingsDelay before opening settings.
        Assert.Equal(LaunchRouter.SettingsDelay, Assert.Single(_scheduler.Pending).Delay);
        _scheduler.RunPending();
        Assert.Equal(["onboarding", "settings:-:-"], _windows.Calls);
    }

    [Fact]
    public void A_launch_at_sign_in_stays_in_the_tray_and_outdated_terms_follow_later()
    {
        _termsOutdated = true;
        // Launched at login, no window opens; outdated terms are scheduled for TermsDelay.
        Router().RouteLaunch(StartupArgs.Empty with { LaunchedAtLogin = true });
        Assert.Empty(_windows.Calls);

        Assert.Equal(LaunchRouter.TermsDelay, Assert.Single(_scheduler.Pending).Delay);
        _scheduler.RunPending();
        Assert.Equal(["terms"], _windows.Calls);
    }

    [Theory]
    [InlineData(true, "")]
    [InlineData(false, "settings:Account:" + LaunchRouter.SignInExpiredBanner)]
    public void An_undelivered_callback_waits_for_the_sign_in_else_opens_account(bool signingIn, string opened)
    {
        // While a sign-in is running the callback is left to it and nothing opens; otherwise the
        // account pane opens with the sign-in expired banner.
        _signingIn = signingIn;
        Router().RouteForwarded([ProtocolRegistration.Scheme + "://callback?transaction_id=t"]);

        Assert.Equal(opened, string.Join("|", _windows.Calls));
    }
}
