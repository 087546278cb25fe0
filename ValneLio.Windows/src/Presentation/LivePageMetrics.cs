using ValneLio.Live.Presentation;

namespace ValneLio.Windows.Presentation;

/// <summary>
/// The Live page's shared metrics, as TypeScript's `shared/components/live.tsx` and macOS's
/// <c>LivePageMetrics</c>. Every value is an r3 Global exemption. The Windows column width is
/// 216, not macOS's 218. Section labels draw 11px with 1.32px tracking and read as uppercase;
/// action chips are 8px rounded with one border in every state.
/// </summary>
public static class LivePageMetrics
{
    /// <summary>The fixed sidebar column width, not the chrome.ts token.</summary>
    public const double SidebarWidth = 216;

    public const double PaneTopPadding = 18;

    /// <summary>Side padding; body content further indents it by <see cref="BodyIndent"/>.</summary>
    public const double PaneSidePadding = 32;

    public const double PaneBottomPadding = 32;
    public const double TitleSize = 22;
    public const double SubtitleSize = 14;
    public const double LabelSize = 15;
    public const double DescriptionSize = 13;

    /// <summary>Row vertical padding without a description.</summary>
    public const double RowPadding = 16;

    /// <summary>Row vertical padding with a description.</summary>
    public const double RowPaddingWithDescription = 13;

    public const double HeaderGap = 26;
    public const double HoverInset = 8;
    public const double HoverRadius = 8;
    public const double BodyIndent = 20;
    public const double BodyBottom = 18;
    public const double SectionLabelSize = 11;

    /// <summary>In pixels because <c>Run</c> takes no character spacing.</summary>
    public const double SectionLabelTracking = 1.32;

    public const double SectionLabelTop = 24;
    public const double SectionLabelBottom = 10;
    public const double SidebarItemRadius = 10;
    public const double SidebarIconWidth = 18;
    public const double SidebarNameSize = 14;
    public const double SidebarStatusSize = 12;
    public const double SliderRowGap = 10;
    public const double ChipRadius = 8;
    public const double WrapSpacing = 8;

    /// <summary>
    /// With a description this gives 13, without one 16; the tighter padding makes room for the
    /// second line.
    /// </summary>
    public static double RowVerticalPadding(bool hasDescription) =>
        hasDescription ? RowPaddingWithDescription : RowPadding;

    /// <summary>
    /// The section label's <c>CharacterSpacing</c> value, which is in 1/1000 em: tracking in
    /// pixels divided by the font size is the em fraction, scaled to 1/1000 em.
    /// </summary>
    public static int CharacterSpacing(double trackingPixels, double fontSize) =>
        fontSize <= 0 ? 0 : (int)Math.Round(trackingPixels / fontSize * 1000);
}
