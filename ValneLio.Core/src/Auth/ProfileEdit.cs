namespace ValneLio.Core.Auth;

/// <summary>What part of the account profile is being edited at a given moment, if any.</summary>
public enum ProfileEditFocus
{
    /// <summary>The "@handle" row is being edited.</summary>
    Handle,

    /// <summary>The "@handle" row is showing an error, such as a taken or reserved handle.</summary>
    HandleError,

    /// <summary>The name row is being edited.</summary>
    Name,

    /// <summary>The name row is showing an error.</summary>
    NameError,
}

/// <summary>Which profile-edit row a focus belongs to.</summary>
public static class ProfileEditFocusExtensions
{
    /// <summary>True for the handle row; False for the name row.</summary>
    public static bool IsHandle(this ProfileEditFocus focus) => focus is ProfileEditFocus.Handle or ProfileEditFocus.HandleError;

    /// <summary>True for the name row; False for the handle row.</summary>
    public static bool IsName(this ProfileEditFocus focus) => focus is ProfileEditFocus.Name or ProfileEditFocus.NameError;
}

/// <summary>
/// Whether the handle row's save button is tappable right now, and whether losing focus restores the row --
/// the same shape as <see cref="DisplayNameEditRules"/>.
/// </summary>
public static class HandleEditRules
{
    /// <summary>
    /// Whether Save is tappable right now: the change is still allowed, the handle is available, and the
    /// draft is a well-formed handle that is a real change from what is stored.
    /// </summary>
    public static bool CanSave(string draft, string current, bool available, bool canChange)
    {
        // Only the draft is normalised. Current is compared as stored.
        var candidate = HandleRules.Normalise(draft);
        // The comparison is ordinal and case-sensitive, so "Chris" against "chris" counts as a
        // change.
        return canChange && available && HandleRules.IsValidFormat(candidate) && candidate != current;
    }

    /// <summary>Whether the handle row is in editing mode, independent of whether it is an error state.</summary>
    public static bool IsEditing(ProfileEditFocus? focus) => focus is { } value && value.IsHandle();

    /// <summary>
    /// Whether losing keyboard focus from the handle row should restore its last confirmed value: only when
    /// focus moves off the handle row, the user may still change it, and no save is in flight.
    /// </summary>
    public static bool RevertsOnFocusChange(ProfileEditFocus? previous, ProfileEditFocus? next, bool canChange, bool saving)
        => previous is { } value && value.IsHandle() && !(next is { } actual && actual.IsHandle()) && canChange && !saving;
}

/// <summary>
/// Whether the name row's save button is tappable right now, and whether losing focus restores the row.
/// </summary>
public static class DisplayNameEditRules
{
    /// <summary>
    /// Counted in UTF-16 units after trimming.
    /// </summary>
    public const int MaximumLength = 20;

    /// <summary>
    /// Whether Save is tappable right now: the change is still allowed, no save is in flight, and the trimmed
    /// draft is non-empty, within <see cref="MaximumLength"/>, and a real change from what is stored.
    /// </summary>
    public static bool CanSave(string draft, string current, bool saving, bool canChange)
    {
        // The trimmed draft is what UpdateDisplayNameAsync sends, so bounds are checked on the
        // same value.
        var candidate = draft.Trim();
        // A whitespace-only draft trims to length 0 and cannot be saved.
        var withinBounds = candidate.Length is >= 1 and <= MaximumLength;
        // Unlike HandleEditRules.CanSave, this rule itself blocks saving while a save is in
        // flight.
        return canChange && !saving && withinBounds && candidate != current;
    }

    /// <summary>Whether the name row is in editing mode, independent of whether it is an error state.</summary>
    public static bool IsEditing(ProfileEditFocus? focus) => focus is { } value && value.IsName();

    /// <summary>Whether losing keyboard focus from the name row should restore its last confirmed value.
    /// See <see cref="HandleEditRules.RevertsOnFocusChange"/>.</summary>
    public static bool RevertsOnFocusChange(ProfileEditFocus? previous, ProfileEditFocus? next, bool canChange, bool saving)
        => previous is { } value && value.IsName() && !(next is { } actual && actual.IsName()) && canChange && !saving;
}
