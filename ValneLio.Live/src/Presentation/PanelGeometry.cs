using ValneLio.Live.Config;

namespace ValneLio.Live.Presentation;

/// A panel rectangle in screen points (top-left origin, the coordinate frame every OS exposes).
/// A value type with API-equivalent operations so the window layer and the tests share one
/// vocabulary.
public readonly record struct PanelRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// Overlap rectangle; empty when the two do not touch.
    public PanelRect Intersect(PanelRect o)
    {
        var left = Math.Max(X, o.X);
        var top = Math.Max(Y, o.Y);
        var right = Math.Min(Right, o.Right);
        var bottom = Math.Min(Bottom, o.Bottom);
        // Strict comparisons mean rectangles that only share an edge give default, a zero-size
        // rectangle, so the overlap area is 0.
        return right > left && bottom > top
            ? new PanelRect(left, top, right - left, bottom - top)
            : default;
    }

    /// Smallest rectangle covering both; an empty operand contributes nothing.
    public PanelRect Union(PanelRect o)
    {
        // Returns the other operand as is, so the union of two empty rectangles is the second one.
        if (IsEmpty) return o;
        if (o.IsEmpty) return this;
        var left = Math.Min(X, o.X);
        var top = Math.Min(Y, o.Y);
        return new PanelRect(left, top,
            Math.Max(Right, o.Right) - left, Math.Max(Bottom, o.Bottom) - top);
    }

    /// <summary>
    /// Inclusive on every edge: a rectangle contains itself and any rectangle flush with its
    /// borders.
    /// </summary>
    public bool Contains(PanelRect o) =>
        o.X >= X && o.Y >= Y && o.Right <= Right && o.Bottom <= Bottom;

    /// <summary>
    /// Half-open: the right and bottom edges are excluded, so a point on a shared border belongs to
    /// only one of two adjacent rectangles.
    /// </summary>
    public bool Contains(double px, double py) =>
        px >= X && py >= Y && px < Right && py < Bottom;
}

/// One display in points: its full bounds and its work area (bounds minus the taskbar or dock).
public sealed record PanelScreen(PanelRect Bounds, PanelRect WorkArea, bool IsPrimary);

/// <summary>
/// Where the two presentation panels live on screen. Pure arithmetic over screen rectangles, so
/// the device contract (teleprompter sits directly under the camera, both panels snap into the
/// work area, no overlap rule) is testable without a display.
///
/// Coordinates are screen points with a top-left origin; Y grows downward.
/// </summary>
public static class LivePanelGeometry
{
    /// Teleprompter panel width in points.
    public const double TeleprompterWidth = 620;

    /// Answers panel size in points (width, maximum height). The height is what the user resizes.
    public const double AnswersWidth = 460;
    public const double AnswersHeight = 600;

    /// Vertical gap between the top of the work area (below the camera) and the panel.
    public const double CameraGap = 4;

    /// Minimum visible area for a restored frame to count as still on screen.
    public const double MinimumVisibleArea = 1600;

    /// Teleprompter line metrics: the focus line box, the smaller question and caption bands,
    /// the scale of the dimmed context lines and the gap between lines. Fractional heights are
    /// rounded up before they become a panel height.
    public const double LineHeight = 36;
    public const double QuestionLineHeight = 18;
    public const double CaptionLineHeight = 22;
    public const double DimScale = 0.72;
    public const double LineGap = 4;

    /// Vertical room under the teleprompter lines reserved for one translation.
    public const double TranslationReserve = 74;

    /// Most lines a translation may take.
    public const int TranslationLineLimit = 3;

    /// Translucent chip row above the teleprompter lines (language pickers plus the button),
    /// revealed on panel hover.
    public const double TranslationChipRowHeight = 20;

    /// Vertical room under the lines when transcript mode shows the rolling transcript:
    /// one read-only line in a caption band over one in the question band.
    /// Reserving it makes swapping the caption in and out of the transcript mode content-only.
    public static double TranscriptReserve => CaptionLineHeight + QuestionLineHeight;

    /// Height of the teleprompter's centered candidate lines for a window: one focus line plus a
    /// dimmed band of one or two lines before and after.
    public static double LinesHeight(int contextLines)
    {
        var band = LineHeight * DimScale + LineGap;
        // The band is 36 × 0.72 + 4 = 29.92. One context line gives ceil(36 + 2 × 29.92) = 96; two
        // give ceil(36 + 4 × 29.92) = 156. Values outside 1..2 are clamped, so 0 acts as 1 and 5
        // acts as 2.
        return Math.Ceiling(LineHeight + 2 * Math.Clamp(contextLines, 1, 2) * band);
    }

    /// Vertical margins above and below the lines, per mode: seamless (4/4), with-translation
    /// (10/4, so nothing sits under the chip row), classic (10/20, deliberate air under the focus
    /// line). Transcript chrome (the question over the caption) keeps the seamless 4/4, so
    /// it pairs with seamless, never with translation.
    public static (double Top, double Bottom) ReadingMargins(
        bool transcript, bool translation = false) =>
        transcript ? (4, 4) : translation ? (10, 4) : (10, 20);

