using ValneLio.Core.Analysis;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Models;

namespace ValneLio.Windows.Startup;

/// <summary>
/// The analysis backend under UI testing: no network, no credits. It answers like the
/// real service does — the canned response for the scenario's organiser card type — and
/// its <see cref="Failure"/> mirrors the service's errors: <c>rate_limited</c>,
/// <c>daily_limit_reached</c>, <c>daily_capacity_reached</c>, <c>device_evicted</c>,
/// <c>authentication_required</c>, <c>mcq_questions_not_found</c>,
/// <c>leetcode_problem_not_found</c>, any other code the service's generic problem
/// response. Counts its calls.
/// </summary>
public sealed class UiTestingAnalysisService : IAnalysisService
{
    private readonly UiTestingOptions _options;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly DateTimeOffset _scheduledAt = DateTimeOffset.UtcNow.AddDays(3);
    private int _calls;

    /// <summary>The scenario's options — the test link reads the device-rebind channel off
    /// here, so phone and computer share one scenario.</summary>
    public UiTestingOptions Options => _options;

    /// <summary><c>delay</c> is the simulated backend latency — injectable so tests run
    /// instantly (the scenario supplies a real delay).</summary>
    public UiTestingAnalysisService(
        UiTestingOptions options,
        DailyUsage usage,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        Usage = usage;
        _delay = delay ?? Task.Delay;
    }

    public DailyUsage Usage { get; set; }
    public int AnalyzeCount => Volatile.Read(ref _calls);

    public Task<HealthResponse> HealthAsync(CancellationToken ct)
    {
        if (_options.Has("needs-service"))
        {
            return Task.FromException<HealthResponse>(new HttpRequestException("UI testing: no service"));
        }

        // The operator's pause reaches a signed-out user at the foot of the panel too,
        // before any sign-in is attempted — the service publishes the line unattributed.
        HealthResponse health = Value("health") switch
        {
            "maintenance" => new HealthResponse("ok", "1.0.0", true, true, PausedOperatorLine),
            "maintenance-plain" => new HealthResponse("ok", "1.0.0", true, true),
            _ => new HealthResponse(
                "ok", "1.0.0", true, null, null,
                Options.Has("maintenance-scheduled") ? _scheduledAt : null),
        };
        return Task.FromResult(health);
    }

    public Task<DailyUsage> UsageTodayAsync(string? accessToken, CancellationToken ct) =>
        Task.FromResult(Usage);

    public Task<AccessEntitlement> EntitlementAsync(string? accessToken, CancellationToken ct) =>
        Task.FromResult(
            new AccessEntitlement(
                CanAnalyze: !_options.Has("no-subscription"),
                Enforced: true));

    /// <summary>UI testing pairs no phone, so no phone asks for an analysis.</summary>
    public Task<CompanionAnalyzeResponse> AnalyzeForCompanionAsync(AnalyzeRequest request,
        CompanionAnalyzeFields companion, string accessToken, CancellationToken ct) =>
        Task.FromException<CompanionAnalyzeResponse>(
            new ValneLioException(new ValneLioError.ServiceUnavailable()));

    public async Task<AnalysisOutcome> AnalyzeAsync(
        AnalyzeRequest request, string? accessToken, IAnalysisStreamObserver? observer, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        var call = Interlocked.Increment(ref _calls);
        var privacyCoding = _options.Has("privacy-coding");
        await _delay(privacyCoding ? TimeSpan.FromSeconds(7) : TimeSpan.FromMilliseconds(600), ct)
            .ConfigureAwait(false);
        if (Failure(call) is { } error)
        {
            throw new ValneLioException(error);
        }

        var requestId = $"ui-testing-{call}";
        if (privacyCoding)
        {
            // The strict-format privacy panel, offline: a title, an analysis section and a
            // response-language code section in one plain streamed body — exactly the
            // shape `LeetcodeFenceExtractor` lifts the two named sections out of.
            return new AnalysisOutcome(
                new AnalysisResult(
                    requestId, AnswerText(PrivacyCodingAnswer, request), ResultKind.Leetcode,
                    PrivacyTitle, LeetCodeAnswerStatus.BruteForce),
                StreamedAlready: false);
        }
        switch (Value("result"))
        {
            case "stream":
                var code = AnswerText(DefaultCode, request);
                if (observer is not null)
                {
                    foreach (var chunk in Chunks(code, 12))
                    {
                        await _delay(TimeSpan.FromMilliseconds(150), ct).ConfigureAwait(false);
                        observer.OnDelta(chunk);
                    }
                }

                return new AnalysisOutcome(
                    new AnalysisResult(
                        requestId, code, ResultKind.Leetcode, "Two Sum", LeetCodeAnswerStatus.Optimised),
                    StreamedAlready: observer is not null);
            case "answers":
                return Live(AnswerText(DefaultAnswers, request), ResultKind.McPicture);
            case "text":
                return Live(AnswerText(DefaultText, request), ResultKind.Text);
            case "leetcode":
                return Live(AnswerText(DefaultCode, request), ResultKind.Leetcode, "Two Sum", LeetCodeAnswerStatus.Optimised);
            default:
                return Live(AnswerText(DefaultChoice, request), ResultKind.McAnswer);
        }

        AnalysisOutcome Live(string text, ResultKind kind, string? title=null, LeetCodeAnswerStatus? status=null) =>
            new(
                new AnalysisResult(requestId, text, kind, title, status),
                StreamedAlready: false);
    }

