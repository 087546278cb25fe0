/*
 * Carries a handle's availability; IsReserved is true only when Reason equals "reserved".
 */
namespace ValneLio.Core.Auth;

public sealed record HandleAvailabilityResult(string Handle, bool Available, string? Reason)
{
    public bool IsReserved => Reason == "reserved";
}
