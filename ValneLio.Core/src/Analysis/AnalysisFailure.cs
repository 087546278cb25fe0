using ValneLio.Core.Platform;

namespace ValneLio.Core.Analysis;

/// <summary>
/// One failure, ready to show the user — resolved once instead of switched on again in every surface. All user-facing copy lives here, spelled
/// like the companion ("question", "timed out"), never "MCQ" or "timeout". Presentation state, not persistence — never stored. A server's own
/// message is run through Sanitize before it is shown.
/// </summary>
public sealed record AnalysisFailure(string Title, string Hint, AnalysisFailureAction? Action, string? Code, string? RequestId) {
    /// <summary>The service codes that have their own copy; 402 subscription_required is deliberately covered rather than falling through to sign-in.</summary>
    public static IReadOnlyList<string> KnownServiceCodes { get; } = [
        "leetcode_problem_not_found",
        "mcq_questions_not_found",
        "upstream_error",
        "internal_error",
        "rate_limited",
        "daily_limit_reached",
        "daily_capacity_reached",
        "authentication_required",
        "device_required",
        "device_evicted",
        "insufficient_scope",
        "account_disabled",
        "subscription_required",
        "billing_unavailable",
        "not_configured",
        "authentication_unavailable",
        "usage_unavailable",
        "leetcode_unavailable",
        "analysis_paused",
        "invalid_request",
        "request_too_large",
    ];

    /// <summary>
    /// Generic copy with Retry. Service reuses it through `with` for codes it doesn't know, so the
    /// code and request id still reach SupportText.
    /// </summary>
    public static AnalysisFailure Fallback { get; } = new(
        Title: "Something went wrong.",
        Hint: "Please try again. If it keeps happening, copy the details and contact support.",
        Action: AnalysisFailureAction.Retry,
        Code: null,
        RequestId: null);

    /// <summary>For the daily-limit code with usage figures whose reset is still ahead, hands over the concrete local reset moment rather than
    /// the relative phrase the service wording gets. Falls through to the service wording otherwise.</summary>
    public static AnalysisFailure Resolve(ValneLioError error, DailyUsage? usage, IClock clock, TimeZoneInfo tz, System.Globalization.CultureInfo culture, bool debugBuild = false) {
        var now = clock.UtcNow;
        // Only a reset strictly after now gets the concrete local moment. A reset at or before
        // now, or no usage figures, falls through to the curated wording.
        if (error is ValneLioError.Service { Code: "daily_limit_reached" } service && usage is { } daily && daily.ResetsAt > now) {
            // The usage window picks the title below, so a monthly window never reads as "today's
            // limit".
            var when = DailyResetPhrase.Phrase(daily.ResetsAt, daily.Window, now, tz, culture);
            return new AnalysisFailure(
                Title: daily.Window == UsageWindow.Day ? "You’ve reached today’s limit." : "You’ve reached this month’s limit.",
                Hint: $"It resets {when}.",
                Action: null,
                Code: service.Code,
                RequestId: service.RequestId);
        }
        // Without figures, daily_limit_reached gets the month wording that points to the Account
        // tab.
        return Resolve(error, clock, tz, culture, debugBuild);
    }

    /// <summary>
    /// Any ValneLioError case without an arm here throws, so each new error case needs its own arm.
    /// </summary>
    public static AnalysisFailure Resolve(ValneLioError error, IClock clock, TimeZoneInfo tz, System.Globalization.CultureInfo culture, bool debugBuild = false) => error switch {
        ValneLioError.Service s => Service(s.Code, s.StatusCode, s.RequestId, clock, tz, culture),
        ValneLioError.ServiceUnavailable =>
            // A stopped local service looks identical to a lost network from here, so the hint names the local dev stack in a debug build — the only
            // place a message like that makes any sense.
            new AnalysisFailure("ValneLio can’t reach its service.", "Check your connection, then try again." + (debugBuild ? " (Local service: run make local-up.)" : ""), AnalysisFailureAction.Retry, null, null),
        ValneLioError.InvalidResponse =>
            new AnalysisFailure("ValneLio couldn’t get an answer right now.", "Please try again in a moment.", AnalysisFailureAction.Retry, null, null),
        ValneLioError.AuthenticationRequired =>
            SignInAgain(null, null),
        ValneLioError.DeviceEvicted =>
            DeviceEvicted(null, null),
        ValneLioError.TextRecognitionUnavailable =>
            new AnalysisFailure("ValneLio couldn’t read the text on your screen.", "Restart ValneLio, then try again.", AnalysisFailureAction.RestartApp, null, null),
        ValneLioError.AnalysisPaused p =>
            Paused(p.Message, p.RequestId),
        ValneLioError.DisplayUnavailable =>
            Plain("The display under the pointer is unavailable."),
        ValneLioError.CaptureFailed =>
            Plain("ValneLio could not capture the selected display."),
        ValneLioError.RequestTooLarge =>
            new AnalysisFailure("This screen has too much to send.", "Zoom in on the part you need, then try again.", AnalysisFailureAction.Retry, "request_too_large", null),
        ValneLioError.Server server => Plain(ValneLioError.Sanitize(server.Message)),
        _ => throw new ArgumentOutOfRangeException(nameof(error)),
    };

    /// <summary>
    /// An empty Hint means DisplayText shows the title alone. There is no action and no code, so
    /// SupportText is just the title.
    /// </summary>
    private static AnalysisFailure Plain(string title) => new(title, "", null, null, null);

