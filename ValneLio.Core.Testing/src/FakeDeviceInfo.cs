using ValneLio.Core.Auth;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// A scriptable device descriptor that never opens a WinRT handle; the
/// register/takeover body tests build their expected device section from
/// it (TS-012, TS-013).
/// </summary>
public sealed class FakeDeviceInfo : IDeviceInfo
{
    public string MachineName { get; set; } = "TEST-PC";
    public string OsVersionString { get; set; } = "Windows 11 (26100)";
    /// <summary>
    /// Defaults to false unless a test sets it.
    /// </summary>
    public bool HasBattery { get; set; }
}
