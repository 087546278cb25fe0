using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ValneLio.Core.Analysis;

namespace ValneLio.Core.Notices;

/// <summary>
/// Decides what the bell says, and for how long a thing the customer has seen
/// stays seen. Everything in here is a function of its inputs.
/// </summary>
public static class NoticeLogic
{
    /// <summary>
    /// Reconcile and Visible treat any ledger key with this prefix as a phone event, which is never
    /// reported as a candidate.
    /// </summary>
    public const string PhoneEventPrefix = "phone-";

    public const string SignedOutTitle = "You’re signed out";
    public const string SignedOutBody = "Sign in to use captures and Live.";
    public const string NoSubscriptionTitle = "Your subscription isn’t active";
    public const string NoSubscriptionBody = "Subscribe from your account dashboard to keep using captures and Live.";
    public const string MicrophoneTitle = "Microphone access is off";
    public const string MicrophoneBody = "Live can’t hear your calls until you allow it.";
    public const string UpdateBody = "Your settings and sign-in are kept.";
    public const string PausedTitle = "ValneLio is paused";
    public const string PausedBody = "Captures won’t run until you resume.";
    public const string MaintenanceTitle = "Down for maintenance";
    public const string MaintenanceFallback = "ValneLio will come back by itself. Nothing to do on your side.";
    public const string MaintenanceByline = "From the ValneLio team";
    public const string MaintenanceScheduledTitle = "Maintenance scheduled";
    public const string OfflineTitle = "Can’t reach ValneLio";
    public const string OfflineBody = "Checking again every minute. Captures wait until it’s back.";
    public const string PhoneTitle = "Your phone disconnected";
    public const string PhoneBody = "Answers show on this computer until you pair it again.";
    public const string Footer = "Notices for your information clear by themselves after 7 days.";
    public const string EmptyTitle = "You’re all set";
    public const string EmptyBody = "New notifications show here.";
    public const string PanelTitle = "Notifications";
    public const string ClearTitle = "Clear";

    public static readonly TimeSpan InformationLifetime = TimeSpan.FromDays(7);
    /// <summary>
    /// Longer than InformationLifetime, so a phone event is hidden after 7 days but kept in the
    /// ledger until 30.
    /// </summary>
    public static readonly TimeSpan PruneAfter = TimeSpan.FromDays(30);

    public static string UpdateTitle(string version) => "ValneLio " + version + " is ready";

    public static string ActionTitle(NoticeId id) => id switch
    {
        NoticeId.SignedOut => "Sign in",
        NoticeId.NoSubscription => "Go to the dashboard",
        NoticeId.Microphone => "Allow microphone",
        NoticeId.Update => "Install update",
        NoticeId.Paused => "Resume",
        _ => null,
    };

    // Plan usage. The window, a day or a month, matters to what the words say.
    // The period of reset is part of the key so the same notice does not stay
    // cleared into the next period, which would make it look like it had gone.

    public static string UsageTitle(int percent, UsageWindow window) =>
        window == UsageWindow.Day
            ? $"{percent}% of today’s allowance used"
            : $"{percent}% of this month used";

    public static string LimitTitle(UsageWindow window) =>
        window == UsageWindow.Day ? "Daily limit reached" : "Monthly limit reached";

    public static string UsageBody(string resets, bool limitReached) =>
        !string.IsNullOrEmpty(resets)
            ? resets + "."
            : limitReached
                ? "Captures and Live wait until your usage resets."
                : "Your usage resets at the start of the next period.";

    // The bell names notices by the enum name with its first letter in lower
    // case.

