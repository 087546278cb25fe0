using System.Runtime.InteropServices;
using ValneLio.Live.Audio;
using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;

namespace ValneLio.Windows.Audio;

/// <summary>
/// Reads the default playback device's form factor and tells when the default device or its
/// state changes, through the MMDevice notification callback.
/// </summary>
public sealed class CoreAudioOutputWatcher : IAudioOutputWatcher
{
    private readonly object _gate = new();
    private IMMDeviceEnumerator? _enumerator;
    private Client? _client;

    public void Start(Action onChange)
    {
        ArgumentNullException.ThrowIfNull(onChange);
        lock (_gate)
        {
            if (_client is not null) return;
            var enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();
            var client = new Client(onChange);
            enumerator.RegisterEndpointNotificationCallback(client);
            _enumerator = enumerator;
            _client = client;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_enumerator is null || _client is null) return;
            try { _enumerator.UnregisterEndpointNotificationCallback(_client); }
            catch (COMException) { }
            Marshal.ReleaseComObject(_enumerator);
            _enumerator = null;
            _client = null;
        }
    }

    /// <summary>Unknown when there is no playback device or it cannot be read.</summary>
    public AudioOutputKind CurrentKind()
    {
        try
        {
            var device = AudioEndpoints.Default(EDataFlow.eRender, ERole.eConsole);
            try { return AudioEndpoints.OutputKind(device); }
            finally { Marshal.ReleaseComObject(device); }
        }
        catch (Exception e) when (e is COMException or InvalidCastException)
        {
            return AudioOutputKind.Unknown;
        }
    }

    /// <summary>Called on an audio-service thread; every change that can move the default output is forwarded.</summary>
    [ComVisible(true)]
    private sealed class Client(Action onChange) : IMMNotificationClient
    {
        public void OnDeviceStateChanged(string pwstrDeviceId, uint dwNewState) => onChange();
        public void OnDeviceAdded(string pwstrDeviceId) => onChange();
        public void OnDeviceRemoved(string pwstrDeviceId) => onChange();

        public void OnDefaultDeviceChanged(EDataFlow flow, ERole role, string? pwstrDefaultDeviceId)
        {
            if (flow == EDataFlow.eRender && role == ERole.eConsole) onChange();
        }

        public void OnPropertyValueChanged(string pwstrDeviceId, PROPERTYKEY key) { }
    }
}
