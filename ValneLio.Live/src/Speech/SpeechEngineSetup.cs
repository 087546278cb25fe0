using ValneLio.Live.Model;

namespace ValneLio.Live.Speech;

/// Overridable seams for <see cref="SpeechEngineSetup"/>'s side effects, so its orchestration
/// can be driven by a hardware-free test. Live's analogue of Ask's
/// <c>ValneLio.Search.Summarizer.SummarizationEngineSetupDependencies</c>.
public sealed record SpeechEngineSetupDependencies
{
    /// The default (English) model source.
    public required ILiveModelSource Models { get; init; }

    /// The multilingual model source. Nullable so test sites that never reach a non-English
    /// session compile unchanged; a missing source reads as "nothing installed".
    public ILiveModelSource? MultilingualModels { get; init; }

    /// Reads the adapter, the saved choice and the cached readiness flags, as one pure bundle.
    public required Func<SpeechBackendEnvironment> Environment { get; init; }

    /// The NVIDIA library source. Null keeps unit tests from installing the runtime.
    public INvidiaLibrarySource? NvidiaLibraries { get; init; }

    /// "Does this candidate actually produce correct results here?" — loads one engine and
    /// runs the §Self-test to judgment. Only a judgment counts: load fine + output nonsense
    /// is exactly the GPU failure to catch, and can only be caught by running it.
    public required Func<SpeechBackendCandidate, string, CancellationToken, Task<bool>> CheckEngine { get; init; }

    /// The §Measuring benchmark, for CPU. <see langword="null"/> means "not held up", which
    /// is the safe direction: the CPU choice then says the device can't keep up.
    public Func<string, CancellationToken, Task<ProcessorBenchmarkResult>>? MeasureProcessor { get; init; }

    /// Persists the choice. Failure is swallowed: losing a memo is only losing speed.
    public Func<Func<SpeechEngineChoice, SpeechEngineChoice>, Task>? SaveChoice { get; init; }
}

/// Owns one local-offline speech engine's setup — the Live-side mirror of
/// Ask's <c>ValneLio.Search.Summarizer.SummarizationEngineSetup</c>.
///
/// Detect → download model → probe engines in order → measure CPU → keep.
public sealed class SpeechEngineSetup
{
    /// <summary>
    /// Built once and reused, so every read of an unsupplied multilingual seam gets the same
    /// instance.
    /// </summary>
    private readonly UnavailableLiveModelSource _unavailableMultilingual = new(LiveModelSlot.Multilingual);
    /// <summary>
    /// Held as an int and marked volatile so a Slot change made on another thread is seen by the
    /// next read; the property casts it back.
    /// </summary>
    private volatile int _slot;

    public SpeechEngineSetup(SpeechEngineSetupDependencies deps) => Dependencies = deps;

    public SpeechEngineSetupDependencies Dependencies { get; }

    /// The model slot the setup drives by default; switchable at runtime.
    public LiveModelSlot Slot
    {
        get => (LiveModelSlot)_slot;
        set => _slot = (int)value;
    }

    /// <summary>
    /// Follows the current Slot, so switching Slot changes what NeedsSetup and PendingDownloadBytes
    /// report.
    /// </summary>
    public ILiveModelSource Models => ModelsFor(Slot);

    /// A slot's source, falling back to the always-refusing unavailable source when the
    /// multilingual seam was never supplied (test rigs), so a read answers "nothing installed".
    public ILiveModelSource ModelsFor(LiveModelSlot slot) =>
        slot is LiveModelSlot.Multilingual
            ? Dependencies.MultilingualModels ?? _unavailableMultilingual
            : Dependencies.Models;

    public bool IsInstalled(LiveModelSlot slot) => ModelsFor(slot).InstalledModelPath is not null;

    /// Everything has been probed and measured, so the next launch can use the memo with no
    /// work at all.
    public bool EngineIsSetUp
    {
        get
        {
            // Without a save seam nothing can be remembered, so setup never counts as done.
            if (Dependencies.SaveChoice is null)
                return false;
            var choice = SavedChoice;
            return choice is not null && !choice.NeedsMeasurement;
        }
    }

    public SpeechBackendPlan Plan() =>
        SpeechBackendPlanner.Plan(Dependencies.Environment());

    public SpeechEngineChoice? SavedChoice => Dependencies.Environment().Choice;

    // ----- Runtime entry point

