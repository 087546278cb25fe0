using ValneLio.Live.Pipeline;

namespace ValneLio.Live.Speech;

/// <summary>
/// Chunk and queue sizes for a speech backend — the chunk the worker runs
/// with, plus the outstanding-audio bound
/// (<see cref="LiveSessionOptions.MaxOutstandingSeconds"/>) the live path
/// enforces while processing it.
/// </summary>
/// <remarks>
/// CPU: 560 ms chunks with an 8 s bound, or a measured 160 ms selection.
/// GPU: 160 ms chunks with a 2 s bound.
/// </remarks>
public sealed record SpeechBackendTuning(int ChunkMs, double MaxOutstandingSeconds);

public static class SpeechBackends
{
    /// <summary>CPU chunk used when no measured selection applies.</summary>
    public const int CpuChunkMs = 560;

    /// <summary>The opt-in FAST CPU chunk (= GPU 160).</summary>
    public const int FastCpuChunkMs = 160;

    public const double CpuMaxOutstandingSeconds = 8d;

    /// <summary>Chunk size for the GPU backends (Vulkan, CUDA).</summary>
    public const int GpuChunkMs = 160;

    /// <summary>Outstanding-audio bound for the GPU backends.</summary>
    public const double GpuMaxOutstandingSeconds = 2d;

    /// <summary>
    /// Every value other than Vulkan and Cuda, Cpu included, maps to "cpu".
    /// </summary>
    public static string WireName(this SpeechBackend backend) => backend switch
    {
        SpeechBackend.Vulkan => "vulkan",
        SpeechBackend.Cuda => "cuda",
        _ => "cpu",
    };

    /// <summary>Null for anything unrecognized.</summary>
    public static SpeechBackend? FromWire(string wire) => wire switch
    {
        "cpu" => SpeechBackend.Cpu,
        "vulkan" => SpeechBackend.Vulkan,
        "cuda" => SpeechBackend.Cuda,
        _ => null,
    };

    /// <summary>
    /// Any value other than Cpu counts as GPU.
    /// </summary>
    public static bool IsGpu(this SpeechBackend backend) =>
        backend != SpeechBackend.Cpu;

    /// <summary>
    /// The chunk/queue tuning the process runs under. On CPU, a MEASURED
    /// CPU selection of 160 ms or <see cref="CpuChunkMs"/> is used as is;
    /// anything else falls back to <see cref="CpuChunkMs"/>.
    /// </summary>
    /// <remarks>
    /// Deterministic and filesystem-free: the caller already measured.
    /// </remarks>
    public static SpeechBackendTuning Tuning(
        this SpeechBackend backend, SpeechEngineChoice? choice = null)
    {
        // GPU tuning ignores any measured choice.
        if (backend.IsGpu())
        {
            return new SpeechBackendTuning(GpuChunkMs, GpuMaxOutstandingSeconds);
        }

        int chunk;
        // Requires a measured CPU choice of exactly 160 or 560 ms. A measured 320 ms choice, for
        // example, falls back to 560.
        bool measured = choice is { Backend: SpeechBackend.Cpu, Measured: true }
            && choice.ChunkMs is 160 or CpuChunkMs;
        // A true measured implies a non-null choice.
        chunk = measured ? choice!.ChunkMs : CpuChunkMs;

        // The CPU bound stays 8 s even for a 160 ms chunk.
        return new SpeechBackendTuning(chunk, CpuMaxOutstandingSeconds);
    }
}
