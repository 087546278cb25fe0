namespace ValneLio.Windows.Overlay;

/// <summary>
/// The accessible wording for a floating answer card, so a screen reader user
/// can find the card's buttons and know what they do.
/// </summary>
public static class OverlayCardCopy
{
    /// <summary>The expand control's name while the card is collapsed.</summary>
    public const string ExpandName = "Expand card";

    /// <summary>The expand control's name while the card is expanded.</summary>
    public const string CollapseName = "Collapse card";

    /// <summary>What a screen reader hears when the card grows.</summary>
    public const string ExpandedAnnouncement = "Card expanded";

    /// <summary>What a screen reader hears when the card shrinks back.</summary>
    public const string CollapsedAnnouncement = "Card collapsed";

    /// <summary>The drag control's own accessible name.</summary>
    public const string MoveCard = "Move card";

    /// <summary>The label for resetting the card's position.</summary>
    public const string ResetPosition = "Reset position";

    /// <summary>The drag control's hover hint and help text - the gesture must be discoverable.</summary>
    public const string DragHelp = "Drag to move the card. The next one opens in the same place. Double-click to reset.";

    /// <summary>The actions menu's help when a position is already saved.</summary>
    public const string PositionHelpSaved = "Cards open where you last left one. Drag the tab beside a card to move it again.";

    /// <summary>The actions menu's help when nothing is saved yet.</summary>
    public const string PositionHelpNotSaved = "Point at an answer card and drag the tab beside it. The next card opens where you leave it.";

    /// <summary>The actions menu item that forgets the saved spot.</summary>
    public const string ResetCardPosition = "Reset card position";

    /// <summary>
    /// The expand button's accessible name for the card's current state - the
    /// same control says what it will <em>do</em> next, which is what a
    /// screen reader user needs to hear.
    /// </summary>
    public static string ExpandButtonName(bool expanded) => expanded ? CollapseName : ExpandName;

    /// <summary>What a screen reader hears once a resize has applied.</summary>
    public static string Announcement(bool expanded) =>
        expanded ? ExpandedAnnouncement : CollapsedAnnouncement;
}
