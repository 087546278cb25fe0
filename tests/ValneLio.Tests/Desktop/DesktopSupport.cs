// Test helpers for the desktop-screen jobs and the Windows layer's rules: a data root of the test's own,
// the UI-testing composition the app builds (its fakes stand for the Windows services), timers that fire
// only when a test says so, the process-level start-up host and a window coordinator that records.
using ValneLio.Core.Notices;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Windows.Overlay;
using ValneLio.Windows.Startup;

namespace ValneLio.Tests.Desktop;

/// <summary>A data root under the temp folder, removed afterwards.</summary>
internal sealed class DataRoot : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "valnelio-desk-" + Guid.NewGuid().ToString("N"));

    public DataRoot() => Directory.CreateDirectory(Path);

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { if (Directory.Exists(Path)) Directory.Delete(Path, recursive: true); }
        catch (IOException) { }
    }
}

internal static class Composed
{
    /// <summary>What App.OnLaunched builds for `--ui-testing,flags`.</summary>
    public static AppComposition Build(string flags) =>
        CompositionRoot.Build(
            StartupArgs.Parse([StartupArgs.UiTestingFlag + "," + flags]),
            new CompositionInputs(new ImmediateMainThread(), new RecordingLogSink(), new FakeUpdateService(),
                new FakeNotifier(), _ => new FakeOverlayPresenter(), null!, () => true,
                System.IO.Path.GetTempPath(), null, null, DebugBuild: true));

    /// <summary>A model over the composition's services whose files sit under the data root, named as the real
    /// composition names them: one per start of the program.</summary>
    public static AppModel Start(AppComposition composition, DataRoot root) =>
        new(composition.Dependencies with
        {
            Settings = new JsonFileSettingsStore(root.File(CompositionRoot.SettingsFileName)),
            Legal = new LegalAcceptance(root.File(CompositionRoot.LegalFileName)),
            NoticeLedgerStore = new JsonFileNoticeLedgerStore(root.File(ValneLioPaths.NoticeLedgerFileName)),
        });
}

/// <summary>Timers are recorded and fire only when a test says so; posted work runs at once.</summary>
internal sealed class Timers : IOverlayScheduler
{
    public List<(TimeSpan Delay, Action Action)> Pending { get; } = [];

    public IDisposable After(TimeSpan delay, Action action)
    {
        Pending.Add((delay, action));
        return new Handle();
    }

    public IDisposable Every(TimeSpan interval, Action tick) => new Handle();

    public void Post(Action action) => action();

    public void RunPending()
    {
        var due = Pending.ToArray();
        Pending.Clear();
        foreach (var (_, action) in due) action();
    }

    private sealed class Handle : IDisposable { public void Dispose() { } }
}

/// <summary>The process-level host: one lease per "session", forwarding to the lease holder, and the reset
/// the Windows host does, over a data root and secret store of the test's own.</summary>
internal sealed class StartupHost : IStartupHost
{
    private Lease? _held;
    public string Root { get; init; } = "";
    public FakeSecretStore Secrets { get; } = new();
    public Action? OnWait { get; set; }
    public (int Pid, TimeSpan Timeout)? Waited { get; private set; }
    public bool Unregistered { get; private set; }

    public IInstanceLease? TryAcquire()
    {
        if (_held is not null) return null;
        return _held = new Lease(this);
    }

    public bool Forward(string[] argv)
    {
        if (_held is null) return false;
        _held.Receive(argv);
        return true;
    }

    public void ResetUserData() => ResetSupport.ResetUserData(Root, Secrets);
    public void DisableLaunchAtLogin() => Unregistered = true;

    public bool WaitForExit(int pid, TimeSpan timeout)
    {
        Waited = (pid, timeout);
        OnWait?.Invoke();
        return _held is null;
    }

    private sealed class Lease(StartupHost host) : IInstanceLease
    {
        public event Action<string[]>? ArgsReceived;
        public void Receive(string[] argv) => ArgsReceived?.Invoke(argv);

        public bool Release()
        {
            if (host._held != this) return false;
            host._held = null;
            return true;
        }

        public void Dispose() => Release();
    }
}

/// <summary>The windows the launch router opens, as "onboarding", "settings:tab:banner", "forward"...</summary>
internal sealed class RecordingWindows : IWindowCoordinator
{
    public List<string> Calls { get; } = [];
    public void OpenOnboarding() => Calls.Add("onboarding");
    public void OpenSettings(SettingsTab? tab = null, string? banner = null) => Calls.Add($"settings:{tab?.ToString() ?? "-"}:{banner ?? "-"}");
    public void BringSettingsForward() => Calls.Add("forward");
    public void OpenUpdatedTerms() => Calls.Add("terms");
    public void OpenNotifications() => Calls.Add("notifications");
}
