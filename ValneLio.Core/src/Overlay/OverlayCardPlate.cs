namespace ValneLio.Core.Overlay;

/// <summary>The card's background plate: how opaque it is drawn, and whether it is fully opaque because transparency is reduced.</summary>
public sealed record OverlayCardPlate(double Opacity, bool IsOpaque)
{
    /// <summary>The background opacity, in percent, below which the card's text may be hard to read.</summary>
    public const double LegibleOpacity = 90;

    /// <summary>The background opacity, in percent, that draws the plate fully opaque.</summary>
    public const double NoticeBackgroundOpacity = 100;

    /// <summary>The plate for a background opacity in percent: fully opaque when transparency is reduced, otherwise the percentage as a fraction clamped to [0, 1].</summary>
    public static OverlayCardPlate Resolve(double backgroundOpacity, bool reduceTransparency) =>
        reduceTransparency
            ? new OverlayCardPlate(1, true)
            : new OverlayCardPlate(Math.Clamp(backgroundOpacity / NoticeBackgroundOpacity, 0, 1), false);

    /// <summary>Whether a background opacity is low enough to warrant a note about contrast.</summary>
    public static bool NeedsContrastNote(double backgroundOpacity) => backgroundOpacity < LegibleOpacity;
}