    /// True when the model is missing or the saved choice still needs measuring.
    public bool NeedsSetup
    {
        get
        {
            // A missing model needs setup even when nothing could be saved.
            if (Models.InstalledModelPath is null)
                return true;
            // With the model present and no save seam, probing could not be remembered, so there
            // is nothing further to set up.
            if (Dependencies.SaveChoice is null)
                return false;
            var choice = SavedChoice;
            return choice is null || choice.NeedsMeasurement;
        }
    }

    /// Whether a NVIDIA library source was supplied and the plan wants it.
    public bool NvidiaLibrariesWanted =>
        Dependencies.NvidiaLibraries is not null && Plan().WantsNvidiaLibraries;

    /// Bytes setup has left to download (model + NVIDIA Library) — the settings row reads
    /// it. With the model installed only the NVIDIA runtime can remain; without it, the
    /// NVIDIA runtime is only counted when the engine still has to be set up.
    public long PendingDownloadBytes
    {
        get
        {
            var models = Models;
            // An installed model leaves only the NVIDIA runtime pending.
            if (models.InstalledModelPath is not null)
                return NvidiaPendingBytes();
            // With a 500 MB model and 1,000 MB of NVIDIA runtime pending, an unset engine reports
            // 1,500 MB and a set-up engine 500 MB; RunAsync skips the runtime in that case too.
            return models.Manifest.Bytes + (EngineIsSetUp ? 0 : NvidiaPendingBytes());
        }
    }

    /// NVIDIA Library bytes still to download. Zero when there is no source, it is already
    /// installed, or Plan() doesn't want it.
    private long NvidiaPendingBytes()
    {
        var nvidia = Dependencies.NvidiaLibraries;
        // Plan() rebuilds from a fresh Environment() read on each call.
        if (nvidia is null || nvidia.IsInstalled || !Plan().WantsNvidiaLibraries)
            return 0;
        return nvidia.TotalBytes;
    }

    // ----- Cancellation

    /// Cancels every download source. At most one is ever in flight; cancelling the others
    /// is a harmless no-op.
    public void CancelDownloads()
    {
        // Both model sources are cancelled whatever the current slot is.
        Dependencies.Models.Cancel();
        Dependencies.MultilingualModels?.Cancel();
        Dependencies.NvidiaLibraries?.Cancel();
    }

    /// <summary>
    /// Slot is read once here, so a later Slot change does not redirect a run already started.
    /// </summary>
    public Task<SpeechSetupResult> RunAsync(
        Action<SpeechSetupProgress>? progress = null,
        CancellationToken ct = default) => RunAsync(Slot, progress, ct);

