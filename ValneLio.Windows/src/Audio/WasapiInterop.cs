/*
 * Gathers the WASAPI interop shared by the capture and playback code. It holds interface IIDs
 * taken from the projected COM types, named HRESULT and buffer-flag values, and a P/Invoke for
 * ActivateAudioInterfaceAsync that takes a blob PROPVARIANT. It also holds the speech format and
 * helpers that classify exceptions by HResult and turn them into short error codes.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Media.Audio;

namespace ValneLio.Windows.Audio;

internal static class WasapiInterop
{
    public static readonly Guid IidAudioClient = typeof(IAudioClient).GUID;
    public static readonly Guid IidAudioClient2 = typeof(IAudioClient2).GUID;
    public static readonly Guid IidAudioCaptureClient = typeof(IAudioCaptureClient).GUID;
    public static readonly Guid IidAudioSessionManager2 = typeof(IAudioSessionManager2).GUID;
    public const int EAccessDenied = unchecked((int)0x80070005);
    public const int AudclntEDeviceInvalidated = unchecked((int)0x88890004);
    public const int AudclntEServiceNotRunning = unchecked((int)0x88890010);
    public const int AudclntEResourcesInvalidated = unchecked((int)0x88890026);
    public const uint BufferFlagsDataDiscontinuity = 0x00000001;
    public const uint BufferFlagsSilent = 0x00000002;
    public const uint BufferFlagsTimestampError = 0x00000004;
    /// <summary>
    /// The variant type written into PropVariantBlob.Vt when activation parameters are passed as a
    /// blob.
    /// </summary>
    public const ushort VtBlob = 65;

    [DllImport("Mmdevapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern int ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        in Guid riid,
        in PropVariantBlob activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// An explicit 24-byte layout matching a PROPVARIANT that carries a blob: the type tag at
    /// offset 0, the byte count at 8 and the data pointer at 16.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct PropVariantBlob
    {
        [FieldOffset(0)] public ushort Vt;
        [FieldOffset(8)] public uint Size;
        [FieldOffset(16)] public IntPtr Data;
    }

    /// <summary>
    /// Mono, 16,000 frames per second and 4 bytes per frame, so nAvgBytesPerSec is 16,000 × 4 =
    /// 64,000; callers that change the rate must recompute it, as WasapiPlayer does.
    /// </summary>
    public static WAVEFORMATEX SpeechFormat() => new()
    {
        wFormatTag = 3,
        nChannels = 1,
        nSamplesPerSec = 16_000,
        wBitsPerSample = 32,
        nBlockAlign = 4,
        nAvgBytesPerSec = 64_000,
        cbSize = 0
    };

    public static bool IsAccessDenied(Exception exception) =>
        exception.HResult == EAccessDenied;

    /// <summary>
    /// These three HRESULTs mean the endpoint or the audio service can no longer be used;
    /// ProcessLoopbackSource uses this to drop one client instead of failing.
    /// </summary>
    public static bool IsDeviceGone(Exception exception) =>
        exception.HResult is AudclntEDeviceInvalidated
            or AudclntEServiceNotRunning
            or AudclntEResourcesInvalidated;

    /// <summary>
    /// Eight zero-padded lowercase hex digits: stage "loopback_open" with HResult 0x80070005 gives
    /// "loopback_open_0x80070005".
    /// </summary>
    public static string Code(string stage, Exception exception) =>
        $"{stage}_0x{exception.HResult:x8}";
}
