namespace ValneLio.Live.Answer;

/// <summary>Streams one answer from the model behind it.</summary>
public interface IAnswerStreaming
{
    IAsyncEnumerable<AnswerStreamEvent> StreamAsync(AnswerRequest request, CancellationToken cancellationToken = default);
}

/// <summary>A streamer that can warm its connection before the first question.</summary>
public interface IAnswerPrewarming
{
    Task<ValneLio.Live.Pipeline.PrewarmResult> PrewarmAsync(CancellationToken cancellationToken);
}

/// <summary>A streamer that can make a second client for hedged requests, and says what it runs.</summary>
public interface IAnswerBackupProviding
{
    string UsageModelName { get; }

    IReadOnlyDictionary<string, object> ConfigInfo { get; }

    IAnswerStreaming MakeBackupClient();
}
