namespace ValneLio.Core.CompanionService;

using System.Net;
using System.Net.NetworkInformation;

/// <summary>
/// One IP address and prefix length of a specific usable interface.
/// </summary>
public readonly record struct CompanionLocalSubnet(IPAddress Address, int PrefixLength)
{
    /// <summary>
    /// The address is kept out of logs.
    /// </summary>
    public override string ToString() => "CompanionLocalSubnet { <redacted> }";

    /// <summary>The IPv4 subnets of this machine's running, non-loopback interfaces.</summary>
    public static IReadOnlyList<CompanionLocalSubnet> Machine() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(a => new CompanionLocalSubnet(a.Address, a.PrefixLength))
            .ToArray();
}
