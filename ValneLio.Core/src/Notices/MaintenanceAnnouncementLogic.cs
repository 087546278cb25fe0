/*
 * Decides which maintenance announcement to show, records answers to it, and turns it into display
 * text. Due reads the pause times and a record of shown ids and reminder times, and returns one
 * announcement or null. Acknowledging returns a new record after the user answers, and that record
 * goes back into the next Due call. Content and the text helpers format the announcement in a
 * given zone and culture. The stores keep the record between runs, either in memory or as a JSON
 * file.
 */
using System.Globalization;
using ValneLio.Core.Settings;

namespace ValneLio.Core.Notices;

public sealed record MaintenanceAnnouncementContent(
    string Label,
    bool Good,
    string TileTop,
    string TileBig,
    string TileBottom,
    string TileTime,
    string Title,
    string Warning,
    string Body,
    string Primary,
    bool OffersReminder,
    string SpokenWhen);

/// <summary>
/// Set-valued record, so equality is overridden below to compare contents rather than set
/// references.
/// </summary>
public sealed record MaintenanceAnnouncementRecord
{
    public static MaintenanceAnnouncementRecord Empty { get; } = new();

    public IReadOnlySet<string> Shown { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    public IReadOnlySet<long> Reminders { get; init; } = new HashSet<long>();

    public bool Equals(MaintenanceAnnouncementRecord? other) =>
        other is not null
        && Shown.SetEquals(other.Shown)
        && Reminders.SetEquals(other.Reminders);

    /// <summary>
    /// Built from the counts only, which keeps it consistent with Equals: sets that are SetEquals
    /// have the same count.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Shown.Count, Reminders.Count);
}

public static class MaintenanceAnnouncementLogic
{
    public static readonly TimeSpan SoonWindow = TimeSpan.FromHours(1);

    public static readonly TimeSpan BackWindow = TimeSpan.FromMinutes(10);

    public static readonly TimeSpan PruneAfter = TimeSpan.FromDays(30);

    public static readonly TimeSpan ScheduledStartTolerance = TimeSpan.FromMinutes(2);

    public const string RemindTitle = "Remind me an hour before";

    /// <summary>
    /// Checks the cases in a fixed order: Underway, then Back, then Scheduled or Soon. Each case
    /// yields only an announcement whose id is not yet in record.Shown.
    /// </summary>
    public static MaintenanceAnnouncement? Due(
        DateTimeOffset? scheduledAt,
        DateTimeOffset? underMaintenanceSince,
        DateTimeOffset? endedAt,
        MaintenanceAnnouncementRecord record,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(record);

        // While maintenance is underway this returns Underway or null and never falls through,
        // even if the Underway notice was already shown.
        if (underMaintenanceSince is { } started)
        {
            return FirstUnshown(new(MaintenanceAnnouncementKind.Underway, started), record);
        }

        if (endedAt is { } ended)
        {
            // Back is offered only for ten minutes after the end; once shown or stale, control
            // falls through to any next scheduled pause.
            if (now - ended < BackWindow && FirstUnshown(new(MaintenanceAnnouncementKind.Back, ended), record) is { } back)
            {
                return back;
            }
        }

        // A pause at or before now gets no Scheduled or Soon notice.
        if (scheduledAt is not { } scheduled || scheduled <= now)
        {
            return null;
        }

        var scheduledNotice = new MaintenanceAnnouncement(MaintenanceAnnouncementKind.Scheduled, scheduled);
        // Example: a pause at 14:00 with now at 13:30 is inside the window. A reader who saw
        // Scheduled without asking for a reminder gets null here.
        if (scheduled - now <= SoonWindow)
        {
            // Owed once inside the window: to forecast readers who asked to hear it,
            // or as the door closing on a notice nobody got a chance to see.
            // Answering the first one retires the second (Acknowledging below),
            // so the door closing costs nobody who already decided.
            var soon = record.Reminders.Contains(scheduled.ToUnixTimeSeconds());
            var missed = !record.Shown.Contains(scheduledNotice.Id);
            if (!soon && !missed)
            {
                return null;
            }

            return FirstUnshown(new(MaintenanceAnnouncementKind.Soon, scheduled), record);
        }

        return FirstUnshown(scheduledNotice, record);
    }

