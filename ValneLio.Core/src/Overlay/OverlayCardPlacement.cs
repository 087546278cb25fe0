using ValneLio.Core.Models;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Overlay;

/// <summary>A corner of the work area, named by which horizontal and which vertical edge it hugs rather than by a position in the fixed grid.</summary>
public enum OverlayCardCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

/// <summary>Where a card sits, kept as a corner plus a fractional offset from it, so the same card restored under a different work area lands the same way instead of snapping to its corner.</summary>
public sealed record OverlayCardAnchor(OverlayCardCorner Corner, double X, double Y)
{
    /// <summary>Hugs the left edge.</summary>
    public bool IsLeft => Corner is OverlayCardCorner.TopLeft or OverlayCardCorner.BottomLeft;

    /// <summary>Hugs the top edge.</summary>
    public bool IsTop => Corner is OverlayCardCorner.TopLeft or OverlayCardCorner.TopRight;

    /// <summary>The name this anchor is stored under — the same strings macOS writes in UserSettings, so settings move between platforms without translation (macOS OverlayCardCorner.rawValue).</summary>
    public static string Raw(OverlayCardCorner corner) => corner switch
    {
        OverlayCardCorner.TopLeft => "topLeft",
        OverlayCardCorner.TopRight => "topRight",
        OverlayCardCorner.BottomLeft => "bottomLeft",
        OverlayCardCorner.BottomRight => "bottomRight",
        _ => throw new ArgumentOutOfRangeException(nameof(corner)),
    };

    /// <summary>Reads a stored corner name, or null for a name this build does not know (macOS OverlayCardCorner(rawValue:)).</summary>
    public static OverlayCardCorner? Parse(string raw) => raw switch
    {
        "topLeft" => OverlayCardCorner.TopLeft,
        "topRight" => OverlayCardCorner.TopRight,
        "bottomLeft" => OverlayCardCorner.BottomLeft,
        "bottomRight" => OverlayCardCorner.BottomRight,
        _ => null,
    };

    /// <summary>The corner of the 3×3 position grid matching this anchor's corner.</summary>
    public OverlayPosition Position => Corner switch
    {
        OverlayCardCorner.TopLeft => OverlayPosition.TopLeft,
        OverlayCardCorner.TopRight => OverlayPosition.TopRight,
        OverlayCardCorner.BottomLeft => OverlayPosition.BottomLeft,
        _ => OverlayPosition.BottomRight,
    };
}

/// <summary>The freehand-placement arithmetic, kept free of any window so it is testable (macOS OverlayCardPlacement) — anchoring a rect to the work area it was dropped in, restoring it under another, and naming the display a centre falls on.</summary>
public static class OverlayCardPlacement
{
    /// <summary>Anchors a card's rect to the work area it was dropped in: the corner its centre sits nearest, and how far it stands off that corner as a fraction of that area's width and height.</summary>
    public static OverlayCardAnchor Anchor(RectD card, RectD work)
    {
        // A centre exactly on the work area's midline counts as right or bottom, because the
        // comparison is strict.
        var left = card.X + card.Width / 2 < work.X + work.Width / 2;
        var top = card.Y + card.Height / 2 < work.Y + work.Height / 2;
        var corner = (top, left) switch
        {
            (true, true) => OverlayCardCorner.TopLeft,
            (true, false) => OverlayCardCorner.TopRight,
            (false, true) => OverlayCardCorner.BottomLeft,
            _ => OverlayCardCorner.BottomRight,
        };
        // The inset is measured from the edge the corner hugs. For example, with work X 0, width
        // 1920 and a card at X 1500, width 350, the centre 1675 is right of 960. The inset is then
        // 1920 − 1850 = 70, stored as 70 / 1920 ≈ 0.036.
        var insetX = left ? card.X - work.X : work.X + work.Width - (card.X + card.Width);
        var insetY = top ? card.Y - work.Y : work.Y + work.Height - (card.Y + card.Height);
        // A card hanging past the edge gives a negative inset, which Fraction clamps to 0. A
        // zero-width or zero-height area stores 0.
        return new OverlayCardAnchor(corner, Fraction(insetX, work.Width), Fraction(insetY, work.Height));
    }

