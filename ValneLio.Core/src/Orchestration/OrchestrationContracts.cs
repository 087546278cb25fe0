using ValneLio.Core.Analysis;
using ValneLio.Core.Models;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Orchestration;

public readonly partial record struct LiveCaptureOrigin
{
    /// <summary>A Live moment asked for this capture (it carries the requesting card).</summary>
    public bool IsLive => LiveRequestCardId is not null;
}

/// <summary>How a spoken coding request was recognised.</summary>
public enum SpokenRequestOrigin
{
    Rule,
    Model,
    Offer,
}

/// <summary>How a Live coding request ended.</summary>
public enum LiveCodingOutcome
{
    Answered,
    Fallback,
    Cancelled,
}

/// <summary>The answer kept for "copy last result" and "show again".</summary>
public sealed record LastAnalysis(
    string Result,
    ResultKind Kind,
    string? QuestionTitle,
    LeetCodeAnswerStatus? Status,
    DateTimeOffset At,
    bool FromLive);

/// <summary>The running Live session as the capture side sees it (LiveSessionController).</summary>
public interface ILiveCaptureSink
{
    bool IsListening { get; }
    void CaptureProgress(string result, string? title);
    void CaptureCompleted(AnalysisResult result);
    void CaptureDetails(string detailsJson);
}

/// <summary>The running Live session as the coding lane sees it (LiveSessionController).</summary>
public interface ILiveCodingSession
{
    event Action<LiveCodingEvent>? CodingEvent;
    int? CodingSession { get; }
    string? SessionSpokenLanguage { get; }
    LiveConversation? CaptureSpokenContext();
    void CodingFailed(int cardId, int session);
    void NoteCodingFirstCode(int cardId, int session);
    void NoteCodingCardShown();
}

/// <summary>
/// Remembers the clipboard sequence of ValneLio's own last copy, so a later clear removes only
/// that copy and never something the person copied since.
/// </summary>
public sealed class ClipboardTracker
{
    private readonly IClipboard _clipboard;
    private readonly Action<Exception> _onError;
    private long? _written;

    public ClipboardTracker(IClipboard clipboard, Action<Exception> onError)
    {
        _clipboard = clipboard;
        _onError = onError;
    }

    public void Record(long sequence) => _written = sequence;

    public void ClearIfUnchanged()
    {
        if (_written is not { } sequence) return;
        _written = null;
        try
        {
            _clipboard.ClearIfUnchanged(sequence);
        }
        catch (Exception error)
        {
            _onError(error);
        }
    }
}
