using ValneLio.Core.Models;
using ValneLio.Core.Notices;
using ValneLio.Core.Settings;
using ValneLio.Windows.Startup;
using ValneLio.Windows.ViewModels;

namespace ValneLio.Tests.Desktop;

public sealed class NotificationsTests
{
    [Fact]
    public void The_panel_lists_the_visible_notices_and_what_is_resumed_or_cleared_stays_gone_after_a_restart()
    {
        using var root = new DataRoot();
        new JsonFileSettingsStore(root.File(CompositionRoot.SettingsFileName))
            .Save(AppSettings.Defaults with { Configured = true, Paused = true });
        using var composition = Composed.Build("configured");
        var deps = composition.Dependencies;
        var model = Composed.Start(composition, root);
        model.RecordPhoneDisconnected();
        using var panel = new NotificationsViewModel(model, deps.Updates, deps.Clock, new Timers());

        var paused = Assert.Single(panel.Notices, n => n.Kind == NoticeId.Paused);
        Assert.Contains(panel.Notices, n => n.Kind == NoticeId.PhoneDisconnected);
        Assert.Equal(1, panel.InformationCount);
        // A fresh model over the same root already lists the disconnect, so the notice reached the
        // ledger file straight away.
        Assert.Contains(Composed.Start(composition, root).Notices, n => n.Kind == NoticeId.PhoneDisconnected);

        panel.Select(paused);
        // Clearing with the Paused notice selected also turns Paused off, as the next assert
        // checks.
        panel.Clear();

        Assert.False(model.Settings.Paused);
        Assert.DoesNotContain(panel.Notices, n => n.Kind is NoticeId.Paused or NoticeId.PhoneDisconnected);
        // A new model over the same root stands for a restart. Cleared notices must not come back
        // from the ledger.
        using var next = new NotificationsViewModel(Composed.Start(composition, root), deps.Updates, deps.Clock, new Timers());
        Assert.DoesNotContain(next.Notices, n => n.Kind is NoticeId.Paused or NoticeId.PhoneDisconnected);
    }
}
