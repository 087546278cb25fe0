using System.Threading;

using ValneLio.Live.Answer;

namespace ValneLio.Live.Pipeline;

/// <summary>One <see cref="IAnswerPrewarming"/> probe result: how long it took and its outcome.</summary>
/// <param name="DurationMs">Wall-clock prewarm time, milliseconds.</param>
/// <param name="Status">HTTP status from the probe, or <c>null</c> if the request never got one (timeout/unreachable).</param>
/// <param name="ErrorCode">Trace-safe error code for a non-Healthy probe ("unreachable"/"timeout"/"http_error"); <c>null</c> on success.</param>
public sealed record PrewarmResult(double DurationMs, int? Status, string? ErrorCode);

/// <summary>
/// Keeps the local model warm for fast grounded answers. While a live session runs it calls
/// <see cref="IAnswerPrewarming.PrewarmAsync"/> once and then every <c>Interval</c> (default
/// 45s) until <see cref="Stop"/> is called. Every outcome — <c>llm_prewarm_start</c>,
/// <c>llm_prewarm_done</c>, <c>llm_keepwarm_done</c> — goes to the emit delegate.
/// A seam without prewarming support (any <see cref="IAnswerStreaming"/> that isn't an
/// <see cref="IAnswerPrewarming"/>) makes <see cref="Start"/> a no-op.
/// </summary>
public sealed class AnswerPrewarmer
{
    private readonly IAnswerStreaming _llm;
    private readonly object _gate = new();
    private readonly TimeSpan _interval;
    private readonly System.TimeProvider _time;
    private CancellationTokenSource? _cts;

    /// <summary>Creates the prewarmer. <paramref name="interval"/> defaults to 45s; <paramref name="timeProvider"/> defaults to <see cref="System.TimeProvider.System"/>.</summary>
    public AnswerPrewarmer(IAnswerStreaming llm, TimeSpan? interval = null, System.TimeProvider? timeProvider = null)
    {
        _llm = llm;
        _interval = interval ?? TimeSpan.FromSeconds(45);
        _time = timeProvider ?? System.TimeProvider.System;
    }

    /// <summary>True while a prewarm loop started by <see cref="Start"/> is running.</summary>
    public bool IsRunning  { get { lock (_gate) return _cts is not null; } }

    /// <summary>
    /// Begins the warm loop: one prewarm immediately, then every <c>Interval</c> until
    /// <see cref="Stop"/>. Starting again first stops any running loop. No-op when the answer
    /// seam isn't an <see cref="IAnswerPrewarming"/>. Never throws.
    /// </summary>
    public void Start(Action<IReadOnlyDictionary<string, object?>> emit)
    {
        if (_llm is not IAnswerPrewarming warm) return;

        // Each loop owns its own token source, so a restart never lets the old loop see the new
        // token.
        var cts = new CancellationTokenSource();
        // Swapping under the lock cancels the previous loop before the new one is published, so at
        // most one loop is live.
        lock (_gate) { _cts?.Cancel(); _cts = cts; }

        var token = cts.Token;

        void Emit(string name, PrewarmResult r) => emit(new Dictionary<string, object?>
        {
            ["event"]       = name,
            ["duration_ms"] = r.DurationMs,
            ["status"]      = r.Status,
            ["error_code"]  = r.ErrorCode,
        });

        // This is fire-and-forget: Start returns at once and every result reaches callers only
        // through emit.
        _ = Task.Run(async () =>
        {
            try
            {
                emit(new Dictionary<string, object?> { ["event"] = "llm_prewarm_start" });
                // The first probe runs with no delay so the model is warm as early as possible.
                var r = await warm.PrewarmAsync(token).ConfigureAwait(false);
                Emit("llm_prewarm_done", r);
                while (!token.IsCancellationRequested)
                {
                    // The delay runs on the injected TimeProvider, so a fake clock can drive it.
                    // Cancellation throws here, ending the loop without a further emit.
                    await Task.Delay(_interval, _time, token).ConfigureAwait(false);
                    r = await warm.PrewarmAsync(token).ConfigureAwait(false);
                    Emit("llm_keepwarm_done", r);
                }
            }
            catch (OperationCanceledException) { /* stopped */ }
        });
    }

    /// <summary>Stops the warm loop if one is running. Idempotent; never throws.</summary>
    public void Stop()
    {
        // Clearing the field makes IsRunning false right away and a repeat Stop harmless.
        lock (_gate) { _cts?.Cancel(); _cts = null; }
    }
}
