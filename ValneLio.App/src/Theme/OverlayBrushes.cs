using Microsoft.UI.Xaml.Media;
using ValneLio.Core.Overlay;
using ValneLio.Windows.Overlay;
using Color = global::Windows.UI.Color;

namespace ValneLio.App.Theme;

/// <summary>
/// The overlay card palette. Cards are themed by the card's own appearance, not the window's,
/// so the palette lives in code, keyed by name without the "Brush" suffix.
/// </summary>
public static class OverlayBrushes
{
    // (light, dark) as 0xAARRGGBB.
    private static readonly Dictionary<string, (uint Light, uint Dark)> Palette = new()
    {
        ["OverlayCardBackground"] = (0xFFFFFFFF, 0xFF202124),
        ["OverlayCardAccentFill"] = (0xFF00717C, 0xFF6CD9D8),
        ["OverlayCardAccentText"] = (0xFF005A62, 0xFF8BE3E2),
        ["OverlayCardOnAccent"] = (0xFFFFFFFF, 0xFF002326),
        ["OverlayCardText"] = (0xE6000000, 0xFFFFFFFF),
        ["OverlayCardBodyText"] = (0xD9000000, 0xE6FFFFFF),
        ["OverlayCardSecondaryText"] = (0x99000000, 0x9EFFFFFF),
        ["OverlayCardMuted"] = (0x8C000000, 0x8CFFFFFF),
        ["OverlayCardBorder"] = (0x1F000000, 0x26FFFFFF),
        ["OverlayCardDivider"] = (0x14000000, 0x1AFFFFFF),
        ["OverlayCardInset"] = (0x0A000000, 0x14FFFFFF),
        ["OverlayCardPip"] = (0xFF00717C, 0xFF6CD9D8),
        ["OverlayCardPipInactive"] = (0x1F000000, 0x2EFFFFFF),
        ["OverlayCardShadow"] = (0x29000000, 0x73000000),
        ["OverlayCardDestructiveText"] = (0xFFB32228, 0xFFFF9B92),
        ["OverlayComplexityGood"] = (0xFF006E3C, 0xFF3DDC9A),
        ["OverlayComplexityFair"] = (0xFF8E4A00, 0xFFF0B135),
        ["OverlayCodeKeyword"] = (0xFF9C2B6B, 0xFFF0A6CF),
        ["OverlayCodeBuiltin"] = (0xFF0F5299, 0xFF8CC4FF),
        ["OverlayCodeDefault"] = (0xD9000000, 0xE6FFFFFF),
    };

    public static SolidColorBrush Card(bool dark, string name)
        => new(Palette.TryGetValue(name, out var c) ? ToColor(dark ? c.Dark : c.Light) : Microsoft.UI.Colors.Transparent);

    /// <summary>The plate: the palette alpha, or opaque, per the user's background opacity.</summary>
    public static SolidColorBrush Background(bool dark, OverlayCardPlate plate)
    {
        var color = Card(dark, "OverlayCardBackground").Color;
        var fill = PlateFill.Resolve(dark ? (byte)0xF2 : (byte)0xF5, plate);
        return new SolidColorBrush(Color.FromArgb(fill.Alpha, color.R, color.G, color.B)) { Opacity = fill.Opacity };
    }

    public static SolidColorBrush Text(bool dark) => Card(dark, "OverlayCardText");

    public static SolidColorBrush SecondaryText(bool dark) => Card(dark, "OverlayCardSecondaryText");

    public static SolidColorBrush Border(bool dark) => Card(dark, "OverlayCardBorder");

    public static SolidColorBrush Label(bool dark, CardLabelTone tone) => tone switch
    {
        CardLabelTone.Accent => Card(dark, "OverlayCardAccentText"),
        CardLabelTone.Destructive => Card(dark, "OverlayCardDestructiveText"),
        _ => SecondaryText(dark),
    };

    /// <summary>A copy of a solid brush at the given opacity; other brushes come back as they are.</summary>
    public static Brush WithAlpha(Brush brush, double opacity)
        => brush is SolidColorBrush solid ? new SolidColorBrush(solid.Color) { Opacity = opacity } : brush;

    private static Color ToColor(uint argb)
        => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
}
