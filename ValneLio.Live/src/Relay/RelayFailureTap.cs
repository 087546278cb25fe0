using System.Runtime.CompilerServices;
using ValneLio.Live.Answer;
using ValneLio.Live.Pipeline;

namespace ValneLio.Live.Relay;

/// <summary>
/// Observes a live run's generation-phase outcome without interfering with it: wraps the
/// relay-mode streamer, forwards every event unchanged, reports a relay failure to
/// <c>onFailure</c> before rethrowing it, and passes the inner's <see cref="IAnswerPrewarming"/>
/// implementation straight through when there is one, reporting <c>unsupported</c> when there
/// isn't.
/// </summary>
public sealed class RelayFailureTap : IAnswerBackupProviding, IAnswerStreaming, IAnswerPrewarming
{
    private readonly IAnswerStreaming _inner;
    private readonly Action<LiveRelayFailure> _onFailure;

    /// <summary>
    /// Creates a tap around an <see cref="IAnswerStreaming"/>, calling <paramref name="onFailure"/>
    /// for each relay failure the inner stream raises.
    /// </summary>
    public RelayFailureTap(IAnswerStreaming inner, Action<LiveRelayFailure> onFailure)
    {
        _inner = inner;
        _onFailure = onFailure;
    }

    /// <inheritdoc cref="IAnswerBackupProviding.UsageModelName"/>
    public string UsageModelName =>
        (_inner as IAnswerBackupProviding)?.UsageModelName ?? "relay";

    /// <inheritdoc cref="IAnswerBackupProviding.ConfigInfo"/>
    public IReadOnlyDictionary<string, object> ConfigInfo =>
        (_inner as IAnswerBackupProviding)?.ConfigInfo ?? new Dictionary<string, object>();

    /// <inheritdoc cref="IAnswerBackupProviding.MakeBackupClient"/>
    public IAnswerStreaming MakeBackupClient()
    {
        // Fresh backup client + fresh tap, same callback.
        var inner = (_inner as IAnswerBackupProviding)?.MakeBackupClient() ?? _inner;
        // Wrapping the backup keeps its failures reported too. When the inner cannot make backups,
        // the same inner is wrapped again.
        return new RelayFailureTap(inner, _onFailure);
    }

    public Task<PrewarmResult> PrewarmAsync(CancellationToken cancellationToken) =>
        _inner is IAnswerPrewarming prewarming
            ? prewarming.PrewarmAsync(cancellationToken)
            : Task.FromResult(new PrewarmResult(0.0, null, "unsupported"));

    /// <inheritdoc cref="IAnswerStreaming.StreamAsync"/>
    public async IAsyncEnumerable<AnswerStreamEvent> StreamAsync(
        AnswerRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Driven by hand because C# forbids yield return inside a try that has a catch, so only
        // MoveNextAsync is wrapped. await using disposes the inner enumerator when the consumer
        // stops early or an exception leaves.
        await using var enumerator = _inner.StreamAsync(request, cancellationToken).GetAsyncEnumerator();
        while (true)
        {
            bool hasNext;
            try
            {
                hasNext = await enumerator.MoveNextAsync().ConfigureAwait(false);
            }
            catch (AnswerStreamException ex) when (LiveRelayFailures.From(ex) is { } failure)
            {
                // Only relay failures (sign-in, limits, maintenance, unavailable) reach the
                // callback; any other exception passes through unreported. An exception thrown by
                // the callback replaces the original.
                _onFailure(failure);
                // A bare throw keeps the original stack trace.
                throw;
            }
            if (!hasNext) break;
            yield return enumerator.Current;
        }
    }

    public override string ToString() => "RelayFailureTap";
}
