using System.Text.Json;

namespace ValneLio.Live.Speech;

// Describes a graphics adapter a transcription model may run on.
//
// Identity is the vendor:device PCI IDs, each formatted as four lowercase hex
// digits, joined into one string so no consumer can take the ID of one adapter
// and the name of another.
public sealed record GpuAdapterInfo(
    uint VendorId,
    uint DeviceId,
    string Name,
    ulong DedicatedMemoryBytes,
    bool IsSoftware,
    string DriverVersion)
{
    /// <summary>
    /// VendorId is the PCI vendor ID. VendorId == 5140 (0x1414) is Microsoft's own VID,
    /// used by the software adapter and by virtual adapters, so such an adapter does not
    /// count as hardware.
    /// </summary>
    public bool IsHardware => !IsSoftware && VendorId != 0x1414;

    /// <summary>True when the adapter's PCI vendor ID is NVIDIA's (0x10DE).</summary>
    public bool IsNvidia => VendorId == 0x10DE;

    /// <summary>
    /// x4 pads to at least four lowercase hex digits, and larger values print more. 0x10DE with
    /// 0x2684 gives "10de:2684", independent of culture.
    /// </summary>
    public string Identity =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{VendorId:x4}:{DeviceId:x4}");

    /// <summary>
    /// Name, memory and driver version are left out of the text.
    /// </summary>
    public override string ToString() => $"GpuAdapterInfo {{ Identity = {Identity}, Hardware = {IsHardware} }}";
}
