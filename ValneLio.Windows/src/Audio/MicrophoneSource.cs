using System.Runtime.InteropServices;
using ValneLio.Live.Audio;
using ValneLio.Live.Pipeline;
using Windows.Win32.Media.Audio;

namespace ValneLio.Windows.Audio;

/// <summary>
/// The user's microphone: the default capture endpoint at 16 kHz mono. With echo cancellation
/// the stream is opened on the communications endpoint as a communications stream, so Windows'
/// own voice processing removes what the speakers play before it reaches the session.
/// </summary>
public sealed class MicrophoneSource : ILiveAudioSource, IDisposable
{
    private readonly bool _echoCancellation;
    private readonly object _gate = new();
    private readonly ManualResetEventSlim _stopSignal = new(false);
    private Thread? _thread;
    private volatile bool _stopping;
    private Action<float[], ulong>? _deliver;
    private Action<SourceEvent>? _onEvent;
    private bool _ended;

    public MicrophoneSource(bool echoCancellation)
    {
        _echoCancellation = echoCancellation;
    }

    public SourceId SourceId => SourceId.You;

    /// <summary>The name of the microphone the last start opened.</summary>
    public string? DeviceName { get; private set; }

    public async Task StartAsync(Action<float[], ulong> deliver, Action<SourceEvent> onEvent)
    {
        ArgumentNullException.ThrowIfNull(deliver);
        ArgumentNullException.ThrowIfNull(onEvent);
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (_thread != null) throw new AudioSourceException("already_started");
            _deliver = deliver;
            _onEvent = onEvent;
            // The stream is opened on the capture thread itself, an MTA thread that owns it for life.
            _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "ValneLio Live microphone" };
            _thread.SetApartmentState(ApartmentState.MTA);
            _thread.Start();
        }
        await ready.Task.ConfigureAwait(false);
    }

    public async Task StopAsync()
    {
        Thread? thread;
        lock (_gate) thread = _thread;
        if (thread != null)
        {
            _stopping = true;
            _stopSignal.Set();
            await Task.Run(thread.Join).ConfigureAwait(false);
        }
        Ended("stopped");
        _deliver = null;
        _onEvent = null;
    }

    public void Dispose()
    {
        StopAsync().GetAwaiter().GetResult();
        _stopSignal.Dispose();
    }

    private void Run(TaskCompletionSource ready)
    {
        using var _ = Mmcss.Enter();
        CaptureStream? stream;
        try
        {
            stream = Open();
            stream.Start();
        }
        catch (Exception e)
        {
            var denied = WasapiInterop.IsAccessDenied(e) || e is UnauthorizedAccessException;
            var code = denied ? "microphone_denied" : WasapiInterop.Code("microphone_open", e);
            _onEvent?.Invoke(denied ? new SourceEvent.PermissionDenied() : new SourceEvent.Error(code));
            lock (_gate) _ended = true;
            ready.TrySetException(new AudioSourceException(code));
            return;
        }
        using (stream)
        {
            _onEvent?.Invoke(new SourceEvent.Started());
            ready.TrySetResult();
            try
            {
                while (!_stopping)
                {
                    _stopSignal.Wait(10);
                    stream.Drain((samples, hostNs, flags) =>
                    {
                        if ((flags & WasapiInterop.BufferFlagsDataDiscontinuity) != 0)
                        {
                            _onEvent?.Invoke(new SourceEvent.Discontinuity());
                        }
                        _deliver?.Invoke(samples, hostNs);
                    });
                }
            }
            catch (Exception e) when (e is COMException or InvalidComObjectException)
            {
                // An unplugged microphone ends the source; anything else is a capture failure first.
                if (!WasapiInterop.IsDeviceGone(e))
                {
                    _onEvent?.Invoke(new SourceEvent.Error(WasapiInterop.Code("microphone_capture", e)));
                }
                Ended(WasapiInterop.IsDeviceGone(e) ? "device removed" : "capture failed");
            }
        }
    }

    private CaptureStream Open()
    {
        var device = AudioEndpoints.Default(EDataFlow.eCapture, _echoCancellation ? ERole.eCommunications : ERole.eConsole);
        try
        {
            DeviceName = AudioEndpoints.Name(device);
            if (!_echoCancellation)
            {
                return CaptureStream.Open((IAudioClient)AudioEndpoints.Activate(device, WasapiInterop.IidAudioClient), loopback: false, bigEndian: false);
            }
            var client = (IAudioClient2)AudioEndpoints.Activate(device, WasapiInterop.IidAudioClient2);
            client.SetClientProperties(new AudioClientProperties
            {
                cbSize = (uint)Marshal.SizeOf<AudioClientProperties>(),
                eCategory = AUDIO_STREAM_CATEGORY.AudioCategory_Communications,
            });
            return CaptureStream.Open(client, loopback: false, bigEndian: false);
        }
        finally
        {
            Marshal.ReleaseComObject(device);
        }
    }

    private void Ended(string reason)
    {
        lock (_gate)
        {
            if (_ended || _thread is null) return;
            _ended = true;
        }
        _onEvent?.Invoke(new SourceEvent.Ended(reason));
    }
}
