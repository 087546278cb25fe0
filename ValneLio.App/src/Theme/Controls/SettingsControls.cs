using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// The small building blocks the settings surfaces are made of in code: text, glyphs, the plain
/// button look, and re-painting on theme changes.
/// </summary>
public static class SettingsControls
{
    private static FontFamily? s_code;

    /// <summary>A transparent brush that still takes hit tests.</summary>
    public static Brush Clear { get; } = new SolidColorBrush(Colors.Transparent);

    /// <summary>The bare button: only its content is drawn.</summary>
    public static Style PlainButtonStyle => (Style)Application.Current.Resources["ValneLioBareButtonStyle"];

    public static FontFamily CodeFont => s_code ??=
        Application.Current?.Resources.TryGetValue("ValneLioCodeFontFamily", out var f) == true && f is FontFamily family
            ? family : new FontFamily("Cascadia Mono, Consolas");

    /// <summary>A text block in the primary (or secondary) text colour that follows its theme.</summary>
    public static TextBlock Text(double size = 14, FontWeight? weight = null, bool wrap = false, bool secondary = false, bool strong = false)
    {
        var text = new TextBlock
        {
            FontSize = size,
            FontWeight = weight ?? (strong ? FontWeights.SemiBold : FontWeights.Normal),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        var key = secondary ? "TextSecondaryBrush" : "TextPrimaryBrush";
        FollowTheme(text, () => text.Foreground = ThemeBrushes.Get(text, key));
        return text;
    }

    /// <summary>
    /// Runs <paramref name="apply"/> now, when the element loads and whenever its actual theme
    /// changes, so brushes looked up in code follow light and dark.
    /// </summary>
    public static void FollowTheme(FrameworkElement element, Action apply)
    {
        apply();
        element.Loaded += (_, _) => apply();
        element.ActualThemeChanged += (_, _) => apply();
    }

    /// <summary>A Segoe Fluent Icons glyph. Rtl mirrors it in right-to-left layouts.</summary>
    public static FontIcon Glyph(string glyph, double size, bool rtl = false, bool filled = false, bool bold = false)
    {
        var icon = new FontIcon
        {
            Glyph = glyph,
            FontSize = size,
            MirroredWhenRightToLeft = rtl,
            FontWeight = bold || filled ? FontWeights.Bold : FontWeights.Normal,
        };
        if (Application.Current?.Resources.TryGetValue("SymbolThemeFontFamily", out var f) == true && f is FontFamily family)
            icon.FontFamily = family;
        return icon;
    }
}

/// <summary>Segoe Fluent Icons code points the settings surfaces use by name.</summary>
public static class LibraryIcons
{
    public const string Warning = "\uE7BA";
    public const string Page = "\uE8A5";
}

/// <summary>Glyphs of the utility font (Segoe Fluent Icons).</summary>
public static class GlyphFont
{
    /// <summary>The utility (settings cog) glyph.</summary>
    public const string Utility = "\uE713";
}
