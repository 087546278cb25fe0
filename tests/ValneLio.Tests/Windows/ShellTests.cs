using ValneLio.Core.Models;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;
using ValneLio.Windows.Startup;
using ValneLio.Windows.Tray;
using ValneLio.Windows.ViewModels;

namespace ValneLio.Tests.Windows;

public class TrayMenuTests
{
    private static TrayMenuItem Item(IReadOnlyList<TrayMenuItem> items, TrayCommand command) =>
        items.Single(i => i.Command == command);

    [Theory]
    [InlineData(true, false, false, false)]
    [InlineData(false, false, false, true)]
    [InlineData(true, true, false, true)]
    [InlineData(true, false, true, true)]
    public void Analyze_needs_a_configured_unpaused_service(bool configured, bool paused, bool maintenance, bool disabled)
    {
        var items = TrayMenu.Build(AppSettings.Defaults with { Configured = configured, Paused = paused },
            hasLastResult: false, UpdateState.Idle, underMaintenance: maintenance);

        Assert.Equal(!disabled, Item(items, TrayCommand.AnalyzeCurrentDisplay).Enabled);
        Assert.Equal(maintenance, items.Any(i => i.Title == TrayMenu.MaintenanceNotice));
    }

    [Fact]
    public void The_result_commands_wait_for_a_result_and_an_offered_update_is_installed()
    {
        var items = TrayMenu.Build(AppSettings.Defaults, hasLastResult: false, UpdateState.Available);

        Assert.False(Item(items, TrayCommand.CopyLastResult).Enabled);
        Assert.False(Item(items, TrayCommand.ShowLastResultAgain).Enabled);
        Assert.Equal(TrayMenu.InstallUpdateTitle, Item(items, TrayCommand.Updates).Title);
        Assert.DoesNotContain(items, i => i.Command == TrayCommand.ToggleLive);
    }

    [Fact]
    public void A_command_chosen_from_the_right_click_menu_reaches_the_model()
    {
        using var composition = UiComposition.Build("configured");
        var model = composition.Model;
        var tray = new MemoryTray { Choice = TrayCommand.TogglePause };
        using var controller = new TrayIconController(model, composition.Dependencies.Updates, tray, tray, tray,
            new ManualScheduler(), composition.Dependencies.Log);
        var opened = 0;
        model.OpenSettingsRequested += () => opened++;

        tray.Click();
        Assert.True(model.Settings.Paused);
        Assert.Equal(TrayMenu.PauseTitle, tray.Shown!.Single(i => i.Command == TrayCommand.TogglePause).Title);

        tray.Choice = TrayCommand.Settings;
        tray.Click();
        Assert.Equal(1, opened);
        Assert.Equal(TrayMenu.ResumeTitle, tray.Shown!.Single(i => i.Command == TrayCommand.TogglePause).Title);
        Assert.True(controller.Visible);
    }
}

public class PopoverTests
{
    [Fact]
    public void Popover_commands_reach_the_model_through_the_tray_commands()
    {
        using var composition = UiComposition.Build("configured");
        var model = composition.Model;
        var deps = composition.Dependencies;
        var tray = new MemoryTray();
        var scheduler = new ManualScheduler();
        using var controller = new TrayIconController(model, deps.Updates, tray, tray, tray, scheduler, deps.Log);
        using var popover = new PopoverViewModel(model, deps.Updates, controller, deps.Clock, scheduler);
        var closed = 0;
        var quit = 0;
        var settings = 0;
        popover.CloseRequested += () => closed++;
        model.QuitRequested += () => quit++;
        model.OpenSettingsRequested += () => settings++;

        Assert.False(popover.CopyCommand.CanExecute(null));
        popover.PauseResumeCommand.Execute(null);
        Assert.True(model.Settings.Paused);
        Assert.True(popover.IsPaused);
        Assert.Equal(0, closed);

        popover.SettingsCommand.Execute(null);
        popover.QuitCommand.Execute(null);
        Assert.Equal((1, 1, 2), (settings, quit, closed));
    }
}

public class SettingsSavingTests
{
    private static (AppModel Model, string Path, AppComposition Composition) ModelOverSettingsFile()
    {
        var composition = UiComposition.Build("configured");
        var path = Path.Combine(Path.GetTempPath(), "valnelio-tests-" + Guid.NewGuid().ToString("N"), CompositionRoot.SettingsFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var model = new AppModel(composition.Dependencies with { Settings = new JsonFileSettingsStore(path) });
        return (model, path, composition);
    }

    [Fact]
    public async Task The_general_section_saves_to_the_settings_file()
    {
        var (model, path, composition) = ModelOverSettingsFile();
        using var _ = composition;
        using var general = new GeneralViewModel(new ModelSettingsSink(model), composition.Dependencies.Updates, composition.Dependencies.Clock);

        Assert.True(await general.SetShowInTrayAsync(false));

        Assert.False(general.ShowInTray);
        Assert.False(new JsonFileSettingsStore(path).Load().ShowInMenuBar);
    }

    [Fact]
    public async Task The_trigger_section_saves_a_shortcut_and_refuses_one_without_a_modifier()
    {
        var (model, path, composition) = ModelOverSettingsFile();
        using var _ = composition;
        using var trigger = new TriggerViewModel(new ModelSettingsSink(model), _ => { });

        Assert.True(await trigger.SetModeAsync(ActivationMode.Hotkey));
        Assert.True(await trigger.SetHotKeyAsync(new HotKey("K", Alt: true)));
        Assert.False(await trigger.SetHotKeyAsync(new HotKey("J")));

        Assert.NotNull(trigger.ErrorText);
        var saved = new JsonFileSettingsStore(path).Load();
        Assert.Equal((ActivationMode.Hotkey, "K", true), (saved.ActivationMode, saved.HotKey.Key, saved.HotKey.Alt));
    }
}
