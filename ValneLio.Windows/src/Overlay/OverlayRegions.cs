using ValneLio.Core.Platform;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// Shared geometry every platform surface agrees on, so no adapter redefines what clipped means.
/// </summary>
public static class OverlayRegions
{
    /// <summary>
    /// The intersection of <paramref name="region"/> with <paramref name="clip"/>, or <see langword="null"/> when they
    /// are disjoint or touch only at an edge.
    /// </summary>
    public static RectI? Clip(RectI region, RectI clip)
    {
        var left = Math.Max(region.X, clip.X);
        var top = Math.Max(region.Y, clip.Y);
        // Right and bottom are exclusive edges. Region (0,0,10,10) with clip (5,5,10,10) gives
        // left 5, top 5, right 10, bottom 10, so (5,5,5,5).
        var right = Math.Min(region.X + region.Width, clip.X + clip.Width);
        var bottom = Math.Min(region.Y + region.Height, clip.Y + clip.Height);
        // Using <= makes edge contact count as disjoint. Region (0,0,10,10) with clip (10,0,5,5)
        // gives left = right = 10, so null.
        if (right <= left || bottom <= top)
        {
            return null;
        }

        return new RectI(left, top, right - left, bottom - top);
    }
}
