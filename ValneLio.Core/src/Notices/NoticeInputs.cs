using ValneLio.Core.Analysis;

namespace ValneLio.Core.Notices;

/// <summary>
/// Everything recipes need, gathered up front. <see cref="NoticeInputs"/> is a
/// <c>record</c> of plain values and holds no service, so it has value semantics for free.
/// </summary>
public sealed record NoticeInputs
{
    /// <summary>The sign-in session is <i>definitely</i> gone. Not merely "no access
    /// token".</summary>
    public bool DefinitelySignedOut { get; init; }

    /// <summary>
    /// Not the inverse of DefinitelySignedOut: both can be false when the session is neither
    /// confirmed nor definitely gone.
    /// </summary>
    public bool SignedIn            { get; init; }
    public bool LacksSubscription   { get; init; }

    /// <summary>Set only when the app believes the microphone has gone away. <c>null</c> means
    /// no microphone problem is reported.</summary>
    public NoticeMicrophone? Microphone { get; init; }

    /// <summary>The session needs the microphone - capture running or a live session
    /// open.</summary>
    public bool LiveSetUp           { get; init; }

    /// <summary>The version a client update is available for.</summary>
    public string? UpdateVersion     { get; init; }

    public bool Paused              { get; init; }

    /// <summary>The account is past its allowance.</summary>
    public bool UsageLimitReached   { get; init; }

    /// <summary>
    /// null means no percentage is known; the warning and limit flags are set separately and do not
    /// follow from it.
    /// </summary>
    public int? UsagePercent         { get; init; }

    /// <summary>
    /// True when the account is close to its allowance inside the current window.
    /// </summary>
    public bool UsageWarning        { get; init; }

    /// <summary>
    /// An inputs record that never sets the window counts as monthly.
    /// </summary>
    public UsageWindow UsageWindow   { get; init; } = UsageWindow.Month;
    public string? UsageResets       { get; init; }

    /// <summary>
    /// Which window <see cref="UsageResets"/> is counting to: "11 days left this month", or -
    /// for a shorter window - "2h 14m left today".
    /// </summary>
    public string? UsagePeriod       { get; init; }
    public bool Maintenance         { get; init; }
    /// <summary>
    /// May be null while Maintenance is true.
    /// </summary>
    public string? MaintenanceMessage { get; init; }
    public bool ServiceUnreachable  { get; init; }
    public DateTimeOffset? ScheduledMaintenanceAt { get; init; }
}
