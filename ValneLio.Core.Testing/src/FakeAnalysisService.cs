using ValneLio.Core.Analysis;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Models;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// Hand-rolled <see cref="IAnalysisService"/>: scripted replies, every call recorded, and synchronisation
/// hooks (<see cref="OnAnalyze"/> / <see cref="OnUsage"/>) that let a test hold the call in flight and
/// observe cancellation.
/// </summary>
public sealed class FakeAnalysisService : IAnalysisService
{
    // MARK: Scripted replies

    public HealthResponse Health { get; set; } =
        new("ok", "1.0.0", LeetcodeReady: true, AnalysisPaused: null, MaintenanceMessage: null, MaintenanceScheduledAt: null);

    /// <summary>
    /// A fixed ResetsAt keeps the default reply independent of the current time.
    /// </summary>
    public DailyUsage Usage { get; set; } = new(PercentUsed: 0, Limited: false,
        ResetsAt: new DateTimeOffset(2026, 1, 2, 0, 0, 0, TimeSpan.Zero),
        Window: UsageWindow.Day);

    public AnalysisOutcome Outcome { get; set; } = new(new AnalysisResult(
        "req-1", "A", ResultKind.McAnswer, QuestionTitle: null, AnswerStatus: null), StreamedAlready: false);

    /// <summary>Every analysis request sent, in order, paired with the bearer it used (<c>null</c> when signed out).</summary>
    public List<(AnalyzeRequest Request, string? AccessToken)> AnalyzeCalls { get; } = new();

    /// <summary>Per-call errors, dequeued before <see cref="AnalyzeError"/>. A <c>null</c> entry lets the call through.</summary>
    public Queue<Exception?> AnalyzeErrors { get; } = new();

    /// <summary>The bearer used by each <see cref="UsageTodayAsync"/>, in order.</summary>
    public List<string?> UsageTokens { get; } = new();

    /// <summary>The bearer used by each <see cref="EntitlementAsync"/>, in order.</summary>
    public List<string?> EntitlementTokens { get; } = new();

    public Exception? HealthError { get; set; }

    public Exception? UsageError { get; set; }

    public Exception? AnalyzeError { get; set; }

    /// <summary>The server's access view returned by <see cref="EntitlementAsync"/>.</summary>
    public AccessEntitlement Entitlement { get; set; }

    /// <summary>Failure for the next entitlement call — simulates an unreachable backend.</summary>
    public Exception? EntitlementError { get; set; }

    // MARK: Synchronisation hooks

    /// <summary>Runs inside <see cref="AnalyzeAsync"/> before replying, after cancellation is checked; may cancel a <c>CancellationTokenSource</c> or block.</summary>
    public Func<IAnalysisStreamObserver?, CancellationToken, Task>? OnAnalyze { get; set; }

    /// <summary>Runs inside <see cref="UsageTodayAsync"/> before replying; same role as <see cref="OnAnalyze"/>.</summary>
    public Func<CancellationToken, Task>? OnUsage { get; set; }

    public int HealthCalls { get; private set; }

    public Task<HealthResponse> HealthAsync(CancellationToken ct)
    {
        HealthCalls++;
        // Counted even when HealthError is set; the token is never observed.
        return HealthError is { } err ? Task.FromException<HealthResponse>(err) : Task.FromResult(Health);
    }

    public Task<AccessEntitlement> EntitlementAsync(string? accessToken, CancellationToken ct)
    {
        // Recorded before any failure, so the bearer of a failing call is still visible.
        EntitlementTokens.Add(accessToken);
        return EntitlementError is { } err
            ? Task.FromException<AccessEntitlement>(err)
            : Task.FromResult(Entitlement);
    }

    public async Task<DailyUsage> UsageTodayAsync(string? accessToken, CancellationToken ct)
    {
        UsageTokens.Add(accessToken);
        // The hook runs after the token is recorded and before UsageError, so a test can hold or
        // cancel the call first.
        if (OnUsage is { } hook) await hook(ct).ConfigureAwait(false);
        if (UsageError is { } err) throw err;
        return Usage;
    }

    public async Task<AnalysisOutcome> AnalyzeAsync(
        AnalyzeRequest request,
        string? accessToken,
        IAnalysisStreamObserver? observer,
        CancellationToken ct)
    {
        // Recorded before the cancellation check, so a call cancelled on entry still appears here.
        AnalyzeCalls.Add((request, accessToken));
        ct.ThrowIfCancellationRequested();
        if (OnAnalyze is { } hook) await hook(observer, ct).ConfigureAwait(false);
        // Each call takes one queued entry; a queued null falls through to AnalyzeError. With the
        // queue empty, only AnalyzeError applies.
        if (AnalyzeErrors.Count > 0 && AnalyzeErrors.Dequeue() is { } queuedError) throw queuedError;
        if (AnalyzeError is { } err) throw err;
        return Outcome;
    }

    // Companion analysis.

    /// <summary>When set (even to a <see cref="CompanionAnalyzeResponse.FromPlain"/>), becomes the reply to companion calls.</summary>
    public CompanionAnalyzeResponse? CompanionOutcome { get; set; }

    public Exception? CompanionError { get; set; }

    public List<(AnalyzeRequest Request, CompanionAnalyzeFields Companion, string? AccessToken)> CompanionCalls { get; } = new();

    /// <summary>Queued failures — each entry is one call. A non-null entry is thrown instead of a response.</summary>
    public Queue<Exception?> CompanionErrors { get; } = new();

    /// <summary>Runs inside <see cref="AnalyzeForCompanionAsync"/> before replying; same role as <see cref="OnAnalyze"/>.</summary>
    public Func<CancellationToken, Task>? OnCompanionAnalyze { get; set; }

    public async Task<CompanionAnalyzeResponse> AnalyzeForCompanionAsync(
        AnalyzeRequest request, CompanionAnalyzeFields companion, string? accessToken, CancellationToken ct)
    {
        CompanionCalls.Add((request, companion, accessToken));
        ct.ThrowIfCancellationRequested();
        if (OnCompanionAnalyze is { } hook) await hook(ct).ConfigureAwait(false);
        // Same order as AnalyzeAsync: queued entry first, then CompanionError, then the configured
        // reply.
        if (CompanionErrors.Count > 0 && CompanionErrors.Dequeue() is { } queuedError) throw queuedError;
        if (CompanionError is { } err) throw err;
        if (CompanionOutcome is { } configured) return configured;

        // Routes through AnalyzeAsync, so it also lands in AnalyzeCalls, runs OnAnalyze and takes
        // an AnalyzeErrors entry. Streaming and reasoning are off and there is no observer.
        var plain = await AnalyzeAsync(request with { Stream = false, IncludeReasoning = false }, accessToken, null, ct)
            .ConfigureAwait(false);
        return CompanionAnalyzeResponse.FromPlain(plain.Result);
    }
}
