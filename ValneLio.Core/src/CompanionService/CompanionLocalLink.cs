using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ValneLio.Core.CompanionService;

/// <summary>
/// Pure address policy for the local listener. The listener accepts socket-level
/// pre-authentication traffic, so it must reject non-local peers before their
/// input is processed any further.
/// </summary>
public static class CompanionLocalAddressPolicy
{
	/// <summary>
	/// Dual-stack sockets report IPv4 peers as ::ffff:a.b.c.d. Unmapping them makes the IPv4 rules
	/// below apply instead of the IPv6 ones.
	/// </summary>
	public static IPAddress Normalize(IPAddress address) =>
		address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

	/// <summary>
	/// Stable text identity for sender-log aggregation. Dual-stack unmapping and
	/// collapsing link-local scope IDs keep one remote host from spreading over
	/// several buckets; never feed this back into authorization.
	/// </summary>
	public static string HostKey(IPAddress address)
	{
		var normalized = Normalize(address);
		// Rebuilding from the bytes drops the scope ID, so fe80::1%3 and fe80::1%7 share one key.
		if (normalized.AddressFamily == AddressFamily.InterNetworkV6 && normalized.ScopeId != 0)
			normalized = new IPAddress(normalized.GetAddressBytes());
		return normalized.ToString();
	}

	public static bool IsLocalScope(IPAddress address)
	{
		var normalized = Normalize(address);
		if (IPAddress.IsLoopback(normalized)) return true;
		var bytes = normalized.GetAddressBytes();
		// The ranges are 10/8, 172.16/12 (second byte 16 to 31 passes the 0xF0 mask), 192.168/16
		// and link-local 169.254/16.
		if (normalized.AddressFamily == AddressFamily.InterNetwork)
			return bytes[0] == 10
			    || (bytes[0] == 172 && (bytes[1] & 0xF0) == 16)
			    || (bytes[0] == 192 && bytes[1] == 168)
			    || IsIPv4LinkLocal(bytes);
		// The IPv6 ranges are link-local fe80::/10 and unique-local fc00::/7, where the 0xFE mask
		// admits both FC and FD.
		return normalized.AddressFamily == AddressFamily.InterNetworkV6
			&& (IsIPv6LinkLocal(bytes) || (bytes[0] & 0xFE) == 0xFC);
	}

	/// <summary>
	/// Accept loopback, link-local peers, and local-scope peers on one of the
	/// given subnets. Everything else is rejected.
	/// </summary>
	public static bool IsAllowed(
		IPAddress peer, IReadOnlyList<CompanionLocalSubnet> localSubnets)
	{
		var normalized = Normalize(peer);
		if (IPAddress.IsLoopback(normalized)) return true;
		var bytes = normalized.GetAddressBytes();
		// IPv4 must be private or link-local, and unless it is link-local it must also sit on a
		// local subnet. IPv6 needs no private range: any address that is not multicast and not ::
		// passes if it is on a local subnet.
		return normalized.AddressFamily switch
		{
			AddressFamily.InterNetwork =>
				IsLocalScope(normalized) && (IsIPv4LinkLocal(bytes) || OnLink(normalized, localSubnets)),
			AddressFamily.InterNetworkV6 =>
				IsIPv6LinkLocal(bytes) || (bytes[0] != 0xFF
					&& !normalized.Equals(IPAddress.IPv6Any)
					&& OnLink(normalized, localSubnets)),
			_ => false
		};
	}

	public static bool OnLink(
		IPAddress peer, IReadOnlyList<CompanionLocalSubnet> localSubnets)
	{
		var normalized = Normalize(peer);
		var peerBytes = normalized.GetAddressBytes();
		foreach (var interfaceSubnet in localSubnets)
		{
			var network = Normalize(interfaceSubnet.Address);
			// Mixed-family entries are skipped because their byte arrays differ in length (4 vs
			// 16).
			if (network.AddressFamily != normalized.AddressFamily) continue;
			var networkBytes = network.GetAddressBytes();
			// Clamping keeps SamePrefix inside the arrays. A zero-length prefix would match every
			// peer of the family, and a full-length one only the interface's own address.
			var bits = Math.Clamp(interfaceSubnet.PrefixLength, 0, networkBytes.Length * 8);
			// Skip zero-length prefixes and single-host prefixes.
			if (bits == 0 || bits == networkBytes.Length * 8) continue;
			if (SamePrefix(peerBytes, networkBytes, bits)) return true;
		}
		return false;
	}

