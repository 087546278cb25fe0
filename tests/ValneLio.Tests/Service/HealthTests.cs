using ValneLio.Core.Notices;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Windows.ViewModels;

namespace ValneLio.Tests.Service;

public sealed class HealthTests
{
    [Fact]
    public async Task Health_and_maintenance_reach_the_notices_and_the_announcement()
    {
        await using var service = await StandIn.StartAsync();
        var desk = new Desk(service);
        var announcer = new RecordingAnnouncer();
        desk.Model.MaintenanceAnnouncer = announcer;
        using var notices = new NotificationsViewModel(desk.Model, new FakeUpdateService(), desk.Computer.Clock, new TimerScheduler());

        await desk.Model.CheckHealthAsync();
        Assert.True(desk.Model.ServiceReady);
        Assert.StartsWith("Connected to ValneLio API ", desk.Model.HealthMessage);
        Assert.DoesNotContain(notices.Notices, n => n.Style == NoticeStyle.Maintenance);

        // Announced ahead: the scheduled card, and its notice.
        var at = DateTimeOffset.FromUnixTimeSeconds(desk.Computer.Clock.UtcNow.AddHours(3).ToUnixTimeSeconds());
        await service.SetAsync(new { maintenance_scheduled_at = at.ToString("O") });
        await desk.Model.CheckHealthAsync();
        var (scheduled, content) = Assert.Single(announcer.Shown);
        Assert.Equal(new MaintenanceAnnouncement(MaintenanceAnnouncementKind.Scheduled, at), scheduled);
        Assert.Equal("Scheduled maintenance", content.Label);
        Assert.True(content.OffersReminder);
        Assert.Contains(notices.Notices, n => n.Kind == NoticeId.MaintenanceScheduled);
        // Closing without a reminder before the next check, so the underway card is a new
        // presentation.
        announcer.Close(remind: false);

        // Paused: the service's own words on the maintenance notice, and the underway card.
        await service.SetAsync(new { analysis_paused = true, maintenance_message = "Upgrading the database." });
        await desk.Model.CheckHealthAsync();
        Assert.True(desk.Model.ServiceUnderMaintenance);
        Assert.Equal(AppModel.HealthMaintenanceMessage, desk.Model.HealthMessage);
        Assert.Equal("Upgrading the database.", Assert.Single(notices.Notices, n => n.Kind == NoticeId.Maintenance).Body);
        // Once paused, the maintenance notice replaces the scheduled and offline ones.
        Assert.DoesNotContain(notices.Notices, n => n.Kind is NoticeId.MaintenanceScheduled or NoticeId.Offline);
        Assert.Equal(MaintenanceAnnouncementKind.Underway, announcer.Shown[^1].Announcement.Kind);
        Assert.Equal("Paused for maintenance", announcer.Shown[^1].Content.Title);
    }

    private sealed class RecordingAnnouncer : IMaintenanceAnnouncementPresenter
    {
        private Action<bool>? _closed;

        public List<(MaintenanceAnnouncement Announcement, MaintenanceAnnouncementContent Content)> Shown { get; } = [];

        /// <summary>
        /// Showing lasts from Present until Close clears the callback.
        /// </summary>
        public bool IsShowing => _closed is not null;

        public void Present(MaintenanceAnnouncement announcement, MaintenanceAnnouncementContent content, Action<bool> closed)
        {
            Shown.Add((announcement, content));
            _closed = closed;
        }

        public void Close(bool remind)
        {
            // Cleared before the callback runs, so a callback that presents again keeps its new
            // callback.
            var closed = _closed;
            _closed = null;
            closed?.Invoke(remind);
        }
    }
}
