namespace ValneLio.Core.Overlay;

/// <summary>Measures card text in the fonts the card renders with (XAML in the app).</summary>
public interface ICardTextMeasurer
{
    double TextWidth(string text, CardTextStyle style, double size);
    double LineHeight(CardTextStyle style, double size);
    double TextHeight(string text, CardTextStyle style, double size, double width);
}

public enum CardTextStyle
{
    Body,
    Prose,
    Answers,
    ChoiceHeavy,
    Code,
    UiLine,
    UiBoldLine,
    Title,
    Highlight,
    Button,
    Caption,
}

/// <summary>
/// The overlay cards. Order matters: the working cards come first and the result cards up to
/// the coding card follow them.
/// </summary>
public enum OverlayKind
{
    WarmingUp,
    Working,
    Choice,
    Answers,
    Text,
    Leetcode,
    Error,
    AuthNotice,
    EvictedNotice,
    SignedOutNotice,
    CodingConfirm,
}

/// <summary>How a Live coding confirmation ended.</summary>
public enum LiveCodingDecision
{
    /// <summary>The person asked for the code.</summary>
    Code,
    Declined,
    /// <summary>The countdown ran out.</summary>
    Expired,
    Superseded,
    /// <summary>Nothing could show the card, or its run went away.</summary>
    Dropped,
}

/// <summary>A stream starts Streaming and ends Done or CutOff; Idle is never set by the stream.</summary>
public enum LeetCodeStreamPhase
{
    Streaming,
    Done,
    CutOff,
    Idle,
}

/// <summary>The keys a coding card listens to while it holds the keyboard.</summary>
public enum OverlayStepKey
{
    Left,
    Right,
    Up,
    Down,
    ShiftUp,
    ShiftDown,
}

public enum OverlayStepAction
{
    Previous,
    Next,
    ScrollUp,
    ScrollDown,
}
