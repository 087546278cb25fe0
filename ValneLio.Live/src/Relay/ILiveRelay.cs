using ValneLio.Live.Answer;

namespace ValneLio.Live.Relay;

/// <summary>The Live end of the answer relay: check capabilities, stream answers, keep the relay
/// warm while a session runs, and track the live session.</summary>
public interface ILiveRelay : IAnswerStreaming, IDisposable
{
    /// <summary>The relay's capability check, without answering.</summary>
    Task<LiveCapabilities> CapabilitiesAsync(CancellationToken cancellationToken);

    /// <summary>Stream one relayed answer.</summary>
    IAsyncEnumerable<AnswerStreamEvent> StreamAsync(
        AnswerRequest request, RelayPurpose purpose, CancellationToken cancellationToken = default);

    /// <summary>Begin the keep-warm loop while a session runs.</summary>
    void StartKeepWarm(TimeSpan? interval = null);

    /// <summary>Stop the keep-warm loop.</summary>
    void StopKeepWarm();

    /// <summary>
    /// Declared beside StopKeepWarm and StopKeepWarmAsync, and returns nothing to await.
    /// </summary>
    void StopKeepWarmLoop();

    /// <summary>Stop the keep-warm loop and wait for it to finish.</summary>
    Task StopKeepWarmAsync(string endingLiveSession);

    /// <summary>
    /// Unlike the heartbeat, this requires a cancellation token.
    /// </summary>
    Task<string> StartLiveSessionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The id is passed in explicitly rather than read from LiveSessionId.
    /// </summary>
    Task HeartbeatLiveSessionAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Nullable and publicly settable, so callers may set or clear the tracked session id.
    /// </summary>
    string? LiveSessionId { get; set; }

    /// <summary>Stream the relay's Live events. The default is
    /// <see cref="LiveServerEvents.Unavailable"/>: no events.</summary>
    IAsyncEnumerable<LiveServerEvent> LiveEventsAsync(
        string id, CancellationToken cancellationToken = default)
        => LiveServerEvents.Unavailable();
}
