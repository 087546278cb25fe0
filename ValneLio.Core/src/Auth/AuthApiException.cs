/*
 * Defines the auth layer's exception types and the user-facing text for account failures.
 * AuthApiException carries a server error code, HTTP status and request id, while the two
 * message-only types stand for outages and malformed success replies. AuthenticationException
 * wraps an AuthFailure and derives from it both its message, through MessageFor and the Messages
 * constants, and an optional InviteIssue. For invite-related failures, the text comes from
 * InviteIssueText.
 */
using System;

namespace ValneLio.Core.Auth;

/// <summary>A recognized envelope error; the code is for diagnostics and mapping, never display text.</summary>
public sealed class AuthApiException : Exception
{
  /// <summary>
  /// The message includes the status and code but not the request id.
  /// </summary>
  public AuthApiException(string code, int status, string? requestId)
    : base($"Auth request failed ({status}, {code}).") { Code = code; Status = status; RequestId = requestId; }

  public string Code { get; }
  public int Status { get; }
  public string? RequestId { get; }
}

/// <summary>Backend, network, or mandatory HTTPS failures that map to the fixed outage message.</summary>
public sealed class AuthUnavailableException : Exception
{
  /// <summary>
  /// The optional inner exception keeps the transport or timeout cause.
  /// </summary>
  public AuthUnavailableException(Exception? inner = null) : base("The auth service is unavailable.", inner) { }
}

/// <summary>A malformed success response from a trusted-looking service.</summary>
public sealed class AuthInvalidResponseException : Exception
{
  public AuthInvalidResponseException(Exception? inner = null) : base("The auth service returned an invalid response.", inner) { }
}

/// <summary>Account action failure.</summary>
public sealed class AuthenticationException : Exception
{
  /// <summary>
  /// The message depends only on the failure kind; the code is stored separately and never affects
  /// the text.
  /// </summary>
  public AuthenticationException(AuthFailure failure, string? code = null, Exception? inner = null)
    : base(MessageFor(failure), inner) { Failure = failure; Code = code; }

  public AuthFailure Failure { get; }
  public string? Code { get; }

  /// <summary>
  /// Each access builds a new instance, so no thrown object is shared between callers.
  /// </summary>
  public static AuthenticationException Unavailable => new(AuthFailure.Unavailable);
  public static AuthenticationException SessionExpired => new(AuthFailure.SessionExpired);

  /// <summary>The invite-specific cause behind an invite failure, or null otherwise.</summary>
  public InviteIssue? InviteIssue => Failure switch
  {
    AuthFailure.InviteRequired => Auth.InviteIssue.Required,
    AuthFailure.InviteInvalid => Auth.InviteIssue.Invalid,
    AuthFailure.InviteRateLimited => Auth.InviteIssue.TooManyAttempts,
    AuthFailure.SignupClosed => Auth.InviteIssue.SignupClosed,
    _ => null
  };

  /// <summary>
  /// Unlisted failures, Unavailable included, fall back to the generic unavailable text; the four
  /// invite-related kinds take their text from InviteIssueText, so both paths show the same
  /// wording.
  /// </summary>
  public static string MessageFor(AuthFailure failure) => failure switch
  {
    AuthFailure.SessionExpired => Messages.SessionExpired,
    AuthFailure.InvalidCallback => Messages.InvalidCallback,
    AuthFailure.InvalidResponse => Messages.InvalidResponse,
    AuthFailure.Cancelled => Messages.Cancelled,
    AuthFailure.TimedOut => Messages.TimedOut,
    AuthFailure.DeviceTakeoverRequired => Messages.DeviceTakeoverRequired,
    AuthFailure.DeviceEvicted => Messages.DeviceEvicted,
    AuthFailure.DeviceRequired => Messages.DeviceRequired,
    AuthFailure.InsufficientScope => Messages.InsufficientScope,
    AuthFailure.SignupClosed => InviteIssueText.Message(Auth.InviteIssue.SignupClosed),
    AuthFailure.AccountBlocked => Messages.AccountBlocked,
    AuthFailure.AccountDisabled => Messages.AccountDisabled,
    AuthFailure.IdentityAlreadyLinked => Messages.IdentityAlreadyLinked,
    AuthFailure.ProviderAlreadyLinked => Messages.ProviderAlreadyLinked,
    AuthFailure.HandleChangeUsed => Messages.HandleChangeUsed,
    AuthFailure.NameChangeUsed => Messages.NameChangeUsed,
    AuthFailure.HandleReserved => Messages.HandleReserved,
    AuthFailure.HandleTaken => Messages.HandleTaken,
    AuthFailure.LastIdentity => Messages.LastIdentity,
    AuthFailure.InviteRequired => InviteIssueText.Message(Auth.InviteIssue.Required),
    AuthFailure.InviteInvalid => InviteIssueText.Message(Auth.InviteIssue.Invalid),
    AuthFailure.InviteRateLimited => InviteIssueText.Message(Auth.InviteIssue.TooManyAttempts),
    _ => Messages.Unavailable
  };

  /// <summary>Stable phrases the UI and tests can match; none include identifiers or provider internals.</summary>
  public static class Messages
  {
    /// <summary>
    /// Also the fallback for any failure MessageFor does not list.
    /// </summary>
    public const string Unavailable = "Login is temporarily unavailable. Please try again.";
    public const string SessionExpired = "Your session has expired. Please log in again.";
    public const string InvalidCallback = "The login response could not be verified. Please try again.";
    public const string InvalidResponse = "ValneLio received an invalid login response.";
    public const string Cancelled = "Login was cancelled.";
    public const string TimedOut = "Login timed out. Please try again.";
    public const string DeviceTakeoverRequired = "This account is signed in on another computer. Sign out here and log in again to move it.";
    public const string DeviceEvicted = "You signed in on another computer. ValneLio is signed in there now.";
    public const string DeviceRequired = "ValneLio could not identify this computer. Try logging in again.";
    public const string InsufficientScope = "This window can only confirm moving your account to this computer.";
    public const string AccountBlocked = "This account can’t be used with ValneLio. If you think this is a mistake, contact support@helpdesk.example.";
    public const string AccountDisabled = "This account has been disabled. If you think this is a mistake, contact support@helpdesk.example.";
    public const string IdentityAlreadyLinked = "That login already belongs to a different ValneLio account. Sign in to that account on the ValneLio website and delete it there, then link it here.";
    public const string HandleChangeUsed = "You\u2019ve already changed your username.";
    public const string NameChangeUsed = "You\u2019ve already changed your name.";
    public const string HandleReserved = "That handle is reserved.";
    public const string HandleTaken = "That handle is already taken.";
    public const string LastIdentity = "That is the only login on your account. Link another one first.";
    public const string ProviderAlreadyLinked = "This account already uses a different login from that provider. Unlink it first.";
  }
}
