namespace ValneLio.Core.Auth;

/// <summary>
/// What a signed-in pilot asked to change about themselves: the handle, the display
/// name, or both.
/// </summary>
public sealed record PassEditChange
{
    /// <summary>The proposed handle, or null to leave it alone.</summary>
    public string? Handle { get; init; }

    /// <summary>The proposed display name, or null to leave it alone.</summary>
    public string? DisplayName { get; init; }

    public PassEditChange(string? Handle = null, string? DisplayName = null)
    {
        this.Handle = Handle;
        this.DisplayName = DisplayName;
    }

    /// <summary>
    /// This lets a caller write var (handle, name) = change. Either part may be null.
    /// </summary>
    public void Deconstruct(out string? Handle, out string? DisplayName)
    {
        Handle = this.Handle;
        DisplayName = this.DisplayName;
    }
}

/// <summary>
/// Turns the two per-field edit rules into one the pass's edit face acts on: one field
/// or both, and a confirmation naming what is actually about to change.
/// </summary>
public static class PassEditRules
{
    /// <summary>
    /// What, if anything, this draft proposes - through the two rules that already own
    /// each field. A field only proposes when it may change AND it differs from the
    /// current value; if a changed field's rule would not let it save, nothing is proposed.
    /// </summary>
    public static PassEditChange? Change(
        string handleDraft, string? currentHandle, bool handleAvailable, bool canChangeHandle,
        string nameDraft, string currentName, bool nameSaving, bool canChangeName)
    {
        // The draft is compared only after normalising, so a draft that normalises to the current
        // handle proposes nothing. A null draft counts as empty.
        var handle = HandleRules.Normalise(handleDraft ?? "");
        var handleChange = canChangeHandle && handle != (currentHandle ?? "");
        // The name is trimmed before comparing, so " Ann " against a current "Ann" is no change.
        var name = (nameDraft ?? "").Trim();
        var nameChange = canChangeName && name != currentName;

        // The rule gets the raw draft, not the normalised one. canChangeHandle is passed as true
        // because handleChange already required it.
        if (handleChange &&
            !HandleEditRules.CanSave(handleDraft ?? "", currentHandle, handleAvailable, canChange: true))
        {
            // One changed field that cannot save blocks the whole edit, even if the other field is
            // valid.
            return null;
        }

        if (nameChange &&
            !DisplayNameEditRules.CanSave(nameDraft ?? "", currentName, nameSaving, canChange: true))
        {
            return null;
        }

        // If neither field moves, the result is null rather than an empty change. So Change never
        // hands the dialog a change with both fields null.
        return handleChange || nameChange
            ? new PassEditChange(handleChange ? handle : null, nameChange ? name : null)
            : null;
    }

    /// <summary>
    /// The dialog title over a pending change - naming both sides when both move, and only
    /// the moving one otherwise.
    /// </summary>
    public static string ConfirmationTitle(PassEditChange change)
    {
        ArgumentNullException.ThrowIfNull(change);

        return (change.Handle, change.DisplayName) switch
        {
            ({ } handle, { } name) => $"Change your username to @{handle} and your name to {name}?",
            ({ } handle, null) => $"Change your username to @{handle}?",
            (null, { } name) => $"Change your name to {name}?",
            _ => "",
        };
    }

    /// <summary>
    /// The consequence line over the same pending change, covering each field that moves.
    /// </summary>
    public static string ConfirmationMessage(PassEditChange change)
    {
        ArgumentNullException.ThrowIfNull(change);

        return (change.Handle is null, change.DisplayName is null) switch
        {
            (false, false) => "You can change your username once. Your old one stays reserved. You can change your name once.",
            (false, true) => "You can change your username once. Your old one stays reserved.",
            (true, false) => "You can change your name once.",
            _ => "",
        };
    }

    /// <summary>
    /// Whether the edit affordance is offered: while either field can still be changed.
    /// </summary>
    public static bool OffersEdit(bool canChangeHandle, bool canChangeName) =>
        canChangeHandle || canChangeName;
}
