/*
 * Holds the presentation state of one listening session: the card board, the answers feed and the
 * context hint. Start and Stop both advance a generation counter and clear that state, so
 * ApplyCard and ContextPublished reject work tagged with an earlier generation. BeginCapture
 * issues a ticket pairing the generation with a capture id, and ContextPublished announces context
 * at most once, for the newest ticket only.
 */
using ValneLio.Live.Answer;

namespace ValneLio.Live.Presentation;

public readonly record struct CaptureTicket(long SessionGeneration, long CaptureId);

public sealed class LivePresentationSession
{
    private readonly CardBoard _board = new();
    private long _generation;
    private long _captureId;
    private CaptureKind _captureKind;
    private bool _announced;

    public LiveAnswersFeed Feed { get; } = new();
    public LiveContextHint ContextHint { get; }
    public bool IsListening { get; private set; }
    public bool TeleprompterShown { get; private set; }
    public long Generation => _generation;

    public LivePresentationSession(Func<double>? now = null) =>
        ContextHint = new LiveContextHint(now);

    public void Start()
    {
        Stop();
        IsListening = true;
    }

    public void Stop()
    {
        // Checked arithmetic throws on overflow instead of wrapping back to a generation that an
        // old ticket might still hold.
        _generation = checked(_generation + 1);
        IsListening = false;
        TeleprompterShown = false;
        _captureId = 0;
        _announced = false;
        _board.Clear();
        Feed.Clear();
        ContextHint.Clear();
    }

    public void SetTeleprompterShown(bool shown)
    {
        TeleprompterShown = IsListening && shown;
        if (!TeleprompterShown) ContextHint.Clear();
    }

    public IReadOnlyList<string> ApplyCard(long generation, AnswerCard card)
    {
        // A card from an earlier generation, or one arriving after Stop, changes nothing and
        // yields an empty list.
        if (!IsListening || generation != _generation) return Array.Empty<string>();
        var ids = _board.Apply(card);
        Feed.SetCards(_board.Displayed);
        return ids;
    }

    public CaptureTicket? BeginCapture(CaptureKind kind)
    {
        if (!IsListening) return null;
        if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        _captureId = checked(_captureId + 1);
        _captureKind = kind;
        _announced = false;
        return new CaptureTicket(_generation, _captureId);
    }

    public bool ContextPublished(CaptureTicket ticket, bool hasUsableContext, string? title = null)
    {
        if (!IsListening || !hasUsableContext || _announced ||
            ticket.SessionGeneration != _generation || ticket.CaptureId != _captureId ||
            _captureId == 0) return false;
        _announced = true;
        // A multiple-choice capture ignores the title; otherwise a blank title falls back to
        // "Coding question".
        var display = _captureKind == CaptureKind.MultipleChoice
            ? "Multiple-choice question"
            : string.IsNullOrWhiteSpace(title) ? "Coding question" : title.Trim();
        Feed.ContextCaptured(display);
        if (TeleprompterShown) ContextHint.Show(display);
        return true;
    }
}
