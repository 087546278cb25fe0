/*
 * Computes the size an expanded live-coding card needs so that its tallest step and widest code
 * line fit. Wanted measures every step through the supplied ICardTextMeasurer. Code steps count by
 * widest line and line count, and text steps by wrapped prose height plus an optional complexity
 * sub-card. The fallback prose competes for height as well. Width is settled first because
 * text-step heights depend on it. Expanded derives a width cap from the zoomed default and the
 * work area, then clamps the result through OverlayCardExpansion.Fitted.
 */
using System;
using System.Collections.Generic;
using ValneLio.Core.Platform;
using ValneLio.Core.Text;

namespace ValneLio.Core.Overlay;

/// <summary>The expanded live-coding card: its default size and the size its steps need, bounded by the work area.</summary>
public static class CodingCardExpandedSize
{
    public const double Width = 700;
    public const double Height = 524;
    public const double HeaderHeight = 36;
    public const double BodyPaddingTop = 10;
    public const double BodyPaddingBottom = 12;
    public const double BodyPaddingSide = 12;
    public const double StepTitleSize = 15;
    public const double StepTitleBottom = 7;
    public const double CodeSize = 10.5;
    public const double CodeLineHeight = 1.6;
    public const double CodeVerticalPadding = 7;
    public const double GutterWidth = 24;
    public const double GutterGap = 10;
    public const double CodeTrailingPadding = 12;
    public const double CodeBoxBorder = 2;
    public const double FootSlack = 4;
    public const double FootRowSpacing = 6;
    public const double ProseRightMargin = 12;
    public const double ProseSize = 12;

    public static SizeD DefaultSize => new(Width, Height);

    /// <summary>
    /// The title line is the scaled title size times 1.25, rounded up, plus the fixed gap below it;
    /// at scale 1 that is ceil(18.75) + 7 = 26.
    /// </summary>
    public static double TitleBlockHeight(double scale) =>
        Math.Ceiling(StepTitleSize * scale * 1.25) + StepTitleBottom;

    /// <summary>
    /// Only the gutter scales; border, gap and trailing padding stay fixed, so scale 1 gives 2 + 24
    /// + 10 + 12 = 48 and scale 2 gives 72.
    /// </summary>
    public static double CodeBoxChromeWidth(double scale) =>
        CodeBoxBorder + GutterWidth * scale + GutterGap + CodeTrailingPadding;

    /// <summary>The widest line of the code, tabs counted as four spaces.</summary>
    public static double WidestLine(string code, double scale, ICardTextMeasurer measurer)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(measurer);

