using ValneLio.Core.Models;
using ValneLio.Core.Platform;
using ValneLio.Windows.Tray;

namespace ValneLio.Tests.Windows;

public sealed class TrayMenuTests
{
    /// <summary>
    /// Single makes the test fail when a command is missing from the menu or appears more than
    /// once.
    /// </summary>
    private static TrayMenuItem Item(IReadOnlyList<TrayMenuItem> items, TrayCommand command) =>
        items.Single(i => i.Command == command);

    /// <summary>
    /// Each row is configured, paused, maintenance, then whether Analyze is disabled: being
    /// unconfigured, paused or under maintenance each disables it.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, false)]
    [InlineData(false, false, false, true)]
    [InlineData(true, true, false, true)]
    [InlineData(true, false, true, true)]
    public void Analyze_needs_a_configured_unpaused_service_and_pause_flips_to_resume(bool configured, bool paused, bool maintenance, bool disabled)
    {
        var items = TrayMenu.Build(AppSettings.Defaults with { Configured = configured, Paused = paused },
            hasLastResult: false, UpdateState.Idle, underMaintenance: maintenance);

        Assert.Equal(!disabled, Item(items, TrayCommand.AnalyzeCurrentDisplay).Enabled);
        Assert.Equal(maintenance, items.Any(i => i.Title == TrayMenu.MaintenanceNotice));
        Assert.Equal(paused ? TrayMenu.ResumeTitle : TrayMenu.PauseTitle, Item(items, TrayCommand.TogglePause).Title);
    }

    [Fact]
    public void The_result_commands_wait_for_a_result_and_an_offered_update_is_installed()
    {
        var items = TrayMenu.Build(AppSettings.Defaults, hasLastResult: false, UpdateState.Available);

        Assert.False(Item(items, TrayCommand.CopyLastResult).Enabled);
        Assert.False(Item(items, TrayCommand.ShowLastResultAgain).Enabled);
        Assert.Equal(TrayMenu.InstallUpdateTitle, Item(items, TrayCommand.Updates).Title);
        // Built from default settings, the menu must carry no live-toggle entry at all.
        Assert.DoesNotContain(items, i => i.Command == TrayCommand.ToggleLive);
    }
}