    public static string RawValue(NoticeId id)
    {
        var name = id.ToString();
        // An enum name is never empty, so indexing the first character holds; LimitReached becomes
        // "limitReached".
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    public static string AutomationId(NoticeId id) => "notice_" + RawValue(id);

    // Candidates

    public static IReadOnlyList<NoticeCandidate> Candidates(
        NoticeInputs inputs, DateTimeOffset now, Func<DateTimeOffset, string> scheduledBody = null)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var list = new List<NoticeCandidate>();

        // What is a problem, first, then the windows, then a plan running low,
        // then what the world is doing up ahead. Information is last on purpose,
        // so it never reads as urgent.
        if (inputs.DefinitelySignedOut)
            Add(NoticeId.SignedOut, NoticeStyle.Blocking, SignedOutTitle, SignedOutBody);

        // Only when signed in, so a signed-out customer is not also told the subscription is
        // inactive.
        if (inputs.SignedIn && inputs.LacksSubscription)
            Add(NoticeId.NoSubscription, NoticeStyle.Blocking, NoSubscriptionTitle, NoSubscriptionBody);

        // A null microphone state adds nothing; an undetermined one only counts once Live is set
        // up.
        if (inputs.Microphone is { } mic
            && (mic == NoticeMicrophone.Denied
                || (mic == NoticeMicrophone.NotDetermined && inputs.LiveSetUp)))
            Add(NoticeId.Microphone, NoticeStyle.Warning, MicrophoneTitle, MicrophoneBody);

        // An empty or null version adds nothing. Keying by version means clearing one update does
        // not clear the next.
        if (inputs.UpdateVersion is { Length: > 0 } version)
            Add(NoticeId.Update, NoticeStyle.Update, UpdateTitle(version), UpdateBody, key: "update-" + version);

        if (inputs.Paused) Add(NoticeId.Paused, NoticeStyle.Warning, PausedTitle, PausedBody);

        if (inputs.SignedIn)
        {
            // The window's period is part of the key, so a notice cleared this
            // month is not already cleared next month, where it is true again.
            var window = inputs.UsageWindow == UsageWindow.Day ? "day" : "month";
            var period = window + "-" + inputs.UsagePeriod;
            // The limit notice wins over the warning. The meter is a fraction: 87 percent gives
            // 0.87, and 130 is clamped to 1.
            if (inputs.UsageLimitReached)
                Add(NoticeId.LimitReached, NoticeStyle.Blocking, LimitTitle(inputs.UsageWindow),
                    UsageBody(inputs.UsageResets, true), key: "limit-" + period,
                    forget: false, meter: 1);
            else if (inputs.UsageWarning
                && inputs.UsagePercent is { } percent)
                Add(NoticeId.UsageHigh, NoticeStyle.Warning, UsageTitle(percent, inputs.UsageWindow),
                    UsageBody(inputs.UsageResets, false), key: "usage-" + period,
                    forget: false, meter: Math.Clamp(percent, 0, 100) / 100d);
        }

        // Maintenance replaces the offline notice, since the service being away is already
        // explained.
        if (inputs.Maintenance)
        {
            // The provider's own reason, when it gave one, rather than a
            // generic line that hides why the service is away.
            var reason = inputs.MaintenanceMessage?.Trim();
            // A message that is only whitespace trims to empty and gets the fallback.
            Add(NoticeId.Maintenance, NoticeStyle.Maintenance, MaintenanceTitle,
                string.IsNullOrEmpty(reason) ? MaintenanceFallback : reason,
                byline: MaintenanceByline);
        }
        else if (inputs.ServiceUnreachable)
        {
            Add(NoticeId.Offline, NoticeStyle.Warning, OfflineTitle, OfflineBody);
        }

        // Down for maintenance and announced for maintenance are the one pair
        // that may not show together: an in progress outage contradicts a
        // warning about work that is still ahead.
        if (!inputs.Maintenance && inputs.ScheduledMaintenanceAt is { } maintenanceAt && maintenanceAt > now
            && scheduledBody is not null)
            Add(NoticeId.MaintenanceScheduled, NoticeStyle.Maintenance, MaintenanceScheduledTitle,
                scheduledBody(maintenanceAt), byline: MaintenanceByline,
                key: "maintenance-scheduled-" + maintenanceAt.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));

        return list;

