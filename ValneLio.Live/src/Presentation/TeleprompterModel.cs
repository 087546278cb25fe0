using ValneLio.Live.Teleprompter;

namespace ValneLio.Live.Presentation;

/// <summary>
/// How text reads across the desk, chosen on the line itself. Named cases rather than a mirrored
/// boolean so the intent is plain in the serialized settings too.
/// </summary>
public enum TeleprompterDisplayMode
{
    /// <summary>Reads from left to right.</summary>
    LeftToRight,

    /// <summary>Reads from right to left.</summary>
    RightToLeft,

    /// <summary>Flipped for the bottom of the desk.</summary>
    BottomOfDesk,

    /// <summary>Flipped for the top of the desk.</summary>
    TopOfDesk,

    /// <summary>Answers read from the teleprompter strip.</summary>
    Teleprompter,

    /// <summary>Answers in the full answers panel, no strip.</summary>
    Verbose
}

/// <summary>
/// When the teleprompter moves to the next line: with the user's speech, by its own timing, or only when the user presses a key.
/// </summary>
public enum TeleprompterAdvance
{
    /// <summary>Follows the user's speech.</summary>
    Speech,

    /// <summary>Shows each line for its own timing.</summary>
    Timed,

    /// <summary>Moves forward only on a key press or through the panel's paging buttons.</summary>
    Manual
}

/// <summary>
/// Which drift direction the teleprompter's control row and panel highlight.
/// </summary>
public enum TeleprompterDriftCue
{
    /// <summary>No drift yet, half drifted, or pressed by hand: nothing leans.</summary>
    Neutral,

    /// <summary>Fully drifted earlier: the row leans back.</summary>
    OutOfSync,

    /// <summary>Fully drifted later: the row leans forward.</summary>
    SpilledOver
}

/// <summary>
/// The desk's text sizes. Named cases, not a mirrored number, for the same reason
/// <see cref="TeleprompterDisplayMode"/> is named.
/// </summary>
public enum TeleprompterSize
{
    /// <summary>Sized to the answer.</summary>
    Auto,

    /// <summary>Small desk text.</summary>
    Short,

    /// <summary>The starting point.</summary>
    Normal,

    /// <summary>Large desk text, for a wide room.</summary>
    Long
}

/// <summary>
/// The teleprompter's own preferences. Mirroring happens on the line itself (<see cref="Display"/>),
/// not as a separate top-level window.
/// </summary>
public sealed record TeleprompterSettings
{
    /// <summary>Hard cap on the unread list: 2 is also the ceiling, not just the default.</summary>
    private readonly int _contextLines = 1;

    /// <summary>How text reads across the desk, chosen on the line.</summary>
    public TeleprompterDisplayMode Display { get; init; } = TeleprompterDisplayMode.LeftToRight;

    /// <summary>Whether the next line shows by its own timing or only when pressed.</summary>
    public TeleprompterAdvance Advance { get; init; } = TeleprompterAdvance.Timed;

    /// <summary>The desk's text size.</summary>
    public TeleprompterSize Size { get; init; } = TeleprompterSize.Normal;

    /// <summary>Extra unread lines held beside the current one. Clamped to 1-2.</summary>
    public int ContextLines
    {
        get => _contextLines;
        // Runs on init, on `with` copies and on JSON load, so 0 becomes 1 and 5 becomes 2; unset
        // keeps the field's 1.
        init => _contextLines = Math.Clamp(value, 1, 2);
    }

    /// <summary>Whether the desk window ignores mouse input so the glass underneath can be used.</summary>
    public bool ClickThrough { get; init; }
}

/// <summary>
/// One snapshot of the desk's visible text, handed to the glass (view) and the control row.
/// Equality compares the lines by content.
/// </summary>
public sealed record TeleprompterWindow(int Lo, IReadOnlyList<Phrase> Lines, int Index)
{
    /// <summary>The desk starts empty, before the first evaluation.</summary>
    public static TeleprompterWindow Empty { get; } = new(0, Array.Empty<Phrase>(), 0);

    /// <summary>
    /// Replaces the record's default equality, which would compare the Lines list by reference.
    /// Here two snapshots with the same phrases are equal, so an unchanged window can be
    /// recognised.
    /// </summary>
    public bool Equals(TeleprompterWindow? other) =>
        other is not null
        && Lo == other.Lo
        && Index == other.Index
        && Lines.SequenceEqual(other.Lines);

    /// <summary>
    /// Count only, to match Equals: equal line sequences always have equal counts. Windows of the
    /// same size with different lines merely collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Lo, Index, Lines.Count);

    /// <summary>
    /// Prints the line count rather than the list, which the default record output would show as a
    /// type name.
    /// </summary>
    public override string ToString() =>
        $"TeleprompterWindow {{ Lo = {Lo}, Lines = {Lines.Count}, Index = {Index} }}";
}
