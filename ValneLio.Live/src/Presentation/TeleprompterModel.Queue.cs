namespace ValneLio.Live.Presentation;

public sealed partial class TeleprompterModel
{
    /// <summary>
    /// Re-derives what the queue shows: whether any answer is held (on the desk or waiting), the
    /// chip naming the next waiting question, and a status line while more than one waits.
    /// </summary>
    private void RefreshQueueState()
    {
        HoldsAnswers = CardId is not null || _queue.Count > 0;
        NextChip = _queue.Count == 0 ? null
            : _known.TryGetValue(_queue[0], out var next) ? "Next: " + next.Question : "Next answer waiting";
        StatusLine = _queue.Count > 1 ? $"{_queue.Count} answers waiting" : null;
    }
}