    public ValneLioError? Failure(int call)
    {
        var failure = Value("fail");
        if (string.IsNullOrEmpty(failure))
        {
            return null;
        }

        // A failure that fires once and clears on the retry.
        if (_options.Has("fail-once") && call > 1)
        {
            return null;
        }

        return failure switch
        {
            "auth" => new ValneLioError.AuthenticationRequired(),
            "unavailable" => new ValneLioError.ServiceUnavailable(),
            "paused" => new ValneLioError.AnalysisPaused(PausedOperatorLine, "ui-testing-paused"),
            "invalid" => new ValneLioError.InvalidResponse(),
            "rate_limited" or "daily_limit_reached" or "daily_capacity_reached" =>
                new ValneLioError.Service(failure, 429, "ui-testing-req"),
            "device_evicted" or "authentication_required" =>
                new ValneLioError.Service(failure, 401, "ui-testing-req"),
            "mcq_questions_not_found" or "leetcode_problem_not_found" =>
                new ValneLioError.Service(failure, 422, "ui-testing-req"),
            _ => new ValneLioError.Service(failure, 400, "ui-testing-req"),
        };
    }

    /// <summary>The scenario's operator-pause banner text — shared with the XAML-surface
    /// test cards, which must listen with the words the scenario paints.</summary>
    public const string PausedOperatorLine = "Scheduled maintenance. Back by 18:00 UTC.";

    /// <summary>The canned answer the scenario serves for an MCQ.</summary>
    public const string DefaultChoice = "B";

    /// <summary>The canned answer the scenario serves for an Answers batch.</summary>
    public const string DefaultAnswers = "1. B\n2. D";

    /// <summary>The canned answer the scenario serves for a Text explanation.</summary>
    public const string DefaultText = "The answer is 42.";

    /// <summary>The canned answer the scenario serves for LeetCode — a fenced code block,
    /// the way the service delimits it.</summary>
    public const string DefaultCode =
        "```python\nclass Solution:\n    def twoSum(self, nums, target):\n        seen = {}\n        for i, n in enumerate(nums):\n            if target - n in seen:\n                return [seen[target - n], i]\n            seen[n] = i\n```";

    /// <summary>The scenario's canned title-bearing privacy answer: the prose, code and
    /// complexity sections the strict output format always has, with sentinel strings in
    /// each — the auto-capture harness finds these words in the window dump (so they must
    /// reach it: plain text, its own autosize line, built off the UI thread), and the
    /// harness that set the capture preferences asserts none of them reaches the history
    /// file.</summary>
    public const string PrivacyTitle = "SENTINEL-TITLE";

    /// <summary>The sentinel prose of the privacy panel (the analysis section's body).</summary>
    public const string PrivacyProse = "SENTINEL-ANSWER-5582";

    /// <summary>The sentinel snake_case word of the privacy panel — inside its code fence,
    /// which keeps it legible at auto-capture best quality.</summary>
    public const string PrivacyCode = "sentinel_code_7341";

    /// <summary>The canned multi-section coding answer: a title and status line, a Brute
    /// force option (prose, a named-section code fence and complexity lines), an
    /// Optimised option with a "Where I can optimise" section, code and complexity
    /// lines, and no trailing sections. A plain UTF-8 body.</summary>
    public const string PrivacyCodingAnswer =
        "# " + PrivacyTitle + "\n" +
        "**Status:** Live / Unvalidated\n\n" +
        "## Brute force\n" +
        PrivacyProse + " examines every pair.\n\n" +
        "### Code (Python 3)\n" +
        "```python\n" +
        "def " + PrivacyCode + "(values):\n" +
        "    return [(a, b) for a in values for b in values]\n" +
        "```\n\n" +
        "### Complexity\n" +
        "- Time: O(n^2) — every pair\n" +
        "- Space: O(n^2) — the pairs\n\n" +
        "## Optimised (Hash map)\n" +
        "### Where I can optimise\n" +
        PrivacyProse + " stores each value once.\n\n" +
        "### Code (Python 3)\n" +
        "```python\n" +
        "def " + PrivacyCode + "(values):\n" +
        "    return set(values)\n" +
        "```\n\n" +
        "### Complexity\n" +
        "- Time: O(n) — one pass\n" +
        "- Space: O(n) — the set";

    private string AnswerText(string fallback, AnalyzeRequest request)
    {
        // The scenario can name the card's bubble text; `echo` reflects a marker of the
        // captured screen text, so a test can see what went through the pipeline.
        var text = Value("answer") is { Length: > 0 } a ? a : fallback;
        return Options.Has("echo") ? $"{text}\n{request.ScreenText}" : text;
    }

    private string? Value(string key)
    {
        var flag = _options.Flags.FirstOrDefault(f => f.StartsWith(key + "=", StringComparison.Ordinal));
        return flag is null ? null : flag[(key.Length + 1)..];
    }

    private static IEnumerable<string> Chunks(string text, int parts)
    {
        var size = Math.Max(1, (int)Math.Ceiling(text.Length / (double)parts));
        for (var i = 0; i < text.Length; i += size)
        {
            yield return text[i..Math.Min(text.Length, i + size)];
        }
    }
}
