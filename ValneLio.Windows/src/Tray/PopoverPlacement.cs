using System;
using System.Collections.Generic;
using System.Linq;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Tray;

public readonly record struct SizeI(int Width, int Height);

/// <summary>
/// The popover's screen rectangle. Platform-free: it works in physical
/// coordinates and returns one, so it is testable on any machine.
///
/// The gap and the edge margin are 8 logical pixels, so they are multiplied by
/// the monitor's scale — at 150 % they are 12 physical pixels.
/// </summary>
public static class PopoverPlacement
{
    public const double GapLogical = 8;

    public static RectI Place(RectI? icon, IReadOnlyList<MonitorGeometry> monitors,
                              SizeI size)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        if (monitors.Count == 0)
            throw new ArgumentException("At least one monitor is required.", nameof(monitors));

        // Without an icon rectangle, use the primary monitor, or the first monitor when none is
        // marked primary.
        var monitor = icon is { } r ? MonitorFor(r, monitors)
            : monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors[0];
        var work = monitor.WorkArea;
        // At 150 % the 8-pixel gap rounds to 12 physical pixels.
        var gap = (int)Math.Round(GapLogical * monitor.Scale);
        // The popover shrinks to fit inside the gaps. Max(1, …) keeps the size positive on a work
        // area narrower than two gaps. At 150 %, a 1920-wide work area caps the width at 1896.
        var width = Math.Min(size.Width, Math.Max(1, work.Width - 2 * gap));
        var height = Math.Min(size.Height, Math.Max(1, work.Height - 2 * gap));

        // Lost the icon: the primary work area's corner, inset on both sides.
        if (icon is not { } fallback)
            return new RectI(
                work.X + work.Width - width - gap,
                work.Y + work.Height - height - gap,
                width, height);

        int x, y;
        // The taskbar's edge decides which side of the icon the popover opens on, so it opens away
        // from the taskbar.
        switch (EdgeOf(monitor, fallback))
        {
            case TaskbarEdge.Top:
                x = CenterOn(fallback.X, fallback.Width, width);
                y = fallback.Y + fallback.Height + gap;
                break;
            case TaskbarEdge.Left:
                x = fallback.X + fallback.Width + gap;
                y = CenterOn(fallback.Y, fallback.Height, height);
                break;
            case TaskbarEdge.Right:
                x = fallback.X - gap - width;
                y = CenterOn(fallback.Y, fallback.Height, height);
                break;
            default:    // Bottom
                x = CenterOn(fallback.X, fallback.Width, width);
                y = fallback.Y - gap - height;
                break;
        }

        // The result stays inside the work area, inset by the gap, even when centring on the icon
        // would overhang.
        return new RectI(
            Clamp(x, work.X + gap, work.X + work.Width - gap - width),
            Clamp(y, work.Y + gap, work.Y + work.Height - gap - height),
            width, height);
    }

    /// <summary>
    /// The monitor containing the icon's centre, else the nearest one. Squared
    /// distance to the rectangle: true distance is irrelevant for ordering and
    /// the squares are exact in integers.
    /// </summary>
    public static MonitorGeometry MonitorFor(RectI icon, IReadOnlyList<MonitorGeometry> monitors)
    {
        var cx = icon.X + icon.Width / 2;
        var cy = icon.Y + icon.Height / 2;
        MonitorGeometry? best = null;
        long bestDistance = long.MaxValue;
        foreach (var monitor in monitors)
        {
            var b = monitor.Bounds;
            // The right and bottom edges are exclusive, so the last pixel is X + Width - 1. A
            // centre at x = 2000 on a monitor spanning 0..1920 gives dx = 81.
            var dx = cx < b.X ? b.X - cx : cx >= b.X + b.Width ? cx - (b.X + b.Width - 1) : 0;
            var dy = cy < b.Y ? b.Y - cy : cy >= b.Y + b.Height ? cy - (b.Y + b.Height - 1) : 0;
            // The square is computed in long, so large coordinates cannot overflow int.
            var distance = (long)dx * dx + (long)dy * dy;
            if (distance < bestDistance) { best = monitor; bestDistance = distance; }
        }
        // Non-null only when at least one monitor is passed. Place checks this before calling.
        return best!;
    }

    /// <summary>
    /// The edge with space between the monitor's own edge and its work area; the
    /// inset on that side is the taskbar's thickness. When nothing is reserved,
    /// nearest edge by the icon's centre.
    /// </summary>
    public static TaskbarEdge EdgeOf(MonitorGeometry monitor, RectI icon)
    {
        var b = monitor.Bounds;
        var w = monitor.WorkArea;
        var bottom = b.Y + b.Height - (w.Y + w.Height);
        var top = w.Y - b.Y;
        var left = w.X - b.X;
        var right = b.X + b.Width - (w.X + w.Width);
        // On a tie, the order is bottom, top, left, then right.
        var reserved = Math.Max(Math.Max(bottom, top), Math.Max(left, right));
        if (reserved > 0)
            return bottom == reserved ? TaskbarEdge.Bottom
                : top == reserved ? TaskbarEdge.Top
                : left == reserved ? TaskbarEdge.Left : TaskbarEdge.Right;

        // The centre is taken relative to the monitor's origin, so each distance below is to that
        // monitor's own edge.
        var cx = icon.X + icon.Width / 2 - b.X;
        var cy = icon.Y + icon.Height / 2 - b.Y;
        return new[]
        {
            (TaskbarEdge.Bottom, b.Height - cy), (TaskbarEdge.Top, cy),
            (TaskbarEdge.Left, cx),              (TaskbarEdge.Right, b.Width - cx),
        }.MinBy(d => d.Item2).Item1;
    }

    private static int CenterOn(int start, int length, int size) =>
        start + length / 2 - size / 2;

    /// <summary>
    /// When the popover is larger than the range, max &lt; min and min wins, pinning it to the top
    /// or left inset.
    /// </summary>
    private static int Clamp(int value, int min, int max) =>
        max < min ? min : Math.Min(Math.Max(value, min), max);
}