    /// <param name="slot">Which model the setup acquires and measures against.</param>
    public async Task<SpeechSetupResult> RunAsync(
        LiveModelSlot slot,
        Action<SpeechSetupProgress>? progress = null,
        CancellationToken ct = default)
    {
        void Emit(SpeechSetupProgress p)
        {
            // A throwing listener is ignored so it cannot abort setup.
            try { progress?.Invoke(p); } catch { }
        }

        Emit(new(SpeechSetupStage.Detecting, 0, 0));

        var models = ModelsFor(slot);
        // Read once, then read again only after an NVIDIA install attempt.
        var env = Dependencies.Environment();
        var plan = SpeechBackendPlanner.Plan(env);
        var nvidia = Dependencies.NvidiaLibraries;

        // A missing model with an already measured choice only needs the model back.
        var modelOnly = models.InstalledModelPath is null && Dependencies.SaveChoice is not null &&
                        env.Choice is { NeedsMeasurement: false };
        // A model-only run never fetches the NVIDIA runtime, even when the plan wants it.
        var wantsNvidia = !modelOnly &&
                          nvidia is not null && !nvidia.IsInstalled && plan.WantsNvidiaLibraries;
        // With the model installed, modelBytes is 0 and progress starts at the NVIDIA range.
        var modelBytes = models.InstalledModelPath is null ? models.Manifest.Bytes : 0;
        // wantsNvidia is only true when nvidia is non-null.
        var total = modelBytes + (wantsNvidia ? nvidia!.TotalBytes : 0);

        string modelPath;
        var installedModel = models.InstalledModelPath;
        if (installedModel is not null)
        {
            modelPath = installedModel;
        }
        else
        {
            Emit(new(SpeechSetupStage.DownloadingModel, 0, total));

            // Unsubscribed in finally so a finished or cancelled download can't report
            // progress over later stages.
            void Update(LiveModelStatus s)
            {
                switch (s)
                {
                    case LiveModelStatus.Downloading d:
                        // Clamped so the model stage never reports more than modelBytes and the
                        // NVIDIA stage, which starts at modelBytes, never moves the bar backwards.
                        Emit(new(SpeechSetupStage.DownloadingModel,
                            Math.Min(d.Bytes, modelBytes), total));
                        break;
                    case LiveModelStatus.Verifying:
                        Emit(new(SpeechSetupStage.Verifying, modelBytes, total));
                        break;
                }
            }

            // Subscribed before the call so the earliest status events are reported.
            models.StatusChanged += Update;
            try
            {
                // This call takes no token and ct is checked only after it returns, so stopping
                // the download itself goes through CancelDownloads.
                modelPath = await models.EnsureModelAsync().ConfigureAwait(false);
            }
            catch (LiveModelException ex) when (ex.Kind is LiveModelErrorKind.Cancelled)
            {
                return new SpeechSetupResult(null, null, SpeechSetupNotice.None, 0, 0, Cancelled: true);
            }
            catch (LiveModelException ex) when (ex.Kind is LiveModelErrorKind.InsufficientDiskSpace)
            {
                // Missing sizes are reported as 0.
                return new SpeechSetupResult(null, SpeechSetupFailure.InsufficientDiskSpace,
                    SpeechSetupNotice.None, ex.Required ?? 0, ex.Available ?? 0);
            }
            catch (Exception)
            {
                // Reached only by errors the filtered catches above did not take, so those must
                // stay first.
                return new SpeechSetupResult(null, SpeechSetupFailure.Download, SpeechSetupNotice.None, 0, 0);
            }
            finally
            {
                models.StatusChanged -= Update;
            }
        }

        // Needed because the download does not observe ct.
        if (ct.IsCancellationRequested)
            return new SpeechSetupResult(null, null, SpeechSetupNotice.None, 0, 0, Cancelled: true);

        // The saved choice is already measured, so it is returned as-is with no probing and no
        // save.
        if (modelOnly)
        {
            Emit(new(SpeechSetupStage.Done, total, total));
            return new SpeechSetupResult(env.Choice, null, SpeechSetupNotice.None, 0, 0);
        }

        // 2. The NVIDIA Library only when the plan wants it. A failed download is only a
        //    notice; setup goes on with what the plan offers.
        var notice = SpeechSetupNotice.None;
        if (wantsNvidia)
        {
            // The bar continues from where the model left off.
            Emit(new(SpeechSetupStage.DownloadingNvidia, modelBytes, total));

            // Same rationale as the model sink above.
            void UpdateNv(NvidiaLibraryStatus s)
            {
                switch (s)
                {
                    case NvidiaLibraryStatus.Downloading d:
                        // With modelBytes 500 and 200 NVIDIA bytes done, this reports 700 of
                        // total.
                        Emit(new(SpeechSetupStage.DownloadingNvidia, modelBytes + d.Bytes, total));
                        break;
                    case NvidiaLibraryStatus.Verifying v:
                        Emit(new(SpeechSetupStage.Verifying, total, total));
                        break;
                    case NvidiaLibraryStatus.Installing:
                        Emit(new(SpeechSetupStage.Installing, total, total));
                        break;
                }
            }

            nvidia!.StatusChanged += UpdateNv;
            try
            {
                await nvidia.EnsureInstalledAsync().ConfigureAwait(false);
            }
            catch (NvidiaLibraryException ex) when (ex.Kind is NvidiaLibraryErrorKind.Cancelled)
            {
                // Cancellation aborts setup; other NVIDIA failures only set a notice and carry on.
                return new SpeechSetupResult(null, null, SpeechSetupNotice.None, 0, 0, Cancelled: true);
            }
            catch (NvidiaLibraryException ex) when (ex.Kind is NvidiaLibraryErrorKind.InsufficientDiskSpace)
            {
                // Setup continues; the notice is returned with the result.
                notice = SpeechSetupNotice.NvidiaDiskSpace;
            }
            catch (Exception)
            {
                // Probably a transient network failure — retried quietly on the next launch.
                notice = SpeechSetupNotice.NvidiaDownloadFailed;
            }
            finally { nvidia.StatusChanged -= UpdateNv; }

            if (ct.IsCancellationRequested)
                return new SpeechSetupResult(null, null, SpeechSetupNotice.None, 0, 0, Cancelled: true);

            // Re-plan: the freshly installed library may change the candidates.
            env = Dependencies.Environment();
            plan = SpeechBackendPlanner.Plan(env);
        }

        // 3–5. Probe the ordered chain; first that produces correct output wins.
        Emit(new(SpeechSetupStage.CheckingEngine, total, total));
        // Holds failing candidates in chain order, before the winner.
        var failed = new List<SpeechBackendCandidate>();
        SpeechBackendCandidate? chosen = null;
        // The candidate order is the priority. An empty list leaves chosen null and ends in
        // SpeechSetup failure.
        foreach (var candidate in plan.Candidates)
        {
            bool ok;
            try
            {
                ok = await Dependencies.CheckEngine(candidate, modelPath, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only our own cancellation aborts; any other OperationCanceledException falls to
                // the next catch and fails this candidate.
                return new SpeechSetupResult(null, null, SpeechSetupNotice.None, 0, 0, Cancelled: true);
            }
            catch (Exception)
            {
                ok = false; // a check that throws is a check that did not pass
            }

            // Checked after each candidate so a check interrupted by cancellation is not recorded
            // as a failure.
            if (ct.IsCancellationRequested)
                return new SpeechSetupResult(null, null, SpeechSetupNotice.None, 0, 0, Cancelled: true);

            if (ok)
            {
                chosen = candidate;
                break;
            }

            failed.Add(candidate);
        }

        // The failures recorded against the saved choice, minus the backend that won.
        var saved = env.Choice;
        // With nothing saved, failures are folded onto an unmeasured processor choice just to
        // build the list.
        var before = saved ?? SpeechEngineChoice.UnmeasuredProcessor();
        // The saved failures plus this run's are kept, minus the winning backend, so a backend
        // that failed before but passes now is cleared.
        var failures = failed
            .Aggregate(before, (c, f) => c.WithFailure(f))
            .Failed.Where(f => chosen is null || f.Backend != chosen.Backend)
            .ToArray();
        if (chosen is null)
        {
            // Nothing verified: record the failures on the saved choice so the next launch
            // doesn't re-touch every candidate. Skipped when there were none or nothing was
            // saved yet, and on save failure (the memo is only a cache).
            if (failures.Length > 0 && saved is not null && Dependencies.SaveChoice is { } saveFailures)
                await SaveAsync(saveFailures, stored => failed.Aggregate(stored ?? saved, (c, f) => c.WithFailure(f)))
                    .ConfigureAwait(false);

            // The NVIDIA notice still travels with the failure.
            return new SpeechSetupResult(null, SpeechSetupFailure.SpeechSetup, notice, 0, 0);
        }

        SpeechEngineChoice choice;
        // A GPU choice skips the CPU measurement.
        if (SpeechBackends.IsGpu(chosen.Backend))
        {
            choice = SpeechEngineChoice.Gpu(chosen.Backend, chosen.Adapter, failures);
        }
        else
        {
            Emit(new(SpeechSetupStage.MeasuringProcessor, total, total));
            var measured = false;
            // With no measuring seam, measured stays false and the choice records that the device
            // can't keep up.
            if (Dependencies.MeasureProcessor is { } measure)
            {
                try
                {
                    measured = (await measure(modelPath, ct).ConfigureAwait(false)).KeepsUp;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return new SpeechSetupResult(null, null, SpeechSetupNotice.None, 0, 0, Cancelled: true);
                }
                catch (Exception)
                {
                    measured = false; // a probe that throws is a probe that did not keep up
                }
            }

            choice = SpeechEngineChoice.Processor(measured, plan.Adapter, failures);
        }

        // With no save seam the choice is still returned, just not remembered.
        if (Dependencies.SaveChoice is { } save)
        {
            // Unlike the failure path, this transform ignores the stored value and replaces it
            // whole.
            var final = choice;
            await SaveAsync(save, _ => final).ConfigureAwait(false);
        }

        Emit(new(SpeechSetupStage.Done, total, total));
        // A passed check still carries any NVIDIA notice.
        return new SpeechSetupResult(choice, null, notice, 0, 0);
    }

    /// Persists a choice transform, swallowing failures.
    private static async Task SaveAsync(
        Func<Func<SpeechEngineChoice, SpeechEngineChoice>, Task> save,
        Func<SpeechEngineChoice, SpeechEngineChoice> update)
    {
        try
        {
            await save(update).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Persisting the choice is best-effort. If it fails the next session simply
            // re-probes instead of reusing the memo, which is slow, not broken.
        }
    }

    public override string ToString() => "SpeechEngineSetup";
}
