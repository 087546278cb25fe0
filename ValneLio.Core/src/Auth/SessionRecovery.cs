/*
 * Closed set of session recovery results: signed in, signed out with an optional reason, or
 * unavailable.
 */
namespace ValneLio.Core.Auth;

public abstract record SessionRecovery
{
    private SessionRecovery() { }

    public sealed record SignedIn : SessionRecovery;
    public sealed record SignedOut(SignOutReason? Reason) : SessionRecovery;
    public sealed record Unavailable : SessionRecovery;
}
