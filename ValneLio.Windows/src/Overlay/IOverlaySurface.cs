using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// The window that shows an overlay card. Signatures use only ValneLio's own text, rectangles and events, so a real
/// window and a test double can share the contract. The optional members have empty default implementations.
/// </summary>
public interface IOverlaySurface
{
    /// <summary>The plate's bounds in desktop pixels.</summary>
    RectI PlateBounds { get; }

    /// <summary>The card's interactive regions in desktop pixels.</summary>
    IReadOnlyList<RectI> InteractiveRegions();

    /// <summary>Shows the host window.</summary>
    void Show();

    /// <summary>Closes the host window.</summary>
    void Close();

    /// <summary>True while the host window is the foreground window.</summary>
    bool IsForeground { get; }

    /// <summary>
    /// Switches whether the window takes mouse input at all, apart from which regions are
    /// interactive.
    /// </summary>
    void SetAcceptsMouse(bool accepts);

    /// <summary>Reveals or fades the copy/close controls.</summary>
    void SetControlsVisible(bool visible);

    /// <summary>Sets the countdown strip's readout and fraction.</summary>
    void SetCountdown(string readout, double fraction, bool paused);

    /// <summary>
    /// The announce flag decides whether the new status text is also spoken.
    /// </summary>
    void SetStatusText(string text, bool announce);

    void SetWorkingKind(OverlayKind kind, OverlayFrame frame);

    void SetWarmUpProgress(string timeLeft, double progress);

    void SetCopyLabel(string label);

    void SetCodeCopyLabel(int index, string label);

    /// <summary>Sets the assistive announcement, gently or assertively.</summary>
    void Announce(string text, bool assertive);

    /// <summary>Wires the body click (copy), the ✕ button, the action buttons, the code copy buttons and the key events.</summary>
    event Action PlateClicked;

    event Action CopyClicked;

    event Action CloseClicked;

    event Action ActionClicked;

    event Action SecondaryClicked;

    event Action<int> CodeCopyClicked;

    /// <summary>Keyboard input forwarded from the window.</summary>
    event Action<OverlayKey> KeyPressed;

    /// <summary>
    /// From here on every member has an empty default body. A surface that does not implement them
    /// silently ignores frame, resize, fade, expansion, zoom and confirm-countdown calls.
    /// </summary>
    void SetFrame(OverlayFrame frame)
    {
    }

    void AnimateResize(RectI stage, RectI fromPlate, RectI toPlate, TimeSpan duration)
    {
    }

    void FadeContent(TimeSpan duration)
    {
    }

    void SetExpansion(bool canExpand, bool expanded)
    {
    }

    void SetZoom(double zoom, double textScale)
    {
    }

    /// <summary>
    /// The default add and remove drop the handler, so subscribing to a surface without its own
    /// implementation never raises the event.
    /// </summary>
    event Action ExpandClicked
    {
        add
        {
        }
        remove
        {
        }
    }

    /// <summary>
    /// Seconds left is the whole-second readout. The fraction drives the strip.
    /// </summary>
    void SetConfirmCountdown(int secondsLeft, double fraction)
    {
    }
}
