namespace ValneLio.Core.Auth;

/// <summary>The account profile's user-facing texts about one-time changes.</summary>
public static class AccountProfileCopy
{
    public const string HandleOnceOnlyHint = "You can change your username once. Your old one stays reserved.";
    /// <summary>
    /// These strings use the typographic apostrophe. Anything matching this text must use the same
    /// character.
    /// </summary>
    public const string HandleChangeUsed = "You’ve already changed your username.";
    public const string NameOnceOnlyHint = "You can change your name once.";
    public const string NameChangeUsed = "You’ve already changed your name.";
    /// <summary>
    /// The middle dot is a literal separator inside this one string.
    /// </summary>
    public const string ClickToChange = "Click your username or name to change it · once each";

    /// <summary>Whether the click-to-change hint is shown: while either change is still allowed.</summary>
    public static bool ShowsClickToChange(bool canChangeHandle, bool canChangeName) => canChangeHandle || canChangeName;
}
