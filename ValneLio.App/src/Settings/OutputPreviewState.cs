/*
 * Immutable record of the output settings a preview needs, compared by value as records are.
 */
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;

namespace ValneLio.App.Settings;

internal sealed record OutputPreviewState(ActivationMode Mode, ScreenCorner Corner, double DwellSeconds, HotKey HotKey,
    bool Dark, OverlayCardPlate Plate, double TextScale, bool KeepUntilDismissed,
    double ResultSeconds, string Spoken);
