/*
 * Runs an external speech worker as a child process: commands and audio go to its standard input
 * as encoded lines, and newline-framed events are read back from its standard output on a
 * background thread. A WorkerSessionGate, replaced whenever the session changes, decides which
 * events and audio packets belong to the current session and caps unacknowledged samples. Failures
 * the gate raises are queued under the lock and passed to Failed only after the lock is released.
 * Launch must run before Send or SendAudio. Terminate asks the worker to shut down, waits for the
 * read loop to see it exit, and kills it otherwise.
 */
using System.Diagnostics;
using ValneLio.Live.Audio;
using ValneLio.Live.Pipeline;

namespace ValneLio.Live.Worker;

public sealed class WorkerProcess : ILiveWorker, IDisposable
{
    /// <summary>
    /// Guards the session gate, process, stdin, the report flags and the pending failure list;
    /// EventReceived and Failed are raised outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Every stdin write goes through this queue, including the shutdown line queued by Terminate.
    /// </summary>
    private readonly SerialQueue _writes = new("ValneLio Live worker writes");
    /// <summary>
    /// ReadLoop sets this after the process has exited and its exit failures are raised, so
    /// Terminate returns only after that.
    /// </summary>
    private readonly ManualResetEventSlim _exitedSignal = new();
    private readonly WorkerProcess.Options _options;
    /// <summary>
    /// Filled by the gate's Failed handler, which runs inside _gate because Accept and TrySend are
    /// only called while it is held; emptied by TakeFailures.
    /// </summary>
    private readonly List<WorkerFailure> _pendingFailures = [];
    private WorkerSessionGate _session;
    private Process? _process;
    private Stream? _stdin;
    /// <summary>
    /// Limits Overflow reports to one per session; reset when the session changes.
    /// </summary>
    private bool _overflowReported;
    private bool _writeFailureReported;
    private bool _terminationRequested;
    private long _stderrBytes;
    public WorkerProcess(WorkerProcess.Options options)
    {
        _options = options;
        _session = NewGate();
    }
    public event Action<WorkerEvent>? EventReceived;
    public event Action<WorkerFailure>? Failed;
    public long StderrByteCount => Interlocked.Read(ref _stderrBytes);
    public string? CurrentSession
    {
        get { lock (_gate) return _session.CurrentSession; }
        set
        {
            lock (_gate)
            {
                // Setting the same session keeps counts and overflow state; any other value
                // discards the old gate's outstanding counts, sequences and invalid state.
                if (string.Equals(value, _session.CurrentSession, StringComparison.Ordinal)) return;
                _session = NewGate(); _session.SetSession(value);
                _overflowReported = false;
            }
        }
    }
    public int? ProcessId
    {
        get { Process? process; lock (_gate) { process = _process; return process is null || process.HasExited ? null : process.Id; } }
    }
    public long OutstandingSamples(SourceId source) { lock (_gate) return _session.Outstanding(source); }
    /// <summary>
    /// With the default 2 seconds this is twice AudioFormat.SampleRate; the cast truncates any
    /// fraction of a sample.
    /// </summary>
    public long OutstandingLimitSamples => (long)(_options.MaxOutstandingSeconds * AudioFormat.SampleRate);
    private WorkerSessionGate NewGate()
    {
        var gate = new WorkerSessionGate((long)(_options.MaxOutstandingSeconds * AudioFormat.SampleRate));
        gate.Failed += failure =>
        {
            // InvalidAcknowledgement becomes MalformedLine, and every other kind, including
            // DiscontinuousAudio, is reported as Overflow with the gate's outstanding count.
            WorkerFailure converted = failure.Kind == WorkerGateFailureKind.InvalidAcknowledgement ? new WorkerFailure.MalformedLine() : new WorkerFailure.Overflow(failure.Source, failure.OutstandingSamples);
            _pendingFailures.Add(converted);
        };
        return gate;
    }

