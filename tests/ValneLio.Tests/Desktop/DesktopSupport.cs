// Test helpers for the desktop-screen jobs: a data root of the test's own, the UI-testing
// composition the app builds (its fakes stand for the Windows services), and timers that fire
// only when a test says so.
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
    public static AppComposition Build(string flags, IUpdateService? updates = null) =>
        CompositionRoot.Build(
            StartupArgs.Parse([StartupArgs.UiTestingFlag + "," + flags]),
            new CompositionInputs(new ImmediateMainThread(), new RecordingLogSink(), updates ?? new FakeUpdateService(),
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

    private sealed class Handle : IDisposable { public void Dispose() { } }
}