    public static MaintenanceAnnouncementRecord Acknowledging(
        MaintenanceAnnouncementRecord record,
        MaintenanceAnnouncement announcement,
        bool remind,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(announcement);

        // Copies the sets, so the record passed in is never changed.
        var shown = new HashSet<string>(record.Shown, StringComparer.Ordinal) { announcement.Id };

        // Answering the Soon notice also retires the Scheduled notice for the
        // same pause, so it is not owed again.
        if (announcement.Kind == MaintenanceAnnouncementKind.Soon)
        {
            shown.Add(new MaintenanceAnnouncement(MaintenanceAnnouncementKind.Scheduled, announcement.At).Id);
        }

        var reminders = new HashSet<long>(record.Reminders);
        var pauseAt = announcement.At.ToUnixTimeSeconds();
        // Scheduled with remind adds the pause time; Scheduled without remind leaves reminders as
        // they were; any other kind drops the reminder for that time.
        if (remind && announcement.Kind == MaintenanceAnnouncementKind.Scheduled)
        {
            reminders.Add(pauseAt);
        }
        else if (announcement.Kind != MaintenanceAnnouncementKind.Scheduled)
        {
            reminders.Remove(pauseAt);
        }

        // Example: now at unix 3000000 minus 30 days (2592000 s) gives 408000; entries for pauses
        // before that are pruned.
        var oldest = (now - PruneAfter).ToUnixTimeSeconds();

        // Shown ids end in the pause's own unix time - which is what makes them
        // tellable apart (MaintenanceAnnouncement.Id).
        shown.RemoveWhere(id =>
            !long.TryParse(id[(id.LastIndexOf('-') + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pausedAt)
            || pausedAt < oldest);
        reminders.RemoveWhere(t => t < oldest);

        return new() { Shown = shown, Reminders = reminders };
    }

    /// <summary>
    /// Dates and times are shown in the given zone, but the minute count comes from the absolute
    /// difference between At and now.
    /// </summary>
    public static MaintenanceAnnouncementContent Content(
        MaintenanceAnnouncement announcement,
        DateTimeOffset now,
        TimeZoneInfo zone,
        CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(announcement);

        var at = TimeZoneInfo.ConvertTime(announcement.At, zone);
        var today = TimeZoneInfo.ConvertTime(now, zone);
        var time = TimeText(announcement.At, zone, culture);
        var sameDay = at.Date == today.Date;
        // Counts calendar days in the zone, not 24-hour spans. A pause at 01:00 seen at 22:00 the
        // evening before gives 1, so the title says tomorrow. A date already past gives a negative
        // count and reads as today.
        var days = (int)(at.Date - today.Date).TotalDays;
        // Rounds up and never goes below 1: 4 min 10 s left shows 5, and a time already reached
        // shows 1.
        var minutes = Math.Max(1, (int)Math.Ceiling((announcement.At - now).TotalMinutes));

        // The default arm covers Back and any other kind.
        return announcement.Kind switch
        {
            MaintenanceAnnouncementKind.Scheduled => new(
                "Scheduled maintenance",
                false,
                at.ToString("ddd", culture).ToUpper(culture),
                at.ToString("%d", culture),
                at.ToString("MMM", culture).ToUpper(culture),
                time,
                days <= 0 ? "ValneLio pauses today" : days == 1 ? "ValneLio pauses tomorrow" : $"ValneLio pauses in {days} days",
                "Captures and Live stop while it runs.",
                null,
                "Got it",
                true,
                at.ToString("dddd d MMMM", culture) + ", " + time),

            MaintenanceAnnouncementKind.Soon => new(
                "Maintenance soon",
                false,
                "IN",
                minutes.ToString(CultureInfo.InvariantCulture),
                "MIN",
                time,
                "ValneLio pauses soon",
                "Captures and Live stop at " + time + ". Live ends by itself.",
                null,
                "Got it",
                false,
                $"In {minutes} minutes, at {time}"),

            MaintenanceAnnouncementKind.Underway => new(
                "Maintenance",
                false,
                "SINCE",
                time,
                sameDay ? "TODAY" : at.ToString("ddd", culture).ToUpper(culture),
                null,
                "Paused for maintenance",
                "Captures and Live are stopped until it ends.",
                null,
                "OK",
                false,
                "Since " + time),

            _ => new(
                "All clear",
                true,
                "BACK",
                time,
                "TODAY",
                null,
                "ValneLio is back",
                null,
                "Captures and Live work again.",
                "Great",
                false,
                "Back since " + time),
        };
    }

    /// <summary>
    /// Gives the short day, day and month in the zone, then the time from TimeText.
    /// </summary>
    public static string WhenText(DateTimeOffset at, TimeZoneInfo zone, CultureInfo culture) =>
        TimeZoneInfo.ConvertTime(at, zone).ToString("ddd d MMM", culture)
        + " at "
        + TimeText(at, zone, culture);

    public static string ScheduledNoticeBody(DateTimeOffset at, TimeZoneInfo zone, CultureInfo culture) =>
        "ValneLio pauses "
        + WhenText(at, zone, culture)
        + ". Captures and Live stop while it runs.";

    /// <summary>
    /// Uses the culture's short time pattern, so a 12- or 24-hour clock follows the culture.
    /// </summary>
    public static string TimeText(DateTimeOffset at, TimeZoneInfo zone, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);

        return TimeZoneInfo.ConvertTime(at, zone).ToString(culture.DateTimeFormat.ShortTimePattern, culture);
    }

    /// <summary>
    /// Returns the announcement only if its id is not in the record's shown set.
    /// </summary>
    private static MaintenanceAnnouncement? FirstUnshown(MaintenanceAnnouncement announcement, MaintenanceAnnouncementRecord record) =>
        record.Shown.Contains(announcement.Id) ? null : announcement;
}

public sealed class InMemoryMaintenanceAnnouncementStore : IMaintenanceAnnouncementStore
{
    private MaintenanceAnnouncementRecord _record = MaintenanceAnnouncementRecord.Empty;

