namespace ValneLio.Live.Speech;

/// <summary>A graphics engine that failed on a driver version; not tried again on that driver.</summary>
public sealed record SpeechEngineFailure(SpeechBackend Backend, string Driver);

/// <summary>One engine to try, on the adapter it would run on (null for the processor).</summary>
public sealed record SpeechBackendCandidate(SpeechBackend Backend, GpuAdapterInfo? Adapter = null)
{
    public static SpeechBackendCandidate Cpu { get; } = new(SpeechBackend.Cpu);
}

/// <summary>The engines to try in order (the processor always last), the adapter the plan was
/// made for, and whether NVIDIA's libraries would add CUDA to the list.</summary>
public sealed record SpeechBackendPlan(
    IReadOnlyList<SpeechBackendCandidate> Candidates,
    GpuAdapterInfo? Adapter = null,
    bool WantsNvidiaLibraries = false)
{
    public static SpeechBackendPlan CpuOnly { get; } = new([SpeechBackendCandidate.Cpu]);
}

/// <summary>What the planner decides from: the adapters, the user's preference, which worker
/// builds are present, and the stored choice with its failed drivers.</summary>
public sealed record SpeechBackendEnvironment
{
    public IReadOnlyList<GpuAdapterInfo> Adapters { get; init; } = [];
    public bool UseGraphicsCard { get; init; } = true;
    public bool VulkanWorkerAvailable { get; init; }
    public bool CudaWorkerAvailable { get; init; }
    public bool NvidiaLibrariesInstalled { get; init; }
    public SpeechEngineChoice? Choice { get; init; }
}

public static class SpeechBackendPlanner
{
    /// <summary>The hardware adapter with the most dedicated memory, NVIDIA first on a tie; null
    /// when there is none.</summary>
    public static GpuAdapterInfo? BestAdapter(IEnumerable<GpuAdapterInfo> adapters) =>
        adapters.Where(a => a.IsHardware)
            .OrderByDescending(a => a.DedicatedMemoryBytes)
            .ThenByDescending(a => a.IsNvidia)
            .FirstOrDefault();

    /// <summary>CUDA (NVIDIA with its libraries), then Vulkan, then the processor. A graphics
    /// engine that already failed on the adapter's current driver is left out.</summary>
    public static SpeechBackendPlan Plan(SpeechBackendEnvironment env)
    {
        var best = BestAdapter(env.Adapters);
        if (!env.UseGraphicsCard || best is null) return SpeechBackendPlan.CpuOnly with { Adapter = best };

        bool Usable(SpeechBackend b) => env.Choice?.HasFailed(b, best.DriverVersion) != true;
        var cudaPossible = best.IsNvidia && env.CudaWorkerAvailable && Usable(SpeechBackend.Cuda);
        var candidates = new List<SpeechBackendCandidate>();
        if (cudaPossible && env.NvidiaLibrariesInstalled) candidates.Add(new(SpeechBackend.Cuda, best));
        if (env.VulkanWorkerAvailable && Usable(SpeechBackend.Vulkan)) candidates.Add(new(SpeechBackend.Vulkan, best));
        candidates.Add(SpeechBackendCandidate.Cpu);
        return new SpeechBackendPlan(candidates, best, cudaPossible && !env.NvidiaLibrariesInstalled);
    }
}
