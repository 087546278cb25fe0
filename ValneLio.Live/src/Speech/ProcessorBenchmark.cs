using System.ComponentModel;
using System.IO;
using ValneLio.Live.Audio;
using ValneLio.Live.Pipeline;
using ValneLio.Live.Worker;

namespace ValneLio.Live.Speech;

/// <summary>
/// Measures, on THIS machine, whether the CPU engine keeps up with live
/// capture rather than trusting a hardware model.
/// </summary>
public sealed record ProcessorBenchmarkResult(
    ProcessorBenchmarkOutcome Outcome,
    double? RealTimeFactor = null)
{
    /// <summary>
    /// Carries no real-time factor.
    /// </summary>
    public static ProcessorBenchmarkResult Failed { get; } =
        new(ProcessorBenchmarkOutcome.Failed);

    public bool KeepsUp => Outcome == ProcessorBenchmarkOutcome.KeepsUp;
}

/// <summary>
/// Runs the requested model on a CPU worker and feeds it low-level noise
/// to find out whether it decodes faster than real time.
/// </summary>
public static class ProcessorBenchmark
{
    /// <summary>
    /// The chunk size requested from the worker, so the benchmark stresses
    /// the configuration live capture uses.
    /// </summary>
    public const int ChunkMs = 160;

    private const int SampleRate = 16000;

    /// <summary>Samples per fed audio packet (20 ms at 16 kHz).</summary>
    private const int ChunkSamples = 320;

    /// <summary>
    /// The position in this array is the index used for Received, sended and sequence.
    /// </summary>
    private static readonly SourceId[] Sources = [SourceId.You, SourceId.Others];

    /// <summary>
    /// Knobs for a specific model measured at a specific window size.
    /// </summary>
    /// <param name="AudioSeconds">How much audio to push through.</param>
    /// <param name="MaxRealTimeFactor">
    /// Largest measured total / audio ratio that still counts as keeping up;
    /// it also bounds how long the feed may run.
    /// </param>
    /// <param name="WindowSeconds">
    /// How far the fed audio may run ahead of the acknowledged frontier.
    /// </param>
    /// <param name="LoadTimeout"/>
    /// <param name="StallTimeout"/>
    /// <param name="NoiseAmplitude">
    /// Low-level noise, never digital silence.
    /// </param>
    public sealed record Options
    {
        public double AudioSeconds { get; init; } = 10;
        public double MaxRealTimeFactor { get; init; } = 0.5;
        public double WindowSeconds { get; init; } = 1.5;
        public TimeSpan LoadTimeout { get; init; } = TimeSpan.FromSeconds(120);
        public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(30);
        public float NoiseAmplitude { get; init; } = 0.005f;
        /// <summary>
        /// Time seam. <see cref="TimeProvider.System"/> in production; tests
        /// can drive a controllable clock.
        /// </summary>
        public TimeProvider Time { get; init; } = TimeProvider.System;
    }

    /// <summary>
    /// State shared between the worker's event handlers and the feed loop.
    /// </summary>
    private sealed class Bench
    {
        public TaskCompletionSource<bool> Ready = null!;
        public string Session = "";
        public int Failed;
        public SemaphoreSlim Signal = null!;
        public long[] Received = [];
        public ILiveWorker Worker = null!;
    }

