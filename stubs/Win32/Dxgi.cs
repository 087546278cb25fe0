// Stand-in for CsWin32's Windows.Win32.Graphics.Dxgi: the DXGI factory and adapter COM
// interfaces (declared in vtable order) and the adapter description GpuAdapters reads.
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

[Flags]
public enum DXGI_ADAPTER_FLAG : uint
{
    DXGI_ADAPTER_FLAG_SOFTWARE = 2,
}

public struct LUID
{
    public uint LowPart;
    public int HighPart;
}

public struct DXGI_ADAPTER_DESC1
{
    public __char_128 Description;
    public uint VendorId;
    public uint DeviceId;
    public uint SubSysId;
    public uint Revision;
    public nuint DedicatedVideoMemory;
    public nuint DedicatedSystemMemory;
    public nuint SharedSystemMemory;
    public LUID AdapterLuid;
    public DXGI_ADAPTER_FLAG Flags;
}

[ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDXGIFactory1
{
    // IDXGIObject
    void SetPrivateData(in Guid name, uint dataSize, nint data);
    void SetPrivateDataInterface(in Guid name, nint unknown);
    void GetPrivateData(in Guid name, ref uint dataSize, nint data);
    void GetParent(in Guid riid, out nint parent);
    // IDXGIFactory
    [PreserveSig] HRESULT EnumAdapters(uint adapter, out nint ppAdapter);
    void MakeWindowAssociation(HWND windowHandle, uint flags);
    void GetWindowAssociation(out HWND windowHandle);
    void CreateSwapChain(nint device, nint desc, out nint swapChain);
    void CreateSoftwareAdapter(nint module, out nint adapter);
    // IDXGIFactory1
    [PreserveSig] HRESULT EnumAdapters1(uint adapter, out IDXGIAdapter1 ppAdapter);
    [PreserveSig] BOOL IsCurrent();
}

[ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDXGIAdapter1
{
    // IDXGIObject
    void SetPrivateData(in Guid name, uint dataSize, nint data);
    void SetPrivateDataInterface(in Guid name, nint unknown);
    void GetPrivateData(in Guid name, ref uint dataSize, nint data);
    void GetParent(in Guid riid, out nint parent);
    // IDXGIAdapter
    [PreserveSig] HRESULT EnumOutputs(uint output, out nint ppOutput);
    void GetDesc(nint pDesc);
    void CheckInterfaceSupport(in Guid InterfaceName, out long pUMDVersion);
    // IDXGIAdapter1
    DXGI_ADAPTER_DESC1 GetDesc1();
}

/// <summary>Named for its interface id only: CheckInterfaceSupport asks for the driver version through it.</summary>
[ComImport, Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDXGIDevice
{
}
