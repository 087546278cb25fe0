using ValneLio.Live.Audio;

namespace ValneLio.Live.Pipeline;

/// <summary>One audio input of a session: the microphone or the meeting apps' loopback.
/// Delivers 16 kHz mono float samples with their capture time in nanoseconds.</summary>
public interface ILiveAudioSource
{
    SourceId SourceId { get; }

    Task StartAsync(Action<float[], ulong> deliver, Action<SourceEvent> onEvent);

    Task StopAsync();
}

/// <summary>Samples the app's and the worker's resource use for the session trace.</summary>
public interface IResourceSampler
{
    ResourceSample Sample(ulong nowNs);
}
