namespace ValneLio.Windows.ViewModels;

/// <summary>
/// Everything a profile field can display, as one value.
///
/// Ordinary code on purpose: the unit tests run without a window, so what the
/// screen shows has to be decidable without constructing any UI.
/// </summary>
public sealed record ProfileFieldState(ProfileFieldKind Kind, string? Value = null)
{
    /// <summary>
    /// Record equality compares Kind and Value, so a new state with the same kind and no value
    /// equals these shared instances.
    /// </summary>
    public static readonly ProfileFieldState Idle = new(ProfileFieldKind.Idle);
    public static readonly ProfileFieldState Editing = new(ProfileFieldKind.Editing);
    public static readonly ProfileFieldState InvalidFormat = new(ProfileFieldKind.InvalidFormat);
    /// <summary>
    /// This uses the InvalidFormat kind with its own text. Message returns Value ahead of the
    /// handle rule, so a name row reads "Use 1–20 characters."
    /// </summary>
    public static readonly ProfileFieldState NameInvalid = new(ProfileFieldKind.InvalidFormat, "Use 1–20 characters.");
    public static readonly ProfileFieldState Reserved = new(ProfileFieldKind.Reserved);
    public static readonly ProfileFieldState Checking = new(ProfileFieldKind.Checking);
    public static readonly ProfileFieldState Available = new(ProfileFieldKind.Available);
    public static readonly ProfileFieldState Taken = new(ProfileFieldKind.Taken);
    public static readonly ProfileFieldState Saving = new(ProfileFieldKind.Saving);

    public static ProfileFieldState Conflicted(string handle) => new(ProfileFieldKind.Conflicted, handle);
    /// <summary>
    /// The message is shown as given, both as Message and as Detail.
    /// </summary>
    public static ProfileFieldState Failed(string message) => new(ProfileFieldKind.Failed, message);

    /// The word on the right of the row.
    public string? Word => Kind switch
    {
        ProfileFieldKind.InvalidFormat => "Invalid",
        ProfileFieldKind.Reserved => "Reserved",
        ProfileFieldKind.Checking => "Checking",
        ProfileFieldKind.Available => "Available",
        ProfileFieldKind.Taken or ProfileFieldKind.Conflicted => "Taken",
        ProfileFieldKind.Saving => "Saving",
        ProfileFieldKind.Saved => "Saved",
        ProfileFieldKind.Reverted => "Reverted",
        ProfileFieldKind.Failed => "Not saved",
        _ => "",
    };

    /// Shown as the field's own label, and spoken on its own so a screen
    /// reader does not have to read the row's children together.
    public string? Message => Kind switch
    {
        ProfileFieldKind.InvalidFormat => Value ?? "Use 3–15 letters, numbers, dots or underscores.",
        ProfileFieldKind.Reserved => "That handle is reserved",
        ProfileFieldKind.Checking => "Checking…",
        ProfileFieldKind.Available => "Available",
        ProfileFieldKind.Taken => "Taken",
        ProfileFieldKind.Saving => "Saving…",
        ProfileFieldKind.Saved => "Saved",
        ProfileFieldKind.Reverted => $"Reverted to @{Value}",
        ProfileFieldKind.Conflicted => $"@{Value} was taken while you were typing",
        ProfileFieldKind.Failed => Value,
        _ => null,
    };

    /// Only the problems and reverts are worth saying a second time in plain words.
    /// Repeating "Taken" under "Taken" would mean nothing.
    public string? Detail => Kind switch
    {
        ProfileFieldKind.InvalidFormat or ProfileFieldKind.Reserved or ProfileFieldKind.Reverted
        or ProfileFieldKind.Conflicted or ProfileFieldKind.Failed => Message,
        _ => null,
    };

    /// <summary>
    /// Taken counts as an error for styling, yet Detail leaves it out, so the row turns red without
    /// repeating the word underneath.
    /// </summary>
    public bool IsError => Kind is ProfileFieldKind.InvalidFormat or ProfileFieldKind.Reserved
        or ProfileFieldKind.Conflicted or ProfileFieldKind.Failed or ProfileFieldKind.Taken;

    /// A check is running, so a verdict is not wanted yet and re-checking is pointless.
    public bool IsBusy => Kind is ProfileFieldKind.Checking or ProfileFieldKind.Saving;
}
