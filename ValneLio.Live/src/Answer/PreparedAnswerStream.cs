/*
 * Replays an answer that is already complete as one text delta followed by a stop event with
 * reason "end_turn". The request argument is not read.
 */
namespace ValneLio.Live.Answer;

// Puts an already-received complete answer in the streaming shape the
// card machinery consumes.
internal sealed class PreparedAnswerStream : IAnswerStreaming
{
    private string text;

    public PreparedAnswerStream(string text) => this.text = text;

    public async IAsyncEnumerable<AnswerStreamEvent> StreamAsync(
        AnswerRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only once, before anything is yielded.
        cancellationToken.ThrowIfCancellationRequested();
        yield return new AnswerStreamEvent.TextDelta(text);
        yield return new AnswerStreamEvent.MessageStop("end_turn");
        // This completed await makes the method an async iterator. It finishes without suspending.
        await Task.CompletedTask;
    }

    public override string ToString() => "PreparedAnswerStream";
}
