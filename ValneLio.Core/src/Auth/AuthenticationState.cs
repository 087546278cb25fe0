namespace ValneLio.Core.Auth;

/// Supervisor-owned authentication state, a sealed closed hierarchy.
public abstract record AuthenticationState
{
    /// <summary>
    /// The private constructor keeps the hierarchy closed, so only the nested records can derive
    /// from it.
    /// </summary>
    private AuthenticationState() { }

    /// Credential exists but hasn't been proven against the server yet.
    /// Recoverable — UI shows Connecting/Updating, never login or sign-out.
    public sealed record Restoring : AuthenticationState;

    /// Like Restoring, but while a credential refresh is in flight.
    public sealed record Refreshing : AuthenticationState;

    public sealed record SignedIn(UserSummary User) : AuthenticationState
    {
        public new UserSummary User { get; } = User;
    }

    /// A newer instance holds this account. Terminal for this instance:
    /// nothing here retries or re-attaches.
    public sealed record DeviceTakeover(TakeoverPrompt Prompt) : AuthenticationState;

    /// Distinct from SignedOut: restore failed rather than the session being
    /// explicitly ended.
    public sealed record RestoreFailed(string Message) : AuthenticationState;

    public sealed record SignedOut : AuthenticationState;
    public sealed record SigningOut : AuthenticationState;
    /// OAuth browser flow in flight.
    public sealed record Authorizing(AuthProvider Provider) : AuthenticationState;
    /// <summary>
    /// Unlike RestoreFailed, this is not counted by MayRecoverSession.
    /// </summary>
    public sealed record Failed(string Message) : AuthenticationState;

    public UserSummary? User => this is SignedIn signedIn ? signedIn.User : null;
    public bool IsSignedIn => this is SignedIn;

    /// True while auth is still resolving whether a session exists — callers
    /// must not treat this as signed-out.
    public bool IsSettling => this is Restoring or Refreshing;

    /// <summary>
    /// RestoreFailed counts as signed out here and also as recoverable in MayRecoverSession.
    /// DeviceTakeover, SigningOut and Authorizing are neither signed out nor settling.
    /// </summary>
    public bool IsDefinitelySignedOut => this is SignedOut or RestoreFailed or Failed;

    /// True when a credential may still exist for this instance.
    public bool MayRecoverSession =>
        this is Restoring or Refreshing or RestoreFailed or SignedIn or Authorizing;
}
