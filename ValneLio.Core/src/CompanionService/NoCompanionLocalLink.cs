namespace ValneLio.Core.CompanionService;

/// <summary>
/// Explicit null object for hosts with no local transport yet.
/// It advertises nothing and ignores every call.
/// </summary>
public sealed class NoCompanionLocalLink : ICompanionLocalLink
{
	/// <summary>
	/// Subscriptions are discarded, so handlers are never held and no event is ever raised.
	/// </summary>
	public event Action<CompanionLocalLinkEvent>? Events { add { } remove { } }
	public bool IsAdvertising => false;
	public void Start(CompanionLocalLinkConfig config) { }
	public void Stop() { }
	public void Send(string type, string payloadJson) { }
	public void UnpairAndClose(CompanionPairingEndReason reason) { }
}