        double widest = 0;
        foreach (var line in code.Split('\n'))
        {
            // Tabs are widened before measuring, and a '\r' left by CRLF text is trimmed so it
            // adds no width; an empty string measures as one empty line.
            var text = line.Replace("\t", "    ", StringComparison.Ordinal).TrimEnd('\r');
            widest = Math.Max(widest, measurer.TextWidth(text, CardTextStyle.Code, CodeSize * scale));
        }
        return widest;
    }

    /// <summary>
    /// With 400 of code at scale 1: 2 + 24 + 48 + 400 + 4 = 478.
    /// </summary>
    public static double CardWidth(double codeWidth, double scale) =>
        2 + 2 * BodyPaddingSide + CodeBoxChromeWidth(scale) + codeWidth + FootSlack;

    /// <summary>
    /// Each code line adds size × scale × 1.6; ten lines at scale 1 give 26 + 168 + 14 + 2 = 210.
    /// </summary>
    public static double CodeStepHeight(int lineCount, double scale) =>
        TitleBlockHeight(scale) + lineCount * CodeSize * scale * CodeLineHeight + 2 * CodeVerticalPadding + CodeBoxBorder;

    /// <summary>The prose's height with its bold and code markers stripped.</summary>
    public static double ProseHeight(string text, double width, double scale, ICardTextMeasurer measurer)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(measurer);

        // FootSlack is added after the measurer returns, so even empty prose is at least 4 tall.
        var plain = text.Replace("**", "", StringComparison.Ordinal).Replace("`", "", StringComparison.Ordinal);
        return measurer.TextHeight(plain, CardTextStyle.Prose, ProseSize * scale, width) + FootSlack;
    }

    public static double SubCardHeight(double scale, ICardTextMeasurer measurer)
    {
        ArgumentNullException.ThrowIfNull(measurer);

        var line = measurer.LineHeight(CardTextStyle.UiLine, CodeSize * scale);
        var boldLine = measurer.LineHeight(CardTextStyle.UiBoldLine, StepTitleSize * scale);
        // A first row at least 18 scaled points tall that fits both the UI line plus 2 × scale and
        // the bold line, then 1, then a second row at least 13 scaled points, then a fixed 10.
        return Math.Max(Math.Max(line + 2 * scale, boldLine), 18 * scale) + 1 + Math.Max(line, 13 * scale) + 8 + 2;
    }

    /// <summary>
    /// Unlike CodeBoxChromeWidth, this subtracts the unscaled gutter width.
    /// </summary>
    public static double ProseWidth(double cardWidth) =>
        cardWidth - CodeBoxBorder - GutterWidth - ProseRightMargin;

    public static double TextStepHeight(CodingStep step, double cardWidth, double scale, ICardTextMeasurer measurer)
    {
        ArgumentNullException.ThrowIfNull(step);

        // A complexity sub-card adds an 8 gap on top of its own height.
        return TitleBlockHeight(scale)
            + ProseHeight(step.Body, ProseWidth(cardWidth), scale, measurer)
            + (step.ShowsComplexity ? 8 + SubCardHeight(scale, measurer) : 0);
    }

    /// <summary>
    /// Only the header scales with zoom, rounded half away from zero; at zoom 1.5 with content 200
    /// the height is 2 + 54 + 10 + 12 + 200 + 4 + 6 = 288.
    /// </summary>
    public static double CardHeight(double contentHeight, double zoom = 1) =>
        2 + Math.Round(HeaderHeight * zoom, MidpointRounding.AwayFromZero)
        + BodyPaddingTop + BodyPaddingBottom
        + contentHeight
        + FootSlack + FootRowSpacing;

    /// <summary>The size the tallest step and the widest code line want, no narrower than the default and no wider than <paramref name="maxWidth"/>.</summary>
    public static SizeD Wanted(IReadOnlyList<CodingStep> steps, string? fallback, double scale, double zoom, double maxWidth, ICardTextMeasurer measurer)
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(measurer);

        var defaultSize = OverlayCardExpansion.Scaled(DefaultSize, zoom);

        // Null marks that no code step exists, so a text-only card gets codeCardWidth 0 and keeps
        // the default width.
        double? widestCode = null;
        foreach (var step in steps)
        {
            if (step.Kind == CodingStepKind.Code)
            {
                var lineWidth = WidestLine(step.Code, scale, measurer);
                widestCode = widestCode is { } widest ? Math.Max(widest, lineWidth) : lineWidth;
            }
        }

        var codeCardWidth = widestCode is { } codeWidth ? CardWidth(codeWidth, scale) : 0;
        // The code card width is floored at the default and capped at maxWidth, and a maxWidth
        // below the default yields the default; with default 700 and cap 1400, code 900 gives 900
        // and code 1600 gives 1400.
        var width = Math.Min(Math.Max(maxWidth, defaultSize.W), Math.Max(defaultSize.W, codeCardWidth));

        double content = 0;
        foreach (var step in steps)
        {
            // The content height is the tallest single step, not a sum; the line count includes
            // the empty piece after a trailing '\n'.
            var stepHeight = step.Kind == CodingStepKind.Code
                ? CodeStepHeight(step.Code.Split('\n').Length, scale)
                : TextStepHeight(step, width, scale, measurer);
            content = Math.Max(content, stepHeight);
        }
        if (fallback != null)
        {
            content = Math.Max(content, ProseHeight(fallback, ProseWidth(width), scale, measurer));
        }

        // Height is floored at the zoomed default, with no cap here; Expanded caps it through
        // Fitted.
        return new SizeD(width, Math.Max(defaultSize.H, CardHeight(content, zoom)));
    }

    public static SizeD Expanded(IReadOnlyList<CodingStep> steps, string? fallback, double textScale, double zoom, SizeD workArea, ICardTextMeasurer measurer)
    {
        var defaultSize = OverlayCardExpansion.Scaled(DefaultSize, zoom);
        var available = OverlayCardExpansion.Available(workArea);
        // This is the same width cap Fitted applies, so text steps wrap at the width the card will
        // receive. Glyph sizes use textScale × zoom, while the header uses zoom alone.
        var maxWidth = Math.Min(available.W, defaultSize.W * OverlayCardExpansion.MaximumGrowthFactor);
        return OverlayCardExpansion.Fitted(Wanted(steps, fallback, textScale * zoom, zoom, maxWidth, measurer), defaultSize, workArea);
    }
}
