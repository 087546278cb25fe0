using System.Runtime.CompilerServices;
using ValneLio.Core.Analysis; // internal by design; SseEvent/SseReader are Core's event-block machinery.

namespace ValneLio.Live.Relay;

/// <summary>
/// The real-time progress vocabulary of the live endpoints. These stream on their own SSE
/// dialect — a bare <c>event:</c>+<c>data:</c>+blank-line frame, no <c>id:</c>. An unknown
/// <c>event:</c> name or an undecodable <c>data:</c> body is dropped, not fatal.
/// </summary>
public static class LiveServerEvents
{
    /// <summary>
    /// The stream as a sequence — one element per decoded frame, already discriminated into
    /// <see cref="LiveServerEvent"/>'s nested records. Iteration ends cleanly at the end of the
    /// reader; an error the reader raises propagates to the caller. The most recent
    /// <c>event:</c> field names the next <c>data:</c> field; a new <c>event:</c> field before any
    /// <c>data:</c> has arrived supersedes the earlier one. Once a <c>data:</c> field has been
    /// read — decodable or not — the current <c>event:</c> name is cleared.
    /// </summary>
    public static async IAsyncEnumerable<LiveServerEvent> ReadAsync(
        TextReader reader,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A data: line that comes before any event: line, or after the name was already used, has
        // no name to pair with and is skipped.
        string? eventName = null;
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            if (line.StartsWith("event:", StringComparison.Ordinal))
            {
                // Cuts the six-character prefix and trims the rest, so "event: progress" and
                // "event:progress" both give "progress". The match is ordinal and case-sensitive.
                eventName = line[6..].Trim();
            }
            else if (line.StartsWith("data:", StringComparison.Ordinal) && eventName is not null)
            {
                if (LiveServerEvent.Parse(eventName, line[5..].Trim()) is { } e)
                {
                    yield return e;
                }
                // Cleared even when Parse rejects the body, so a second data: line under the same
                // name is skipped rather than read as another frame.
                eventName = null;
            }
        }
    }

    /// <summary>
    /// The re-attach fallback for a run whose record is no longer available: a sequence that
    /// throws <see cref="LiveSessionRecordUnavailableException"/> when iterated, and so ends
    /// exceptionally rather than cleanly.
    /// </summary>
    public static async IAsyncEnumerable<LiveServerEvent> Unavailable(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        _ = cancellationToken;
        await Task.CompletedTask.ConfigureAwait(false);
        // Nothing runs at the call; the exception surfaces from the first MoveNextAsync.
        throw new LiveSessionRecordUnavailableException();
        // The `yield break` below is unreachable at runtime (the `throw` above always runs first);
        // it exists solely to make the compiler treat this method as an iterator.
#pragma warning disable CS0162 // Unreachable code detected — intentional; the throw above always runs first.
        yield break;
#pragma warning restore CS0162
    }
}
