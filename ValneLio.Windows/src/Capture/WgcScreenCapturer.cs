using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Capture;

/// <summary>
/// Per-monitor capture through Windows.Graphics.Capture: one frame from a short-lived capture
/// session on a shared Direct3D device, copied into a BGRA software bitmap.
/// </summary>
public sealed class WgcScreenCapturer : IScreenCapturer, IDisposable
{
    /// <summary>How long a capture waits for its first frame before the selector falls back.</summary>
    internal static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(2);

    private static readonly Guid IidGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid IidDxgiDevice = new("54EC77FA-1377-44E6-8C32-88FD5F44C84C");

    private readonly IMonitorLocator _monitors;
    private readonly object _gate = new();
    private IDirect3DDevice? _device;
    private bool _disposed;

    public WgcScreenCapturer(IMonitorLocator monitors)
    {
        _monitors = monitors ?? throw new ArgumentNullException(nameof(monitors));
    }

    /// <summary>Failures of the Windows capture stack itself, which the GDI path can still answer.</summary>
    public static bool IsComFailure(Exception e) =>
        e is COMException or InvalidComObjectException or InvalidCastException or UnauthorizedAccessException;

    /// <summary>Creates the Direct3D device ahead of the first capture, where most of the start-up cost lies.</summary>
    public void WarmUp()
    {
        if (GraphicsCaptureSession.IsSupported()) Device();
    }

    public async Task<ICapturedImage> CaptureAsync(MonitorId monitor, bool cropToWorkArea, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!GraphicsCaptureSession.IsSupported())
            throw new NotSupportedException("Windows.Graphics.Capture is not available.");
        var geometry = CaptureGeometry.Resolve(_monitors, monitor);
        var item = ItemForMonitor((nint)geometry.Id.Handle);
        var size = item.Size;
        using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            Device(), DirectXPixelFormat.B8G8R8A8UIntNormalized, 1, size);
        using var session = pool.CreateCaptureSession(item);
        session.IsCursorCaptureEnabled = false;
        var arrived = new TaskCompletionSource<Direct3D11CaptureFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        pool.FrameArrived += (sender, _) =>
        {
            var frame = sender.TryGetNextFrame();
            if (frame is not null && !arrived.TrySetResult(frame)) frame.Dispose();
        };
        session.StartCapture();
        Direct3D11CaptureFrame captured;
        try
        {
            captured = await arrived.Task.WaitAsync(FrameTimeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException("No frame arrived from the capture session.");
        }
        using (captured)
        {
            var full = await SoftwareBitmap.CreateCopyFromSurfaceAsync(captured.Surface, BitmapAlphaMode.Premultiplied)
                .AsTask(ct).ConfigureAwait(false);
            if (!cropToWorkArea || CaptureGeometry.WorkAreaCrop(geometry, full.PixelWidth, full.PixelHeight) is not { } crop)
                return new CapturedImage(full, geometry.Scale);
            using (full)
            {
                return new CapturedImage(Crop(full, crop), geometry.Scale);
            }
        }
    }

    private static unsafe SoftwareBitmap Crop(SoftwareBitmap full, RectI crop)
    {
        var width = full.PixelWidth;
        var pixels = new byte[width * full.PixelHeight * 4];
        full.CopyToBuffer(pixels.AsBuffer());
        fixed (byte* start = pixels)
        {
            return PixelBuffer.FromBgra(start + ((long)crop.Y * width + crop.X) * 4, width * 4, crop.Width, crop.Height);
        }
    }

    private static GraphicsCaptureItem ItemForMonitor(nint monitor)
    {
        var factory = WinRT.ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        var interop = factory.AsInterface<IGraphicsCaptureItemInterop>();
        var iid = IidGraphicsCaptureItem;
        var pointer = interop.CreateForMonitor(monitor, ref iid);
        try
        {
            return GraphicsCaptureItem.FromAbi(pointer);
        }
        finally
        {
            Marshal.Release(pointer);
        }
    }

    private IDirect3DDevice Device()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _device ??= CreateDevice();
        }
    }

    private static IDirect3DDevice CreateDevice()
    {
        const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
        const uint D3D11_SDK_VERSION = 7;
        var hr = D3D11CreateDevice(0, DriverTypeHardware, 0, D3D11_CREATE_DEVICE_BGRA_SUPPORT, 0, 0,
            D3D11_SDK_VERSION, out var device, out _, out var context);
        if (hr < 0)
        {
            // A machine without a usable GPU driver still captures through WARP.
            hr = D3D11CreateDevice(0, DriverTypeWarp, 0, D3D11_CREATE_DEVICE_BGRA_SUPPORT, 0, 0,
                D3D11_SDK_VERSION, out device, out _, out context);
        }
        Marshal.ThrowExceptionForHR(hr);
        if (context != 0) Marshal.Release(context);
        try
        {
            var iid = IidDxgiDevice;
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(device, in iid, out var dxgi));
            try
            {
                Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out var inspectable));
                try
                {
                    return WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
                }
                finally
                {
                    Marshal.Release(inspectable);
                }
            }
            finally
            {
                Marshal.Release(dxgi);
            }
        }
        finally
        {
            Marshal.Release(device);
        }
    }

    public void Dispose()
    {
        IDirect3DDevice? device;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            device = _device;
            _device = null;
        }
        device?.Dispose();
    }

    private const int DriverTypeHardware = 1;
    private const int DriverTypeWarp = 5;

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags,
        nint featureLevels, uint featureLevelCount, uint sdkVersion,
        out nint device, out int featureLevel, out nint immediateContext);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, ref Guid iid);
        nint CreateForMonitor(nint monitor, ref Guid iid);
    }
}
