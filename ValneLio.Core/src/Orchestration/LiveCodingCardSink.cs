using System;
using ValneLio.Core.Analysis;

namespace ValneLio.Core.Orchestration;

/// <summary>
/// Tracks whether one card's live-coding answer shows code: the first markdown fence of the answer
/// notifies the caller once, while the card is still current. <see cref="Answered"/> says whether the
/// card's answer has been decided; a turn that completes on another path calls
/// <see cref="FinishedElsewhere"/>. Single-threaded, serialised by the callers.
/// </summary>
public sealed class LiveCodingCardSink
{
    private readonly Func<bool> _isCurrent;
    private readonly Action _firstCode;
    private bool _sawCode;

    public LiveCodingCardSink(int cardId, int session, Func<bool> isCurrent, Action firstCode)
    {
        _isCurrent = isCurrent;
        _firstCode = firstCode;
        CardId = cardId;
        Session = session;
    }

    public int CardId { get; }

    public int Session { get; }

    /// <summary>Whether this turn's answer has been decided.</summary>
    public bool Answered { get; private set; }

    /// <summary>
    /// Confirms one markdown CHUNK from THIS card as it streams in.
    /// </summary>
    public void Streamed(string markdown)
    {
        NoteCode(markdown);
    }

    /// <summary>
    /// Confirms this card's FINAL markdown and reports whether it showed code.
    /// </summary>
    public bool Finished(string markdown)
    {
        NoteCode(markdown);
        // Includes code seen in earlier chunks. Only this path can leave Answered false.
        Answered = _sawCode;
        return Answered;
    }

    /// <summary>
    /// Marks this turn as answered on another path.
    /// </summary>
    public void FinishedElsewhere()
    {
        Answered = true;
    }

    /// <summary>The first ``` fence counts as code; the callback fires only once and only while the card is current.</summary>
    private void NoteCode(string markdown)
    {
        // Checking _sawCode first keeps the callback to one call per sink. A chunk counts only if
        // it holds all three backticks itself. Null markdown throws.
        if (_sawCode || !markdown.Contains("```", StringComparison.Ordinal))
        {
            return;
        }
        // Set even when the card is no longer current, so a card that has been replaced never
        // fires the callback later.
        _sawCode = true;
        if (_isCurrent())
        {
            _firstCode();
        }
    }

    public override string ToString()
        => $"LiveCodingCardSink {{ CardId = {CardId}, Session = {Session}, Answered = {Answered} }}";
}
