using System;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Overlay;

/// <summary>The zoom that keeps a card the same physical size across displays, allowing for the longer viewing distance of a desktop monitor.</summary>
public static class OverlayCardDisplayScale
{
    public const double MacReferenceMillimetresPerPoint = 0.1975;
    public const double WindowsReferenceLaptopWidthMm = 309;
    public const double WindowsReferenceLaptopWidthDip = 1280;
    public const double ReferenceMillimetresPerPoint = 0.2387;

    public const double LaptopDiagonalInches = 17;
    public const double DesktopDiagonalInches = 24;
    public const double DesktopDistance = 1.3;

    public const double Minimum = 0.85;
    public const double Maximum = 1.4;
    public const double Step = 0.05;

    /// <summary>Relative viewing distance: 1 up to a laptop's diagonal, <see cref="DesktopDistance"/> from a desktop's, linear between.</summary>
    public static double ViewingDistance(double diagonalInches)
    {
        if (diagonalInches <= LaptopDiagonalInches) return 1;
        if (diagonalInches >= DesktopDiagonalInches) return DesktopDistance;

        // For example, 20.5 inches gives t = 0.5 and a distance of 1.15.
        var t = (diagonalInches - LaptopDiagonalInches) / (DesktopDiagonalInches - LaptopDiagonalInches);
        return 1 + t * (DesktopDistance - 1);
    }

    public static double DisplayZoom(OverlayDisplayMetrics? metrics) => DisplayZoom(metrics, ReferenceMillimetresPerPoint);

    /// <summary>The zoom in <see cref="Step"/>s between <see cref="Minimum"/> and <see cref="Maximum"/>; 1 when the metrics are missing or implausible.</summary>
    public static double DisplayZoom(OverlayDisplayMetrics? metrics, double referenceMillimetresPerPoint)
    {
        // Missing or implausible metrics leave the card at zoom 1.
        if (metrics is not { } m || !IsPlausible(m)) return 1;

        var millimetresPerPoint = m.PhysicalWidthMm / m.PointWidth;
        var diagonalInches = Math.Sqrt(m.PhysicalWidthMm * m.PhysicalWidthMm + m.PhysicalHeightMm * m.PhysicalHeightMm) / 25.4;
        // Example: 600 × 340 mm at 2560 points is 0.234375 mm per point, about 27 inches, so
        // distance 1.3. Then 0.2387 × 1.3 / 0.234375 / 0.05 ≈ 26.5, rounded to 26 steps, which
        // gives 1.3.
        var steps = Math.Round(referenceMillimetresPerPoint * ViewingDistance(diagonalInches) / millimetresPerPoint / Step, MidpointRounding.AwayFromZero);
        // Rounding to four places removes floating noise left by steps × Step.
        return Math.Round(Math.Clamp(steps * Step, Minimum, Maximum), 4);
    }

    /// <summary>The display zoom, lowered when a card of <paramref name="cardSize"/> would not fit the work area at it.</summary>
    public static double Resolve(OverlayDisplayMetrics? metrics, SizeD cardSize, SizeD? workArea)
    {
        var zoom = DisplayZoom(metrics);
        // With no work area or an empty card size, the display zoom stands as it is.
        if (workArea is not { } area || cardSize.W <= 0 || cardSize.H <= 0) return zoom;

        var available = OverlayCardExpansion.Available(area);
        if (available.W <= 0 || available.H <= 0) return zoom;

        var fit = Math.Min(available.W / cardSize.W, available.H / cardSize.H);
        // The zoom is only ever lowered to fit, never raised.
        if (zoom <= fit) return zoom;

        // The epsilon keeps an exact multiple such as 1.1 from flooring to 1.05. Below Minimum the
        // raw fit is returned, which may be less than Minimum.
        var stepped = Math.Round(Math.Floor(fit / Step + 1e-9) * Step, 4);
        return stepped >= Minimum ? stepped : fit;
    }

    /// <summary>
    /// The ranges also reject zero, negative and NaN sizes before they reach any division.
    /// </summary>
    private static bool IsPlausible(OverlayDisplayMetrics m) =>
        double.IsFinite(m.PhysicalWidthMm) && double.IsFinite(m.PhysicalHeightMm) && double.IsFinite(m.PointWidth) &&
        m.PhysicalWidthMm >= 20 && m.PhysicalWidthMm <= 3000 &&
        m.PhysicalHeightMm >= 20 && m.PhysicalHeightMm <= 3000 &&
        m.PointWidth >= 320;
}