    private static AnalysisFailure Service(string code, int status, string? requestId, IClock clock, TimeZoneInfo tz, System.Globalization.CultureInfo culture) {
        var now = clock.UtcNow;
        // Every curated reply carries the service code and request id, so SupportText can list
        // them.
        AnalysisFailure Make(string title, string hint, AnalysisFailureAction? action) => new(title, hint, action, code, requestId);
        // Always the next daily reset from now, with the Day window, whatever the account's usage
        // window is. It is only evaluated for daily_capacity_reached.
        string ResetWhen() => DailyResetPhrase.Phrase(DailyResetPhrase.NextDailyReset(now), UsageWindow.Day, now, tz, culture);
        // Arm order matters: the 504 upstream_error arm must come before the general upstream arm.
        // ParseStreamError sends every stream timeout here as upstream_error with 504.
        return code switch {
            "leetcode_problem_not_found" or "mcq_questions_not_found" => Make("Nothing found on screen.", "Bring a coding problem or a multiple-choice question fully into view, then try again.", AnalysisFailureAction.Retry),
            "upstream_error" when status == 504 => Make("That took longer than expected.", "Please try again in a moment.", AnalysisFailureAction.Retry),
            "upstream_error" or "internal_error" => Make("ValneLio couldn’t get an answer right now.", "Please try again in a moment.", AnalysisFailureAction.Retry),
            "rate_limited" => Make("You’re going a little fast.", "Wait a few seconds, then try again.", null),
            "daily_limit_reached" => Make("You’ve reached this month’s limit.", "Your Account tab shows when it resets.", null),
            "daily_capacity_reached" => Make("ValneLio is at capacity for today.", $"It resets {ResetWhen()}.", null),
            "authentication_required" or "device_required" or "insufficient_scope" => SignInAgain(code, requestId),
            "device_evicted" => DeviceEvicted(code, requestId),
            "account_disabled" => Make("This account is unavailable.", "Contact ValneLio support if you think this is a mistake.", null),
            "subscription_required" => Make("Your ValneLio subscription isn’t active.", "Subscribe on the ValneLio website to keep using analysis.", AnalysisFailureAction.OpenAccount),
            "authentication_unavailable" or "not_configured" or "billing_unavailable" =>
                Make("ValneLio is temporarily unavailable.", "This is on our side. Please try again in a few minutes.", AnalysisFailureAction.Retry),
            "analysis_paused" => Paused(message: null, requestId),
            "usage_unavailable" => Make("ValneLio is temporarily unavailable.", "This is on our side. Please try again in a moment.", AnalysisFailureAction.Retry),
            "leetcode_unavailable" => Make("Coding answers aren’t available right now.", "Please try again later.", AnalysisFailureAction.Retry),
            "invalid_request" => Make("ValneLio couldn’t read this screen.", "Make sure what you want answered is fully visible, then try again.", AnalysisFailureAction.Retry),
            "request_too_large" => Make("This screen has too much to send.", "Zoom in on the part you need, then try again.", AnalysisFailureAction.Retry),
            // Unknown code — fall back to the HTTP status alone rather than guessing further.
            _ => status switch {
                401 => SignInAgain(code, requestId),
                429 => Make("You’re going a little fast.", "Wait a few seconds, then try again.", null),
                _ => Fallback with { Code = code, RequestId = requestId },
            },
        };
    }

    /// <summary>The server's own message when it cleans up to something usable, otherwise a generic "paused" line, so even an unknown or
    /// blank message is never a dead end.</summary>
    private static AnalysisFailure Paused(string? message, string? requestId) {
        // The service-code path passes a null message, so it always gets the curated "paused for
        // maintenance" copy.
        var clean = AnalysisPausedMessage.Clean(message);
        return clean is null
            ? new AnalysisFailure("ValneLio is paused for maintenance.", "Try again later.", null, "analysis_paused", requestId)
            : new AnalysisFailure(clean, "", null, "analysis_paused", requestId);
    }

    /// <summary>
    /// Shared by authentication_required, device_required, insufficient_scope, an unknown code with
    /// 401, and the code-less AuthenticationRequired error.
    /// </summary>
    private static AnalysisFailure SignInAgain(string? code, string? requestId) => new(
        Title: "Please sign in again.",
        Hint: "Your session has ended. Sign in from the Account tab to keep going.",
        Action: AnalysisFailureAction.OpenAccount,
        Code: code,
        RequestId: requestId);

    private static AnalysisFailure DeviceEvicted(string? code, string? requestId) => new(
        Title: "You signed in on another computer.",
        Hint: "Sign in again here to use ValneLio on this computer.",
        Action: AnalysisFailureAction.OpenAccount,
        Code: code,
        RequestId: requestId);

    /// <summary>One visible line — Title, then Hint. An empty Hint is left out.</summary>
    public string DisplayText => Hint.Length == 0 ? Title : $"{Title} {Hint}";

    /// <summary>What to copy when the user asks for details: the visible copy, then the machine code and
    /// request id when there are any.</summary>
    public string SupportText {
        // Code is checked only for null, while RequestId is also skipped when empty. Example:
        // "Please sign in again. …\nError code: device_required · Request: r1".
        get {
            var facts = new List<string>();
            if (Code is not null) facts.Add($"Error code: {Code}");
            if (!string.IsNullOrEmpty(RequestId)) facts.Add($"Request: {RequestId}");
            return facts.Count == 0 ? DisplayText : $"{DisplayText}\n{string.Join(" · ", facts)}";
        }
    }
}
