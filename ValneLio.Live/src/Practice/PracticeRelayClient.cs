namespace ValneLio.Live.Practice;

using System.Runtime.ExceptionServices;
using ValneLio.Live.Answer;
using ValneLio.Live.Relay;

/// <summary>
/// The v7.3 practice engine's relay transport (design §8). Ask / Listen /
/// follow-up runs ride the ordinary <see cref="AnswerRequest"/> I/O envelope,
/// tagged with a practice <see cref="RelayPurpose"/> — additive schema, no
/// relay deploy; the relay forwards the tag to the model call, where the
/// registry's practice profile supplies the <c>purpose</c> (the prompts
/// checklist axis). A practice request UNTAGGED (practice engine off, or a
/// bug) is refused with no call ever made: the live Answer / char-delta
/// wire format is frozen, so the card never sees a practice event.
/// </summary>
public sealed class PracticeRelayClient : IAnswerStreaming, IDisposable
{
    private readonly ILiveRelay _relay;

    public PracticeRelayClient(ILiveRelay relay) => _relay = relay;

    /// <summary>The practice purpose a request rides as, or null =
    /// untagged: the dispatcher refuses it as <see cref="StreamErrorKind.Unavailable"/>.
    /// The app never labels a live request with a practice purpose, and a
    /// client receiving one treats it as untagged (defence in depth — the
    /// relay rejects that combination).</summary>
    public static RelayPurpose? PurposeFor(AnswerRequest request) =>
        request.Purpose is { } p && RelayPurposes.IsPractice(p) ? p : null;

    public async IAsyncEnumerable<AnswerStreamEvent> StreamAsync(
        AnswerRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Untagged → no call is made: the card sees a typed Error, never a
        // practice event, the relay is never hit, and no quota is charged
        // (the engine's _inFlight guard sits above this layer anyway).
        if (PurposeFor(request) is not { } purpose)
            throw new AnswerStreamException(StreamErrorKind.Unavailable);

        // Cancellation is passed to the relay call and to its enumerator alike.
        var enumerator = _relay
            .StreamAsync(request, purpose, cancellationToken)
            .WithCancellation(cancellationToken)
            .GetAsyncEnumerator();
        Exception? error = null;
        try
        {
            for (;;)
            {
                bool next;
                // C# forbids yield return inside a try that has a catch, so only the move step is
                // caught. The failure is held and rethrown after the enumerator is disposed.
                try { next = await enumerator.MoveNextAsync(); }
                catch (Exception ex) { error = ex; break; }
                if (!next) break;
                yield return enumerator.Current;
            }
        }
        finally { await enumerator.DisposeAsync(); }

        // Rethrowing through ExceptionDispatchInfo keeps the relay's original stack trace instead
        // of starting a new one here.
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// The client owns the relay it was given, so disposing the client disposes the relay too.
    /// </summary>
    public void Dispose() => _relay.Dispose();

    public override string ToString() => nameof(PracticeRelayClient);
}