    /// Total teleprompter panel height: the lines plus the reading margins; transcript mode
    /// stacks a caption band and a question band under them, translation a reserve below.
    public static double TeleprompterHeight(int contextLines, bool transcript = false,
        bool translation = false)
    {
        var (top, bottom) = ReadingMargins(transcript, translation);
        // The chip row is added below only without transcript. Examples with one context line:
        // classic 96 + 10 + 20 = 126; translation 96 + 10 + 4 + 74 + 20 = 204; transcript plus
        // translation 96 + 4 + 4 + 40 + 74 = 218.
        var translationBelow = translation
            ? TranslationReserve + (transcript ? 0 : TranslationChipRowHeight)
            : 0;
        return LinesHeight(contextLines) + top + bottom +
            (transcript ? TranscriptReserve : 0) + translationBelow;
    }

    /// <summary>
    /// Prefers the primary display, then the first in the list; null only for an empty list.
    /// </summary>
    private static PanelScreen? Main(IReadOnlyList<PanelScreen> screens) =>
        screens.FirstOrDefault(s => s.IsPrimary) ?? screens.FirstOrDefault();

    /// A frame of the given size, centered horizontally on the main screen's work area and
    /// sitting <see cref="CameraGap"/> below its top edge, where the camera sits. With no
    /// display (background window) a zero-origin frame stands in.
    public static PanelRect UnderCamera(double width, double height,
        IReadOnlyList<PanelScreen> screens)
    {
        var main = Main(screens);
        return main is null
            ? new PanelRect(0, 0, width, height)
            : new PanelRect(main.WorkArea.CenterX - width / 2, main.WorkArea.Y + CameraGap,
                width, height);
    }

    /// The opening teleprompter frame for a window configuration (height follows the
    /// context-lines, transcript, and translation settings).
    public static PanelRect TeleprompterFrame(int contextLines, bool transcript,
        IReadOnlyList<PanelScreen> screens, bool translation = false) =>
        UnderCamera(TeleprompterWidth, TeleprompterHeight(contextLines, transcript, translation), screens);

    /// The opening answers frame: top-right of the main work area, inset by the chip row height.
    /// If the screen is too small, the height shrinks to what fits between the insets; Clamp
    /// never resizes on its own.
    public static PanelRect AnswersFrame(IReadOnlyList<PanelScreen> screens)
    {
        var main = Main(screens);
        if (main is null) return new PanelRect(0, 0, AnswersWidth, AnswersHeight);
        // Leaves one chip-row inset above and below. A 500-point work area gives 500 − 40 = 460
        // instead of 600.
        var height = Math.Min(AnswersHeight, main.WorkArea.Height - 2 * TranslationChipRowHeight);
        // The right edge sits 20 points inside the work area: X = Right − 460 − 20.
        return new PanelRect(main.WorkArea.Right - AnswersWidth - TranslationChipRowHeight,
            main.WorkArea.Y + TranslationChipRowHeight, AnswersWidth, height);
    }

    /// <summary>
    /// The frame forced fully onto the display work area that overlaps it the most; the size
    /// only shrinks where the work area is smaller than the frame.
    /// Returns null when no display overlaps the frame by at least
    /// <see cref="MinimumVisibleArea"/> (the display layout changed while the panel was away or
    /// hidden), in which case the caller re-opens in its default spot.
    /// </summary>
    public static PanelRect? Clamp(PanelRect frame, IReadOnlyList<PanelScreen> screens)
    {
        PanelScreen? best = null;
        var bestArea = 0.0;
        foreach (var s in screens)
        {
            var overlap = s.WorkArea.Intersect(frame);
            var area = overlap.Width * overlap.Height;
            // Ties keep the earlier display. A display with no overlap has area 0 and is never
            // chosen.
            if (area <= bestArea) continue;
            bestArea = area;
            best = s;
        }
        // 1600 square points is, for example, a 40 × 40 patch of the frame still on the display.
        if (best is null || bestArea < MinimumVisibleArea) return null;
        var wa = best.WorkArea;
        // The size shrinks only when the frame exceeds the work area. After this, w ≤ wa.Width and
        // h ≤ wa.Height, so the position ranges below are never inverted.
        var w = Math.Min(frame.Width, wa.Width);
        var h = Math.Min(frame.Height, wa.Height);
        // Pushes the frame in from the left or top first, then back from the right or bottom. A
        // frame at X −50 with width 300 on a work area 0..1000 lands at X 0.
        return new PanelRect(
            Math.Min(Math.Max(frame.X, wa.X), wa.Right - w),
            Math.Min(Math.Max(frame.Y, wa.Y), wa.Bottom - h),
            w, h);
    }

    /// <summary>
    /// What a panel must ALWAYS do with a frame: stay fully on a display. A frame
    /// no display can hold within the visibility margin falls back to the caller's default
    /// spot; every position a panel is allowed to be in comes from here, never from a raw
    /// restored or dragged rectangle.
    /// </summary>
    public static PanelRect Settle(PanelRect frame, IReadOnlyList<PanelScreen> screens,
        PanelRect fallback) =>
        Clamp(frame, screens) ?? fallback;

    /// A frame resized on its bottom edge: top-left and width kept.
    public static PanelRect Resized(PanelRect frame, double height) =>
        frame with { Height = height };
}
