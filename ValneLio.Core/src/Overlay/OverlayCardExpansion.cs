/*
 * Bounds how far overlay result cards grow past their default size. Scaled zooms a size with
 * rounding, and Available removes a fixed margin from the work area. Fitted clamps a wanted size
 * between the default and the smaller of the available space and twice the default. ResultCardSize
 * builds a wanted size from measured text and passes it through Fitted. A choice widens sideways,
 * while other kinds grow downward and switch to a wider card when the height cap would be
 * exceeded. ResultLayout holds the chrome metrics that both the height estimate and the text width
 * come from.
 */
using System;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Overlay;

/// <summary>How far a result card may grow past its default size to fit its text, bounded by the work area.</summary>
public static class OverlayCardExpansion
{
    public const double MinimumGrowth = 8;
    public const double MaximumGrowthFactor = 2;
    public const double WideTextCardWidth = 520;
    public const double MeasureSlack = 4;

    /// <summary>
    /// Rounding is half away from zero: at zoom 1.25, 700 × 524 becomes 875 × 655.
    /// </summary>
    public static SizeD Scaled(SizeD size, double zoom) =>
        new(Math.Round(size.W * zoom, MidpointRounding.AwayFromZero), Math.Round(size.H * zoom, MidpointRounding.AwayFromZero));

    /// <summary>The work area less its margin.</summary>
    public static SizeD Available(SizeD workArea)
    {
        // The 28 comes off each axis in total; a work area under 28 gives 0, not a negative size.
        const double margin = 28;
        return new SizeD(Math.Max(0, workArea.W - margin), Math.Max(0, workArea.H - margin));
    }

    /// <summary>The wanted size, never below the default and never past the available area or twice the default.</summary>
    public static SizeD Fitted(SizeD wanted, SizeD defaultSize, SizeD workArea)
    {
        var available = Available(workArea);
        var maxWidth = Math.Min(available.W, defaultSize.W * MaximumGrowthFactor);
        var maxHeight = Math.Min(available.H, defaultSize.H * MaximumGrowthFactor);
        // The wanted size is rounded up, capped, then floored at the default, so the default wins
        // when the work area is smaller. For a 350 × 214 default on 1920 × 1080, a wanted 900 ×
        // 300 becomes 700 × 300.
        return new SizeD(
            Math.Max(defaultSize.W, Math.Min(Math.Ceiling(wanted.W), maxWidth)),
            Math.Max(defaultSize.H, Math.Min(Math.Ceiling(wanted.H), maxHeight)));
    }

    /// <summary>
    /// True when either dimension grows by at least 8.
    /// </summary>
    public static bool CanExpand(SizeD expanded, SizeD defaultSize) =>
        expanded.W - defaultSize.W >= MinimumGrowth || expanded.H - defaultSize.H >= MinimumGrowth;

    /// <summary>
    /// Sizes within half a unit on both axes count as equal.
    /// </summary>
    public static bool SameSize(SizeD a, SizeD b) =>
        Math.Abs(a.W - b.W) < 0.5 && Math.Abs(a.H - b.H) < 0.5;

    /// <summary>The size a result card needs for its text. A choice grows sideways; other answers grow downwards, and widen to
    /// <see cref="WideTextCardWidth"/> when the height would run out.</summary>
    public static SizeD ResultCardSize(string text, OverlayKind kind, double textScale, double zoom, bool hasCountdown, SizeD workArea, ICardTextMeasurer measurer)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(measurer);

        var defaultSize = Scaled(OverlayPlan.Size(kind), zoom);
        var scale = textScale * zoom;

        // Height depends on card width because the answer text wraps at AnswerTextWidth.
        double Height(double cardWidth) =>
            ResultLayout.ChromeHeight(hasCountdown, zoom)
            + AnswerHeight(text, kind, scale, ResultLayout.AnswerTextWidth(cardWidth), measurer)
            + MeasureSlack;

        var wideWidth = Math.Round(WideTextCardWidth * zoom, MidpointRounding.AwayFromZero);

        if (kind == OverlayKind.Choice)
        {
            // 2 × 1 + 2 × 12 = 26.
            const double sidePadding = 2 * ResultLayout.BorderWidth + 2 * ResultLayout.HorizontalPadding;
            // A choice keeps the default height and grows only sideways, up to the wide width.
            var width = Math.Min(wideWidth, measurer.TextWidth(text, CardTextStyle.ChoiceHeavy, ResultLayout.ChoicePointSize * scale) + sidePadding + MeasureSlack);
            return Fitted(new SizeD(width, defaultSize.H), defaultSize, workArea);
        }

        var wanted = new SizeD(defaultSize.W, Height(defaultSize.W));
        var available = Available(workArea);
        var maxHeight = Math.Min(available.H, defaultSize.H * MaximumGrowthFactor);
        // Widening happens only when the work area can hold the wide card; the height is then
        // remeasured at that width, so it is usually shorter.
        if (wanted.H > maxHeight && available.W >= wideWidth)
        {
            wanted = new SizeD(wideWidth, Height(wideWidth));
        }
        return Fitted(wanted, defaultSize, workArea);
    }

    public static double AnswerHeight(string text, OverlayKind kind, double scale, double width, ICardTextMeasurer measurer)
    {
        ArgumentNullException.ThrowIfNull(measurer);
        // Answers use their own style at 16 points; every other kind uses the body style at 13.
        return kind == OverlayKind.Answers
            ? measurer.TextHeight(text, CardTextStyle.Answers, ResultLayout.AnswersPointSize * scale, width)
            : measurer.TextHeight(text, CardTextStyle.Body, ResultLayout.BodyPointSize * scale, width);
    }

    /// <summary>The result card's fixed chrome.</summary>
    public static class ResultLayout
    {
        public const double BorderWidth = 1;
        public const double HeaderHeight = 36;
        public const double BodyTopPadding = 10;
        public const double HorizontalPadding = 12;
        public const double BottomPadding = 12;
        public const double CountdownTopMargin = 10;
        public const double CountdownHeight = 3;
        public const double FooterTopMargin = 8;
        public const double FooterHeight = 24;
        public const double StripClearance = 24;
        public const double ChoicePointSize = 52;
        public const double AnswersPointSize = 16;
        public const double BodyPointSize = 13;

        /// <summary>
        /// The header is rounded after zooming, the footer is zoomed without rounding, and the rest
        /// stays fixed. At zoom 1 with a countdown: 2 + 36 + 10 + 13 + 8 + 24 + 12 = 105.
        /// </summary>
        public static double ChromeHeight(bool hasCountdown, double zoom = 1) =>
            2 * BorderWidth
            + Math.Round(HeaderHeight * zoom, MidpointRounding.AwayFromZero)
            + BodyTopPadding
            + (hasCountdown ? CountdownTopMargin + CountdownHeight : 0)
            + FooterTopMargin
            + FooterHeight * zoom
            + BottomPadding;

        /// <summary>
        /// A 350-wide card leaves 350 − 2 − 24 − 24 = 300 for the answer text.
        /// </summary>
        public static double AnswerTextWidth(double cardWidth) =>
            cardWidth - 2 * BorderWidth - 2 * HorizontalPadding - StripClearance;
    }
}
