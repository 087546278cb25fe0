using System.Buffers.Binary;
using System.Runtime.InteropServices;
using ValneLio.Live.Answer;
using Windows.Win32.Media.Audio;

namespace ValneLio.Windows.Audio;

/// <summary>
/// One shared-mode WASAPI capture stream, converted by the audio engine to 16 kHz mono float and
/// read by polling. Owns the audio client it was opened on.
/// </summary>
internal sealed unsafe class CaptureStream : IDisposable
{
    private const uint StreamFlagsLoopback = 0x00020000;
    private const uint StreamFlagsSrcDefaultQuality = 0x08000000;
    private const uint StreamFlagsAutoConvertPcm = 0x80000000;
    private const int BufferEmpty = 0x08890001;
    /// <summary>200 ms in 100 ns units: ample headroom over the 10 ms polling.</summary>
    private const long BufferHns = 2_000_000;

    private readonly IAudioClient _client;
    private readonly IAudioCaptureClient _capture;
    private readonly bool _bigEndian;
    private bool _started;
    private bool _disposed;

    private CaptureStream(IAudioClient client, IAudioCaptureClient capture, bool bigEndian)
    {
        _client = client;
        _capture = capture;
        _bigEndian = bigEndian;
    }

    /// <summary>
    /// Initializes <paramref name="client"/> for 16 kHz mono float capture. A loopback client
    /// records what its target renders; <paramref name="bigEndian"/> says the engine hands samples
    /// over in big-endian byte order.
    /// </summary>
    public static CaptureStream Open(IAudioClient client, bool loopback, bool bigEndian)
    {
        ArgumentNullException.ThrowIfNull(client);
        try
        {
            var format = WasapiInterop.SpeechFormat();
            var flags = StreamFlagsAutoConvertPcm | StreamFlagsSrcDefaultQuality | (loopback ? StreamFlagsLoopback : 0);
            client.Initialize(AUDCLNT_SHAREMODE.AUDCLNT_SHAREMODE_SHARED, flags, BufferHns, 0, &format, null);
            var iid = WasapiInterop.IidAudioCaptureClient;
            client.GetService(&iid, out var service);
            IAudioCaptureClient capture;
            try
            {
                capture = (IAudioCaptureClient)Marshal.GetObjectForIUnknown((nint)service);
            }
            finally
            {
                Marshal.Release((nint)service);
            }
            return new CaptureStream(client, capture, bigEndian);
        }
        catch
        {
            Marshal.FinalReleaseComObject(client);
            throw;
        }
    }

    public void Start()
    {
        _client.Start();
        _started = true;
    }

    /// <summary>
    /// Hands every packet waiting in the engine to <paramref name="deliver"/> with its capture time
    /// in nanoseconds on the monotonic clock and its WASAPI buffer flags. A silent packet arrives
    /// as zeros.
    /// </summary>
    public void Drain(Action<float[], ulong, uint> deliver)
    {
        while (true)
        {
            byte* data;
            uint frames, flags;
            ulong qpc;
            var hr = _capture.GetBuffer(&data, &frames, &flags, null, &qpc);
            if (hr.Value == BufferEmpty) return;
            hr.ThrowOnFailure();
            var samples = new float[frames];
            try
            {
                if ((flags & WasapiInterop.BufferFlagsSilent) == 0 && frames > 0)
                {
                    new ReadOnlySpan<float>(data, (int)frames).CopyTo(samples);
                    if (_bigEndian)
                    {
                        var raw = MemoryMarshal.Cast<float, int>(samples.AsSpan());
                        BinaryPrimitives.ReverseEndianness(raw, raw);
                    }
                }
            }
            finally
            {
                _capture.ReleaseBuffer(frames);
            }
            // The engine's position is the performance counter in 100 ns units, the same clock
            // the session's timeline reads; a flagged timestamp falls back to now.
            var hostNs = (flags & WasapiInterop.BufferFlagsTimestampError) == 0
                ? qpc * 100
                : AnswerEngine.MonotonicNs(TimeProvider.System);
            if (frames > 0) deliver(samples, hostNs, flags);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_started)
        {
            try { _client.Stop(); }
            catch (COMException) { }
        }
        Marshal.FinalReleaseComObject(_capture);
        Marshal.FinalReleaseComObject(_client);
    }
}
