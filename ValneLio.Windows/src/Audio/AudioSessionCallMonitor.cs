using System.Runtime.InteropServices;
using ValneLio.Live.Capture;
using ValneLio.Live.Session;
using Windows.Win32.Media.Audio;

namespace ValneLio.Windows.Audio;

/// <summary>
/// A watched meeting app is in a call while it, or a process it started, holds an active
/// capture session on a default microphone (<see cref="MeetingProcesses.AppsInCall"/> decides).
/// Polled once a second; a change in the set is reported, and the first poll always is.
/// </summary>
public sealed class AudioSessionCallMonitor : IMeetingCallMonitor, IDisposable
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly object _gate = new();
    private Timer? _timer;
    private int _generation;

    public void Start(IReadOnlyList<string> watched, Action<IReadOnlySet<string>> onChange)
    {
        ArgumentNullException.ThrowIfNull(watched);
        ArgumentNullException.ThrowIfNull(onChange);
        lock (_gate)
        {
            _timer?.Dispose();
            var generation = ++_generation;
            var apps = watched.ToArray();
            HashSet<string>? last = null;
            var busy = 0;
            _timer = new Timer(_ =>
            {
                // A slow poll is not overlapped by the next one.
                if (Interlocked.Exchange(ref busy, 1) == 1) return;
                try
                {
                    var now = new HashSet<string>(MeetingProcesses.AppsInCall(
                        ActiveCapturePids(), ProcessSnapshot.Take(), apps, Environment.ProcessId), StringComparer.OrdinalIgnoreCase);
                    lock (_gate)
                    {
                        if (generation != _generation || (last is not null && last.SetEquals(now))) return;
                        last = now;
                    }
                    onChange(now);
                }
                finally
                {
                    Volatile.Write(ref busy, 0);
                }
            }, null, TimeSpan.Zero, PollInterval);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _generation++;
            _timer?.Dispose();
            _timer = null;
        }
    }

    public void Dispose() => Stop();

    /// <summary>Processes with an active session on the default microphones; empty when none can be read.</summary>
    private static HashSet<int> ActiveCapturePids()
    {
        var pids = new HashSet<int>();
        foreach (var role in new[] { ERole.eCommunications, ERole.eConsole })
        {
            IMMDevice? device = null;
            IAudioSessionManager2? manager = null;
            IAudioSessionEnumerator? sessions = null;
            try
            {
                device = AudioEndpoints.Default(EDataFlow.eCapture, role);
                manager = (IAudioSessionManager2)AudioEndpoints.Activate(device, WasapiInterop.IidAudioSessionManager2);
                manager.GetSessionEnumerator(out sessions);
                sessions.GetCount(out var count);
                for (var i = 0; i < count; i++)
                {
                    sessions.GetSession(i, out var session);
                    try
                    {
                        session.GetState(out var state);
                        if (state == AudioSessionState.AudioSessionStateActive
                            && session is IAudioSessionControl2 described
                            && described.GetProcessId(out var pid).Succeeded && pid != 0)
                        {
                            pids.Add((int)pid);
                        }
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(session);
                    }
                }
            }
            catch (Exception e) when (e is COMException or InvalidCastException)
            {
                // No microphone, or the audio service restarting: nothing is capturing on it.
            }
            finally
            {
                if (sessions is not null) Marshal.ReleaseComObject(sessions);
                if (manager is not null) Marshal.ReleaseComObject(manager);
                if (device is not null) Marshal.ReleaseComObject(device);
            }
        }
        return pids;
    }
}
