namespace ValneLio.Live.Speech;

/// <summary>The speech worker's compute backend. Wire names in <see cref="SpeechBackends"/>.</summary>
public enum SpeechBackend
{
    Cpu,
    Vulkan,
    Cuda,
}

/// <summary>Where speech setup stands.</summary>
public enum SpeechSetupStage
{
    Detecting,
    DownloadingModel,
    DownloadingNvidia,
    Verifying,
    Installing,
    CheckingEngine,
    MeasuringProcessor,
    Done,
    Failed,
    Cancelled,
}

/// <summary>Why speech setup failed.</summary>
public enum SpeechSetupFailure
{
    Download,
    InsufficientDiskSpace,
    SpeechSetup,
}

/// <summary>A note from setup that did not stop it.</summary>
public enum SpeechSetupNotice
{
    None,
    NvidiaDownloadFailed,
    NvidiaDiskSpace,
}

/// <summary>Why fetching NVIDIA's libraries failed.</summary>
public enum NvidiaLibraryErrorKind
{
    DescriptorInvalid,
    InsufficientDiskSpace,
    Cancelled,
}

/// <summary>Whether the processor keeps up with speech.</summary>
public enum ProcessorBenchmarkOutcome
{
    KeepsUp,
    TooSlow,
    Failed,
}
