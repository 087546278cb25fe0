using System;
using System.Collections.Generic;
using System.Linq;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// One step of the click-through decision. It is pure, so a lost click can be
/// proven in a test.
///
/// <c>AcceptsMouse</c> answers whether the next click can land on the overlay.
/// </summary>
public readonly record struct ClickThroughStep(bool PointerOverPlate, bool ControlsVisible, bool AcceptsMouse);

/// <summary>
/// Where the overlay accepts the mouse.
/// </summary>
public static class ClickThroughRegions
{
    /// <summary>
    /// How far the hover strip reaches over the top of the plate.
    /// </summary>
    public const double ScrollStripWidth = 30;

    /// <summary>
    /// Half-open: the right and bottom edges fall outside, so a rect at X 10 with width 5 holds X
    /// 10 to 14. A zero or negative size holds nothing.
    /// </summary>
    public static bool Contains(RectI r, PointI p)
        => r.Width > 0 && r.Height > 0 && p.X >= r.X && p.X < r.X + r.Width && p.Y >= r.Y && p.Y < r.Y + r.Height;

    /// <summary>
    /// Given where the pointer is, how the overlay is interactive, and which
    /// bits of screen are clickable, produce the next step.
    ///
    /// <para>
    /// <c>PointerOverPlate</c> says whether the pointer is over the plate, which is
    /// not the same as whether the controls are showing.
    /// </para>
    /// </summary>
    public static ClickThroughStep Step(
        OverlayInteractivity mode,
        ref HoverReveal hover,
        PointI? pointer,
        RectI plate,
        IReadOnlyList<RectI> regions,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(regions);

        // No pointer counts as not over the plate.
        var overPlate = pointer is { } p && Contains(plate, p);

        switch (mode)
        {
            case OverlayInteractivity.None:
                return new ClickThroughStep(overPlate, ControlsVisible: true, AcceptsMouse: false);
            case OverlayInteractivity.Plate:
                return new ClickThroughStep(overPlate, ControlsVisible: true, AcceptsMouse: overPlate);
            default:
                // Only this mode advances the hover state; None and Plate leave it where it was.
                hover.Update(overPlate, now);
                var controls = hover.Visible;
                // The pointer is non-null here only because overPlate came out true, so overPlate
                // must stay ahead of the region lookup.
                var accepts = controls && overPlate && regions.Any(r => Contains(r, pointer!.Value));
                return new ClickThroughStep(overPlate, controls, accepts);
        }
    }
}
