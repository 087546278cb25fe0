using ValneLio.Core.CompanionService;

namespace ValneLio.Core.Auth;

/// <summary>
/// The pass's words - accessible names a screen reader announces, and the labels a
/// sighted pilot sees - kept in one place so both are testable without a UI and can
/// never drift apart. Sentence case throughout.
/// </summary>
public static class AccountPassCopy
{
    /// <summary>
    /// PassFaceLabel picks between these two as the accessible name of whichever face is showing.
    /// </summary>
    public const string PassLabel = "Your ValneLio pass";
    public const string BackLabel = "Edit your pass";
    public const string Brand = "ValneLio";
    public const string Edit = "Edit";
    public const string EditHelp = "Change your username or name";
    public const string EditLabel = "Edit name and username";
    public const string SignsInWith = "Signs in with";
    public const string LinkedAccountsLabel = "Linked accounts";
    /// <summary>
    /// This matches the "change once" sentences in PassEditRules.ConfirmationMessage. Keep the
    /// wording of both in step.
    /// </summary>
    public const string OnceOnly = "Each can be changed once";
    public const string UsernameLabel = "Username";
    public const string DisplayNameLabel = "Display name";
    public const string Cancel = "Cancel";
    public const string Save = "Save";
    public const string PhoneTitle = "Your phone";
    public const string PhoneLead =
        "Pair your phone to get answers there instead of on this computer.";
    /// <summary>
    /// ShowLabel names the side that is hidden: with the phone in front, the button reads ShowPass.
    /// </summary>
    public const string ShowPhone = "Show your phone";
    public const string ShowPass = "Show your pass";
    /// <summary>
    /// PhoneStatus shows this only when Connected and awaitingPickup are both true. A connection
    /// without pending pickup shows the phone's name instead.
    /// </summary>
    public const string PhoneFinishing = "Finishing pairing…";
    public const string PhoneChecking = "Checking…";
    public const string PhonePairing = "Pairing…";
    /// <summary>
    /// Any pairing state that PhoneStatus does not list falls back to this text.
    /// </summary>
    public const string PhoneNotPaired = "Not paired";

    /// <summary>The phone row's status text, from the pairing state.</summary>
    public static string PhoneStatus(CompanionPairingState state, bool awaitingPickup) =>
        state switch
        {
            CompanionPairingState.Connected connected =>
                awaitingPickup ? PhoneFinishing : connected.Phone.Name,
            CompanionPairingState.Restoring => PhoneChecking,
            CompanionPairingState.Submitting => PhonePairing,
            _ => PhoneNotPaired,
        };

    /// <summary>The display name as spoken, with its label.</summary>
    public static string DisplayNameSpoken(string name) =>
        $"Display name {name}";

    /// <summary>The handle as spoken, with its label.</summary>
    public static string UsernameSpoken(string handle) =>
        $"Username {handle}";

    /// <summary>The swap button's label: it names the side not in front.</summary>
    public static string ShowLabel(bool phoneInFront) =>
        phoneInFront ? ShowPass : ShowPhone;

    /// <summary>The accessible name of the pass face that is showing.</summary>
    public static string PassFaceLabel(bool back) =>
        back ? BackLabel : PassLabel;

    /// <summary>The help text on a linked provider.</summary>
    public static string UnlinkHelp(string provider, bool onlyLogin) =>
        onlyLogin
            ? $"{provider} is your only login. Link another one before unlinking it."
            : $"{provider} is linked. Click to unlink it.";

    /// <summary>The help text on a provider that is not linked yet.</summary>
    public static string LinkHelp(string provider) =>
        $"Link {provider} to sign in with it too.";

    /// <summary>A value followed by its <paramref name="state"/>, unless the state is empty,
    /// Idle or Editing.</summary>
    public static string SpokenValue(string text, string state) =>
        string.IsNullOrEmpty(state) || state is "Idle" or "Editing"
            ? text
            : $"{text}, {state}";
}
