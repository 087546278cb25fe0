/*
 * Enumerates DXGI display adapters into GpuAdapterInfo records (vendor, device, trimmed name,
 * dedicated memory, software flag, driver version) and keeps one shared snapshot under a lock.
 * Enumerate returns that snapshot and reads it only on the first call, while Refresh always reads
 * again and replaces it. Read returns an empty or partial list instead of throwing on COM, cast,
 * missing-DLL or missing-entry-point failures, and releases each COM object it obtains.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Graphics.Dxgi;
using ValneLio.Live.Speech;

namespace ValneLio.Windows.System;

/// <summary>
/// Read-only display-adapter enumeration for the speech-adapter picker. No model load,
/// registration, or backend mutation happens here.
/// </summary>
public static class GpuAdapters
{
    private static readonly object Gate = new();
    private static IReadOnlyList<GpuAdapterInfo>? _cached;

    /// <summary>Once-per-process snapshot, or a bounded empty answer.</summary>
    public static IReadOnlyList<GpuAdapterInfo> Enumerate()
    {
        lock (Gate)
        {
            // The read runs inside the lock, so callers racing on the first call share a single
            // enumeration.
            return _cached ?? (_cached = Read());
        }
    }

    /// <summary>Explicit refresh for picker/settings opens; replaces the cached snapshot.</summary>
    public static IReadOnlyList<GpuAdapterInfo> Refresh()
    {
        // Reading happens outside the lock so a slow enumeration does not block Enumerate; if two
        // refreshes overlap, whichever stores last stays cached.
        var fresh = Read();
        lock (Gate)
        {
            _cached = fresh;
        }
        return fresh;
    }

    private static IReadOnlyList<GpuAdapterInfo> Read()
    {
        // Below Windows 7 the answer is an empty list.
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1))
        {
            return Array.Empty<GpuAdapterInfo>();
        }
        var adapters = new List<GpuAdapterInfo>();
        IDXGIFactory1? factory = null;
        try
        {
            var hr = PInvoke.CreateDXGIFactory1<IDXGIFactory1>(out factory);
            if (hr.Failed || factory is null)
            {
                return Array.Empty<GpuAdapterInfo>();
            }

            // The loop ends at the first index that fails, which is how DXGI signals the end of
            // the adapter list.
            for (uint index = 0; ; index++)
            {
                IDXGIAdapter1? adapter;
                hr = factory.EnumAdapters1(index, out adapter);
                if (hr.Failed || adapter is null)
                {
                    break;
                }
                try
                {
                    try
                    {
                        var desc = adapter.GetDesc1();
                        // Description is a fixed-size UTF-16 buffer, so it is cut at the first NUL
                        // before trimming.
                        var name = desc.Description.AsReadOnlySpan().SliceAtNull().ToString().Trim();
                        adapters.Add(new GpuAdapterInfo(
                            desc.VendorId,
                            desc.DeviceId,
                            name,
                            desc.DedicatedVideoMemory,
                            (desc.Flags & DXGI_ADAPTER_FLAG.DXGI_ADAPTER_FLAG_SOFTWARE) != 0,
                            DriverVersion(adapter)));
                    }
                    catch (Exception ex) when (ex is COMException or InvalidCastException)
                    {
                        // A single adapter's bounded query failure cannot hide the rest of the
                        // read-only picker snapshot.
                    }
                }
                finally
                {
                    // Each adapter is released whether or not its description was read.
                    Marshal.ReleaseComObject(adapter);
                }
            }
            return adapters;
        }
        catch (Exception ex) when (
            ex is COMException or InvalidCastException or DllNotFoundException or EntryPointNotFoundException)
        {
            // Adapters added before the failure are kept, so this can return a partial list.
            return adapters;
        }
        finally
        {
            if (factory is not null)
            {
                Marshal.ReleaseComObject(factory);
            }
        }
    }

    private static string DriverVersion(IDXGIAdapter1 adapter)
    {
        try
        {
            var deviceGuid = typeof(IDXGIDevice).GUID;
            // Asking about IDXGIDevice support fills umd with the packed user-mode driver version.
            adapter.CheckInterfaceSupport(in deviceGuid, out long umd);
            return FormatDriverVersion(umd);
        }
        catch (COMException)
        {
            // An unavailable driver version is a valid blank.
            return "";
        }
    }

    /// <summary>Translates DXGI's packed UMD integer; pure for exact test proof.</summary>
    public static string FormatDriverVersion(long umd)
    {
        var packed = unchecked((ulong)umd);
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{packed >> 48 & 0xFFFF}.{packed >> 32 & 0xFFFF}.{packed >> 16 & 0xFFFF}.{packed & 0xFFFF}");
    }
}