        void Add(NoticeId id, NoticeStyle style, string title, string body,
            string key = null, bool forget = true, double? meter = null, string byline = null)
        {
            // Without an explicit key the notice is keyed by its raw enum name. The date is a
            // placeholder that Visible replaces with the ledger's first sighting.
            var notice = new Notice(key ?? RawValue(id), id, style, title, body,
                ActionTitle(id), now, meter, byline);
            list.Add(new NoticeCandidate(notice.Id, forget, notice));
        }
    }

    // The ledger

    /// <summary>
    /// Brings the ledger up to date with what is happening right now.
    /// Recording a sighting never moves an existing date, or the bell would
    /// forget itself every time it is asked a question.
    /// </summary>
    public static NoticeLedger Reconcile(NoticeLedger ledger,
        IReadOnlyList<NoticeCandidate> candidates, DateTimeOffset now)
    {
        // Works on a copy, so the ledger passed in is left unchanged.
        var entries = new Dictionary<string, NoticeLedger.Entry>(ledger.Entries, StringComparer.Ordinal);
        var shown = new HashSet<string>(candidates.Select(c => c.Key), StringComparer.Ordinal);

        // Existing entries keep their FirstSeen and Cleared; only new keys are dated now.
        foreach (var key in shown)
            if (!entries.ContainsKey(key)) entries[key] = new NoticeLedger.Entry(now);

        // Walks the old ledger, not the copy, so entries just added are never pruned in the same
        // pass.
        foreach (var (key, entry) in ledger.Entries)
        {
            // A notice still reported is kept however old it is.
            if (shown.Contains(key)) continue;

            // A notice that stops being reported is forgotten, except usage
            // notices, which stay until they age out.
            var aged = now - entry.FirstSeen > PruneAfter;
            // PruneAfter is strict, so an entry exactly 30 days old survives one more pass.
            if (key.StartsWith(PhoneEventPrefix, StringComparison.Ordinal))
            {
                // A phone event is never a candidate, so it stays until it
                // ages out.
                if (aged) entries.Remove(key);
            }
            else if (ForgetsWhenGone(key) || aged)
            {
                // The prefix decides rather than the candidate's flag, because a notice that is
                // gone has no candidate left to ask.
                entries.Remove(key);
            }
        }

        return ledger.With(entries);
    }

    /// <summary>
    /// Usage notices are the exception. Clearing one at 95 percent must not
    /// make it come back the moment it drops under a threshold. They stay
    /// cleared until their period ends.
    /// </summary>
    public static bool ForgetsWhenGone(string key) =>
        !key.StartsWith("limit-", StringComparison.Ordinal)
        && !key.StartsWith("usage-", StringComparison.Ordinal);

    /// <summary>
    /// The recording phone dropped. This is recorded right away rather than
    /// waiting for the next reconciliation, as information that clears on
    /// its own.
    /// </summary>
    public static NoticeLedger RecordingPhoneDisconnected(NoticeLedger ledger, DateTimeOffset now)
    {
        var entries = new Dictionary<string, NoticeLedger.Entry>(ledger.Entries, StringComparer.Ordinal);

        // Keyed by the second, so two disconnects in the same second share one entry and the later
        // one resets its date and Cleared.
        var key = PhoneEventPrefix + now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        entries[key] = new NoticeLedger.Entry(now);

        return ledger.With(entries);
    }

    /// <summary>
    /// Clears every shown notice that needs nothing from the customer.
    /// Notices that need an answer are never touched.
    /// </summary>
    public static NoticeLedger ClearingInformation(NoticeLedger ledger,
        IEnumerable<Notice> shown, DateTimeOffset now)
    {
        var entries = new Dictionary<string, NoticeLedger.Entry>(ledger.Entries, StringComparer.Ordinal);
        foreach (var notice in shown)
        {
            // Notices that need the customer stay uncleared.
            if (notice.NeedsYou) continue;
            // A shown notice missing from the ledger gets an entry dated now, so the clear is
            // remembered.
            var entry = entries.TryGetValue(notice.Id, out var stored) ? stored : new NoticeLedger.Entry(now);
            entries[notice.Id] = entry with { Cleared = true };
        }
        return ledger.With(entries);
    }

    /// <summary>What should be on screen now, in the order it should be seen.
    /// Information that was cleared, or has been up for its whole lifetime,
    /// is left out.</summary>
    public static IReadOnlyList<Notice> Visible(NoticeLedger ledger,
        IReadOnlyList<NoticeCandidate> candidates, DateTimeOffset now)
    {
        var visible = new List<Notice>();
        foreach (var candidate in candidates)
        {
            var known = ledger.Entries.TryGetValue(candidate.Key, out var entry);
            // The shown date is the first sighting, not the current pass, so a notice does not
            // look new each time.
            var notice = candidate.Notice with { Date = known ? entry.FirstSeen : now };

            // Notices needing the customer always show, even if cleared or older than 7 days. One
            // not yet in the ledger shows too.
            if ((notice.NeedsYou || !known) || (!entry.Cleared && !IsExpired(entry, now)))
                visible.Add(notice);
        }

        // Phone events are not reported as candidates; the ledger holds them.
        foreach (var (key, entry) in ledger.Entries)
        {
            if (!key.StartsWith(PhoneEventPrefix, StringComparison.Ordinal)) continue;
            // Cleared or 7-day-old phone events are hidden but stay in the ledger until Reconcile
            // prunes them.
            if (entry.Cleared || IsExpired(entry, now)) continue;

            visible.Add(new Notice(key, NoticeId.PhoneDisconnected, NoticeStyle.Information,
                PhoneTitle, PhoneBody, ActionTitle: null, entry.FirstSeen, Meter: null, Byline: null));
        }

        // What needs you first, then the loudest tone, then the newest, with
        // the id breaking ties so the order is the same on every pass.
        visible.Sort((l, r) =>
        {
            // The arguments are swapped in the tone and date comparisons, so the larger NoticeTone
            // and the later date sort first.
            if (l.NeedsYou != r.NeedsYou) return l.NeedsYou ? -1 : 1;
            var tone = Tone(r.Style).CompareTo(Tone(l.Style));
            if (tone != 0) return tone;
            var date = r.Date.CompareTo(l.Date);
            return date != 0 ? date : string.CompareOrdinal(l.Id, r.Id);
        });
        return visible;
    }

    /// <summary>
    /// Inclusive, so a notice exactly 7 days old counts as expired, unlike the strict 30-day prune.
    /// </summary>
    public static bool IsExpired(NoticeLedger.Entry entry, DateTimeOffset now) =>
        now - entry.FirstSeen >= InformationLifetime;

    // Presentation

    public static NoticeTone Tone(NoticeStyle style) => style switch
    {
        NoticeStyle.Blocking => NoticeTone.Blocking,
        // Maintenance is the one information notice that colors the bell, on
        // purpose: ValneLio is about to be away and that should be visible
        // before anything is attempted, not discovered afterwards.
        NoticeStyle.Warning or NoticeStyle.Maintenance => NoticeTone.Warning,
        NoticeStyle.Update => NoticeTone.Update,
        _ => NoticeTone.Information,
    };

    /// <summary>The bell's colour, or null when it should stay plain.</summary>
    public static NoticeTone? Tone(IReadOnlyCollection<Notice> notices) =>
        notices.Count == 0 ? null : notices.Max(n => Tone(n.Style));

    /// <summary>"9+" rather than a number that runs off the bell.</summary>
    public static string CountText(int count) => count > 9 ? "9+" : count.ToString(CultureInfo.InvariantCulture);

    // Spoken, because the number alone says nothing about which of them needs
    // someone to act.
    public static string BellValue(IReadOnlyCollection<Notice> notices)
    {
        // Three notices with one needing the customer read "3, 1 need you"; with none needing
        // them, just "3".
        if (notices.Count == 0) return "None";
        var needingYou = notices.Count(n => n.NeedsYou);
        return needingYou > 0
            ? $"{notices.Count}, {needingYou} need you"
            : notices.Count.ToString(CultureInfo.InvariantCulture);
    }

    public static string BellHelp(IReadOnlyCollection<Notice> notices) =>
        notices.Count == 0 ? PanelTitle : "Notifications: " + BellValue(notices);

    /// <summary>
    /// Zero or negative counts both read "Nothing to clear".
    /// </summary>
    public static string ClearHelp(int informationCount) =>
        informationCount <= 0
            ? "Nothing to clear"
            : $"Clear {informationCount} for your information";

    // Relative time, and its own format rather than one from a framework, so
    // the exact behaviour is pinnable and identical on every platform.

    public static string AgeText(DateTimeOffset since, DateTimeOffset now)
    {
        // A date in the future clamps to zero and reads "Just now".
        var elapsed = Math.Max(0, (now - since).TotalSeconds);
        if (elapsed < 60) return "Just now";
        // Truncates: 3599 seconds reads "59 min ago", and 7200 reads "2 h ago".
        if (elapsed < 3600) return $"{(int)(elapsed / 60)} min ago";
        if (elapsed < 86_400) return $"{(int)(elapsed / 3600)} h ago";
        var days = (int)(elapsed / 86_400);
        // 86400 to 172799 seconds reads "Yesterday"; 172800 reads "2 days ago".
        return days == 1 ? "Yesterday" : $"{days} days ago";
    }
}
