using System.Text.RegularExpressions;

namespace ValneLio.Core.Analysis;

/// <summary>
/// Every failure the Coordinator surfaces, as a closed set so each call site must handle each
/// case explicitly.
///
/// This mirrors the mac's one local error enum and its one <c>ServiceError.errorDescription</c>
/// string table — the Coordinator is the single place failures name themselves, and the two ports
/// will be compared against each other.
///
/// The deliberate omissions are the cases a sibling client has from its own local OCR and a URL probe, which
/// ValneLio does not have: <c>NoTextFound</c> / <c>TextRecognitionFailed</c> (its load-bearing
/// recover-vs-hold split) and <c>ServerUnreachable</c>. ValneLio has no local OCR and no
/// <c>/health</c> probe, so porting either case would mean inventing a failure that can never
/// happen here. <see cref="AnalysisPaused"/> is likewise ValneLio-only: it is the free-account
/// backpressure signal, a real outcome rather than a fault.
/// </summary>
public abstract partial record ValneLioError
{
    /// <summary>
    /// Private protected keeps the set closed: only types in this assembly can derive, so the
    /// nested cases below are the full list a switch must cover.
    /// </summary>
    private protected ValneLioError() { }

    /// <summary>
    /// Every error-description consumer (status notification, history entry, last service error)
    /// goes through this single sanitized surface at the Coordinator chokepoint, so nothing like
    /// sk-... from a transport error or HTTP body reaches the user verbatim. Scrubs API-key /
    /// bearer-token shapes and caps a single line.
    /// </summary>
    [GeneratedRegex(@"sk-[A-Za-z0-9_-]+")]
    private static partial Regex SkKey();

    /// <summary>
    /// Group 1 keeps the matched prefix with its own casing and spacing, so "bearer  abc.def"
    /// becomes "bearer  [REDACTED]"; (?i) also catches "BEARER".
    /// </summary>
    [GeneratedRegex(@"(?i)(bearer\s+)[A-Za-z0-9._~-]+")]
    private static partial Regex BearerToken();

    /// <summary>
    /// Scrubs API-key / bearer-token shapes and caps a single status line.
    /// </summary>
    public static string Sanitize(string value)
    {
        // Keys are scrubbed first. "Bearer sk-abc" then reads "Bearer [REDACTED]", and the bearer
        // pass leaves it alone because "[" is outside its token class. Value must not be null,
        // since Regex.Replace throws on null.
        string s = SkKey().Replace(value, "[REDACTED]");
        s = BearerToken().Replace(s, "$1[REDACTED]");
        // The cap applies after redaction, so it measures the text the user sees. Slicing keeps
        // the first 300 UTF-16 chars, which can cut a trailing "[REDACTED]" short.
        return s.Length <= 300 ? s : s[..300];
    }

    /// <summary>A structured failure from the server — <c>{ "error": { "code", "message" } }</c> with a request id.</summary>
    public sealed record Service(string Code, int StatusCode, string? RequestId = null) : ValneLioError;

    /// <summary>The free-account backpressure signal: a capture came while one is already in flight globally.</summary>
    public sealed record AnalysisPaused(string Message, string RequestId) : ValneLioError;

    /// <summary>The call never reached a response — a DNS, TLS, or connect failure, as distinct from the request having been outside server capacity.</summary>
    public sealed record ServiceUnavailable : ValneLioError;

    /// <summary>A response arrived whose body was not the JSON shape this client expects (a proxy page, say).</summary>
    public sealed record InvalidResponse : ValneLioError;

    /// <summary>The server has authentication enabled and this browser holds none — an operator mistake, not a transient fault.</summary>
    public sealed record AuthenticationRequired : ValneLioError;

    /// <summary>This browser was replaced by the shared fallback — <c>device_evicted</c>, distinct from a display-claim takeover.</summary>
    public sealed record DeviceEvicted : ValneLioError;

    /// <summary>Another browser holds the single-device display claim — held, never auto-retried.</summary>
    public sealed record DisplayUnavailable : ValneLioError;

    /// <summary>The screen-capture pipeline failed before anything reached the network.</summary>
    public sealed record CaptureFailed : ValneLioError;

    /// <summary>The Windows OCR engine is unavailable — the Python capture layer would surface <c>tesseract_not_found</c> instead.</summary>
    public sealed record TextRecognitionUnavailable : ValneLioError;

    /// <summary>Client-side transport rejection before any server response: OverflowException past 32 MiB, or a 413 on the main route. Deliberately not <see cref="Server"/>.</summary>
    public sealed record RequestTooLarge : ValneLioError;

    /// <summary>A 400 direct from the transport path — exit code 2, args invalid.</summary>
    public sealed record Server(string Message) : ValneLioError;
}

/// <summary>
/// The one exception type the Coordinator raises, carrying the closed <see cref="ValneLioError"/>
/// a consumer switches on (Rule 5 — never <c>Python</c>).
/// </summary>
public sealed class ValneLioException : Exception
{
    public ValneLioException(ValneLioError error, Exception? inner = null)
        : base(Summarize(error), inner) => Error = error;

    public ValneLioError Error { get; }

    private static string Summarize(ValneLioError error)
        => error switch
        {
            ValneLioError.Service s => $"{nameof(ValneLioError.Service)}: {s.Code} ({s.StatusCode})",
            ValneLioError.AnalysisPaused => $"{nameof(ValneLioError.AnalysisPaused)}: analysis_paused",
            _ => error.GetType().Name,
        };
}
