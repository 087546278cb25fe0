using ValneLio.Live.Audio;
using ValneLio.Live.Pipeline;

namespace ValneLio.Live.Worker;

/// <summary>The speech worker as the session sees it (<see cref="WorkerProcess"/>).</summary>
public interface ILiveWorker
{
    event Action<WorkerEvent>? EventReceived;

    event Action<WorkerFailure>? Failed;

    string? CurrentSession { get; set; }

    long StderrByteCount { get; }

    void Launch();

    void Send(WorkerCommand command);

    bool SendAudio(AudioPacket packet, string session);

    void Terminate(TimeSpan timeout);
}
