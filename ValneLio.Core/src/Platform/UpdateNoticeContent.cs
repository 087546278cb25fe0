namespace ValneLio.Core.Platform;

/// <summary>Non-modal updater copy, with reminder and failure variants.</summary>
public sealed record UpdateNoticeContent
{
    /// <summary>
    /// This is the Available message, and it is also reused by HeroFootnote and CardDetail.
    /// </summary>
    public const string KeptMessage = "Your settings and sign-in are kept.";

    public const string CheckFailedMessage = "Check your internet connection and try again.";

    /// <summary>Full label of the automatic checks control in every variant.</summary>
    public const string AutomaticChecksLabel = "Check for updates automatically";

    /// <summary>
    /// Condensed form of <see cref="AutomaticChecksLabel"/>.
    /// </summary>
    public const string AutomaticChecksShortLabel = "Check automatically";

    public const string LaterAccessibleName = "Remind me later";

    /// <summary>
    /// The constructor is private, so instances come only from From. That keeps kind, titles and
    /// versions consistent with each other.
    /// </summary>
    private UpdateNoticeContent(
        UpdateNoticeKind kind,
        string title,
        string? newVersion,
        string runningVersion,
        string message,
        string primaryTitle,
        string secondaryTitle,
        string accessibilityLabel)
    {
        Kind = kind;
        Title = title;
        NewVersion = newVersion;
        RunningVersion = runningVersion;
        Message = message;
        PrimaryTitle = primaryTitle;
        SecondaryTitle = secondaryTitle;
        AccessibilityLabel = accessibilityLabel;
    }

    public UpdateNoticeKind Kind { get; }

    public string Title { get; }

    public string? NewVersion { get; }

    public string RunningVersion { get; }

    public string Message { get; }

    public string PrimaryTitle { get; }

    public string SecondaryTitle { get; }

    public string AccessibilityLabel { get; }

    /// <summary>
    /// Only the Failed kind counts as a failure.
    /// </summary>
    public bool IsFailure => Kind == UpdateNoticeKind.Failed;

    /// <summary>
    /// Null for non-notice states; <paramref name="runningVersion"/> is the
    /// version reported by the running application.
    /// </summary>
    public static UpdateNoticeContent? From(
        UpdateState state,
        string? availableVersion,
        string runningVersion)
    {
        // Every notice, including the failure notice, carries the running version. VersionLine,
        // HeroVersionLine and CardDetail embed it.
        ArgumentNullException.ThrowIfNull(runningVersion);

        // A blank or whitespace-only version counts as absent. The notice then names the product
        // without a version, and the version lines become null.
        string? newVersion = string.IsNullOrWhiteSpace(availableVersion)
            ? null
            : availableVersion.Trim();
        // Example: " 2.1 " becomes "ValneLio 2.1"; with no version it is just "ValneLio".
        string version = newVersion is null ? "ValneLio" : $"ValneLio {newVersion}";
        // Only Available, ReadyToInstall and Failed produce a notice, and any other state yields
        // null. Failed always drops the new version, so VersionLine, HeroVersionLine and HeroTitle
        // are null for it, and CardTitle is null too.
        return state switch
        {
            UpdateState.Available => new UpdateNoticeContent(
                UpdateNoticeKind.Available,
                "Update available",
                newVersion,
                runningVersion,
                KeptMessage,
                "Install update",
                "Later",
                $"Update available, {version}"),
            UpdateState.ReadyToInstall => new UpdateNoticeContent(
                UpdateNoticeKind.ReadyToInstall,
                "Ready to restart",
                newVersion,
                runningVersion,
                $"{version} is downloaded and checked.",
                "Restart to update",
                "Later",
                $"Ready to restart, {version}"),
            UpdateState.Failed => new UpdateNoticeContent(
                UpdateNoticeKind.Failed,
                "Couldn’t check for updates",
                null,
                runningVersion,
                CheckFailedMessage,
                "Try again",
                "Dismiss",
                "Couldn’t check for updates"),
            _ => null,
        };
    }

    /// <summary>
    /// Names the incoming and the running version. Null when there is no
    /// incoming version, as for the failure notice.
    /// </summary>
    public string? VersionLine => NewVersion is { } incoming
        ? $"ValneLio {incoming} · you have {RunningVersion}"
        : null;

    /// <summary>
    /// The hero card's headline. Null for the failure notice.
    /// </summary>
    public string? HeroTitle => Kind switch
    {
        UpdateNoticeKind.Available => "A new ValneLio is here",
        UpdateNoticeKind.ReadyToInstall => "Your new ValneLio is ready",
        _ => null,
    };

    /// <summary>Hero bylines carry the versions without the brand.</summary>
    public string? HeroVersionLine => NewVersion is { } incoming
        ? $"{incoming} · you have {RunningVersion}"
        : null;

    /// <summary>
    /// The expanded card's single headline — the hero's headline with the
    /// incoming version. Null exactly when <see cref="HeroTitle"/> is.
    /// </summary>
    public string? CardTitle => HeroTitle is { } hero
        ? NewVersion is { } incoming ? $"{hero}: {incoming}" : hero
        : null;

    /// <summary>
    /// The hero's footnote: the ready-to-install message for that notice,
    /// <see cref="KeptMessage"/> otherwise.
    /// </summary>
    public string HeroFootnote => Kind == UpdateNoticeKind.ReadyToInstall
        ? Message
        : KeptMessage;

    /// <summary>
    /// The expanded card's second line — "You have X · timestamp · Your
    /// settings and sign-in are kept." — where the timestamp is
    /// <paramref name="lastChecked"/>, wording the caller owns.
    /// </summary>
    public string CardDetail(string lastChecked)
        => $"You have {RunningVersion} · {lastChecked} · {KeptMessage}";
}
