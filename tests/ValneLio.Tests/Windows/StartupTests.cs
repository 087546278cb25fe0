using ValneLio.Core.Models;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Windows.Startup;
using ValneLio.Windows.System;

namespace ValneLio.Tests.Windows;

public class StartupArgsTests
{
    [Fact]
    public void Parse_reads_every_flag_and_the_testing_options()
    {
        var args = StartupArgs.Parse(["--launched-at-login", "--reset-settings", "--relaunch-wait", "42",
            "--ui-testing,signed-in,usage=150,invite=START,desktop", "--live-debug=start"]);

        Assert.True(args.LaunchedAtLogin);
        Assert.True(args.ResetSettings);
        Assert.Equal(42, args.RelaunchWaitPid);
        Assert.Equal("start", args.LiveDebugCommand);
        Assert.Equal(new UiTestingOptions(true, 100, "START", ["desktop"]), args.UiTesting);
    }

    [Fact]
    public void A_bad_relaunch_pid_is_not_consumed()
    {
        var args = StartupArgs.Parse(["--relaunch-wait", "--unregister-login-item"]);

        Assert.Null(args.RelaunchWaitPid);
        Assert.True(args.UnregisterLoginItem);
    }

    [Fact]
    public void A_sign_in_callback_launch_carries_only_the_callback()
    {
        var args = StartupArgs.Parse(["--reset-settings",
            ProtocolRegistration.Scheme + "://callback?transaction_id=t1&handoff_code=h"]);

        Assert.Equal(StartupArgs.Empty with { ProtocolCallback = args.ProtocolCallback }, args);
        Assert.Equal("callback", args.ProtocolCallback!.Host);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void The_release_fence_drops_debug_only_options(bool debugBuild, bool ignored)
    {
        var args = StartupArgs.Parse(["--ui-testing,desktop,signed-in", "--live-debug=stop"])
            .ForBuild(debugBuild, out var dropped);

        Assert.Equal(ignored, dropped);
        Assert.Equal(debugBuild, args.UiTesting!.Has("desktop"));
        Assert.True(args.UiTesting.SignedIn);
        Assert.Equal(debugBuild ? "stop" : null, args.LiveDebugCommand);
    }
}

public class StartupSequenceTests
{
    [Theory]
    [InlineData("--reset-settings", true, EarlyExit.ResetSettings, "acquire,reset,release")]
    [InlineData("--reset-settings", false, EarlyExit.ResetSettings, "acquire")]
    [InlineData("--unregister-login-item", true, EarlyExit.UnregisteredLoginItem, "unregister")]
    [InlineData("--launched-at-login", true, EarlyExit.None, "acquire")]
    [InlineData("--launched-at-login", false, EarlyExit.Forwarded, "acquire,forward")]
    public void Only_the_lease_holder_resets_or_launches_and_a_second_copy_forwards(
        string flag, bool free, EarlyExit exit, string steps)
    {
        var host = new Host(free);
        var early = StartupSequence.Run(StartupArgs.Parse([flag]), [flag], host, new RecordingLogSink());

        Assert.Equal(exit, early.Exit);
        Assert.Equal(exit == EarlyExit.None, early.Instance is not null);
        Assert.Equal(steps, string.Join(",", host.Steps));
    }

    private sealed class Host(bool free) : IStartupHost, IInstanceLease
    {
        public List<string> Steps { get; } = [];
        public event Action<string[]>? ArgsReceived { add { } remove { } }
        public IInstanceLease? TryAcquire() { Steps.Add("acquire"); return free ? this : null; }
        public bool Forward(string[] argv) { Steps.Add("forward"); return true; }
        public void ResetUserData() => Steps.Add("reset");
        public void DisableLaunchAtLogin() => Steps.Add("unregister");
        public bool WaitForExit(int pid, TimeSpan timeout) => true;
        public bool Release() { Steps.Add("release"); return true; }
        public void Dispose() { }
    }
}

public class LaunchRouterTests
{
    private readonly ManualScheduler _scheduler = new();
    private readonly RecordingWindows _windows = new();
    private AppSettings _settings = AppSettings.Defaults with { Configured = true };
    private bool _delivered;
    private bool _signingIn;
    private bool _termsOutdated;

    private LaunchRouter Router() => new(_windows, () => _settings, _ => _delivered, () => _signingIn,
        _scheduler, new RecordingLogSink(), () => _termsOutdated);

    [Fact]
    public void A_first_launch_opens_onboarding_and_a_configured_one_opens_settings_after_the_delay()
    {
        _settings = _settings with { Configured = false };
        Router().RouteLaunch(StartupArgs.Empty);
        Assert.Equal(["onboarding"], _windows.Calls);

        _settings = _settings with { Configured = true };
        Router().RouteLaunch(StartupArgs.Empty);
        Assert.Equal(LaunchRouter.SettingsDelay, Assert.Single(_scheduler.Pending).Delay);
        _scheduler.RunPending();
        Assert.Equal(["onboarding", "settings:-:-"], _windows.Calls);
    }

    [Fact]
    public void A_launch_at_sign_in_stays_in_the_tray_and_outdated_terms_follow_later()
    {
        _termsOutdated = true;
        Router().RouteLaunch(StartupArgs.Empty with { LaunchedAtLogin = true });
        Assert.Empty(_windows.Calls);

        Assert.Equal(LaunchRouter.TermsDelay, Assert.Single(_scheduler.Pending).Delay);
        _scheduler.RunPending();
        Assert.Equal(["terms"], _windows.Calls);
    }

    [Theory]
    [InlineData(true, false, "")]
    [InlineData(false, true, "")]
    [InlineData(false, false, "settings:Account:" + LaunchRouter.SignInExpiredBanner)]
    public void A_callback_goes_to_the_waiting_sign_in_else_to_account(bool delivered, bool signingIn, string opened)
    {
        _delivered = delivered;
        _signingIn = signingIn;
        Router().RouteForwarded([ProtocolRegistration.Scheme + "://callback?transaction_id=t"]);

        Assert.Equal(opened, string.Join("|", _windows.Calls));
    }

    [Fact]
    public void A_second_launch_brings_settings_forward_at_once()
    {
        Router().RouteForwarded([]);

        Assert.Equal(["forward"], _windows.Calls);
        Assert.Empty(_scheduler.Pending);
    }

    private sealed class RecordingWindows : IWindowCoordinator
    {
        public List<string> Calls { get; } = [];
        public void OpenOnboarding() => Calls.Add("onboarding");
        public void OpenSettings(SettingsTab? tab = null, string? banner = null) => Calls.Add($"settings:{tab?.ToString() ?? "-"}:{banner ?? "-"}");
        public void BringSettingsForward() => Calls.Add("forward");
        public void OpenUpdatedTerms() => Calls.Add("terms");
        public void OpenNotifications() => Calls.Add("notifications");
    }
}