	/// <summary>
	/// If enumeration throws, whatever was collected so far is returned, possibly nothing.
	/// IsAllowed then accepts only loopback and link-local peers.
	/// </summary>
	public static IReadOnlyList<CompanionLocalSubnet> CurrentSubnets()
	{
		var subnets = new List<CompanionLocalSubnet>();
		try
		{
			foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (adapter.OperationalStatus != OperationalStatus.Up) continue;
				// Loopback and tunnel adapters do not describe the local network.
				if (adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback
					or NetworkInterfaceType.Tunnel) continue;
				foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
					subnets.Add(new CompanionLocalSubnet(unicast.Address, unicast.PrefixLength));
			}
		}
		catch (NetworkInformationException) { }
		catch (PlatformNotSupportedException) { }
		return subnets;
	}

	private static bool IsIPv4LinkLocal(byte[] b) => b[0] == 169 && b[1] == 254;
	private static bool IsIPv6LinkLocal(byte[] b) => b[0] == 0xFE && (b[1] & 0xC0) == 0x80;

	/// <summary>
	/// For bits = 20: bytes 0 and 1 must match, then byte 2 under mask 0xF0. Callers pass bits
	/// below the full length, so a[whole] is in range.
	/// </summary>
	private static bool SamePrefix(byte[] a, byte[] b, int bits)
	{
		var whole = bits / 8;
		for (var i = 0; i < whole; i++) if (a[i] != b[i]) return false;
		var partial = bits % 8;
		if (partial == 0) return true;
		var mask = (byte)(0xFF << (8 - partial));
		return (a[whole] & mask) == (b[whole] & mask);
	}
}

public sealed record CompanionLocalLinkConfig(
	string MacDeviceId,
	CompanionPinnedPhone Phone,
	CompanionIdentityKey Identity)
{
	/// <summary>
	/// The generated record ToString would print every member, including Identity; this keeps the
	/// config out of logs.
	/// </summary>
	public override string ToString() => "CompanionLocalLinkConfig { <redacted> }";
}

/// <summary>
/// What the local link reports up to its owner.
///
/// <para>
/// Modeled as an abstract record with sealed subtypes rather than one record
/// with a "kind" enum, so an event can only ever carry the fields that are
/// valid for it.
/// </para>
/// </summary>
public abstract record CompanionLocalLinkEvent
{
	/// <summary>
	/// A private constructor means only the nested records can derive, so the set of events is
	/// closed.
	/// </summary>
	private CompanionLocalLinkEvent() { }

	/// <summary>The phone is on this link and its pairing record was matched.</summary>
	public sealed record Authenticated : CompanionLocalLinkEvent;

	/// <summary>The phone asked for a sync.</summary>
	public sealed record SyncRequested : CompanionLocalLinkEvent;

	/// <summary>The phone confirmed it received a pushed envelope.</summary>
	public sealed record Acked(string TriggerId, int Revision) : CompanionLocalLinkEvent
	{
		/// <summary>
		/// The text form carries only Revision, not TriggerId.
		/// </summary>
		public override string ToString() => $"Acked {{ Revision = {Revision} }}";
	}

	/// <summary>The phone deleted its pairing record and is unpairing itself.</summary>
	public sealed record PhoneUnpaired(string Reason) : CompanionLocalLinkEvent;

	/// <summary>This particular link finished for good.</summary>
	public sealed record Ended : CompanionLocalLinkEvent;
}

public interface ICompanionLocalLink
{
	event Action<CompanionLocalLinkEvent> Events;
	bool IsAdvertising { get; }

	void Start(CompanionLocalLinkConfig config);

	/// <summary>Safe to call without ever having been started.</summary>
	void Stop();

	void Send(string type, string payloadJson);

	void UnpairAndClose(CompanionPairingEndReason reason);
}
