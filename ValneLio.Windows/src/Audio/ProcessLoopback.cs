using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;

namespace ValneLio.Windows.Audio;

/// <summary>
/// Activates an audio client that records one process tree's output through the virtual
/// process-loopback device (Windows 10 build 20348 and later).
/// </summary>
internal static class ProcessLoopback
{
    private const string VirtualDevice = "VAD\\Process_Loopback";

    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348);

    /// <summary>The client for <paramref name="processId"/> and its children, not yet initialized.</summary>
    public static unsafe Task<IAudioClient> ActivateAsync(int processId)
    {
        var parameters = new AUDIOCLIENT_ACTIVATION_PARAMS
        {
            ActivationType = AUDIOCLIENT_ACTIVATION_TYPE.AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK,
            ProcessLoopbackParams = new AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
            {
                TargetProcessId = (uint)processId,
                ProcessLoopbackMode = PROCESS_LOOPBACK_MODE.PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE,
            },
        };
        // Kept in native memory until the completion arrives, since the activation may read it
        // after this call has returned.
        var native = (AUDIOCLIENT_ACTIVATION_PARAMS*)NativeMemory.Alloc((nuint)sizeof(AUDIOCLIENT_ACTIVATION_PARAMS));
        *native = parameters;
        var handler = new Completion(native);
        var blob = new WasapiInterop.PropVariantBlob
        {
            Vt = WasapiInterop.VtBlob,
            Size = (uint)sizeof(AUDIOCLIENT_ACTIVATION_PARAMS),
            Data = (nint)native,
        };
        var hr = WasapiInterop.ActivateAudioInterfaceAsync(
            VirtualDevice, WasapiInterop.IidAudioClient, blob, handler, out var operation);
        if (hr < 0)
        {
            handler.Release();
            Marshal.ThrowExceptionForHR(hr);
        }
        GC.KeepAlive(operation);
        return handler.Task;
    }

    /// <summary>
    /// Receives the activation result on a worker thread. Agile, so COM calls it directly rather
    /// than marshalling to the starting apartment.
    /// </summary>
    [ComVisible(true)]
    private sealed unsafe class Completion(AUDIOCLIENT_ACTIVATION_PARAMS* parameters)
        : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        private readonly TaskCompletionSource<IAudioClient> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private AUDIOCLIENT_ACTIVATION_PARAMS* _parameters = parameters;

        /// <summary>Frees the activation parameters once; the completion and a refused call both end here.</summary>
        public void Release()
        {
            var parameters = _parameters;
            _parameters = null;
            if (parameters != null) NativeMemory.Free(parameters);
        }

        public Task<IAudioClient> Task => _result.Task;

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation)
        {
            try
            {
                activateOperation.GetActivateResult(out HRESULT result, out var activated);
                result.ThrowOnFailure();
                _result.TrySetResult((IAudioClient)activated);
            }
            catch (Exception e)
            {
                _result.TrySetException(e);
            }
            finally
            {
                Release();
            }
        }
    }

    [ComImport]
    [Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject
    {
    }
}
