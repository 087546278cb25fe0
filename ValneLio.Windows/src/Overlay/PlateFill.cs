/*
 * Chooses an overlay card plate's fill: an opaque plate gets alpha 255 and opacity 1.0; otherwise
 * the palette alpha and the plate's opacity are used.
 */
using System;
using ValneLio.Core.Overlay;

namespace ValneLio.Windows.Overlay;

public readonly record struct PlateFill(byte Alpha, double Opacity)
{
    public static PlateFill Resolve(byte paletteAlpha, OverlayCardPlate plate)
    {
        ArgumentNullException.ThrowIfNull(plate);
        return plate.IsOpaque ? new PlateFill(255, 1.0) : new PlateFill(paletteAlpha, plate.Opacity);
    }
}
