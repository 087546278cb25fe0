using ValneLio.Core.Auth;
namespace ValneLio.Core.Settings;
/// <summary>One decision shown as an overlay over the current page, instead of as a
/// native message box.
///
/// Title and Message are the sentences the user reads, so they say what is about to
/// happen and what it changes for them rather than what the code does. Titles are
/// questions; the confirming choice states the action it performs (Unlink,
/// Disconnect, Sign out).
///
/// CancelTitle names the button that dismisses without changing anything. ConfirmTitle
/// names the action it performs. Destructive says whether that action is one the user
/// would regret (sign out, unlink a login, disconnect a phone).
///
/// The automation ids name both buttons, for UI automation and for screen readers.</summary>
public sealed record ConfirmationRequest(
    string Title,
    string Message,
    string ConfirmTitle,
    string ConfirmAutomationId,
    string CancelAutomationId,
    bool Destructive = true,
    string CancelTitle = ConfirmationCopy.Cancel);
/// <summary>The wording of every confirmation in the app, in one place so the same
/// question is asked with the same language everywhere.
///
/// Each one answers what is about to happen, what that affects, and how to undo it.</summary>
public static class ConfirmationCopy
{
    /// <summary>The universal second action. Cancel always dismisses without changing anything.</summary>
    public const string Cancel = "Cancel";

    /// <summary>
    /// SignOut() takes its title and message from these two constants, so editing them changes that
    /// dialog's wording.
    /// </summary>
    public const string SignOutTitle = "Sign out of ValneLio?";
    public const string SignOutMessage = "Captures and Live stop until you sign in again. " +
        "Your settings stay on this computer.";

    /// <summary>
    /// Relies on the record defaults: Destructive is true and the dismiss button reads Cancel.
    /// </summary>
    public static ConfirmationRequest SignOut() => new(
        Title: SignOutTitle,
        Message: SignOutMessage,
        ConfirmTitle: "Sign out",
        ConfirmAutomationId: "accountSignOutConfirm",
        CancelAutomationId: "accountSignOutCancel");

    /// <summary>
    /// The provider text is appended to the confirm id as given, so a provider named Mail gets
    /// "unlinkConfirmMail" and each provider's button is told apart. The cancel id is the same for
    /// every provider.
    /// </summary>
    public static ConfirmationRequest Unlink(string provider) => new(
        Title: $"Unlink {provider}?",
        Message: $"You stay signed in with your other logins. To use {provider} again you will have to link it back.",
        ConfirmTitle: $"Unlink {provider}",
        ConfirmAutomationId: "unlinkConfirm" + provider,
        CancelAutomationId: "unlinkCancel");

    /// <summary>
    /// Only the title carries the phone's name. The message reads the same for every phone.
    /// </summary>
    public static ConfirmationRequest DisconnectPhone(string phoneName) => new(
        Title: $"Disconnect {phoneName}?",
        Message: "Answers stop going to this phone. To use it again, pair it with a new code.",
        ConfirmTitle: "Disconnect",
        ConfirmAutomationId: "companionDisconnectConfirm",
        CancelAutomationId: "companionDisconnectCancel");

    /// <summary>Asked before saving a profile whose change the pass-edit rules describe; the
    /// title and message come from those rules. Not destructive.</summary>
    public static ConfirmationRequest SaveProfile(PassEditChange change) => new(
        Title: PassEditRules.ConfirmationTitle(change),
        Message: PassEditRules.ConfirmationMessage(change),
        ConfirmTitle: "OK",
        ConfirmAutomationId: "accountProfileSaveOK",
        CancelAutomationId: "accountProfileSaveOKCancel",
        Destructive: false);
}
