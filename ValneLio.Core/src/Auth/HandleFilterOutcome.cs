/*
 * Closed set of outcomes: a new filter payload, unchanged, or unavailable.
 */
namespace ValneLio.Core.Auth;

public abstract record HandleFilterOutcome
{
    /// <summary>
    /// The private constructor limits subclasses to these nested records.
    /// </summary>
    private HandleFilterOutcome() { }

    public sealed record Payload(HandleFilterPayload Filter) : HandleFilterOutcome;
    public sealed record Unchanged : HandleFilterOutcome;
    public sealed record Unavailable : HandleFilterOutcome;
}
