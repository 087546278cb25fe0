namespace ValneLio.Core.Auth;

using System.Text;
using ValneLio.Core.Platform;

/// <summary>What the device registration request carries, and what the device list shows this device as.</summary>
public sealed record DeviceDescriptor(
    string DeviceId,
    string DeviceName,
    string DeviceKind,
    string DeviceOs)
{
    /// <summary>Leaves the device id and name out of logs.</summary>
    public override string ToString() => $"DeviceDescriptor {{ DeviceKind = {DeviceKind}, DeviceOs = {DeviceOs} }}";
}

/// <summary>
/// Where this installation's device identity lives. The id is a v4 UUID generated once and then kept on this
/// machine for good. The name follows the machine, so renaming the PC renames the device the next time it is described.
/// </summary>
public sealed class DeviceIdentity
{
    /// <summary>The device id is not key material, but it lives with the session's secrets anyway: one store.</summary>
    public const string SecretKey = "device";

    private const int MaxNameCodePoints = 60;
    private const int MaxOsLength = 32;

    private readonly ISecretStore _store;
    private readonly IDeviceInfo _info;

    public DeviceIdentity(ISecretStore store, IDeviceInfo info)
    {
        _store = store;
        _info = info;
    }

    /// <summary>
    /// DeviceKind is "laptop" only when the machine reports a battery. The OS string is capped at
    /// 32 UTF-16 units.
    /// </summary>
    public DeviceDescriptor Describe() => new(
        DeviceId: DeviceId(),
        DeviceName: Name(_info.MachineName),
        DeviceKind: _info.HasBattery ? "laptop" : "desktop",
        DeviceOs: Cap(_info.OsVersionString ?? "", MaxOsLength));

    private string DeviceId()
    {
        // An empty stored value counts as missing, so a new id is generated and overwrites it.
        var existing = _store.Read(SecretKey);
        if (!string.IsNullOrEmpty(existing))
        {
            return existing;
        }

        // The "N" format gives 32 hex digits with no hyphens.
        var generated = Guid.NewGuid().ToString("N");
        _store.Write(SecretKey, generated);
        return generated;
    }

    private const string FallbackName = "Windows PC";

    private static string Name(string raw)
    {
        // Cap to 60 code points, counting Unicode scalars rather than UTF-16 units.
        var capped = new StringBuilder();
        var count = 0;
        // A null machine name is tolerated and ends up as the fallback name.
        foreach (var rune in (raw?.Trim() ?? "").EnumerateRunes())
        {
            // The cap counts runes, so an emoji made of two UTF-16 units counts once and is never
            // split.
            if (count == MaxNameCodePoints)
            {
                break;
            }

            capped.Append(rune.ToString());
            count++;
        }

        // Trims again because the cut can leave trailing whitespace. A whitespace-only result
        // becomes FallbackName.
        var trimmed = capped.ToString().Trim();
        return trimmed.Length > 0 ? trimmed : FallbackName;
    }

    private static string Cap(string s, int max) => s.Length > max ? s[..max] : s;
}
