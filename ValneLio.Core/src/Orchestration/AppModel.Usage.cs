using ValneLio.Core.Analysis;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Orchestration;

public sealed partial class AppModel
{
    /// <summary>A manual (not Live-origin) run owns the screen and is still running.</summary>
    internal bool ManualRunInFlight => _runCts is not null && _liveOriginRunId != _analysisRunId;

    /// <summary>
    /// Reads today's usage (GET v1/usage/today) into <see cref="Usage"/>. Signed out, nothing is
    /// asked; only the newest call may store its result, and a failure keeps the last figure.
    /// </summary>
    public async Task RefreshUsageAsync()
    {
        if (!_d.Auth.State.IsSignedIn)
        {
            return;
        }
        var generation = ++_usageGeneration;
        try
        {
            var token = await _d.Auth.ValidAccessTokenAsync(MinimumTokenValidity, CancellationToken.None);
            var usage = await _d.Analysis.UsageTodayAsync(token, CancellationToken.None);
            // A newer call or a sign-out during the awaits discards this answer.
            if (generation != _usageGeneration || !_d.Auth.State.IsSignedIn)
            {
                return;
            }
            SetReportedUsage(new DailyUsageState.Loaded(usage));
            Log(LogCategory.Network, LogLevel.Debug, $"Usage refreshed; limited={Bool(usage.Limited)}");
        }
        catch (Exception error)
        {
            Log(LogCategory.Network, LogLevel.Notice, $"Usage is unknown; errorType={error.GetType().Name}");
        }
    }
}
