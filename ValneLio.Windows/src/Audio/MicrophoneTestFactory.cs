using System.Runtime.InteropServices;
using ValneLio.Core.Platform;
using ValneLio.Live.Audio;
using ValneLio.Live.Session;
using ValneLio.Windows.Live;
using ValneLio.Windows.Overlay;
using Windows.Win32.Media.Audio;

namespace ValneLio.Windows.Audio;

/// <summary>Builds the onboarding microphone test over the real microphone and speakers, or over stand-ins when UI testing.</summary>
public static class MicrophoneTestFactory
{
    /// <param name="uiTesting">Use the scripted microphone and silent playback.</param>
    /// <param name="scheduler">The UI-thread timers the test ticks on.</param>
    /// <param name="log">Where capture and playback failures are written.</param>
    /// <param name="fixture">UI testing only: "denied" refuses access, "failed" fails to open, "poor" records near silence.</param>
    public static MicrophoneTestModel Create(bool uiTesting, IOverlayScheduler scheduler, ILogSink log, string? fixture = null)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        var services = uiTesting
            ? fixture switch
            {
                "denied" => MicrophoneTestServices.Testing(() => new FailingMicrophoneTestSource(accessDenied: true), MicrophoneAccess.Denied),
                "failed" => MicrophoneTestServices.Testing(() => new FailingMicrophoneTestSource()),
                "poor" => MicrophoneTestServices.Testing(() => new ScriptedMicrophoneTestSource(amplitude: 0.001f)),
                _ => MicrophoneTestServices.Testing(),
            }
            : new MicrophoneTestServices(
                MicrophonePrivacy.Read,
                () => new MicrophoneTestSource(),
                new WasapiPlayer(log),
                MicrophoneTestSource.InputName,
                () => WindowsLive.OpenMicrophoneSettings(log),
                () => WindowsLive.OpenSoundSettings(log));
        return new MicrophoneTestModel(services, new SchedulerTicker(scheduler), log);
    }

    private sealed class SchedulerTicker(IOverlayScheduler scheduler) : IMicrophoneTestTicker
    {
        public IDisposable Every(TimeSpan interval, Action tick) => scheduler.Every(interval, tick);
    }

    /// <summary>The default microphone, plain (no voice processing), as the test step records it.</summary>
    private sealed class MicrophoneTestSource : IMicrophoneTestSource
    {
        private readonly MicrophoneSource _microphone = new(echoCancellation: false);

        public static string InputName()
        {
            try
            {
                var device = AudioEndpoints.Default(EDataFlow.eCapture, ERole.eConsole);
                try { return AudioEndpoints.Name(device) ?? "Microphone"; }
                finally { Marshal.ReleaseComObject(device); }
            }
            catch (COMException)
            {
                return "No microphone";
            }
        }

        public async Task StartAsync(Action<float[]> deliver)
        {
            try
            {
                await _microphone.StartAsync((samples, _) => deliver(samples), _ => { }).ConfigureAwait(false);
            }
            catch (AudioSourceException e) when (e.Code == "microphone_denied")
            {
                throw new MicrophoneTestAccessDeniedException();
            }
        }

        public Task StopAsync() => _microphone.StopAsync();
    }
}
