/*
 * Holds every fixed string on the account screen as a constant and builds the strings that vary
 * (provider, display name, device, date) by interpolation. Every provider-specific string gets its
 * provider name from Title, so for example LinkLabel(AuthProvider.Google) reads "Link Google" and
 * UnlinkTitle adds a question mark to the same name.
 */
using ValneLio.Core.Auth;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// Every word shown on the account screen, in one place.
///
/// Ordinary values so the test can read them without a window.
/// </summary>
public static class AccountCopy
{
    public const string Restoring = "Restoring your session…";
    public const string SigningOut = "Signing out securely…";
    /// <summary>
    /// Has the same text as TakeoverCancel and UnlinkCancel, but each is a separate constant, so
    /// editing one leaves the other two unchanged.
    /// </summary>
    public const string CancelSignIn = "Cancel";
    public const string RestoreFailedTitle = "Your saved session is still secure";
    public const string RetryRestore = "Retry session restore";

    public const string SignedOutTitle = "Log in to ValneLio";
    public const string SignedOutSubtitle =
        "Choose a provider to analyze your screen. Your provider credentials never enter the ValneLio app.";
    public const string InviteLink = "New to ValneLio? I have an invite code ›";
    public const string OnboardingInviteLink = "I have an invite code";

    /// The line that takes you back out.
    public const string BackToSignIn = "Back to sign in";

    /// What a provider waiting on the server shows in a tile in place of
    /// its unavailable message.
    public const string ProvidersRetry = "Retry";

    /// The way out when every provider failed to load.
    public const string ProvidersCheckAgain = "Check again";

    public const string TileHintEnabled = "Opens your browser for a secure login";
    public const string TileHintLocked = "Available once your invite code is accepted";

    /// <summary>
    /// The name is always taken from Title, so AuthProvider.Facebook gives "Waiting for Facebook…".
    /// </summary>
    public static string WaitingFor(AuthProvider provider) =>
        $"Waiting for {Title(provider)}…";

    /// <summary>
    /// The display name is inserted exactly as passed, with no trimming or fallback, so an empty
    /// name gives "Logged in as ".
    /// </summary>
    public static string LoggedInAs(string displayName) =>
        $"Logged in as {displayName}";

    public static string ContinueWith(AuthProvider provider) =>
        $"Continue with {Title(provider)}";

    public const string TakeoverTitle = "Move ValneLio to this computer?";

    /// <summary>
    /// The device name is inserted as given: a device named "Office PC" gives "ValneLio on Office
    /// PC will be signed out."
    /// </summary>
    public static string TakeoverMessage(string deviceName) =>
        $"ValneLio on {deviceName} will be signed out.";

    public const string TakeoverContinue = "Continue";
    public const string TakeoverCancel = "Cancel";

    public const string ActiveNow = "Active now";
    public const string NotUsedYet = "Not used yet";

    public const string HandleHint = "You can change your username once. Your old one stays reserved.";
    public const string HandleChangeUsed = "You’ve already changed your username.";
    public const string HandleSaveFailed = "That handle could not be saved. Try again.";
    public const string NameHint = "You can change your name once.";
    public const string NameChangeUsed = "You’ve already changed your name.";
    public const string ClickToChange = "Click your username or name to change it · once each";
    /// <summary>
    /// Same text as the literal in ProfileFieldState.NameInvalid; they are two separate literals,
    /// so a wording change has to be made in both places.
    /// </summary>
    public const string NameInvalid = "Use 1–20 characters.";
    public const string NameSaveFailed = "That name could not be saved. Try again.";
    public const string Save = "Save";

    /// <summary>
    /// The date string is inserted unchanged, so any date formatting has to happen before this is
    /// called.
    /// </summary>
    public static string LastUsed(string date) => $"Last used {date}";

    public const string Manage = "Manage";
    public const string Dashboard = "Account dashboard";
    public const string ManageLabel = "Manage account on the website";
    /// <summary>
    /// Names the same host as DashboardUrl, so the two must be changed together.
    /// </summary>
    public const string ManageHelp = "Opens your account on account.example, where you can also delete it.";

    /// <summary>
    /// Declared static readonly rather than const because a Uri cannot be a compile-time constant;
    /// it is built once, when the class is first used.
    /// </summary>
    public static readonly Uri DashboardUrl = new("https://account.example/dashboard");

    public const string LinkedAccounts = "Linked accounts";
    public const string LinkedAccountsHint =
        "Signing in with any service that uses your verified email links it here automatically, so unlinking one lasts only until you next sign in with it.";
    public const string Linked = "Linked";
    public const string Link = "Link";
    public const string NotLinked = "Not linked";

    /// Status shown beside a login that cannot be unlinked.
    public const string OnlyLoginStatus = "Your only login";

    public static string LinkLabel(AuthProvider p) => $"Link {Title(p)}";
    public const string LinkHint = "Opens your browser to add this login to your account";

    public static string UnlinkHelp(AuthProvider p) => $"Unlink {Title(p)}. You stay signed in with the others.";
    public static string UnlinkLabel(AuthProvider p) => $"Unlink {Title(p)}";
    public const string UnlinkHint = "Removes this login. You stay signed in with the others.";

    public const string MoreInformation = "More information";
    /// <summary>
    /// A longer form of OnlyLoginStatus that also says what to do before unlinking is possible.
    /// </summary>
    public const string OnlyLogin = "Your only login. Link another one first.";
    public static string UnlinkTitle(AuthProvider p) => $"Unlink {Title(p)}?";
    public static string UnlinkMessage(AuthProvider p) =>
        $"You stay signed in with your other logins. To use {Title(p)} again you will have to link it back.";
    public const string UnlinkCancel = "Cancel";

    /// <summary>
    /// Only Google and Facebook have their own arms; every other value, including any provider
    /// added to the enum later, falls through to "GitHub", so a new provider needs its own arm
    /// here.
    /// </summary>
    public static string Title(AuthProvider provider) => provider switch
    {
        AuthProvider.Google => "Google",
        AuthProvider.Facebook => "Facebook",
        _ => "GitHub",
    };

    public const string SignupClosedText = "We’re not accepting new accounts right now.";
    /// <summary>
    /// The two literals are joined at compile time, so the result is still a single constant.
    /// </summary>
    public const string SignupClosedBody =
        "ValneLio is invite-only and sign-ups are closed for the moment. " +
        "If you already have an account, sign in instead.";

    public const string SignOut = "Sign out";
}
