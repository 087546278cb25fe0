namespace ValneLio.Live.Pipeline;

/// <summary>
/// One resource-telemetry sample for a session: the shell app's own CPU% and memory footprint,
/// the worker child's (when a session owns one — the app-only transport never sets those two),
/// and the host thermal state (best-effort: null when the platform gives no reading). Recorded
/// as the <c>resource_sample</c> trace event.
/// </summary>
/// <param name="TNs">Session media-clock timestamp of the sample, nanoseconds.</param>
/// <param name="AppCpuPct">The shell app process's CPU use over the sampling interval, percent; <c>null</c> until a prior sample exists (a rate needs two).</param>
/// <param name="WorkerCpuPct">The worker child's CPU use over the sampling interval, percent; <c>null</c> when no child is owned or on the first sample.</param>
/// <param name="AppFootprint">The shell app's physical memory footprint, bytes. <c>null</c> when unread.</param>
/// <param name="WorkerFootprint">The worker child's physical memory footprint, bytes; <c>null</c> when no child is owned or unread.</param>
/// <param name="Thermal"><c>nominal</c>|<c>fair</c>|<c>serious</c>|<c>critical</c>, or <c>null</c> when the platform exposes no thermal reading.</param>
public sealed record ResourceSample(
    ulong      TNs,
    double?    AppCpuPct,
    double?    WorkerCpuPct,
    long?      AppFootprint,
    long?      WorkerFootprint,
    string?    Thermal = null);