    public void Launch()
    {
        lock (_gate) if (_process is not null) throw new InvalidOperationException("The speech worker is already launched.");
        var process = Process.Start(StartInfo(_options)) ?? throw new InvalidOperationException("The speech worker did not start.");
        lock (_gate) { _process = process; _stdin = process.StandardInput.BaseStream; }
        // Stderr is read only to count its bytes, which also keeps the redirected pipe from
        // filling.
        new Thread(() => DrainStderr(process.StandardError.BaseStream)) { IsBackground = true, Name = "ValneLio Live worker stderr" }.Start();
        new Thread(() => ReadLoop(process)) { IsBackground = true, Name = "ValneLio Live worker read" }.Start();
    }

    internal static ProcessStartInfo StartInfo(Options options)
    {
        var start = new ProcessStartInfo(options.Executable) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in options.Arguments ?? []) start.ArgumentList.Add(argument);
        foreach (var entry in options.Environment ?? new Dictionary<string, string>())
        {
            var (name, value) = entry;
            // A null value removes an inherited variable instead of setting it.
            if (value is null) start.Environment.Remove(name); else start.Environment[name] = value;
        }
        if (!string.IsNullOrEmpty(options.PathPrefix))
        {
            var rest = start.Environment.TryGetValue("PATH", out var existing) ? existing : null;
            // A prefix P and an existing PATH R give "P", the platform separator, then "R"; a
            // missing or empty PATH gives just P.
            start.Environment["PATH"] = string.IsNullOrEmpty(rest) ? options.PathPrefix! : $"{options.PathPrefix}{Path.PathSeparator}{rest}";
        }
        return start;
    }
    public static string BundledExecutablePath(string appDirectory) => Path.Combine(appDirectory, "LiveWorker", "speech-worker.exe");
    public static string? FindBundledExecutable(string appDirectory)
    {
        var path = BundledExecutablePath(appDirectory);
        return File.Exists(path) ? path : null;
    }

    private void DrainStderr(Stream stderr)
    {
        var buffer = new byte[4096];
        try
        {
            int count;
            // Ends at end of stream; any exception ends draining silently and leaves the count as
            // it stands.
            while ((count = stderr.Read(buffer, 0, buffer.Length)) > 0)
                Interlocked.Add(ref _stderrBytes, count);
        }
        catch { }
    }
    public sealed record Options(string Executable, IReadOnlyList<string>? Arguments = null, double MaxOutstandingSeconds = 2, IReadOnlyDictionary<string, string>? Environment = null, string? PathPrefix = null)
    {
        public override string ToString() => "WorkerProcess.Options";
    }

    private void ReadLoop(Process process)
    {
        // Lines are capped at 1 MiB; a longer one arrives as a frame carrying OversizedBytes.
        var framer = new LineFramer(1024 * 1024);
        var buffer = new byte[64 * 1024];
        var stdout = process.StandardOutput.BaseStream;
        try
        {
            int count;
            while ((count = stdout.Read(buffer, 0, buffer.Length)) > 0)
                foreach (var frame in framer.Feed(buffer.AsSpan(0, count)))
                    Handle(frame);
        }
        catch { }
        // A non-null result from Finish once output has ended is reported as a malformed line.
        if (framer.Finish() is not null) Fail(new WorkerFailure.MalformedLine());
        // Clearing _stdin makes later Send calls throw and SendAudio report WriteFailed.
        process.WaitForExit(); var exit = process.ExitCode; bool requested; lock (_gate) { requested = _terminationRequested; _stdin = null; }
        if (!requested) Fail(new WorkerFailure.UnexpectedEof());
        // An exit nobody requested raises UnexpectedEof and then Exited, even with code 0; a
        // requested shutdown raises Exited only for a nonzero code.
        if (!requested || exit != 0) Fail(new WorkerFailure.Exited(exit));
        _exitedSignal.Set();
    }
    private void Handle(WorkerFrame frame)
    {
        // An oversized line is reported and dropped; a frame with no line is skipped.
        if (frame.OversizedBytes is { } oversizedBytes) { Fail(new WorkerFailure.LineTooLong(oversizedBytes)); return; }
        if (frame.Line is not { } line) return;
        WorkerEvent decoded;
        try { decoded = WorkerEventDecoder.Decode(line); }
        catch (WorkerProtocolException) { Fail(new WorkerFailure.MalformedLine()); return; }
        bool accepted;
        WorkerFailure[] failures;
        lock (_gate)
        {
            // Accept can add gate failures; they are taken in the same lock section and raised
            // after it.
            accepted = _session.Accept(decoded);
            failures = TakeFailures();
        }
        foreach (var failure in failures) Fail(failure);
        // Refused events, such as another session's transcript, are not forwarded.
        if (accepted) EventReceived?.Invoke(decoded);
    }

    private WorkerFailure[] TakeFailures()
    {
        if (_pendingFailures.Count == 0) return [];
        var delivered = new List<WorkerFailure>();
        foreach (var failure in _pendingFailures)
        {
            if (failure is WorkerFailure.Overflow)
            {
                // Only the first Overflow of a session is delivered; other kinds always are.
                if (_overflowReported) continue;
                _overflowReported = true;
            }
            delivered.Add(failure);
        }
        _pendingFailures.Clear();
        return [.. delivered];
    }
    private void Fail(WorkerFailure f) => Failed?.Invoke(f);

    public void Send(WorkerCommand command)
    {
        var line = command.EncodeLine(); Stream stdin;
        // _stdin is null before Launch, after the read loop ends, and after Terminate.
        lock (_gate) stdin = _stdin ?? throw new InvalidOperationException("The speech worker is not running.");
        Write(stdin, line);
    }
    private void Write(Stream stdin, byte[] line) => _writes.Post(() =>
    {
        try { stdin.Write(line); stdin.Flush(); }
        catch
        {
            bool fail;
            // Only the first write failure is reported for the whole instance; the flag is never
            // reset.
            lock (_gate) { fail = !_writeFailureReported; _writeFailureReported = true; }
            if (fail) Fail(new WorkerFailure.WriteFailed());
        }
    });
    public bool SendAudio(AudioPacket packet, string session)
    {
        Stream? stdin; bool ok; bool writeFailure = false; WorkerFailure[] failures;
        lock (_gate)
        {
            // Returns false without any failure while terminating or for a session other than the
            // current one.
            if (_terminationRequested || !string.Equals(_session.CurrentSession, session, StringComparison.Ordinal)) return false;
            stdin = _stdin;
            // With stdin gone, WriteFailed is reported once and the gate is not touched.
            if (stdin is null) { writeFailure = !_writeFailureReported; _writeFailureReported = true; ok = false; failures = []; }
            else
            {
                ok = _session.TrySend(packet, session);
                failures = TakeFailures();
            }
        }
        if (writeFailure) Fail(new WorkerFailure.WriteFailed());
        foreach (var failure in failures) Fail(failure);
        // A refused packet is not written, and the gate stays invalid until the session changes,
        // so later packets also return false.
        if (!ok || stdin is null) return false;
        Write(stdin, new WorkerCommand.Audio(packet, session).EncodeLine());
        return true;
    }

    public void Terminate(TimeSpan timeout)
    {
        Stream? stdin; byte[] line; Process? p;
        // Clearing _stdin under the lock stops Send and SendAudio from queuing writes behind the
        // shutdown line.
        lock (_gate) { _terminationRequested = true; p = _process; stdin = _stdin; _stdin = null; } if (p is null) return;
        // The shutdown line is queued after any pending writes, then stdin is closed; errors in
        // either step are ignored.
        if (stdin is not null) { line = new WorkerCommand.Shutdown().EncodeLine(); _writes.Post(() => { try { stdin.Write(line); stdin.Flush(); } catch { } try { stdin.Dispose(); } catch { } }); }
        if (_exitedSignal.Wait(timeout)) return;
        // If the worker has not exited within the timeout, its whole process tree is killed,
        // followed by up to 2 more seconds of waiting.
        try { p.Kill(entireProcessTree: true); } catch { }
        _exitedSignal.Wait(TimeSpan.FromSeconds(2));
    }
    public void Dispose()
    {
        Terminate(TimeSpan.FromSeconds(2));
        // The process object is disposed only after Terminate has returned.
        lock (_gate) { _process?.Dispose(); }
    }
}
