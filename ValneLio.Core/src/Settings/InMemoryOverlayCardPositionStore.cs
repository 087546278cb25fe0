using ValneLio.Core.Overlay;

namespace ValneLio.Core.Settings;

/// <summary>Test double: a settable <see cref="Anchor"/> plus a <see cref="Changed"/> notification on every save or reset.</summary>
public sealed class InMemoryOverlayCardPositionStore : IOverlayCardPositionStore
{
    public InMemoryOverlayCardPositionStore(OverlayCardAnchor? anchor = null) => Anchor = anchor;

    public OverlayCardAnchor? Anchor { get; private set; }

    public event Action? Changed;

    public void Save(OverlayCardAnchor anchor)
    {
        // Changed fires on every save, even if the anchor equals the current one; a null anchor
        // throws before any state change or notification.
        Anchor = anchor ?? throw new ArgumentNullException(nameof(anchor));
        Changed?.Invoke();
    }

    public void Reset()
    {
        Anchor = null;
        Changed?.Invoke();
    }
}
