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
}