    /// <summary>
    /// <paramref name="makeWorker"/> must build a cpu worker, whose
    /// load IPC carries the explicit CPU backend token.
    /// A failing factory, a dead worker and IPC faults fold to
    /// <see cref="ProcessorBenchmarkResult.Failed"/>; cancellation propagates.
    /// </summary>
    public static async Task<ProcessorBenchmarkResult> RunAsync(
        Func<ILiveWorker> makeWorker, string modelPath,
        Options? options = null, CancellationToken ct = default)
    {
        var b = new Bench();
        var o = options ?? new Options();
        var time = o.Time;
        // Rounded to whole samples: the default 10 s at 16 kHz gives 160000 samples per source.
        long total = (long)Math.Round(o.AudioSeconds * SampleRate);
        // Never below one packet, so the backlog guard can always admit a packet once the frontier
        // catches up. The default 1.5 s gives 24000 samples.
        long window = Math.Max(ChunkSamples, (long)(o.WindowSeconds * SampleRate));

        b.Received = new long[Sources.Length];
        b.Signal = new SemaphoreSlim(0);
        // Continuations run asynchronously, so the awaiting benchmark never resumes inline on the
        // worker's event callback.
        b.Ready = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        b.Session = $"bench-{Guid.NewGuid():N}";
        try
        {
            b.Worker = makeWorker();
        }
        catch (Exception)
        {
            // The contract is that this never throws.
            return ProcessorBenchmarkResult.Failed;
        }
        b.Worker.EventReceived += e =>
        {
            switch (e)
            {
                case ReadyEvent ready:
                    // Only a worker that reports the CPU backend measures
                    // the CPU model; any other backend is a failed probe.
                    b.Ready.TrySetResult(
                        ready.BackendObserved == SpeechBackends.WireName(SpeechBackend.Cpu));
                    break;
                case WorkerErrorEvent error:
                    // Ready is settled once; a later TrySetResult, including this one, leaves an
                    // earlier result unchanged.
                    b.Ready.TrySetResult(false);
                    // Errors tagged with another session do not abort the measurement once loading
                    // has succeeded.
                    if (error.Session == b.Session || error.Session is null)
                    {
                        // Release so the wait below ends now, not at the
                        // stall timeout.
                        Volatile.Write(ref b.Failed, 1);
                        b.Signal.Release();
                    }
                    break;
                // The unique session id filters out acks that belong to any other session.
                case AckEvent ack when ack.SessionId == b.Session:
                    int index = Array.IndexOf(Sources, ack.Source);
                    if (index >= 0)
                    {
                        while (true)
                        {
                            // Read-max-then-write must be atomic, or a
                            // concurrent ack could LOWER the recorded
                            // frontier.
                            long recorded = Interlocked.Read(in b.Received[index]);
                            if (ack.EndSample <= recorded)
                            {
                                break;
                            }
                            if (Interlocked.CompareExchange(
                                    ref b.Received[index], ack.EndSample, recorded) == recorded)
                            {
                                break;
                            }
                        }
                        // Released even when the ack did not raise the frontier, so the feed loop
                        // re-checks the window.
                        b.Signal.Release();
                    }
                    break;
            }
        };
        b.Worker.Failed += _ =>
        {
            b.Ready.TrySetResult(false);
            Volatile.Write(ref b.Failed, 1);
            b.Signal.Release();
        };

        try
        {
            b.Worker.Launch();
            b.Worker.Send(new WorkerCommand.Load(new LoadParameters(
                modelPath,
                // Explicit CPU backend token, not omitted.
                SpeechBackends.WireName(SpeechBackend.Cpu),
                ChunkMs,
                400,
                -45d,
                60,
                15000,
                false)));

            var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                probe.CancelAfter(o.LoadTimeout);
                bool ready;
                try
                {
                    ready = await b.Ready.Task.WaitAsync(probe.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    ready = false; // load timeout
                }
                if (!ready)
                {
                    // The model never loaded on the CPU backend, so nothing
                    // was measured.
                    return ProcessorBenchmarkResult.Failed;
                }
            }
            finally
            {
                probe.Dispose();
            }
            // Set before Start so the finally block can tell that this probe owns the session.
            b.Worker.CurrentSession = b.Session;
            b.Worker.Send(new WorkerCommand.Start(
                b.Session, Sources, null, null));

            // Fixed seed, so every run feeds the same noise.
            var random = new Random(20261028);
            var sended = new long[Sources.Length];
            var sequence = new ulong[Sources.Length];
            var chunk = new float[ChunkSamples];

            // Paced by the INJECTED clock in both the feed and the deadline.
            var origin = time.GetTimestamp();
            // Total wall time allowed for the feed: the defaults 0.5 × 10 s give 5 s.
            var deadline = TimeSpan.FromSeconds(o.MaxRealTimeFactor * o.AudioSeconds);
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (Volatile.Read(ref b.Failed) != 0)
                {
                    return ProcessorBenchmarkResult.Failed;
                }
                // Catch-up burst: feed every source that is still behind,
                // until the deadline passes.
                bool fedThisPass = true;
                // Ends when a pass feeds nothing, because every source is finished or blocked by
                // the window, or when the deadline passes.
                while (fedThisPass && time.GetElapsedTime(origin) <= deadline)
                {
                    fedThisPass = false;
                    for (int i = 0; i < Sources.Length; i++)
                    {
                        // Backlog guard: never run more than a window ahead
                        // of the acknowledged frontier.
                        if (sended[i] < total
                            && sended[i] - Interlocked.Read(in b.Received[i]) + ChunkSamples
                               <= window)
                        {
                            // The last packet is shortened when the total is not a multiple of
                            // 320.
                            int count = (int)Math.Min(ChunkSamples, total - sended[i]);
                            for (int j = 0; j < count; j++)
                            {
                                chunk[j] = ((float)(random.NextDouble() * 2 - 1))
                                    * o.NoiseAmplitude;
                            }
                            var packet = new AudioPacket(
                                Sources[i],
                                sequence[i],
                                sended[i],
                                chunk.AsSpan(0, count),
                                (ulong)sended[i]
                                    * (Time.Second / SampleRate));
                            if (!b.Worker.SendAudio(packet, b.Session))
                            {
                                return ProcessorBenchmarkResult.Failed;
                            }
                            sended[i] += count;
                            sequence[i]++;
                            fedThisPass = true;
                        }
                    }
                }

                TimeSpan elapsed = time.GetElapsedTime(origin);
                // Both sources must be fully acknowledged. This reads indexes 0 and 1 directly, so
                // it assumes Sources has exactly two entries.
                long drained = Math.Min(
                    Interlocked.Read(in b.Received[0]),
                    Interlocked.Read(in b.Received[1]));
                if (drained >= total)
                {
                    // Example: all 160000 samples acknowledged after 4 s gives 4 / 10 = 0.4, which
                    // keeps up at the 0.5 limit.
                    double totalRealTimeFactor = elapsed.TotalSeconds / o.AudioSeconds;
                    return totalRealTimeFactor <= o.MaxRealTimeFactor
                        ? new ProcessorBenchmarkResult(
                              ProcessorBenchmarkOutcome.KeepsUp, totalRealTimeFactor)
                        : new ProcessorBenchmarkResult(
                              ProcessorBenchmarkOutcome.TooSlow, totalRealTimeFactor);
                }
                if (elapsed > deadline)
                {
                    // The factor of the acknowledged frontier, if any.
                    double? factor = drained > 0 ? elapsed.TotalSeconds / (drained / (double)SampleRate) : null;
                    return new ProcessorBenchmarkResult(
                        ProcessorBenchmarkOutcome.TooSlow, factor);
                }

                var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                try
                {
                    wait.CancelAfter(o.StallTimeout);
                    // Each wait consumes one release from an ack, error or failure. The stall
                    // timeout restarts on every outer pass.
                    await b.Signal.WaitAsync(wait.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // No acknowledgement for the whole stall timeout.
                    return ProcessorBenchmarkResult.Failed;
                }
                finally
                {
                    wait.Dispose();
                }
            }
        }
        catch (Exception e) when (e is InvalidOperationException or IOException
                                      or Win32Exception or ArgumentException)
        {
            // IPC or worker fault: nothing was measured.
            return ProcessorBenchmarkResult.Failed;
        }
        finally
        {
            // Only cancel what THIS probe started.
            try
            {
                // Reached only after makeWorker succeeded, so Worker is non-null here.
                if (b.Worker.CurrentSession == b.Session)
                {
                    b.Worker.Send(new WorkerCommand.Cancel(b.Session));
                }
            }
            catch (Exception)
            {
            }
            // Awaited, not detached, so a later launch cannot race it.
            try
            {
                // Terminate runs on the thread pool and is bounded at 5 s. Its exceptions are
                // swallowed, so cleanup never replaces the result.
                await Task.Run(
                        () => b.Worker.Terminate(TimeSpan.FromSeconds(5)),
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
    }
}