    /// <summary>A card's frame under an anchor, in absolute desktop coordinates: standing off the anchor's corner by its fractional inset, then pulled fully on-screen (macOS frame(size:anchor:in:)).</summary>
    public static RectD CardFrame(SizeD size, OverlayCardAnchor anchor, RectD work)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        // Stored fractions are clamped again, because out-of-range or non-finite values read back
        // from settings must not throw the card off-screen.
        var insetX = Unit(anchor.X) * work.Width;
        var insetY = Unit(anchor.Y) * work.Height;
        var x = anchor.IsLeft ? work.X + insetX : work.X + work.Width - insetX - size.W;
        var y = anchor.IsTop ? work.Y + insetY : work.Y + work.Height - insetY - size.H;
        // Under a smaller work area, the fractional inset plus the card's fixed size can overrun
        // the far edge, and clamping pulls it back.
        return Clamped(new RectD(x, y, size.W, size.H), work);
    }

    /// <summary>CardFrame, falling back to the fixed 3×3 position grid (OverlayPlan.Place) when no free anchor is supplied.</summary>
    public static RectD CardFrame(SizeD size, OverlayPosition position, RectD work, OverlayCardAnchor? anchor)
    {
        if (anchor is not null) return CardFrame(size, anchor, work);
        // Place gets an area at the origin and is then shifted by the exact double origin. This
        // way only the width and height are floored, and a fractional work-area origin is kept.
        var positioned = OverlayPlan.Place(position, size, new RectI(0, 0, (int)Math.Floor(work.Width), (int)Math.Floor(work.Height)));
        return positioned with { X = positioned.X + work.X, Y = positioned.Y + work.Y };
    }

    /// <summary>Pulls a frame fully inside the work area, keeping its size (macOS OverlayCardPlacement.clamped).</summary>
    public static RectD Clamped(RectD card, RectD work)
    {
        // A card at least as large as the area is pinned to the area's near edge. Otherwise the
        // Min/Max bounds would cross.
        var x = card.Width >= work.Width ? work.X : Math.Min(Math.Max(card.X, work.X), work.X + work.Width - card.Width);
        var y = card.Height >= work.Height ? work.Y : Math.Min(Math.Max(card.Y, work.Y), work.Y + work.Height - card.Height);
        return card with { X = x, Y = y };
    }

    /// <summary>The index of the display a frame's centre sits on, or — when it sits on no area — the one it last sat on (macOS OverlayCardPlacement.display).</summary>
    public static int? Display(RectD card, IReadOnlyList<RectD> workAreas, int? current)
    {
        ArgumentNullException.ThrowIfNull(workAreas);
        var centerX = card.X + card.Width / 2;
        var centerY = card.Y + card.Height / 2;
        for (var index = 0; index < workAreas.Count; index++)
        {
            var area = workAreas[index];
            // The test is half-open, so a centre on the shared edge of two adjacent areas matches
            // only the area that starts there. The first match wins.
            if (centerX >= area.X && centerX < area.X + area.Width && centerY >= area.Y && centerY < area.Y + area.Height) return index;
        }
        // A centre in a gap between displays, or off all of them, keeps the previous display. The
        // result is null only when none was known.
        return current;
    }

    /// <summary>distance / length, or zero for a length that is not positive.</summary>
    private static double Fraction(double distance, double length) => length > 0 ? Unit(distance / length) : 0;

    /// <summary>Clamps a value to [0, 1]; a non-finite value becomes zero.</summary>
    private static double Unit(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
}

/// <summary>The LeetCode edge tab's geometry beside a card (macOS OverlayCardTab) — a 16×44 band on the side with room, vertically centred on the card, standing 4 from the edge.</summary>
public static class OverlayCardTabGeometry
{
    public const double Width = 16, Height = 44, Gap = 4;

    /// <summary>The tab's frame: on the left when it fits inside some work area, or when there are no work areas; otherwise on the right (macOS OverlayCardTab.tabFrame).</summary>
    public static RectD Beside(RectD card, IReadOnlyList<RectD> workAreas, double scale = 1)
    {
        ArgumentNullException.ThrowIfNull(workAreas);
        var width = Width * scale;
        var height = Height * scale;
        var gap = Gap * scale;
        // Sizes are scaled and then rounded to whole pixels. For example, scale 1.25 gives a 20×55
        // tab 5 off the card.
        var y = Math.Round(card.Y + card.Height / 2 - height / 2);
        var left = new RectD(Math.Round(card.X - gap - width), y, Math.Round(width), Math.Round(height));
        // The left tab counts only if it lies wholly inside a single area; one straddling two
        // displays moves to the right.
        if (workAreas.Count == 0 || workAreas.Any(area => Contains(area, left))) return left;
        // The right-side fallback is not checked against any work area.
        return left with { X = Math.Round(card.X + card.Width + gap) };
    }

    /// <summary>The hover halo: the card joined to its tab in one rectangle, so the pointer may cross from either into the other (macOS OverlayCardTab.hoverRegion).</summary>
    public static RectD HoverRegion(RectD card, RectD tab)
    {
        var left = Math.Min(card.X, tab.X);
        var top = Math.Min(card.Y, tab.Y);
        var right = Math.Max(card.X + card.Width, tab.X + tab.Width);
        var bottom = Math.Max(card.Y + card.Height, tab.Y + tab.Height);
        return new RectD(left, top, right - left, bottom - top);
    }

    private static bool Contains(RectD outer, RectD inner) =>
        inner.X >= outer.X && inner.Y >= outer.Y && inner.X + inner.Width <= outer.X + outer.Width && inner.Y + inner.Height <= outer.Y + outer.Height;
}
