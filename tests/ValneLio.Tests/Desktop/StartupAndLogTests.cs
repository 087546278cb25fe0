using ValneLio.Core.Models;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Windows.Logging;
using ValneLio.Windows.Startup;

namespace ValneLio.Tests.Desktop;

public sealed class StartupAndLogTests
{
    private readonly RecordingLogSink _log = new();

    [Fact]
    public void A_second_launch_forwards_its_arguments_to_the_first_and_a_relaunch_waits_for_its_predecessor()
    {
        // One host is shared across runs and stands for the machine. Each Run call is a separate
        // launch.
        var host = new StartupHost();
        // The first launch takes the lease and carries on.
        var first = StartupSequence.Run(StartupArgs.Empty, [], host, _log);
        Assert.Equal(EarlyExit.None, first.Exit);
        var windows = new RecordingWindows();
        Uri? delivered = null;
        // The callback counts a link as delivered whenever it gets a non-null Uri.
        first.Instance!.ArgsReceived += new LaunchRouter(windows, () => AppSettings.Defaults with { Configured = true },
            uri => (delivered = uri) is not null, () => false, new Timers(), _log).RouteForwarded;

        string[] callback = [ValneLio.Windows.System.ProtocolRegistration.Scheme + "://callback?transaction_id=t1&handoff_code=h1"];
        // The callback link goes to the running copy. A forwarded launch ends with no instance of
        // its own.
        Assert.Equal(new EarlyStart(EarlyExit.Forwarded, null), StartupSequence.Run(StartupArgs.Parse(callback), callback, host, _log));
        Assert.Equal(callback[0], delivered?.OriginalString);
        Assert.Equal(EarlyExit.Forwarded, StartupSequence.Run(StartupArgs.Empty, [], host, _log).Exit);
        // Only the plain launch brought settings forward; the callback opened no window.
        Assert.Equal(["forward"], windows.Calls);

        // The predecessor quits while its successor waits, so the successor takes the lease.
        host.OnWait = () => first.Instance.Release();
        // Waits for process 42, bounded by RelaunchWaitLimit.
        var relaunch = StartupSequence.Run(StartupArgs.Parse(["--relaunch-wait", "42"]), [], host, _log);
        Assert.Equal(EarlyExit.None, relaunch.Exit);
        Assert.Equal((42, StartupSequence.RelaunchWaitLimit), host.Waited);
    }

    [Fact]
    public void Reset_settings_clears_the_data_root_and_the_secrets_unless_another_copy_runs()
    {
        using var root = new DataRoot();
        new JsonFileSettingsStore(root.File(CompositionRoot.SettingsFileName)).Save(AppSettings.Defaults with { Configured = true });
        var host = new StartupHost { Root = root.Path };
        foreach (var key in ResetSupport.CredentialKeys) host.Secrets.Write(key, "x");
        var reset = StartupArgs.Parse(["--reset-settings"]);

        // While this copy holds the lease, a reset still exits but leaves the data root alone.
        var running = StartupSequence.Run(StartupArgs.Empty, [], host, _log).Instance!;
        Assert.Equal(EarlyExit.ResetSettings, StartupSequence.Run(reset, [], host, _log).Exit);
        Assert.True(Directory.Exists(root.Path));

        running.Release();
        // With no copy running, the reset deletes the data root and the listed secrets, then gives
        // the lease back.
        Assert.Equal(new EarlyStart(EarlyExit.ResetSettings, null), StartupSequence.Run(reset, [], host, _log));
        Assert.False(Directory.Exists(root.Path));
        Assert.All(ResetSupport.CredentialKeys, key => Assert.Null(host.Secrets.Read(key)));
        Assert.False(new JsonFileSettingsStore(root.File(CompositionRoot.SettingsFileName)).Load().Configured);
        Assert.NotNull(host.TryAcquire());
    }

    [Fact]
    public void The_log_writes_a_file_a_day_under_the_logs_folder_and_keeps_fourteen_days()
    {
        using var root = new DataRoot();
        var logs = root.File("logs");
        Directory.CreateDirectory(logs);
        // Against the clock below, the newer file is within the fourteen days kept and the older
        // one falls outside.
        File.WriteAllText(Path.Combine(logs, "valnelio-20260305.log"), "");
        File.WriteAllText(Path.Combine(logs, "valnelio-20260306.log"), "");
        // One minute before midnight UTC, so the second line, two minutes later, goes into the
        // next day's file.
        var clock = new FakeClock { UtcNow = new DateTimeOffset(2026, 3, 20, 23, 59, 0, TimeSpan.Zero) };

        using (var log = new RollingFileLog(logs, clock, 14))
        {
            Assert.Equal(["valnelio-20260306.log"], Directory.GetFiles(logs).Select(Path.GetFileName));
            // The newline inside the message is written as a space, keeping one entry per line.
            log.Log(LogCategory.Startup, LogLevel.Information, "first\nline");
            clock.Advance(TimeSpan.FromMinutes(2));
            log.Log(LogCategory.Settings, LogLevel.Warning, "second");
        }

        Assert.Equal(["valnelio-20260320.log", "valnelio-20260321.log"], Directory.GetFiles(logs).Select(Path.GetFileName).Order());
        // Each entry holds UTC time to milliseconds, the category in lower case in brackets, the
        // level in upper case, and ends with "\n".
        Assert.Equal("2026-03-20T23:59:00.000Z [startup] INFORMATION first line\n", File.ReadAllText(Path.Combine(logs, "valnelio-20260320.log")));
        Assert.EndsWith("[settings] WARNING second\n", File.ReadAllText(Path.Combine(logs, "valnelio-20260321.log")));
    }
}
