using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.System;

/// <summary>
/// Reads a monitor's physical panel size from its own EDID. QueryDisplayConfig maps each
/// active source's GDI device name (<c>\\.\DISPLAYn</c>) to the target's monitor device
/// path; the device path names the PnP instance whose <c>Device Parameters\EDID</c>
/// value holds the raw EDID block, which goes through <see cref="EdidPhysicalSize.Parse"/>.
///
/// <para>Degrades to "geometry unknown" (<c>null</c>) the moment any step fails: the
/// display-config API is missing or errors, the device path does not name a plain
/// three-part instance id, or the registry value is absent or unreadable.</para>
/// </summary>
internal static partial class MonitorPhysicalSizes
{
    private const uint QDC_ONLY_ACTIVE_PATHS = 2u;
    private const int DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
    private const int DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;
    /// <summary>
    /// Byte size of one DISPLAYCONFIG_MODE_INFO. Modes are only passed through and never read, so
    /// they are kept as raw bytes.
    /// </summary>
    private const int ModeInfoSize = 64;

    /// <summary>
    /// Keys compare ignoring case. Null results are cached too, so a monitor whose EDID could not
    /// be read stays unknown until the process restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SizeMm?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// GDI device name to monitor device path for every active display path. Empty when
    /// the display configuration cannot be queried.
    /// </summary>
    public static unsafe Dictionary<string, string> DevicePathsByGdiName()
    {
        var devices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The topology can change between sizing and querying; retry a few times.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Returns the element counts QueryDisplayConfig needs. Any failure here yields an
                // empty map.
                if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out int pathCount, out int modeCount) != 0)
                {
                    return devices;
                }

                var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
                // Always at least one mode entry, so the fixed statement pins a non-empty array
                // and passes a non-null pointer.
                var modes = new byte[Math.Max(1, modeCount) * ModeInfoSize];
                int result;
                fixed (DISPLAYCONFIG_PATH_INFO* pathArray = paths)
                fixed (byte* modeArray = modes)
                {
                    // On success pathCount and modeCount are rewritten to the numbers actually
                    // filled, and the loop below relies on that.
                    result = QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pathCount, pathArray, ref modeCount, modeArray, 0);
                }

                // ERROR_INSUFFICIENT_BUFFER: sizes changed since the first call.
                if (result == 122)
                {
                    // After three size changes in a row the loop ends and the empty map is
                    // returned.
                    continue;
                }

                if (result != 0)
                {
                    return devices;
                }

                for (int index = 0; index < pathCount; index++)
                {
                    DISPLAYCONFIG_PATH_INFO path = paths[index];
                    string? gdiName = SourceName(path.sourceInfo.adapterId, path.sourceInfo.id);
                    if (gdiName is null)
                    {
                        continue;
                    }

                    string? devicePath = TargetPath(path.targetInfo.adapterId, path.targetInfo.id);
                    if (devicePath is not null)
                    {
                        // When several targets share one source, as with cloned displays, TryAdd
                        // keeps the first path and does not throw on the duplicate.
                        devices.TryAdd(gdiName, devicePath);
                    }
                }

                return devices;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ExternalException)
        {
        }

        // Reached when the display-config entry points are missing or the interop call throws. The
        // caller then gets the same empty map as for an API error.
        return devices;
    }

    /// <summary>
    /// Returns the physical size for one monitor device path, oriented to match the given
    /// pixel size, or <c>null</c> when the EDID cannot be read or parsed. The native EDID
    /// size is cached per device path for the process lifetime.
    /// </summary>
    public static SizeMm? ForDevicePath(string devicePath, int pixelWidth, int pixelHeight)
    {
        // Only the native size is cached. Orientation is applied on every call from the current
        // pixel size, so the EDID is not reread when the mode changes.
        SizeMm? cached = Cache.GetOrAdd(devicePath, static path =>
        {
            byte[]? edid = ReadEdid(path);
            return edid is null ? null : EdidPhysicalSize.Parse(edid);
        });

        return cached is { } size ? EdidPhysicalSize.Oriented(size, pixelWidth, pixelHeight) : null;
    }

    /// <summary>
    /// The GDI device name (<c>szDevice</c>) of a monitor handle, or <c>null</c> when
    /// GetMonitorInfoW fails.
    /// </summary>
    public static unsafe string? GdiName(nint monitor)
    {
        // cbSize must be the size of the EX struct, or the call does not fill szDevice.
        var info = new MONITORINFOEXW { cbSize = (uint)sizeof(MONITORINFOEXW) };
        if (!GetMonitorInfoW(monitor, ref info))
        {
            return null;
        }

        // Reads the fixed buffer up to its first null character.
        return new string(info.szDevice);
    }

    /// <summary>
    /// Turns a monitor device path (<c>\\?\DISPLAY#ABC1234#5&amp;...#{guid}</c>) into its
    /// PnP instance id (<c>DISPLAY\ABC1234\5&amp;...</c>). Anything that is not exactly three
    /// segments, or that tries to climb with <c>..</c>, is rejected.
    /// </summary>
    internal static string? InstanceId(string devicePath)
    {
        string trimmed = devicePath.StartsWith(@"\\?\", StringComparison.Ordinal)
            ? devicePath[4..]
            : devicePath;

        // Strips the trailing interface-class GUID. The index must be above zero, so a path that
        // begins with "#{" is left whole and then fails the segment check.
        int interfaceGuid = trimmed.LastIndexOf("#{", StringComparison.Ordinal);
        if (interfaceGuid > 0)
        {
            trimmed = trimmed[..interfaceGuid];
        }

        // Example: DISPLAY#ABC1234#X#{guid} becomes DISPLAY\ABC1234\X, which has three segments.
        string instanceId = trimmed.Replace('#', '\\');
        // The segment count and the ".." test keep the registry path inside one instance key under
        // Enum. Empty segments still count, so a doubled separator gives four parts and is
        // rejected.
        if (instanceId.Split('\\').Length != 3 || instanceId.Contains("..", StringComparison.Ordinal))
        {
            return null;
        }

        return instanceId;
    }

    private static byte[]? ReadEdid(string devicePath)
    {
        string? instanceId = InstanceId(devicePath);
        if (instanceId is null)
        {
            return null;
        }

        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Enum\" + instanceId + @"\Device Parameters");
            // A value of any non-binary type is treated as absent.
            return key?.GetValue("EDID") as byte[];
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Registry access failures count as unknown geometry, and ForDevicePath then caches
            // that null.
            return null;
        }
    }

    private static unsafe string? SourceName(LUID adapter, uint id)
    {
        DISPLAYCONFIG_SOURCE_DEVICE_NAME name = default;
        name.header.type = DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
        // The size must cover the whole request struct, header included, because the call uses
        // type and size to decide what to fill.
        name.header.size = (uint)sizeof(DISPLAYCONFIG_SOURCE_DEVICE_NAME);
        name.header.adapterId = adapter;
        // adapterId and id come from the path's source info and address exactly that source.
        name.header.id = id;
        if (DisplayConfigGetDeviceInfo(&name.header) != 0)
        {
            return null;
        }

        return new string(name.viewGdiDeviceName);
    }

    private static unsafe string? TargetPath(LUID adapter, uint id)
    {
        DISPLAYCONFIG_TARGET_DEVICE_NAME name = default;
        name.header.type = DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
        name.header.size = (uint)sizeof(DISPLAYCONFIG_TARGET_DEVICE_NAME);
        name.header.adapterId = adapter;
        name.header.id = id;
        if (DisplayConfigGetDeviceInfo(&name.header) != 0)
        {
            return null;
        }

        string devicePath = new string(name.monitorDevicePath);
        // An empty device path is treated as no mapping for this target.
        return devicePath.Length != 0 ? devicePath : null;
    }

    /// <summary>
    /// Native struct sizes, so their layout can be checked against the Win32 headers.
    /// </summary>
    internal static unsafe (int PathInfo, int SourceName, int TargetName, int MonitorInfo) StructSizes() =>
        (sizeof(DISPLAYCONFIG_PATH_INFO),
         sizeof(DISPLAYCONFIG_SOURCE_DEVICE_NAME),
         sizeof(DISPLAYCONFIG_TARGET_DEVICE_NAME),
         sizeof(MONITORINFOEXW));

    [LibraryImport("user32.dll")]
    private static unsafe partial int DisplayConfigGetDeviceInfo(DISPLAYCONFIG_DEVICE_INFO_HEADER* requestPacket);

    [LibraryImport("user32.dll")]
    private static partial int GetDisplayConfigBufferSizes(uint flags, out int numPathArrayElements, out int numModeInfoArrayElements);

    [LibraryImport("user32.dll")]
    private static unsafe partial int QueryDisplayConfig(
        uint flags,
        ref int numPathArrayElements,
        DISPLAYCONFIG_PATH_INFO* pathArray,
        ref int numModeInfoArrayElements,
        byte* modeInfoArray,
        nint currentTopologyId);

    [LibraryImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetMonitorInfoW(nint monitor, ref MONITORINFOEXW info);

    /// <summary>
    /// Field order and types mirror the Win32 structs. Layout is sequential by default, so
    /// reordering fields breaks the native calls.
    /// </summary>
    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public int type;
        public uint size;
        public LUID adapterId;
        public uint id;
    }

    private struct DISPLAYCONFIG_PATH_INFO
    {
        public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
        public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
        public uint flags;
    }

    private struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint statusFlags;
    }

    private struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint outputTechnology;
        public uint rotation;
        public uint scaling;
        public uint refreshRateNumerator;
        public uint refreshRateDenominator;
        public uint scanLineOrdering;
        /// <summary>
        /// This is a BOOL in the native struct, hence int.
        /// </summary>
        public int targetAvailable;
        public uint statusFlags;
    }

    private unsafe struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public fixed char viewGdiDeviceName[32];
    }

    private unsafe struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint flags;
        public uint outputTechnology;
        public ushort edidManufactureId;
        public ushort edidProductCodeId;
        public uint connectorInstance;
        public fixed char monitorFriendlyDeviceName[64];
        public fixed char monitorDevicePath[128];
    }

    /// <summary>
    /// The native LUID: an unsigned low part followed by a signed high part.
    /// </summary>
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>
    /// The two RECTs of MONITORINFOEXW are flattened into separate ints. Their order must stay
    /// left, top, right, bottom.
    /// </summary>
    private unsafe struct MONITORINFOEXW
    {
        public uint cbSize;
        public int monitorLeft;
        public int monitorTop;
        public int monitorRight;
        public int monitorBottom;
        public int workLeft;
        public int workTop;
        public int workRight;
        public int workBottom;
        public uint dwFlags;
        public fixed char szDevice[32];
    }
}
