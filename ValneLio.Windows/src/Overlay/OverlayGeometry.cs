/*
 * Works out where the overlay card and its shadowed window belong on a monitor, without touching
 * any window. A plate is placed inside a logical work area whose origin is the work area's
 * top-left corner. FrameForPlate then grows the plate by ShadowMargin and converts both rectangles
 * to physical pixels through Dpi.ToPhysical. FrameForPhysicalPlate does the same growth for a
 * plate that is already physical, by scaling the margin instead. ToLogical goes back the other
 * way, and Union, ToD and ToI are small rectangle helpers.
 */
using System;
using System.Linq;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Windows.System;

namespace ValneLio.Windows.Overlay;

/// <summary>The card's shadow expansion beyond the plate. Coordinates only; no GDI.</summary>
public readonly record struct ShadowMarginD(double Left, double Top, double Right, double Bottom);

/// <summary>Candidate window frame plus the card plate. The window includes the shadow.</summary>
public readonly record struct OverlayFrame(RectI Window, RectI Plate);

/// <summary>
/// Pure overlay geometry. Callers own every window object; this calculates where it should
/// live. Logical coordinates are device-independent pixels, physical ones are desktop pixels;
/// the monitor scale converts between them.
/// </summary>
public static class OverlayGeometry
{
    /// <summary>
    /// The bottom margin is 28 against 16 on the other sides, so the window leaves more room below
    /// the plate than around it.
    /// </summary>
    public static readonly ShadowMarginD ShadowMargin = new(16, 16, 16, 28);

    public static SizeD LogicalWorkArea(MonitorGeometry monitor)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        // A scale of zero or less falls back to 1, so the division never fails or flips sign; at
        // scale 1.5 a 1920x1040 work area becomes 1280x693.33.
        double scale = monitor.Scale > 0 ? monitor.Scale : 1;
        return new(monitor.WorkArea.Width / scale, monitor.WorkArea.Height / scale);
    }

    public static RectD PlateLogical(
        OverlayKind kind, OverlayPosition position, MonitorGeometry monitor)
    {
        SizeD work = LogicalWorkArea(monitor);
        return OverlayPlan.Place(
            position,
            OverlayPlan.Size(kind),
            new(0, 0, (int)Math.Floor(work.W), (int)Math.Floor(work.H)));
    }

    /// Frame for a kind's standard card size.
    public static OverlayFrame Frame(
        OverlayKind kind, OverlayPosition position, MonitorGeometry monitor)
        => Frame(OverlayPlan.Size(kind), position, anchor: null, monitor);

    /// Anchored, fitted plate plus the window frame whose shadow sits beyond its edges.
    public static OverlayFrame Frame(
        SizeD size, OverlayPosition position, OverlayCardAnchor? anchor,
        MonitorGeometry monitor)
    {
        SizeD work = LogicalWorkArea(monitor);
        // The area is floored to whole logical pixels before placement, so 693.33 becomes 693,
        // matching PlateLogical.
        double areaW = Math.Floor(work.W), areaH = Math.Floor(work.H);
        RectD plate = OverlayCardPlacement.CardFrame(
            size,
            position,
            new(0, 0, areaW, areaH),
            anchor);
        return FrameForPlate(plate, monitor);
    }

    public static OverlayFrame FrameForPlate(RectD plate, MonitorGeometry monitor)
    {
        // A 400x300 plate at (100,50) gives a window at (84,34) sized 432x344.
        RectD window = new(
            plate.X - ShadowMargin.Left, plate.Y - ShadowMargin.Top,
            plate.Width + ShadowMargin.Left + ShadowMargin.Right,
            plate.Height + ShadowMargin.Top + ShadowMargin.Bottom);
        return new(Dpi.ToPhysical(window, monitor), Dpi.ToPhysical(plate, monitor));
    }

    public static OverlayFrame FrameForPhysicalPlate(RectI plate, double scale)
    {
        scale = scale > 0 ? scale : 1;
        // Each margin is rounded on its own at the physical scale; at 1.25 they become 20, 20, 20
        // and 35, so a 500-wide plate gets a 540-wide window.
        int left = (int)Math.Round(ShadowMargin.Left * scale);
        int top = (int)Math.Round(ShadowMargin.Top * scale);
        int right = (int)Math.Round(ShadowMargin.Right * scale);
        int bottom = (int)Math.Round(ShadowMargin.Bottom * scale);
        return new(
            new(plate.X - left, plate.Y - top,
                plate.Width + left + right, plate.Height + top + bottom),
            plate);
    }

    public static RectD ToLogical(RectI plate, MonitorGeometry monitor)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        double scale = monitor.Scale > 0 ? monitor.Scale : 1;
        // The work-area origin is subtracted first, so the result sits in the same origin-at-zero
        // space that Frame and PlateLogical place into.
        return new(
            (plate.X - monitor.WorkArea.X) / scale, (plate.Y - monitor.WorkArea.Y) / scale,
            plate.Width / scale, plate.Height / scale);
    }

    public static RectD WorkRect(MonitorGeometry monitor)
    {
        SizeD work = LogicalWorkArea(monitor);
        return new(0, 0, work.W, work.H);
    }

    public static double Zoom(SizeD baseSize, MonitorGeometry monitor) =>
        OverlayCardDisplayScale.Resolve(
            OverlayDisplayMetrics.Of(monitor),
            baseSize,
            LogicalWorkArea(monitor));

    /// Physical-coordinate rectangle algebra.
    public static RectI Union(RectI a, RectI b)
    {
        int left = Math.Min(a.X, b.X);
        int top = Math.Min(a.Y, b.Y);
        // Edges are X+Width and Y+Height, so (0,0,10,10) and (5,5,10,10) give (0,0,15,15).
        int right = Math.Max(a.X + a.Width, b.X + b.Width);
        int bottom = Math.Max(a.Y + a.Height, b.Y + b.Height);
        return new(left, top, right - left, bottom - top);
    }

    public static RectD ToD(RectI r) => new(r.X, r.Y, r.Width, r.Height);
    /// <summary>
    /// Each field is rounded on its own with Math.Round's default to-even rule, so 2.5 becomes 2.
    /// </summary>
    public static RectI ToI(RectD r) =>
        new((int)Math.Round(r.X), (int)Math.Round(r.Y), (int)Math.Round(r.Width), (int)Math.Round(r.Height));
}
