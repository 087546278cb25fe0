using ValneLio.Live.Audio;

namespace ValneLio.Live.Pipeline;

/// <summary>
/// Everything that can stop the live worker child. Closed set; <see cref="Code"/> is the wire /
/// DiagState / restart-loop identity (restart-SEMANTICS/02-ipc-protocol.md). The reader thread
/// produces the ingest-side variants, the orchestrator produces the rest.
/// </summary>
public abstract record WorkerFailure
{
    /// <summary>
    /// Private so the variants nested below, which can still call it, form the set that Code and
    /// IsFatal switch over. A new failure kind belongs here with its own Code arm; otherwise it
    /// reports the generic "worker_failure" code and is never treated as fatal.
    /// </summary>
    private WorkerFailure() { }

    /// <summary>The child process exited (crashed or was killed externally).</summary>
    public sealed record Exited(int Status) : WorkerFailure;

    /// <summary>stdout reached EOF while the child was not shutting down (a true racing EOF — §111.4).</summary>
    public sealed record UnexpectedEof : WorkerFailure;

    /// <summary>A complete stdout line that failed to parse as a valid event.</summary>
    public sealed record MalformedLine : WorkerFailure;

    /// <summary>A stdout line exceeded the reader's line cap before its newline — hostile/bloated worker (§111.5 item 5).</summary>
    public sealed record LineTooLong(int Bytes) : WorkerFailure;

    /// <summary>A bounded source-queue overflow reported by the child.</summary>
    public sealed record Overflow(SourceId Source, long OutstandingSamples) : WorkerFailure;

    /// <summary>Writing a command to the child's stdin failed.</summary>
    public sealed record WriteFailed : WorkerFailure;

    /// <summary>True when the child exited or its stdout ended unexpectedly.</summary>
    public bool IsFatal => this is Exited or UnexpectedEof;

    /// <summary>Wire/UI/restart-history code. Carries only payload-free detail.</summary>
    public string Code => this switch
    {
        Exited e => $"worker_exited:{e.Status}",
        UnexpectedEof => "worker_eof",
        MalformedLine => "worker_malformed_line",
        LineTooLong => "worker_line_too_long",
        Overflow o => "queue_overflow:" + AudioFormat.WireName(o.Source),
        WriteFailed => "worker_write_failed",
        _ => "worker_failure",
    };
}
