using ValneLio.Core.Companion;
using ValneLio.Core.Models;

namespace ValneLio.Core.CompanionService;

/// The delivery every runtime starts with: a device with no phone ships nothing and holds nothing.
/// Its events never fire and keep no subscribers.
public sealed class InertCompanionDelivery : ICompanionDelivery
{
    /// <summary>
    /// A paired flag can be reported even though nothing is ever sent.
    /// </summary>
    public InertCompanionDelivery(bool isPaired = false) => IsPaired = isPaired;

    public bool IsPaired { get; }

    public bool HasLocalLink => false;

    /// <summary>
    /// Empty accessors store no handler, so subscribers are never held or invoked.
    /// </summary>
    public event Action? Changed
    {
        add { }
        remove { }
    }

    public event Action<string>? PhoneEndedPairing
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Trigger ids are still minted from the current UTC time, so callers get one even with no
    /// phone.
    /// </summary>
    public string NewTriggerId() => CompanionTriggerId.Make(DateTimeOffset.UtcNow).RawValue;

    public void Activate() { }

    public void PairingDidChange(bool phoneConnected) { }

    public void OutputTargetDidChange(OutputTarget target) { }

    public void SendStarted(string triggerId, string preset) { }

    public void SendFailed(string triggerId, string code, string message) { }

    public void Forward(CompanionForwardPayload payload) { }

    public void SendLive(LiveForwardEvent liveEvent) { }

    public void LiveSessionEnded() { }

    public void Disconnect(CompanionPairingEndReason reason) { }
}
