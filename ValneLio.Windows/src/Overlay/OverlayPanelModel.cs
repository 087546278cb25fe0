using ValneLio.Core.Overlay;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// Everything the overlay panel needs to paint. The kind, the header title and the status label set the head of the
/// card. The text, the plate and the tone paint the body. The remaining fields carry the countdown, the footer, the
/// controls and the coding card.
/// </summary>
public sealed record OverlayPanelModel
{
    /// <summary>What is shown.</summary>
    public required OverlayKind Kind { get; init; }

    /// <summary>The card's header title.</summary>
    public required string HeaderTitle { get; init; }

    /// <summary>Source text (processing/translating) or translation (shown/copied).</summary>
    public required string Text { get; init; }

    /// <summary>The bold status word shown in the header.</summary>
    public string HeaderLabel { get; init; } = "";

    /// <summary>The header label's tone.</summary>
    public CardLabelTone LabelTone { get; init; }

    /// <summary>The detail line under the label; empty collapses the line.</summary>
    public string Detail { get; init; } = "";

    /// <summary>Spoken when the card is shown; empty means nothing is spoken.</summary>
    public string Announcement { get; init; } = "";

    /// <summary>The backing plate the card paints on.</summary>
    public required OverlayCardPlate Plate { get; init; }

    /// <summary>Whether the card uses the dark appearance. Defaults to dark.</summary>
    public bool Dark { get; init; } = true;

    /// <summary>The scale applied to the card's text.</summary>
    public double TextScale { get; init; } = 1.0;

    /// <summary>Keeps the copy/close/action controls visible instead of fading them away.</summary>
    public bool ControlsAlwaysShown { get; init; } = true;

    /// <summary>An optional message shown on the card.</summary>
    public string? Message { get; init; }

    /// <summary>Label of the secondary action; absent renders none.</summary>
    public string? SecondaryActionLabel { get; init; }

    /// <summary>The caption under the close button; empty hides it.</summary>
    public string DismissHint { get; init; } = "";

    /// <summary>Shows the countdown strip.</summary>
    public bool HasCountdownBar { get; init; }

    /// <summary>The countdown strip's readout text.</summary>
    public string Readout { get; init; } = "";

    /// <summary>The card's footer content.</summary>
    public OverlayFooter Footer { get; init; } = OverlayFooter.None;

    /// <summary>Attach the top-right close (✕) control.</summary>
    public bool ShowsClose { get; init; } = true;

    /// <summary>Whether the Escape key closes the card.</summary>
    public bool EscapeCloses { get; init; }

    /// <summary>Label of the card's action; absent or empty renders no action.</summary>
    public string? ActionLabel { get; init; }

    /// <summary>Mouse acceptance for the plate and its controls.</summary>
    public OverlayInteractivity Interactivity { get; init; } = OverlayInteractivity.None;

    /// <summary>Whether the card can take keyboard focus.</summary>
    public bool Focusable { get; init; }

    /// <summary>Skip animations.</summary>
    public bool ReduceMotion { get; init; }

    /// <summary>The coding card's content; null outside a coding session.</summary>
    public CodingCardModel? Coding { get; init; }

    /// <summary>The remaining warm-up time as text.</summary>
    public string WarmUpTimeLeft { get; init; } = "";

    /// <summary>The warm-up progress.</summary>
    public double WarmUpProgress { get; init; }

    /// <summary>The card's zoom factor.</summary>
    public double Zoom { get; init; } = 1.0;

    /// <summary>True when the card can be expanded.</summary>
    public bool Expandable { get; init; }

    /// <summary>
    /// Replaces the record's default member-by-member ToString, so a logged model shows only kind,
    /// interactivity and footer and never the card's text, message, detail or announcement.
    /// </summary>
    public override string ToString() =>
        $"OverlayPanelModel {{ Kind = {Kind}, Interactivity = {Interactivity}, Footer = {Footer} }}";
}
