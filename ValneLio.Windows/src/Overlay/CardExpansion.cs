using ValneLio.Core.Overlay;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// A card's size under its own zoom, scaled by
/// <see cref="OverlayCardExpansion.Scaled(SizeD, double)"/>.
/// </summary>
internal sealed class CardExpansion
{
    public CardExpansion(
        SizeD baseSize,
        double zoom,
        Func<SizeD, double, SizeD?> measure)
    {
        // BaseSize is fixed. DefaultSize is worked out from it and Zoom on every read, so setting
        // Zoom needs no other update.
        BaseSize = baseSize;
        Zoom = zoom;
        Measure = measure;
    }

    /// <summary>The size at zoom 1.</summary>
    public SizeD BaseSize { get; }

    /// <summary>The current zoom.</summary>
    public double Zoom { get; set; }

    /// <summary>The card's "fit my content" measurement.</summary>
    public Func<SizeD, double, SizeD?> Measure { get; }

    /// <summary>Whether the card is expanded.</summary>
    public bool IsExpanded { get; set; }

    /// <summary>Whether an "Expand" would do anything.</summary>
    public bool CanExpand { get; set; }

    /// <summary>The base size at the current zoom.</summary>
    public SizeD DefaultSize => OverlayCardExpansion.Scaled(BaseSize, Zoom);
}
