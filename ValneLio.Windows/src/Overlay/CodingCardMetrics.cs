using System;
using ValneLio.Core.Models;
using ValneLio.Core.Text;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// The LeetCode card's one set of numbers, in DIPs at 100% text.
/// </summary>
public static class CodingCardMetrics
{
    /// <summary>Everything visible. Content grows to exactly this height and no further.</summary>
    public const double Width = 700;
    /// <summary>
    /// Header 36 plus body 486 take 522 of this height.
    /// </summary>
    public const double Height = 524;

    /// <summary>The header row: the step label and title, then the copy/close buttons.</summary>
    public const double HeaderHeight = 36;

    /// <summary>
    /// This card's body slot, so a step is laid out at a bounded height and scrolls.
    /// </summary>
    public const double BodyHeight = 486;

    /// <summary>
    /// The card's text scale: the overlay's text scaling factor for
    /// <paramref name="percent"/>, times <see cref="TextBoost"/>.
    /// </summary>
    public static double TextScale(double percent) => OverlayTextScaling.Factor(percent) * TextBoost;

    /// <summary>How much larger this card's text is than the overlay's.</summary>
    public const double TextBoost = 1.3;

    /// <summary>The body's padding.</summary>
    public const double BodyPaddingTop = 10;
    /// <summary>
    /// With a title block of 32 at scale 1.3, CodeBoxMaxHeight gives 486 − 10 − 12 − 32 − 4 = 428.
    /// </summary>
    public const double BodyPaddingBottom = 12;

    /// <summary>
    /// A step's title size, and the gap beneath it.
    /// </summary>
    public const double StepTitleSize = 15;
    /// <summary>
    /// TitleBlockHeight rounds the title line (size × scale × 1.25) up before adding this gap: at
    /// scale 1.3 that is ceil(24.375) + 7 = 32.
    /// </summary>
    public const double StepTitleBottom = 7;

    /// <summary>The code viewer's font size and line height.</summary>
    public const double CodeSize = 10.5;
    public const double CodeLineHeight = 1.6;

    public const double CodeVerticalPadding = 7;

    /// <summary>A line-number gutter's width when the step carries one.</summary>
    public const double GutterWidth = 24;
    public const double GutterGap = 10;

    /// <summary>Slack for the tallest glyph and rounding ink that would otherwise scroll one DIP.</summary>
    public const double CodeBoxFootSlack = 4;

    /// <summary>The pips' height and spacing.</summary>
    public const double PipHeight = 3;
    /// <summary>
    /// PipWidth drops from 14 to 10 at six steps, so five steps still draw 14 wide.
    /// </summary>
    public const double PipSpacing = 2;

    public const double HeaderSpacing = 8;

    /// <summary>The step buttons.</summary>
    public const double NavButtonSpacing = 2;
    public const double NavButtonSize = 22;

    /// <summary>
    /// A step title's block height at a text scale: the title line and the gap below it.
    /// </summary>
    public static double TitleBlockHeight(double scale) => Math.Ceiling(StepTitleSize * scale * 1.25) + StepTitleBottom;

    /// <summary>The code box's maximum height from <paramref name="scale"/> — the padded slot less the title.</summary>
    public static double CodeBoxMaxHeight(double scale) =>
        BodyHeight - BodyPaddingTop - BodyPaddingBottom - TitleBlockHeight(scale) - CodeBoxFootSlack;

    /// <summary>Pip width from <paramref name="count"/> steps — 14 below six steps, 10 from six on.</summary>
    public static double PipWidth(int count) => count >= 6 ? 10 : 14;

    /// <summary>
    /// A complexity note's foreground resource key.
    /// </summary>
    public static string ComplexityToken(ComplexityRating rating) => rating switch
    {
        ComplexityRating.Good => "OverlayComplexityGood",
        ComplexityRating.Fair => "OverlayComplexityFair",
        ComplexityRating.Poor => "OverlayComplexityPoor",
        _ => "OverlayCardText",
    };
}
