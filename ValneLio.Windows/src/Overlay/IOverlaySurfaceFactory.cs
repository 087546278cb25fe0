using ValneLio.Core.Overlay;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// Creates the windows that show overlay cards.
/// </summary>
public interface IOverlaySurfaceFactory
{
    /// <summary>
    /// Builds the window for one card.
    /// </summary>
    IOverlaySurface Create(OverlayPanelModel model, OverlayFrame frame);

    /// <summary>Creates the hosted coding tab for one card. Null when the host has no tab to give.</summary>
    IOverlayCardTab? CreateCardTab(bool dark, bool reduceMotion)
    {
        // Hosts that do not override this never give a tab, so callers must handle null.
        return null;
    }
}
