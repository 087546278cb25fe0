namespace ValneLio.Live.Profile;

using System.Runtime.CompilerServices;
using ValneLio.Live.Answer;
using ValneLio.Live.Relay;

/// <summary>
/// An <see cref="IAnswerStreaming"/> over the relay: the notes extraction is a relay
/// round trip like any other, so <see cref="AutoNotesService"/> never learns which
/// transport it rode. <paramref name="ownsRelay"/> is false when the answer client
/// shares the relay — disposing here would tear the channel out from under it.
/// </summary>
public sealed class NotesRelayClient(ILiveRelay relay, bool ownsRelay = false)
    : IAnswerStreaming
{
    public async IAsyncEnumerable<AnswerStreamEvent> StreamAsync(
        AnswerRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        try
        {
            // Only Prepare passes through unchanged. Every other purpose is sent as Notes, so this
            // client never reaches any other relay purpose.
            var purpose = request.Purpose == RelayPurpose.Prepare
                ? RelayPurpose.Prepare : RelayPurpose.Notes;
            await foreach (var ev in relay.StreamAsync(request, purpose, cancellationToken)
                               .WithCancellation(cancellationToken))
                yield return ev;
        }
        finally
        {
            // This runs when the stream ends, throws or is abandoned early, but only after
            // enumeration has started. With ownsRelay, the relay is disposed after the first
            // stream.
            if (ownsRelay) relay.Dispose();
        }
    }
}

/// <summary>
/// An <see cref="IAnswerStreaming"/> over the relay for the prepare summary —
/// the <see cref="AutoNotesService"/> capture/read/trim pipeline with a different
/// system prompt and a different disk slot. Not <see cref="NotesRelayClient"/>: that
/// one serves the resume, this one serves the JD.
///
/// Hard-tied to the connection's lifetime rather than <see cref="NotesRelayClient"/>'s
/// <c>ownsRelay</c>.
/// </summary>
public sealed class PrepareRelayClient(ILiveRelay relay) : IAnswerStreaming, IDisposable
{
    public IAsyncEnumerable<AnswerStreamEvent> StreamAsync(AnswerRequest request,
        CancellationToken cancellationToken = default) =>
        relay.StreamAsync(request, RelayPurpose.Prepare, cancellationToken);

    /// <summary>
    /// Disposing this client always disposes the relay, so the relay must not outlive or be shared
    /// past it.
    /// </summary>
    public void Dispose() => relay.Dispose();
}
