/*
 * Captures the audio of a set of meeting-app processes through per-process loopback and delivers
 * it as one mixed stream. StartAsync picks up to MaxProcesses root processes and opens a loopback
 * capture stream and a Process handle for each. It then starts a dedicated capture thread and
 * waits until that thread reports that capture has started. The thread drains every active stream
 * about every 10 ms into its own CaptureTimeline, feeds the results to a LoopbackMixer, and passes
 * mixed buffers to the deliver callback. _gate guards the start flags and the single Ended event,
 * which comes either from the thread ("app quit", "capture failed") or from StopAsync ("stopped").
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ValneLio.Core;
using ValneLio.Live.Answer;
using ValneLio.Live.Audio;
using ValneLio.Live.Capture;
using ValneLio.Live.Pipeline;
using Windows.Win32.Media.Audio;

namespace ValneLio.Windows.Audio;

public sealed class ProcessLoopbackSource : ILiveAudioSource
{
    /// <summary>
    /// Caps how many processes Targets returns, and so how many capture streams and mixer inputs
    /// are opened.
    /// </summary>
    public const int MaxProcesses = 8;

    private readonly IReadOnlyList<string> _apps;
    private readonly Func<IReadOnlyList<ProcessEntry>> _processes;
    private Thread? _thread;
    /// <summary>
    /// Stop uses both: _stopSignal cuts short the thread's 10 ms wait, and _stopping ends its loop.
    /// </summary>
    private readonly ManualResetEventSlim _stopSignal = new(false);
    private volatile bool _stopping;
    /// <summary>
    /// The callbacks are volatile because the capture thread reads them while StartAsync, StopAsync
    /// and Fail set or clear them on other threads.
    /// </summary>
    private volatile Action<float[], ulong>? _deliver;
    private volatile Action<SourceEvent>? _onEvent;
    private readonly object _gate = new();
    /// <summary>
    /// Set by the capture thread once every stream is running; StopAsync emits its "stopped" Ended
    /// event only after that.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Makes sure at most one Ended event is raised, whether it comes from EmitEnded or from
    /// StopAsync.
    /// </summary>
    private bool _endedEmitted;

    public ProcessLoopbackSource(
        IReadOnlyList<string> appImageNames,
        Func<IReadOnlyList<ProcessEntry>>? processes = null)
    {
        _apps = appImageNames;
        _processes = processes ?? ProcessSnapshot.Take;
    }

    public static bool IsSupported => ProcessLoopback.IsSupported;

    public SourceId SourceId => SourceId.Others;

    /// <summary>
    /// Takes a fresh process snapshot on each call. Only the first MaxProcesses roots, in the order
    /// CaptureRoots yields them, are kept.
    /// </summary>
    public IReadOnlyList<ProcessEntry> Targets() =>
        MeetingProcesses.CaptureRoots(_processes(), _apps, Environment.ProcessId)
            .Take(MaxProcesses)
            .ToArray();

    public async Task StartAsync(Action<float[], ulong> deliver, Action<SourceEvent> onEvent)
    {
        lock (_gate)
        {
            // Checking _deliver as well rejects a second call that arrives while the first is
            // still opening streams and has not yet created the thread.
            if (_thread != null || _deliver != null)
            {
                throw new AudioSourceException("already_started");
            }
            _deliver = deliver;
            _onEvent = onEvent;
        }
        if (!IsSupported)
        {
            throw Fail("loopback_unsupported");
        }
        var roots = Targets();
        if (roots.Count == 0)
        {
            throw Fail("app_not_running");
        }
        // Each process is paired with its capture stream and a Process handle used later to detect
        // exit; that handle may be null.
        var clients = new List<(ProcessEntry process, CaptureStream capture, Process? observed)>();
        try
        {
            // Streams are activated one at a time; if any activation or open throws, every stream
            // opened so far is closed and the failure becomes one coded exception.
            foreach (var process in roots)
            {
                var client = await ProcessLoopback.ActivateAsync(process.ProcessId).ConfigureAwait(false);
                clients.Add((process, CaptureStream.Open(client, loopback: true, bigEndian: false), OpenProcess(process.ProcessId)));
            }
        }
        catch (Exception exception)
        {
            foreach (var client in clients)
            {
                Close(client.capture, client.observed);
            }
            // For example, a COM failure with HResult 0x80070005 gives the code
            // "loopback_open_0x80070005".
            throw Fail(exception is AudioSourceException source
                ? source.Code
                : WasapiInterop.Code("loopback_open", exception));
        }
        // RunContinuationsAsynchronously keeps the awaiting StartAsync continuation from running
        // inline on the capture thread when that thread calls TrySetResult.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            _thread = new Thread(() => Run(clients, ready))
            {
                IsBackground = true,
                Name = "ValneLio Live app audio"
            };
            _thread.SetApartmentState(ApartmentState.MTA);
            _thread.Start();
        }
        // Completes once the thread has started every stream, or throws the start failure the
        // thread set.
        await ready.Task.ConfigureAwait(false);
    }

    public async Task StopAsync()
    {
        Thread? thread;
        lock (_gate)
        {
            thread = _thread;
        }
        if (thread != null)
        {
            _stopping = true;
            _stopSignal.Set();
            // Join runs on a pool thread, so the caller's thread is not blocked while the capture
            // thread closes its streams.
            await Task.Run(thread.Join).ConfigureAwait(false);
        }
        // The thread has exited by now, so any Ended event it raised came first; "stopped" is
        // emitted only if capture had started and no Ended event was sent yet.
        bool emit;
        lock (_gate)
        {
            emit = _started && !_endedEmitted;
            _endedEmitted = true;
        }
        if (emit)
        {
            _onEvent?.Invoke(new SourceEvent.Ended("stopped"));
        }
        _deliver = null;
        _onEvent = null;
    }

    public void Dispose()
    {
        // Blocks synchronously until the capture thread has been joined, then releases the stop
        // signal.
        StopAsync().GetAwaiter().GetResult();
        _stopSignal.Dispose();
    }

    /// <summary>
    /// Reports the Error event before the callbacks are cleared, and returns the exception so that
    /// the caller throws it.
    /// </summary>
    private AudioSourceException Fail(string code)
    {
        _onEvent?.Invoke(new SourceEvent.Error(code));
        lock (_gate)
        {
            _deliver = null;
            _onEvent = null;
        }
        return new AudioSourceException(code);
    }

    /// <summary>
    /// Runs on the capture thread and owns the streams and Process handles in clients; the finally
    /// block closes all of them however the loop ends.
    /// </summary>
    private void Run(List<(ProcessEntry process, CaptureStream capture, Process? observed)> clients, TaskCompletionSource ready)
    {
        using var _ = Mmcss.Enter();
        var timer = global::System.TimeProvider.System;
        var start = AnswerEngine.MonotonicNs(timer);
        var mixer = new LoopbackMixer(clients.Count, start);
        // One timeline per client, each started at the same monotonic time as the mixer, so that
        // all timestamps share one origin.
        var timelines = clients.Select(_ => new CaptureTimeline(true, 40d, 100d))
            .ToArray();
        // active[i] turns false once client i's device is gone or its process has exited;
        // mixer.End tells the mixer to stop waiting on that input.
        var active = clients.Select(_ => true).ToArray();
        // The watchdog's callback reports a Discontinuity; NoteBuffer is called for each mixed
        // buffer that is delivered.
        using var stall = new StallWatchdog(
            _ => _onEvent?.Invoke(new SourceEvent.Discontinuity()));
        // Process exit is checked at most every 500 ms, not on every 10 ms pass.
        long nextLifecycle = Environment.TickCount64;
        int? anchor = null;
        try
        {
            foreach (var timeline in timelines)
            {
                timeline.Start(start);
            }
            foreach (var client in clients)
            {
                client.capture.Start();
            }
            stall.Start();
            // _started is set before the Started event and before ready completes, so a StopAsync
            // that follows StartAsync sees it.
            lock (_gate)
            {
                _started = true;
            }
            _onEvent?.Invoke(new SourceEvent.Started());
            ready.TrySetResult();
            while (!_stopping)
            {
                // Waits up to 10 ms, and returns at once after the stop signal is set.
                _stopSignal.Wait(10);
                for (var index = 0; index < clients.Count; index++)
                {
                    if (!active[index])
                    {
                        continue;
                    }
                    try
                    {
                        // Drain hands each captured packet to this client's timeline, and every
                        // chunk the timeline yields goes into the mixer under the same index.
                        clients[index].capture.Drain((samples, hostNs, flags) =>
                        {
                            foreach (var appended in timelines[index].Append(samples, hostNs, out var gap))
                            {
                                mixer.Append(index, appended.Samples, appended.HostNs);
                            }
                        });
                        // Ticking with the current monotonic time can yield further chunks for
                        // this client; a non-null anchor raises a Discontinuity event.
                        foreach (var sample in timelines[index]
                            .Tick(AnswerEngine.MonotonicNs(timer), out anchor))
                        {
                            mixer.Append(index, sample.Samples, sample.HostNs);
                        }
                        if (anchor is not null)
                        {
                            _onEvent?.Invoke(new SourceEvent.Discontinuity());
                        }
                    }
                    catch (Exception exception) when (WasapiInterop.IsDeviceGone(exception))
                    {
                        active[index] = false;
                        mixer.End(index);
                        _onEvent?.Invoke(new SourceEvent.Discontinuity());
                    }
                }
                // Drains until the mixer returns null; each mixed buffer is noted to the watchdog
                // and then delivered with its host time.
                while (mixer.Drain() is { } mixed)
                {
                    stall.NoteBuffer();
                    _deliver?.Invoke(mixed.Samples, mixed.HostNs);
                }
                if (Environment.TickCount64 >= nextLifecycle)
                {
                    nextLifecycle = Environment.TickCount64 + 500;
                    for (var index = 0; index < clients.Count; index++)
                    {
                        // A null Process handle counts as exited (see Exited).
                        if (active[index] && Exited(clients[index].observed))
                        {
                            active[index] = false;
                            mixer.End(index);
                        }
                    }
                    // Once no client is active, emits Ended with "app quit" and returns; finally
                    // still closes every stream.
                    if (!active.Any(static live => live))
                    {
                        EmitEnded("app quit");
                        return;
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // A failure before ready completes goes to StartAsync as a "loopback_start" exception;
            // a later one is reported as an Error event, followed by Ended.
            if (!ready.Task.IsCompleted)
            {
                ready.TrySetException(new AudioSourceException(
                    WasapiInterop.Code("loopback_start", exception)));
            }
            else
            {
                _onEvent?.Invoke(new SourceEvent.Error(
                    WasapiInterop.Code("loopback_capture", exception)));
                EmitEnded("capture failed");
            }
        }
        finally
        {
            stall.Stop();
            foreach (var client in clients)
            {
                Close(client.capture, client.observed);
            }
        }
    }

    /// <summary>
    /// The first caller under _gate marks the source as ended; later calls, including StopAsync's,
    /// emit nothing.
    /// </summary>
    private void EmitEnded(string reason)
    {
        lock (_gate)
        {
            if (_endedEmitted)
            {
                return;
            }
            _endedEmitted = true;
        }
        _onEvent?.Invoke(new SourceEvent.Ended(reason));
    }

    /// <summary>
    /// Returns null when no process with that id exists any more, since GetProcessById throws
    /// ArgumentException.
    /// </summary>
    private static Process? OpenProcess(int processId)
    {
        try
        {
            return Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// A null handle means the process was already gone when it was opened, so it counts as exited;
    /// if HasExited cannot be queried, the process is treated as still running and capture goes on.
    /// </summary>
    private static bool Exited(Process? process)
    {
        if (process is null)
        {
            return true;
        }
        try
        {
            return process.HasExited;
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or global::System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static void Close(CaptureStream stream, Process? process)
    {
        stream.Dispose();
        process?.Dispose();
    }
}
