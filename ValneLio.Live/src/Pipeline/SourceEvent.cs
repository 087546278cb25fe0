namespace ValneLio.Live.Pipeline;

/// <summary>
/// Lifecycle notification emitted by a source alongside its spans — start, a format change,
/// a discontinuity, a normal end, or a typed failure. Sources report these in real media time
/// and never throw on input-quality problems; the engine turns them into
/// <c>source_started</c> / <c>source_format</c> / <c>source_discontinuity</c> / <c>source_ended</c>
/// / <c>error</c> trace events.
/// </summary>
public abstract record SourceEvent
{
    /// <summary>
    /// A private constructor means only the nested records can derive, so the set of event kinds is
    /// closed.
    /// </summary>
    private SourceEvent() { }

    /// <summary>The matching trace event name.</summary>
    public string Name => this switch
    {
        Started                => "started",
        FormatChanged          => "format_changed",
        Discontinuity          => "discontinuity",
        Ended                  => "ended",
        PermissionDenied       => "permission_denied",
        _                      => "error",
    };

    public sealed record Started() : SourceEvent;
    public sealed record FormatChanged() : SourceEvent;
    public sealed record Discontinuity() : SourceEvent;
    public sealed record Ended(string Reason) : SourceEvent;
    public sealed record PermissionDenied() : SourceEvent;
    /// <summary>
    /// Error is the only kind that reaches the default arm of Name, so it maps to "error"; any new
    /// kind needs its own arm.
    /// </summary>
    public sealed record Error(string Code) : SourceEvent;
}
