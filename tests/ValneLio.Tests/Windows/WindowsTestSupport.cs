using ValneLio.Core.Platform;
using ValneLio.Core.Testing;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Windows.Overlay;
using ValneLio.Windows.Startup;
using ValneLio.Windows.Tray;
using ValneLio.Windows.Triggers;

namespace ValneLio.Tests.Windows;

/// <summary>The UI-testing composition the app builds for `--ui-testing,…`: the real wiring over the 004 fakes.</summary>
internal static class UiComposition
{
    public static AppComposition Build(string flags) =>
        CompositionRoot.Build(
            StartupArgs.Parse([StartupArgs.UiTestingFlag + "," + flags]),
            new CompositionInputs(new ImmediateMainThread(), new RecordingLogSink(), new FakeUpdateService(),
                new FakeNotifier(), _ => new FakeOverlayPresenter(), null!, () => true,
                Path.GetTempPath(), null, null, DebugBuild: true));
}

/// <summary>Timers are recorded and fire only when a test says so; posted work runs at once.</summary>
internal sealed class ManualScheduler : IOverlayScheduler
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

/// <summary>A tray with no shell: the icon exists in memory and the menu answers a set choice.</summary>
internal sealed class MemoryTray : ITrayIconHost, ITrayMenu, ITaskbarCreatedSource
{
    public TrayCommand? Choice { get; set; }
    public IReadOnlyList<TrayMenuItem>? Shown { get; private set; }

    public event Action? LeftClicked;
    public event Action? RightClicked;
    public event Action? TaskbarCreated;
    public bool IsCreated { get; private set; }
    public void Create(TrayFrame frame, string toolTip) => IsCreated = true;
    public void Remove() => IsCreated = false;
    public void SetFrame(TrayFrame frame) { }
    public void SetToolTip(string toolTip) { }
    public RectI? IconRect() => null;
    public void Dispose() { }

    public TrayCommand? Show(IReadOnlyList<TrayMenuItem> items)
    {
        Shown = items;
        return Choice;
    }

    public void Click() => RightClicked?.Invoke();
}
