using System.Globalization;

namespace ValneLio.Core.Notices;

/// <summary>The maintenance notice the header's maintenance tab links to — the server sends it on every WS connect and status response (null when none is published, a past At when the window has ended).</summary>
public sealed record MaintenanceAnnouncement(MaintenanceAnnouncementKind Kind, DateTimeOffset At)
{
    /// <summary>The (kind, at) identity a repeat presentation of the same announcement is recognised by: the lower-cased kind and the epoch-second At (macOS MaintenanceAnnouncement.idPrefix).</summary>
    public string Id => $"{Kind.ToString().ToLowerInvariant()}-{At.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)}";
}
