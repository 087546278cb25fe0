/*
 * Plays a buffer of mono float samples once on the default console render endpoint, as the
 * microphone test playback. Play stops any earlier playback, starts a Playback object on its own
 * MTA thread, and waits up to two seconds for that thread to signal Opened. It reports success
 * only if the render stream actually started. The thread refills the shared-mode WASAPI buffer
 * each time the client signals its event, then waits for queued audio to play out before releasing
 * the COM objects. Cancel, called from Stop or from a failed Play, sets a flag and the same event
 * to end the thread early.
 */
using System.Runtime.InteropServices;
using ValneLio.Core.Platform;
using ValneLio.Live.Audio;
using Windows.Win32.Media.Audio;

namespace ValneLio.Windows.Audio;

public sealed class WasapiPlayer : IMicrophoneTestPlayer
{
    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The requested buffer duration in 100-nanosecond units: 2,000,000 × 100 ns = 200 ms.
    /// </summary>
    private const long BufferHns = 2_000_000;

    private readonly ILogSink? _log;
    /// <summary>
    /// Only the latest playback is kept; Play and Stop cancel it before replacing or clearing it.
    /// </summary>
    private Playback? _current;

    public WasapiPlayer(ILogSink? log = null)
    {
        _log = log;
    }

    public bool Play(float[] samples, double sampleRate)
    {
        ArgumentNullException.ThrowIfNull(samples);
        Stop();
        // Checked after Stop, so an invalid request still ends the current playback; for example,
        // a sampleRate of 0 returns false.
        if (samples.Length == 0 || sampleRate <= 0)
        {
            return false;
        }
        // The cast to uint drops any fraction, so 44,100.5 becomes 44,100.
        var current = new Playback(samples, (uint)sampleRate, _log);
        var thread = new Thread(current.Run)
        {
            IsBackground = true,
            Name = "ValneLio microphone test playback"
        };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        // Opened is set both on success and in Run's finally, so a failure returns here promptly
        // with Playing false. On a timeout the thread is cancelled and left to finish on its own.
        if (!current.Opened.Wait(OpenTimeout) || !current.Playing)
        {
            current.Cancel();
            return false;
        }
        _current = current;
        return true;
    }

    public void Stop()
    {
        _current?.Cancel();
        _current = null;
    }

    public void Dispose() => Stop();

    private sealed class Playback(float[] samples, uint sampleRate, ILogSink? log)
    {
        /// <summary>
        /// Serves both as the WASAPI buffer event and as Cancel's wake-up.
        /// </summary>
        private readonly AutoResetEvent _wake = new(false);
        private volatile bool _cancelled;

        public ManualResetEventSlim Opened { get; } = new(false);
        public bool Playing { get; private set; }

        public void Cancel()
        {
            _cancelled = true;
            // Cancel can run after Run's finally has disposed the event, so
            // ObjectDisposedException is ignored.
            try { _wake.Set(); }
            catch (ObjectDisposedException) { }
        }

