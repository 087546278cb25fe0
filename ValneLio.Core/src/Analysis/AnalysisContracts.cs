using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Analysis;

/// <summary>The service's analysis, usage and health routes (AnalysisClient in production).</summary>
public interface IAnalysisService
{
    Task<HealthResponse> HealthAsync(CancellationToken ct);
    Task<DailyUsage> UsageTodayAsync(string accessToken, CancellationToken ct);
    Task<AccessEntitlement> EntitlementAsync(string accessToken, CancellationToken ct);
    /// <summary>A null observer streams nothing; the outcome still carries the whole result.</summary>
    Task<AnalysisOutcome> AnalyzeAsync(AnalyzeRequest request, string accessToken, IAnalysisStreamObserver? observer, CancellationToken ct);
    Task<CompanionAnalyzeResponse> AnalyzeForCompanionAsync(AnalyzeRequest request, CompanionAnalyzeFields companion, string accessToken, CancellationToken ct);
}

/// <summary>Receives a streamed answer while it arrives.</summary>
public interface IAnalysisStreamObserver
{
    void OnDelta(string text);
    /// <summary>The whole answer, before any reasoning that follows it.</summary>
    void OnAnswer(AnalysisResult answer);
    /// <summary>Reasoning details that follow an answer.</summary>
    void OnDetails(string json);
}

/// <summary>Hands out an access token valid for at least the given time, refreshing it when needed.</summary>
public interface ISessionTokenProvider
{
    Task<string> ValidAccessTokenAsync(TimeSpan minimumValidity, CancellationToken ct);
}

/// <summary>One finished analysis. StreamedAlready: the answer's text already reached the observer as deltas.</summary>
public sealed record AnalysisOutcome(AnalysisResult Result, bool StreamedAlready = false);

/// <summary><c>GET healthz</c>.</summary>
public sealed record HealthResponse(
    string Status,
    string Version,
    bool? LeetcodeReady = null,
    bool? AnalysisPaused = null,
    string? MaintenanceMessage = null,
    DateTimeOffset? MaintenanceScheduledAt = null);

/// <summary>The reset window of the usage allowance.</summary>
public enum UsageWindow
{
    Day,
    Month,
}

/// <summary>What is known of today's usage.</summary>
public abstract record DailyUsageState
{
    private DailyUsageState() { }

    public sealed record Unknown : DailyUsageState;

    public sealed record Loaded(DailyUsage Usage) : DailyUsageState;
}

/// <summary>The usage bar: the server's figure, its warning and limit states and the reset line.</summary>
public sealed record DailyUsageGauge(
    int Percent,
    bool Warning,
    bool Limited,
    UsageWindow Window,
    string ResetText,
    string StatusText,
    string AccessibilityText)
{
    /// <summary>From this share on the bar warns.</summary>
    private const int WarningPercent = 80;

    public static DailyUsageGauge FromState(DailyUsageState state, IClock clock, TimeZoneInfo zone, CultureInfo culture)
    {
        if (state is not DailyUsageState.Loaded { Usage: { } usage })
            return new DailyUsageGauge(0, false, false, UsageWindow.Month, "", "Usage not loaded yet", "Usage not loaded yet");

        var percent = Math.Clamp(usage.PercentUsed, 0, 100);
        var limited = usage.Limited || percent >= 100;
        var warning = !limited && percent >= WarningPercent;
        var reset = usage.ResetKnown
            ? "Resets " + DailyResetPhrase.Phrase(usage.ResetsAt, usage.Window, clock.UtcNow, zone, culture)
            : "";
        var period = usage.Window == UsageWindow.Day ? "today" : "this month";
        var status = limited ? "Limit reached" : $"{percent}% used {period}";
        var spoken = reset.Length > 0 ? $"{status}. {reset}." : status + ".";
        return new DailyUsageGauge(percent, warning, limited, usage.Window, reset, status, spoken);
    }
}

/// <summary>The usage limit that keeps Live from starting.</summary>
public sealed record LiveUsageLimit(string Message, string Title = "You’ve reached your limit")
{
    /// <summary>Null unless the gauge is at its limit.</summary>
    public static LiveUsageLimit? From(DailyUsageGauge gauge)
    {
        if (!gauge.Limited) return null;
        var title = gauge.Window == UsageWindow.Day ? "Daily limit reached" : "Monthly limit reached";
        var message = gauge.ResetText.Length > 0
            ? $"Live is paused until your usage resets. {gauge.ResetText}."
            : "Live is paused until your usage resets.";
        return new LiveUsageLimit(message, title);
    }
}