    public MaintenanceAnnouncementRecord Load() => _record;

    /// <summary>
    /// A null record is stored as the empty record.
    /// </summary>
    public void Save(MaintenanceAnnouncementRecord record) => _record = record ?? MaintenanceAnnouncementRecord.Empty;
}

public sealed class JsonFileMaintenanceAnnouncementStore : IMaintenanceAnnouncementStore
{
    private readonly string _filePath;

    /// <summary>
    /// The wait action passed to DataFile.ReadWithRetry; an init can replace it.
    /// </summary>
    internal Action<TimeSpan> Sleep { get; init; } = Thread.Sleep;

    public JsonFileMaintenanceAnnouncementStore(string filePath) => _filePath = filePath;

    public MaintenanceAnnouncementRecord Load()
    {
        try
        {
            // A null result or JSON that is not an object yields the empty record instead of an
            // error.
            if (DataFile.ReadWithRetry(_filePath, Sleep) is not { } text
                || System.Text.Json.Nodes.JsonNode.Parse(text) is not System.Text.Json.Nodes.JsonObject root)
            {
                return MaintenanceAnnouncementRecord.Empty;
            }

            // Entries that are not strings are skipped silently, and duplicates collapse once they
            // are in the set.
            var shown = (root["shown"] as System.Text.Json.Nodes.JsonArray ?? [])
                .OfType<System.Text.Json.Nodes.JsonValue>()
                .Select(v => v.TryGetValue<string>(out var s) ? s : null)
                .OfType<string>();
            // Only values readable as long are kept, so fractional or string entries are dropped.
            var reminders = (root["reminders"] as System.Text.Json.Nodes.JsonArray ?? [])
                .OfType<System.Text.Json.Nodes.JsonValue>()
                .Select(v => v.TryGetValue<long>(out var t) ? (long?)t : null)
                .OfType<long>();

            return new()
            {
                Shown = new HashSet<string>(shown, StringComparer.Ordinal),
                Reminders = new HashSet<long>(reminders),
            };
        }

        // The leaflet returns next start if these go - a notice owed, not a
        // reason to start announcements-less after one truncated write.
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException
            || DataFile.IsReadFailure(exception))
        {
            return MaintenanceAnnouncementRecord.Empty;
        }
    }

    /// <summary>
    /// Writes both sets in sorted order, so the same record always gives the same file text.
    /// </summary>
    public void Save(MaintenanceAnnouncementRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        var root = new System.Text.Json.Nodes.JsonObject
        {
            ["shown"] = new System.Text.Json.Nodes.JsonArray(record.Shown.Order(StringComparer.Ordinal).Select(s => (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(s)).ToArray()),
            ["reminders"] = new System.Text.Json.Nodes.JsonArray(record.Reminders.Order().Select(t => (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(t)).ToArray()),
        };
        try
        {
            // Exceptions that DataFile.IsReadFailure does not match propagate to the caller;
            // matched ones are swallowed below.
            DataFile.WriteAtomically(_filePath, root.ToJsonString());
        }

        // A locked or transiently absent data file must not surface as a failed
        // acknowledgement.
        catch (Exception exception) when (DataFile.IsReadFailure(exception))
        {
        }
    }
}
