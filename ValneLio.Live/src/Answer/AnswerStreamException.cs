/*
 * Describes a failed answer stream by its error kind, optional HTTP status, Retry-After and a
 * checked service code. From these it derives whether a retry is worthwhile, a failure category
 * and a short lowercase code. A failure passed to the constructor overrides the derived category.
 */
namespace ValneLio.Live.Answer;

public sealed class AnswerStreamException : Exception
{
    private readonly AnswerFailure? _failure;

    public AnswerStreamException(StreamErrorKind kind, int? status = null,
                                 double? retryAfterSeconds = null,
                                 AnswerFailure? failure = null,
                                 string? code = null) : base("The answer stream failed.")
    {
        Kind = kind; Status = status; RetryAfterSeconds = retryAfterSeconds;
        _failure = failure;
        // A code that fails IsCode, such as one with uppercase letters or hyphens, is stored as
        // null rather than rejected.
        ServiceCode = code is not null && IsCode(code) ? code : null;
    }

    public string? ServiceCode { get; }

    /// <summary>A service code is 1–48 characters of [a-z0-9_].</summary>
    internal static bool IsCode(string s)
        => s.Length is >= 1 and <= 48 && s.All(static c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_');

    public StreamErrorKind Kind { get; }
    public int? Status { get; }
    /// <summary>The server's Retry-After in seconds, if one was given. Null otherwise.</summary>
    public double? RetryAfterSeconds { get; }
    /// <summary>
    /// Http counts as transient only for status 5xx or 429, so 503 gives true and 404 gives false.
    /// </summary>
    public bool IsTransient => Kind switch
    {
        StreamErrorKind.Http => Status is >= 500 or 429,
        StreamErrorKind.Transport or StreamErrorKind.Stalled or StreamErrorKind.Throttled => true,
        _ => false,
    };
    public bool IsThrottled => Kind == StreamErrorKind.Throttled;

    /// <summary>
    /// Arms are tried in order, so a Timeout with status 429 still maps to Timeout.
    /// </summary>
    public AnswerFailure Failure => _failure ?? Kind switch
    {
        StreamErrorKind.Timeout => AnswerFailure.Timeout,
        StreamErrorKind.Unavailable => AnswerFailure.Unavailable,
        StreamErrorKind.Transport or StreamErrorKind.Stalled => AnswerFailure.Connection,
        _ when Status == 429 => AnswerFailure.RateLimited,
        _ when Status == 401 => AnswerFailure.AuthenticationRequired,
        _ when Kind == StreamErrorKind.Throttled => AnswerFailure.Unavailable,
        _ when Status >= 500 => AnswerFailure.Unavailable,
        _ => AnswerFailure.InvalidResponse,
    };

    /// <summary>
    /// Http with status 503 gives "http_503". Other kinds, or no status, give the lowercased kind
    /// name, such as "stalled".
    /// </summary>
    public string Code => Kind switch
    {
        StreamErrorKind.Http or StreamErrorKind.Transport when Status is int s => $"{Kind.ToString().ToLowerInvariant()}_{s}",
        _ => Kind.ToString().ToLowerInvariant(),
    };

    // Exposes only the error code, never the message.
    public override string ToString() => $"AnswerStreamException {{ Code = {Code} }}";
}
