using ValneLio.Core.Platform;

namespace ValneLio.Core.Overlay;

/// <summary>
/// Where the confirmation card stands: its preferred frame clamped to the work area, moved beside an occupied region it would
/// otherwise overlap.
/// </summary>
public static class LiveCodingConfirmPlacement
{
    /// <param name="occupied">A region the card must keep clear of, or <c>null</c> when there is none.</param>
    /// <param name="work">The work area the card has to stay on.</param>
    /// <returns>The clamped preferred frame when it keeps <paramref name="gap"/> clear of <paramref name="occupied"/>; otherwise the first
    /// neighbouring position that lies on the work area and does not overlap it; otherwise the clamped preferred frame.</returns>
    public static RectD CardFrame(RectD preferred, RectD? occupied, RectD work, double gap = 10)
    {
        // The overlap test uses the clamped frame, because that is what would actually show.
        var clamped = OverlayCardPlacement.Clamped(preferred, work);

        // Only the preferred frame must keep the gap. The neighbours below are built a gap away
        // and tested against the bare region.
        if (occupied is not RectD occ || !Intersects(Inflate(occ, gap), clamped))
        {
            return clamped;
        }

        // Candidates take the preferred size, not the clamped one.
        var size = preferred.Width;
        var height = preferred.Height;

        // Order is preference: left, right, above, below. The first that passes wins.
        var anchors = new[]
        {
            new RectD(occ.X - gap - size, occ.Y, size, height),          // to the left of the occupied region
            new RectD(occ.X + occ.Width + gap, occ.Y, size, height),      // to the right of it
            new RectD(occ.X, occ.Y - gap - height, size, height),         // above it
            new RectD(occ.X, occ.Y + occ.Height + gap, size, height),     // below it
        };
        foreach (var candidate in anchors)
        {
            var c = OverlayCardPlacement.Clamped(candidate, work);
            // Clamping can slide a candidate back over the region, so overlap is retested after
            // clamping. Contains rejects a card larger than the work area.
            if (Contains(work, c) && !Intersects(c, occ))
            {
                return c;
            }
        }

        // When no neighbour fits, the card may still overlap the occupied region.
        return clamped;
    }

    private static RectD Inflate(RectD r, double by) =>
        new(r.X - by, r.Y - by, r.Width + 2 * by, r.Height + 2 * by);

    /// <summary>
    /// A rectangle with zero or negative width or height never intersects anything. Rectangles that
    /// only touch at an edge do not count.
    /// </summary>
    internal static bool Intersects(RectD a, RectD b) =>
        a.Width > 0 && a.Height > 0 && b.Width > 0 && b.Height > 0 &&
        a.X < b.X + b.Width && b.X < a.X + a.Width &&
        a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;

    internal static bool Contains(RectD outer, RectD inner) =>
        inner.X >= outer.X && inner.Y >= outer.Y &&
        inner.X + inner.Width <= outer.X + outer.Width &&
        inner.Y + inner.Height <= outer.Y + outer.Height;
}
