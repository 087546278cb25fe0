/*
 * Extension methods that turn an InviteIssue into a user-facing onboarding message and a matching
 * log tag.
 */
namespace ValneLio.Core.Auth;

/// <summary>
/// Both switches share one fallback: any issue other than Required, Invalid or TooManyAttempts
/// reads as signup closed.
/// </summary>
public static class InviteIssueText
{
    /// Human-facing text for the onboarding gate.
    public static string Message(this InviteIssue issue) => issue switch
    {
        InviteIssue.Required => "ValneLio is invite-only right now. Enter your invite code.",
        InviteIssue.Invalid => "That invite code isn’t valid. Check it or ask for a new one.",
        InviteIssue.TooManyAttempts => "Too many attempts. Try again in an hour.",
        _ => "ValneLio isn’t accepting new accounts right now.",
    };

    /// Stable log tag for the refusal.
    public static string LogName(this InviteIssue issue) => issue switch
    {
        InviteIssue.Required => "required",
        InviteIssue.Invalid => "invalid",
        InviteIssue.TooManyAttempts => "rate_limited",
        _ => "signup_closed",
    };
}
