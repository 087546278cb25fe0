using ValneLio.Core.Analysis;

namespace ValneLio.Core.CompanionService;

/// What the phone is told when a forwarded trigger fails after its text was already read off the glasses.
/// The one failure worth its own sentence gets it; everything else gets the generic apology.
public static class CompanionFailureCopy
{
    public const string CancelledCode = "cancelled";
    public const string GenericCode = "analysis_failed";
    public const string CancelledMessage = "The capture was stopped on your computer.";
    public const string GenericMessage = "ValneLio couldn't finish that capture. Try again on your computer.";

    public static (string Code, string Message) Cancelled() => (CancelledCode, CancelledMessage);

    /// Map a failure to a code and message for the phone. The message is the given title, trimmed, except for server failures and
    /// pauses; a pause gets its own sentence, and an empty message falls back to the generic apology.
    public static (string Code, string Message) For(ValneLioError error, string? title)
    {
        // A Service error passes its own code through, which is still sanitized below; a null
        // error falls to the generic code.
        var code = error switch
        {
            ValneLioError.Service service => service.Code,
            ValneLioError.AnalysisPaused => "analysis_paused",
            ValneLioError.ServiceUnavailable => "service_unavailable",
            ValneLioError.InvalidResponse => "invalid_response",
            ValneLioError.AuthenticationRequired => "authentication_required",
            ValneLioError.DeviceEvicted => "device_evicted",
            ValneLioError.DisplayUnavailable => "display_unavailable",
            ValneLioError.CaptureFailed => "capture_failed",
            ValneLioError.TextRecognitionUnavailable => "text_recognition_unavailable",
            ValneLioError.RequestTooLarge => "request_too_large",
            _ => GenericCode,
        };

        // The title is ignored for a null error, Server and AnalysisPaused. A title that is only
        // whitespace trims to empty and falls back to the generic message.
        var message = error is null or ValneLioError.Server or ValneLioError.AnalysisPaused ? null : title?.Trim();
        if (error is ValneLioError.AnalysisPaused)
        {
            message = "ValneLio is paused for maintenance. Try again later.";
        }
        if (string.IsNullOrEmpty(message))
        {
            message = GenericMessage;
        }

        // Cut by UTF-16 length: a 350-character message keeps its first 300 characters.
        return (SanitizedCode(code), message.Length > MaxMessageLength ? message[..MaxMessageLength] : message);
    }

    public static string SanitizedCode(string raw)
    {
        var normalized = raw.ToLowerInvariant();
        // Accepts 1 to 64 characters of a-z, 0-9 and underscore after lowercasing. For example,
        // "Rate-Limit" becomes "rate-limit", fails on the hyphen and is sent as "analysis_failed".
        return normalized.Length is > 0 and <= 64
            && normalized.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_')
                ? normalized
                : GenericCode;
    }

    /// The longest message sent to the phone.
    public const int MaxMessageLength = 300;
}
