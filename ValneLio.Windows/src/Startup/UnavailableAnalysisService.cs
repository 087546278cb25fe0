using ValneLio.Core.Analysis;
using ValneLio.Core.CompanionService;

namespace ValneLio.Windows.Startup;

/// <summary>
/// An analysis service that reports unavailability on every call, so a launch
/// without a reachable service still gets a working object rather than a null
/// the shell has to special-case at every use.
/// </summary>
public sealed class UnavailableAnalysisService : IAnalysisService
{
    /// <summary>
    /// Returns a faulted task rather than throwing, so the error surfaces on await. Cancellation
    /// tokens are ignored.
    /// </summary>
    private static Task<T> Fail<T>() => Task.FromException<T>(new ValneLioException(
        new ValneLioError.ServiceUnavailable()));

    public Task<HealthResponse> HealthAsync(CancellationToken ct) => Fail<HealthResponse>();
    public Task<DailyUsage> UsageTodayAsync(string accessToken, CancellationToken ct) => Fail<DailyUsage>();
    public Task<AnalysisOutcome> AnalyzeAsync(AnalyzeRequest request, string accessToken,
        IAnalysisStreamObserver observer, CancellationToken ct) => Fail<AnalysisOutcome>();
    public Task<AccessEntitlement> EntitlementAsync(string accessToken, CancellationToken ct) => Fail<AccessEntitlement>();
    public Task<CompanionAnalyzeResponse> AnalyzeForCompanionAsync(AnalyzeRequest request,
        CompanionAnalyzeFields companion, string accessToken, CancellationToken ct) => Fail<CompanionAnalyzeResponse>();
}
