using ValneLio.Core.Platform;

namespace ValneLio.Core.Overlay;

/// <summary>
/// The fixed size and metrics of the small confirmation card.
/// </summary>
public static class LiveCodingConfirmLayout
{
    /// <summary>The card's size; it is never measured.</summary>
    public static readonly SizeD Size = new(350, 214);

    /// <summary>
    /// The card is never measured, so any change here must still fit inside Size.
    /// </summary>
    public const double ButtonHeight = 40;
    public const double ButtonSpacing = 8;
    public const double ButtonRadius = 9;
    public const double Gap = 10;

    /// <summary>The lapse bar's track and fill height.</summary>
    public const double CountdownHeight = 3;
}
