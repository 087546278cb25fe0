using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Automation.Peers;

namespace ValneLio.App.Overlay;

/// <summary>
/// Raises <see cref="AutomationEvents.LiveRegionChanged"/> on an element's automation peer so
/// assistive technology announces its content.
/// </summary>
internal static class OverlayAnnouncer
{
    /// <summary>Raises the live-region event immediately, or once the element has loaded.</summary>
    public static void Raise(FrameworkElement live)
    {
        ArgumentNullException.ThrowIfNull(live);
        // An element that has not loaded yet gets its announcement deferred to Loaded.
        if (live.IsLoaded)
        {
            RaiseNow(live);
            return;
        }

        live.Loaded += OnLoaded;

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so the deferred announcement is raised only once.
            live.Loaded -= OnLoaded;
            RaiseNow(live);
        }
    }

    private static void RaiseNow(FrameworkElement live)
    {
        // Reuses the existing peer or creates one. With no peer, nothing is raised.
        var peer = FrameworkElementAutomationPeer.FromElement(live) ?? FrameworkElementAutomationPeer.CreatePeerForElement(live);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
