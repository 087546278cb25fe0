using System.Text;
using ValneLio.Core.Analysis;

namespace ValneLio.Live.Answer;

/// <summary>
/// Hands a screen capture made during a Live session to the session's answers: the captured
/// problem goes into <see cref="Slot"/> (read by the answer prompts), the relay's cache is primed
/// with it, and a walk-through and a complexity explanation are prepared in the background so a
/// spoken "walk me through it" or "what's the complexity" is answered from what is in hand.
/// </summary>
public sealed class LiveCaptureContextBridge(SynchronizationContext? ui)
{
    private const int ExplainMaxTokens = 1200;
    private readonly object _gate = new();
    private Func<AnswerRequest, CancellationToken, IAsyncEnumerable<AnswerStreamEvent>>? _explain;
    private Action? _prime;
    private AnswerConfig _config = new();
    private CancellationTokenSource _cts = new();

    /// <summary>The captured context the answers read.</summary>
    public CaptureContextSlot Slot { get; } = new();

    /// <summary>Raised on the UI context with the captured problem's title.</summary>
    public event Action<string>? ContextCaptured;

    private bool IsActive { get { lock (_gate) return _explain is not null; } }

    /// <summary>Starts taking captures for a listening session.</summary>
    public void Activate(Func<AnswerRequest, CancellationToken, IAsyncEnumerable<AnswerStreamEvent>> explain,
        Action prime, AnswerConfig config)
    {
        lock (_gate) (_explain, _prime, _config) = (explain, prime, config);
    }

    /// <summary>A capture still streaming; nothing is kept until it completes.</summary>
    public void CaptureProgress(string result, string? title) { }

    public void CaptureCompleted(AnalysisResult result)
    {
        Func<AnswerRequest, CancellationToken, IAsyncEnumerable<AnswerStreamEvent>>? explain;
        Action? prime;
        AnswerConfig config;
        CancellationToken token;
        lock (_gate)
        {
            if (_explain is null || string.IsNullOrWhiteSpace(result.Result)) return;
            (explain, prime, config) = (_explain, _prime, _config);
            _cts.Cancel();
            _cts = new CancellationTokenSource();
            token = _cts.Token;
        }
        var title = string.IsNullOrWhiteSpace(result.QuestionTitle) ? "the problem on screen" : result.QuestionTitle.Trim();
        var block = $"Problem: {title}\n{result.Result.Trim()}";
        var context = new CaptureContext(block, Language: config.ReplyLanguage?.Id);
        Slot.Set(context);
        prime?.Invoke();
        Post(() => ContextCaptured?.Invoke(title));
        _ = PrepareAsync(context, explain, config, token);
    }

    /// <summary>Multiple-choice details arrive after the capture; they join its block.</summary>
    public void McqDetailsArrived(string detailsJson)
    {
        if (!IsActive || Slot.Current is not { } current || string.IsNullOrWhiteSpace(detailsJson)) return;
        Slot.Set(current with { Block = current.Block + "\nChoices and details: " + detailsJson.Trim() });
    }

    /// <summary>Ends the session's use: in-flight explanations stop and the context is dropped.</summary>
    public void Wipe()
    {
        lock (_gate)
        {
            _cts.Cancel();
            _cts = new CancellationTokenSource();
            (_explain, _prime) = (null, null);
        }
        Slot.Clear();
    }

    private async Task PrepareAsync(CaptureContext context,
        Func<AnswerRequest, CancellationToken, IAsyncEnumerable<AnswerStreamEvent>> explain, AnswerConfig config,
        CancellationToken token)
    {
        var walkthrough = await ExplainAsync(explain, config, context.Block,
            "Walk through how the solution works, step by step.", token).ConfigureAwait(false);
        var complexity = await ExplainAsync(explain, config, context.Block,
            "Give the time and space complexity of the solution and why.", token).ConfigureAwait(false);
        if (token.IsCancellationRequested || !ReferenceEquals(Slot.Current?.Block, context.Block)) return;
        Slot.Set(Slot.Current! with { WalkthroughAnswer = walkthrough, ComplexityAnswer = complexity });
    }

    private static async Task<string?> ExplainAsync(
        Func<AnswerRequest, CancellationToken, IAsyncEnumerable<AnswerStreamEvent>> explain, AnswerConfig config,
        string block, string ask, CancellationToken token)
    {
        var system = "You explain the problem on my screen so I can say it aloud in an interview, in the first person. " +
            "Reply with a short direct answer of one or two sentences, then a line with only ---, then the details." +
            (config.ReplyLanguage is { } reply ? $" Write it in {reply.EnglishName}." : "") +
            (config.TranslationTarget is { } target
                ? $" Then a line with only {TranslationSplitter.Marker} and the same reply in {target.EnglishName}."
                : "");
        var request = new AnswerRequest(system, ask, ExplainMaxTokens, config.EffortSupported ? "low" : null, CacheSystem: true, CaptureSystem: "On my screen:\n" + block)
        {
            Purpose = config.TranslationTarget is null ? RelayPurpose.Explain : RelayPurpose.ExplainTranslated,
        };
        var text = new StringBuilder();
        try
        {
            await foreach (var e in explain(request, token).WithCancellation(token).ConfigureAwait(false))
                if (e is AnswerStreamEvent.TextDelta d) text.Append(d.Text);
        }
        catch (Exception)
        {
            return null;
        }
        return text.Length == 0 ? null : CaptureExplanation.Split(text.ToString()).Card;
    }

    private void Post(Action action)
    {
        if (ui is null) action();
        else ui.Post(_ => action(), null);
    }
}
