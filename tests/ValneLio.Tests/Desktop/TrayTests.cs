using ValneLio.Core.Models;
using ValneLio.Core.Platform;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Windows.Tray;
using ValneLio.Windows.ViewModels;

namespace ValneLio.Tests.Desktop;

public sealed class TrayTests
{
    [Fact]
    public async Task Popover_and_tray_menu_copy_and_show_the_last_result_and_change_trigger_appearance_and_pause()
    {
        using var composition = Composed.Build("configured,signed-in,result=text");
        // The display under the pointer is a Windows service; a fake display stands in for it.
        var deps = composition.Dependencies with { Monitors = new FakeMonitorLocator() };
        // Built straight over these dependencies, not through Composed.Start, so the settings
        // store is the composition's own rather than a data root's.
        var model = new ValneLio.Core.Orchestration.AppModel(deps);
        await model.StartAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        ((FakeTextRecognizer)deps.Ocr).Fragments = [new("What is six times seven?", 0.95, new RectD(0.1, 0.2, 0.6, 0.04))];
        // One in-memory object serves as the icon host, the menu and the taskbar-created source.
        var tray = new Tray();
        var timers = new Timers();
        using var controller = new TrayIconController(model, deps.Updates, tray, tray, tray, timers, deps.Log);
        using var popover = new PopoverViewModel(model, deps.Updates, controller, deps.Clock, timers);
        var overlays = (FakeOverlayPresenter)deps.Overlays;
        var notifications = 0;
        var closed = 0;
        model.NotificationsRequested += () => notifications++;
        popover.CloseRequested += () => closed++;

        model.AnalyzeCurrentDisplay();
        // Waits for the analysis to finish, capped at 10 seconds.
        await model.WhenIdleAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var answer = Assert.Single(overlays.Results).Result.Result;
        Assert.Equal(answer, popover.LastResult?.Text);

        Assert.True(popover.CopyCommand.CanExecute(null));
        popover.CopyCommand.Execute(null);
        Assert.Equal(answer, ((FakeClipboard)deps.Clipboard).Text);
        // The menu returns this choice whenever it is shown, whatever its items.
        tray.Choice = TrayCommand.ShowLastResultAgain;
        tray.RightClick();
        Assert.Equal(answer, overlays.Results[^1].Result.Result);
        // Showing it again adds a second result rather than replacing the first.
        Assert.Equal(2, overlays.Results.Count);

        await popover.CommitTriggerAsync(PopoverDropdown.HotKeyId);
        Assert.Equal(ActivationMode.Hotkey, model.Settings.ActivationMode);
        var dark = model.Settings.UseDarkAppearance;
        await popover.ToggleAppearanceCommand.ExecuteAsync(null);
        Assert.NotEqual(dark, model.Settings.UseDarkAppearance);
        Assert.Equal(model.Settings.UseDarkAppearance, popover.IsDark);
        popover.NotificationsCommand.Execute(null);
        Assert.Equal(1, notifications);

        // Pausing leaves the popover open so its label can flip; copying and the notifications closed it.
        popover.PauseResumeCommand.Execute(null);
        Assert.True(model.Settings.Paused);
        Assert.True(popover.IsPaused);
        Assert.Equal(2, closed);
    }

#pragma warning disable CS0067 // events the program subscribes to that these doubles never raise
    /// <summary>The shell's icon and menu, in memory: the menu answers the set choice.</summary>
    private sealed class Tray : ITrayIconHost, ITrayMenu, ValneLio.Windows.Triggers.ITaskbarCreatedSource
    {
        public TrayCommand? Choice { get; set; }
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
        public TrayCommand? Show(IReadOnlyList<TrayMenuItem> items) => Choice;
        public void RightClick() => RightClicked?.Invoke();
    }
}