        public unsafe void Run()
        {
            using var _ = Mmcss.Enter();
            IMMDeviceEnumerator? enumerator = null;
            IMMDevice? device = null;
            IAudioClient? client = null;
            IAudioRenderClient? render = null;
            // Names the current stage, so that the failure log shows which step threw.
            var code = "play_enumerator";
            var started = false;
            try
            {
                enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();
                code = "play_device";
                enumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eConsole, out device);
                code = "play_activate";
                var iid = WasapiInterop.IidAudioClient;
                device.Activate(&iid, global::Windows.Win32.System.Com.CLSCTX.CLSCTX_ALL, null, out var created);
                client = (IAudioClient)created;
                code = "play_initialize";
                var format = WasapiInterop.SpeechFormat();
                format.nSamplesPerSec = sampleRate;
                // For example, 48,000 Hz × a 4-byte block gives 192,000 bytes per second.
                format.nAvgBytesPerSec = sampleRate * format.nBlockAlign;
                const uint Flags = 0x00040000u | 0x08000000u | 0x80000000u;
                client.Initialize(AUDCLNT_SHAREMODE.AUDCLNT_SHAREMODE_SHARED, Flags,
                    BufferHns, 0, &format, null);
                // The client signals _wake when buffer space frees up, which drives the render
                // loop below.
                client.SetEventHandle((global::Windows.Win32.Foundation.HANDLE)_wake.SafeWaitHandle.DangerousGetHandle());
                client.GetBufferSize(out var frames);
                code = "play_service";
                var riid = typeof(IAudioRenderClient).GUID;
                void* service;
                // GetService returns a raw pointer; the RCW created from it holds its own
                // reference, so the raw one is released in finally either way.
                client.GetService(&riid, out service);
                try
                {
                    render = (IAudioRenderClient)Marshal.GetObjectForIUnknown((nint)service);
                }
                finally
                {
                    Marshal.Release((nint)service);
                }
                code = "play_write";
                // The buffer is filled before Start, so playback begins with data already queued.
                var position = Write(client, render, frames, 0);
                code = "play_start";
                client.Start();
                started = true;
                Playing = true;
                Opened.Set();
                code = "play_render";
                // Refills on each event, or every 100 ms if no event arrives, until every sample
                // is written or playback is cancelled.
                while (!_cancelled && position < samples.Length)
                {
                    _wake.WaitOne(100);
                    if (_cancelled)
                    {
                        break;
                    }
                    position = Write(client, render, frames, position);
                }
                // Polls every 50 ms until padding reaches zero, which means the queued tail has
                // played, unless playback is cancelled.
                while (!_cancelled)
                {
                    client.GetCurrentPadding(out var padding);
                    if (padding == 0)
                    {
                        break;
                    }
                    _wake.WaitOne(50);
                }
            }
            catch (Exception exception) when (exception is COMException or
                InvalidCastException or ArgumentException or
                InvalidComObjectException)
            {
                log?.Log(LogCategory.Capture, LogLevel.Warning,
                    $"Microphone test: playback failed; code={WasapiInterop.Code(code, exception)}");
            }
            finally
            {
                // The client is stopped only if Start succeeded; the objects are then released in
                // reverse order of creation.
                if (started)
                {
                    try { client?.Stop(); }
                    catch (COMException) { }
                }
                if (render is not null)
                {
                    Marshal.FinalReleaseComObject(render);
                }
                if (client is not null)
                {
                    Marshal.FinalReleaseComObject(client);
                }
                if (device is not null)
                {
                    Marshal.ReleaseComObject(device);
                }
                if (enumerator is not null)
                {
                    try { Marshal.ReleaseComObject(enumerator); }
                    catch (InvalidComObjectException) { }
                }
                // Set again so that Play's wait ends even when setup failed before the first Set.
                Opened.Set();
                _wake.Dispose();
            }
        }

        /// <summary>
        /// Writes as many frames as fit: free space is buffer size minus padding, capped by the
        /// samples left. With 3,200 buffer frames, 1,200 padding and 500 samples left, it writes
        /// 500 and returns position + 500; with no room or nothing left it returns position
        /// unchanged.
        /// </summary>
        private unsafe int Write(
            IAudioClient client,
            IAudioRenderClient render,
            uint bufferFrames,
            int position)
        {
            client.GetCurrentPadding(out var padding);
            var available = (int)(bufferFrames - padding);
            var frames = Math.Min(available, samples.Length - position);
            if (frames <= 0)
            {
                return position;
            }
            byte* destination;
            render.GetBuffer((uint)frames, &destination);
            var destinationFloats = (float*)destination;
            // The stream is mono with one float per frame, so frames floats are copied.
            new ReadOnlySpan<float>(samples, position, frames)
                .CopyTo(new Span<float>(destinationFloats, frames));
            render.ReleaseBuffer((uint)frames, 0);
            return position + frames;
        }

    }
}
