using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValneLio.Live.Speech;

/// The engine the setup chose and the adapter and driver it was chosen on. The chunk profile is
/// 160 or 560, and the record keeps the graphics drivers that have already failed.
public sealed record SpeechEngineChoice(
    SpeechBackend Backend,
    string? Adapter,
    string? Driver,
    int ChunkMs,
    bool Slow,
    IReadOnlyList<SpeechEngineFailure> Failed,
    bool Measured = true)
{
    public const int MaxFailures = 4;

    public bool NeedsMeasurement => Backend == SpeechBackend.Cpu && !Measured;

    public static SpeechEngineChoice Gpu(
        SpeechBackend backend, GpuAdapterInfo? adapter,
        IReadOnlyList<SpeechEngineFailure>? failed = null)
        => new(backend, adapter?.Identity, adapter?.DriverVersion, 160, Slow: false,
            failed ?? Array.Empty<SpeechEngineFailure>(), Measured: true);

    public static SpeechEngineChoice Processor(
        bool keepsUp, GpuAdapterInfo? bestAdapter = null,
        IReadOnlyList<SpeechEngineFailure>? failed = null)
        => new(SpeechBackend.Cpu, bestAdapter?.Identity, bestAdapter?.DriverVersion,
            keepsUp ? 160 : 560, Slow: !keepsUp, failed ?? Array.Empty<SpeechEngineFailure>(),
            Measured: true);

    /// A processor choice that records no measurement. It uses the slow profile, so the next
    /// start measures again.
    public static SpeechEngineChoice UnmeasuredProcessor(
        GpuAdapterInfo? bestAdapter = null,
        IReadOnlyList<SpeechEngineFailure>? failed = null)
        => new(SpeechBackend.Cpu, bestAdapter?.Identity, bestAdapter?.DriverVersion,
            560, Slow: true, failed ?? Array.Empty<SpeechEngineFailure>(),
            Measured: false);

    public bool HasFailed(SpeechBackend backend, string? currentDriver)
        => Failed.Any(f => f.Backend == backend &&
            string.Equals(f.Driver, currentDriver, StringComparison.Ordinal));

    public SpeechEngineChoice WithFailure(SpeechBackend backend, string? driver)
    {
        // A processor has no driver to blame, and a null driver matches nothing ever again.
        if (!SpeechBackends.IsGpu(backend) || driver is null || HasFailed(backend, driver)) return this;
        // One per backend, newest last, at most MaxFailures.
        return this with
        {
            Failed = Failed.Where(f => f.Backend != backend)
                .Append(new SpeechEngineFailure(backend, driver))
                .TakeLast(MaxFailures).ToArray(),
        };
    }

    public SpeechEngineChoice WithFailure(SpeechBackendCandidate candidate)
        => WithFailure(candidate.Backend, candidate.Adapter?.DriverVersion);

    /// <summary>
    /// The choice to record once an engine has loaded. Every failed candidate is remembered, and a
    /// processor verdict that was measured keeps its measurement.
    /// </summary>
    public SpeechEngineChoice After(
        SpeechBackendCandidate loaded,
        IEnumerable<SpeechBackendCandidate> failed,
        GpuAdapterInfo? bestAdapter = null)
    {
        // Each failed candidate is folded in turn. Duplicates, processor candidates and candidates
        // without a driver leave the list unchanged.
        var fallen = failed.Aggregate(this, (c, f) => c.WithFailure(f));
        if (SpeechBackends.IsGpu(loaded.Backend))
            return Gpu(loaded.Backend, loaded.Adapter, fallen.Failed);
        // Loaded on the processor. A stored processor measurement stays; anything else is
        // recorded as unmeasured so the next start measures.
        if (Backend == SpeechBackend.Cpu && Measured)
            return fallen with
            {
                Adapter = bestAdapter?.Identity ?? Adapter,
                Driver = bestAdapter?.DriverVersion ?? Driver,
            };
        // Reached when the stored choice was a graphics engine or an unmeasured processor. In both
        // cases there is no processor measurement to keep.
        return UnmeasuredProcessor(bestAdapter, fallen.Failed);
    }

    public SpeechBackendTuning Tuning(SpeechBackend backend) => SpeechBackends.Tuning(backend, this);

    /// The adapter the device lamp shows, resolved against the enumeration we have. Null for
    /// the processor. Computed rather than stored.
    public string? DeviceName(IEnumerable<GpuAdapterInfo> adapters)
    {
        if (!SpeechBackends.IsGpu(Backend) || Adapter is not { } id) return null;
        // Only hardware adapters match. If the stored adapter is no longer enumerated, no name is
        // shown.
        return adapters.FirstOrDefault(a => a.IsHardware && a.Identity == id)?.Name;
    }

    public JsonObject ToJson()
    {
        // chunkMs and slow are written for graphics choices too, although FromJson ignores them
        // there.
        var o = new JsonObject
        {
            ["backend"] = SpeechBackends.WireName(Backend),
            ["chunkMs"] = ChunkMs,
            ["slow"] = Slow,
            ["failed"] = new JsonArray(Failed.Select(f => (JsonNode)new JsonObject
            {
                ["backend"] = SpeechBackends.WireName(f.Backend),
                ["driver"] = f.Driver,
            }).ToArray()),
        };
        if (Adapter is not null) o["adapter"] = Adapter;
        if (Driver is not null) o["driver"] = Driver;
        // False is the only interesting case. Absence is "measured", which keeps the records every
        // previous session wrote exactly what they were.
        if (!Measured) o["measured"] = false;
        return o;
    }

    /// Accepts a record without "measured" as a completed measurement and defaults "slow" from the
    /// chunk. A graphics record keeps its backend, adapter, driver and failures. A processor record
    /// that says it was not measured, or whose chunk is neither profile, comes back as an
    /// unmeasured processor.
    public static SpeechEngineChoice? FromJson(JsonElement? stored)
    {
        if (stored is not { ValueKind: JsonValueKind.Object } o) return null;
        // An unknown or missing backend name rejects the whole record.
        if (SpeechBackends.FromWire(Text(o, "backend")) is not {} backend) return null;
        var failed = new List<SpeechEngineFailure>();
        if (o.TryGetProperty("failed", out var f) && f.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in f.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Object &&
                    SpeechBackends.FromWire(Text(item, "backend")) is { } b &&
                    SpeechBackends.IsGpu(b) &&
                    Text(item, "driver") is { } d)
                {
                    // A stored list may repeat a backend. The later entry replaces the earlier
                    // one, keeping the one-per-backend rule of WithFailure. Processor entries and
                    // entries without a driver string are dropped.
                    failed.RemoveAll(x => x.Backend == b);
                    failed.Add(new SpeechEngineFailure(b, d));
                }
        }
        // Graphics records keep the fixed 160 fast profile and ignore any stored chunkMs and slow.
        // Empty adapter or driver strings become null, the same as absent ones.
        var good = new SpeechEngineChoice(backend,
            Adapter: Text(o, "adapter") is { Length: > 0 } ad ? ad : null,
            Driver: Text(o, "driver") is { Length: > 0 } dr ? dr : null,
            ChunkMs: 160, Slow: false,
            Failed: failed.TakeLast(MaxFailures).ToArray(), Measured: true);
        if (SpeechBackends.IsGpu(backend)) return good;
        // A missing chunk, a non-number or a value outside Int32 becomes 0. That matches neither
        // profile, so the record is treated as unmeasured.
        var chunk = o.TryGetProperty("chunkMs", out var c) &&
            c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var n) ? n : 0;
        // A measured processor always wrote 160 or 560. A record that says it was not measured,
        // or names any other chunk, is kept as unmeasured so the next start measures.
        var unmeasured = o.TryGetProperty("measured", out var m) && m.ValueKind == JsonValueKind.False;
        if (unmeasured || (chunk != 160 && chunk != 560))
            return good with { ChunkMs = 560, Slow = true, Measured = false };
        // An explicit boolean wins even if it disagrees with the chunk. Otherwise 560 means slow
        // and 160 means not slow.
        var slow = o.TryGetProperty("slow", out var sEl) &&
            sEl.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? sEl.GetBoolean()
            : chunk == 560;
        return good with { ChunkMs = chunk, Slow = slow };
    }

    private static string? Text(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Records compare list members by reference, so this override compares Failed element by
    /// element. Two choices read from the same JSON then compare equal.
    /// </summary>
    public bool Equals(SpeechEngineChoice? other)
        => other is not null && Backend == other.Backend && Adapter == other.Adapter &&
            Driver == other.Driver && ChunkMs == other.ChunkMs && Slow == other.Slow &&
            Measured == other.Measured && Failed.SequenceEqual(other.Failed);

    /// <summary>
    /// Only Failed.Count is hashed. Lists that are equal by sequence always have the same count, so
    /// equal choices still get equal hashes.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Backend, Adapter, Driver, ChunkMs, Slow, Measured, Failed.Count);

    public override string ToString()
        => $"SpeechEngineChoice {{ Backend = {SpeechBackends.WireName(Backend)}, ChunkMs = {ChunkMs}, Slow = {Slow}, Measured = {Measured}, Failed = {Failed.Count} }}";
}

/// One step of the setup's progress, with byte counts while downloading.
public sealed record SpeechSetupProgress(
    SpeechSetupStage Stage, long Bytes = 0, long TotalBytes = 0)
{
    /// 0..1 of progress through a download. Without byte counts it is 0 for the stages before
    /// loading and 1 from then on.
    public double Fraction => TotalBytes <= 0
        ? (Stage is SpeechSetupStage.Detecting or SpeechSetupStage.DownloadingModel
            or SpeechSetupStage.DownloadingNvidia ? 0 : 1)
        : Math.Clamp((double)Bytes / TotalBytes, 0, 1);
}

public sealed record SpeechSetupResult(
    SpeechEngineChoice? Choice,
    SpeechSetupFailure? Failure = null,
    SpeechSetupNotice Notice = SpeechSetupNotice.None,
    long Required = 0,
    long Available = 0,
    bool Cancelled = false)
{
    /// <summary>
    /// A cancelled result is never a success, even when it carries a choice.
    /// </summary>
    public bool Succeeded => Choice is not null && Failure is null && !Cancelled;
}