/// <summary>How long an analysis may run before the card says it is still working.</summary>
public sealed class SoftDeadline
{
    public static readonly TimeSpan DefaultBudget = TimeSpan.FromSeconds(12);

    private readonly TimeSpan _budget;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly CancellationTokenSource _cts = new();
    private int _exceeded;

    /// <summary>The budget runs on <paramref name="delay"/>, so a test's delay decides when it is spent.</summary>
    public SoftDeadline(IClock clock, TimeSpan budget, Func<TimeSpan, CancellationToken, Task> delay)
    {
        _budget = budget;
        _delay = delay;
    }

    /// <summary>True once the budget ran out before <see cref="Cancel"/>.</summary>
    public bool Exceeded => Volatile.Read(ref _exceeded) == 1;

    /// <summary>Starts the wait; <paramref name="onExceeded"/> runs once if the budget runs out first.</summary>
    public void Arm(Action onExceeded)
    {
        var token = _cts.Token;
        _ = Task.Run(async () =>
        {
            try { await _delay(_budget, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            if (token.IsCancellationRequested) return;
            if (Interlocked.Exchange(ref _exceeded, 1) == 0) onExceeded();
        });
    }

    public void Cancel()
    {
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
    }
}

/// <summary>Sizes logged as coarse bands, so logs never carry exact lengths.</summary>
public static class LogBand
{
    public static string Chars(int chars) => chars switch
    {
        <= 0 => "0",
        < 100 => "1-99",
        < 1000 => "100-999",
        < 5000 => "1000-4999",
        _ => "5000+",
    };

    public static string JpegBytes(int bytes) => bytes switch
    {
        <= 0 => "0",
        < 100_000 => "<100KB",
        < 500_000 => "100-499KB",
        < 1_000_000 => "500-999KB",
        _ => "1MB+",
    };
}

/// <summary>The <c>event:</c> names of the analysis stream.</summary>
public static class BackendStreamEvents
{
    public const string Meta = "meta";
    public const string Log = "log";
    public const string Open = "open";
    public const string Section = "section";
    public const string Delta = "delta";
    public const string Text = "text";
    public const string Result = "result";
    public const string Error = "error";
}

/// <summary>One server-sent event: its <c>event:</c> name decides the record, <c>data:</c> its payload.</summary>
public abstract record SseEvent(string Data)
{
    /// <summary>Any event the analysis stream does not act on (also the unnamed "message").</summary>
    public sealed record Meta(string Data) : SseEvent(Data);

    public sealed record Log(string Data) : SseEvent(Data);

    public sealed record Open(string Data) : SseEvent(Data);

    public sealed record Section(string Data) : SseEvent(Data);

    /// <summary>A text delta; <see cref="Event"/> tells the plain and the JSON vocabulary apart.</summary>
    public sealed record Delta(string Event, string Data) : SseEvent(Data);

    public sealed record Result(string Data) : SseEvent(Data);

    public sealed record Error(string Data) : SseEvent(Data);
}

/// <summary>
/// Reads <c>text/event-stream</c>: fields up to a blank line make one event; several <c>data:</c>
/// lines join with a newline; comment lines (":") and <c>id:</c>/<c>retry:</c> are skipped.
/// </summary>
public sealed class SseParser
{
    public async IAsyncEnumerable<SseEvent> ReadAsync(Stream body, [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var reader = new StreamReader(body, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
        string? name = null;
        var data = new StringBuilder();
        var hasData = false;
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (line.Length == 0)
            {
                if (hasData) yield return Make(name, data.ToString());
                name = null;
                data.Clear();
                hasData = false;
                continue;
            }
            if (line[0] == ':') continue;
            var colon = line.IndexOf(':');
            var field = colon < 0 ? line : line[..colon];
            var value = colon < 0 ? "" : line[(colon + 1)..];
            if (value.StartsWith(' ')) value = value[1..];
            if (field == "event") name = value;
            else if (field == "data")
            {
                if (hasData) data.Append('\n');
                data.Append(value);
                hasData = true;
            }
        }
        // A last event without its closing blank line still counts.
        if (hasData) yield return Make(name, data.ToString());
    }

    private static SseEvent Make(string? name, string data) => name switch
    {
        BackendStreamEvents.Log => new SseEvent.Log(data),
        BackendStreamEvents.Open => new SseEvent.Open(data),
        BackendStreamEvents.Section => new SseEvent.Section(data),
        BackendStreamEvents.Delta or BackendStreamEvents.Text => new SseEvent.Delta(name, data),
        BackendStreamEvents.Result => new SseEvent.Result(data),
        BackendStreamEvents.Error => new SseEvent.Error(data),
        _ => new SseEvent.Meta(data),
    };
}
