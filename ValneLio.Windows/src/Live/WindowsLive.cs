using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using ValneLio.Core.Analysis;
using ValneLio.Core.Platform;
using ValneLio.Live.Answer;
using ValneLio.Live.Capture;
using ValneLio.Live.Config;
using ValneLio.Live.Detection;
using ValneLio.Live.Embedding;
using ValneLio.Live.Metrics;
using ValneLio.Live.Model;
using ValneLio.Live.Pipeline;
using ValneLio.Live.Profile;
using ValneLio.Live.Relay;
using ValneLio.Live.Session;
using ValneLio.Live.Speech;
using ValneLio.Live.Worker;
using ValneLio.Windows.Audio;
using ValneLio.Windows.System;
using Microsoft.Win32;

namespace ValneLio.Windows.Live;

/// <summary>
/// Windows composition of the live-meeting feature: capture sources, speech worker
/// processes and the system settings pages the feature points the user to.
/// </summary>
public static class WindowsLive
{
    /// <summary>
    /// Windows proof: a real capture buffers about seven chunks before the
    /// coordinator commands the first one — dropping under any smaller ceiling
    /// would discard audio that never meant to wait.
    /// </summary>
    public const double CpuMaxOutstandingSeconds = 8.0;
    /// <summary>The embedded lock resource — exists only in a build the replace tool stamped with published pins.</summary>
    public const string NvidiaLibsLockResource = "ValneLio.NvidiaLibs.lock.json";

    /// <summary>
    /// The system microphone page — the only place a denied grant can be changed, since a
    /// process can never grant itself access.
    /// </summary>
    public const string MicrophoneSettingsUri = "ms-settings:privacy-microphone";
    /// <summary>Sound settings — where the default playback device is chosen.</summary>
    public const string SoundSettingsUri = "ms-settings:sound";

    /// Builds the live controller against the application's real services.
    public static LiveSessionController Create(
        Func<JsonElement?> settings,
        Func<bool> isSignedIn,
        ISessionTokenProvider tokens,
        Uri baseUrl,
        ILogSink log,
        bool debugBuild,
        LiveModelStore? store = null,
        Func<bool>? termsAccepted = null,
        Func<Task<ResumeProfileResult>>? profile = null,
        NvidiaLibraryStore? nvidia = null,
        Func<Func<LiveSettings, LiveSettings>, Task>? changeLive = null,
        ILiveModelSource? multilingual = null,
        Func<LiveUsageLimit?>? usageLimit = null,
        Func<bool>? underMaintenance = null,
        Func<Task<ValneLio.Live.Answer.PreparedAnswerBank?>>? preparedAnswers = null)
    {
        var models = store ?? LiveModelStore.CreateDefault();
        // Read once, so every worker path below resolves against the same directory.
        var appDirectory = AppContext.BaseDirectory;
        var dependencies = new LiveSessionDependencies
        {
            Settings = () => LiveSettings.FromJson(settings()),
            IsSignedIn = isSignedIn,
            InstalledModelPath = () => models.InstalledModelPath,
            // A slot that is genuinely absent is not an install failure — the session
            // refuses by name against general until the user loads that model.
            InstalledModel = slot => slot == LiveModelSlot.English
                ? models.InstalledModelPath
                : multilingual?.InstalledModelPath,
            Microphone = MicrophonePrivacy.Read,
            MakeRelay = () => new LiveRelayClient(
                baseUrl,
                new LiveRelayTokenProvider(tokens),
                onMetrics: m => LogRelayMetrics(log, m)),
            MakeSession = (s, llm, metrics) =>
                new SessionCoordinator(s, llm, () =>
                    new WorkerProcess(WorkerOptions(
                        SpeechBackends.FromWire(s.Backend) ?? SpeechBackend.Cpu,
                        appDirectory, nvidia, s.MaxOutstandingSeconds)), metrics),
            SpeechBackends = live => SpeechPlan(live, GpuAdapters.Enumerate(), appDirectory, nvidia),
            UpdateSpeechEngine = changeLive is null ? null : update => changeLive(l =>
            {
                // The update receives the current engine, which may be null, and may itself return
                // null.
                var engine = update(l.SpeechEngine);
                // Logs only a real backend change. A switch from Cpu to Vulkan logs; Vulkan to
                // Vulkan with other fields changed does not; clearing the engine to null never
                // logs.
                if (engine?.Backend != l.SpeechEngine?.Backend && engine is not null)
                    log.Log(LogCategory.Live, LogLevel.Information,
                        $"Speech engine changed; backend={SpeechBackends.WireName(engine.Backend)}");
                // The with expression keeps every other live setting as it was.
                return l with { SpeechEngine = engine };
            }),
            // Windows: own-voice mode brings in the headset; Core never sees a mix.
            MakeSources = Sources,
            RunningMeetingApps = live => RunningMeetingApps(live.MeetingApps, ProcessSnapshot.Take()),
            AppAudioSupported = () => ProcessLoopback.IsSupported,
            MakeMetricsSink = debugBuild ? () => new LogMetricsSink(log) : () => new NullMetricsSink(),
            TermsAccepted = termsAccepted ?? (() => true),
            UsageLimit = usageLimit ?? (() => null),
            UnderMaintenance = underMaintenance ?? (() => false),
            Profile = profile,
            PreparedAnswers = preparedAnswers,
        };
        return new LiveSessionController(dependencies);
    }

    /// A backend's engine path — a missing file means the bundle never shipped it.
    public static string VulkanExecutablePath(string appDirectory) =>
        Path.Combine(appDirectory, "LiveWorker", "vulkan", "speech-worker.exe");

    /// <summary>A backend's engine path — a missing file means the bundle never shipped it.</summary>
    public static string CudaExecutablePath(string appDirectory) =>
        Path.Combine(appDirectory, "LiveWorker", "cuda", "speech-worker.exe");

    /// <summary>The resolved backend executable, one override wins for dev and tests.</summary>
    public static string? WorkerExecutable(SpeechBackend backend, string appDirectory) => backend switch
    {
        SpeechBackend.Vulkan => VulkanExecutablePath(appDirectory) is var path && File.Exists(path) ? path : null,
        SpeechBackend.Cuda => CudaExecutablePath(appDirectory) is var path && File.Exists(path) ? path : null,
        _ => WorkerProcess.FindBundledExecutable(appDirectory),
    };

    /// <summary>Worker options for one backend — only CUDA gets the staged library directory.</summary>
    public static WorkerProcess.Options WorkerOptions(
        SpeechBackend backend, string appDirectory, NvidiaLibraryStore? nvidia, double maxOutstandingSeconds) => new(
        WorkerExecutable(backend, appDirectory) ?? WorkerProcess.BundledExecutablePath(appDirectory),
        MaxOutstandingSeconds: maxOutstandingSeconds,
        PathPrefix: backend == SpeechBackend.Cuda ? nvidia?.LibraryDirectory : null);

    /// <summary>The worker-resolution inputs the planner decides from — honestly absent pieces stay false.</summary>
    public static SpeechBackendEnvironment SpeechEnvironment(
        LiveSettings live, IReadOnlyList<GpuAdapterInfo> adapters,
        string appDirectory, NvidiaLibraryStore? nvidia) => new()
    {
        Adapters = adapters,
        UseGraphicsCard = live.UseGraphicsCard,
        VulkanWorkerAvailable = File.Exists(VulkanExecutablePath(appDirectory)),
        CudaWorkerAvailable = nvidia is not null && File.Exists(CudaExecutablePath(appDirectory)),
        NvidiaLibrariesInstalled = nvidia?.IsInstalled == true,
        Choice = live.SpeechEngine,
    };

    /// The start plan for one session, from live inputs alone.
    public static SpeechBackendPlan SpeechPlan(
        LiveSettings live, IReadOnlyList<GpuAdapterInfo> adapters,
        string appDirectory, NvidiaLibraryStore? nvidia) =>
        SpeechBackendPlanner.Plan(SpeechEnvironment(live, adapters, appDirectory, nvidia));

    /// <summary>The embedded NVIDIA pin — null with no pin or a refused one, and in each case CUDA stays off.</summary>
    public static NvidiaLibraryStore? CreateNvidiaLibraryStore(ILogSink log, string? rootDirectory = null)
    {
        try
        {
            // The stream is null when the resource is not embedded. That yields no store and no
            // log line, and CUDA stays off.
            using var lockFile = typeof(WindowsLive).Assembly.GetManifestResourceStream(NvidiaLibsLockResource);
            // Parse and store construction both run inside the try. The using disposes the stream
            // only after the store is built. Any exception other than NvidiaLibraryException
            // propagates to the caller.
            return lockFile is null ? null : new NvidiaLibraryStore(
                NvidiaLibraryDescriptor.Parse(lockFile), rootDirectory ?? NvidiaLibraryStore.DefaultRootDirectory());
        }
        catch (NvidiaLibraryException)
        {
            // Only a refused pin is logged; an absent one is silent.
            log.Log(LogCategory.Live, LogLevel.Warning, "NVIDIA library pin refused; CUDA is off");
            return null;
        }
    }

    /// <summary>
    /// The model-homed setup: the model's own directory for staged pages, and the
    /// settings seam for the one bit of preference the outcome changes.
    /// </summary>
    public static SpeechEngineSetup CreateSpeechSetup(
        ILiveModelSource models, NvidiaLibraryStore? nvidia,
        Func<LiveSettings> settings, Func<Func<LiveSettings, LiveSettings>, Task> changeLive,
        ILiveModelSource? multilingual = null)
    {
        var appDirectory = AppContext.BaseDirectory;
        // CheckEngine passes no timeout, so each engine check waits up to the 120-second default.
        return new SpeechEngineSetup(new SpeechEngineSetupDependencies
        {
            Models = models,
            MultilingualModels = multilingual,
            Environment = () => SpeechEnvironment(settings(), GpuAdapters.Enumerate(), appDirectory, nvidia),
            NvidiaLibraries = nvidia,
            CheckEngine = (candidate, modelPath, ct) =>
                CheckEngineAsync(candidate.Backend, modelPath, appDirectory, nvidia, default, ct),
            MeasureProcessor = (modelPath, ct) => MeasureProcessorAsync(modelPath, appDirectory, ct),
            SaveChoice = update => changeLive(l => l with { SpeechEngine = update(l.SpeechEngine) }),
        });
    }

    /// The CPU-pinned benchmark against the installed model — unmeasurable
    /// (worker absent) looks exactly like a caught start failure, Failed for both.
    public static Task<ProcessorBenchmarkResult> MeasureProcessorAsync(
        string modelPath, string appDirectory, CancellationToken ct = default) =>
        WorkerProcess.FindBundledExecutable(appDirectory) is { } cpu
            ? ProcessorBenchmark.RunAsync(
                () => new WorkerProcess(new WorkerProcess.Options(cpu, MaxOutstandingSeconds: 2)), modelPath, ct: ct)
            : Task.FromResult(ProcessorBenchmarkResult.Failed);

    /// The plain setup home's profile — the same relay seam as every speak; the hook rides the session's credit POST.
    public static LiveProfileService CreateProfile(
        Func<LiveSettings> settings, Func<Func<LiveSettings, LiveSettings>, Task> change,
        string dataRoot, Func<bool> hasSession, ISessionTokenProvider tokens, Uri? baseUrl,
        ISentenceEmbedderSource? embedding = null)
        => new(settings, change, Path.Combine(dataRoot, "Live", "Profile"),
            new ResumeTextExtractor(),
            () => hasSession() && baseUrl is not null
                ? new NotesRelayClient(new LiveRelayClient(
                    baseUrl, new LiveRelayTokenProvider(tokens)), ownsRelay: true)
                : null,
            preparesAnswers: true,
            embedding: embedding,
            // Preparation is a one-shot on the credit seam: its client never
            // consumes and never becomes the speak path — a second instance of
            // the same holder, distinguished only by what it is asked.
            makePrepareClient: () => hasSession() && baseUrl is not null
                ? new PrepareRelayClient(new LiveRelayClient(
                    baseUrl, new LiveRelayTokenProvider(tokens)))
                : null);

    /// Builds the sentence-embedder source from the app bundle, returning null in any
    /// build that doesn't carry the published embedder pin or the model file.
    public static SentenceEmbedderSource? CreateSentenceEmbedding()
    {
        var store = SentenceModelStore.CreateDefault();
        // With no store, callers get null and run without sentence embedding.
        return store is not null ? new SentenceEmbedderSource(store) : null;
    }

    /// <summary>
    /// The host builds every source, then passes the list to Core's neutral
    /// coordinator.
    /// </summary>
    public static IReadOnlyList<ILiveAudioSource> Sources(LiveSettings live, IReadOnlyList<string> runningApps)
    {
        // The microphone is always present and always first.
        var sources = new List<ILiveAudioSource>
        {
            new MicrophoneSource(live.EchoMode == EchoMode.SoftwareAec),
        };
        // Loopback is added only when at least one chosen app is running. With none, the list
        // holds the microphone alone.
        if (runningApps.Count > 0) sources.Add(new ProcessLoopbackSource(runningApps));
        return sources;
    }

    /// <summary>
    /// The chosen apps that are running right now, matched by file name against the
    /// running processes' image names, ignoring case.
    /// </summary>
    public static IReadOnlyList<string> RunningMeetingApps(
        IReadOnlyList<string> chosen, IReadOnlyList<ProcessEntry> processes)
    {
        // Duplicate image names collapse, and matching ignores case.
        var running = new HashSet<string>(processes.Select(p => p.ImageName), StringComparer.OrdinalIgnoreCase);
        // Only the file name of each chosen entry is compared, so a full path ending in Zoom.exe
        // matches a running zoom.exe. The chosen entry itself is returned, not the image name.
        return [.. LiveSettings.CleanedApps(chosen)
            .Where(a => running.Contains(Path.GetFileName(a)))];
    }

    /// <summary>Native smoke — the same hidden worker contract as the product path.</summary>
    public static Task<bool> CheckSpeechAsync(string modelPath, TimeSpan? timeout = null) =>
        CheckEngineAsync(SpeechBackend.Cpu, modelPath, AppContext.BaseDirectory, null, timeout);

    /// <summary>
    /// Native smoke: the worker loads the model and reports ready. It never records or
    /// transcribes anything.
    /// </summary>
    public static async Task<bool> CheckEngineAsync(
        SpeechBackend backend, string modelPath, string appDirectory,
        NvidiaLibraryStore? nvidia, TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // A staged backend that refuses to verify has no worker — the check cannot run,
        // so no wire command is issued; it is a refusal, never a demotion, and never a
        // silent CPU routing.
        if (WorkerExecutable(backend, appDirectory) is null) return false;
        // CUDA also needs the CLI-staged library directory; an honest refusal when absent.
        if (backend == SpeechBackend.Cuda && nvidia?.LibraryDirectory is null) return false;
        // Tuning comes from the backend alone, so the check's outstanding ceiling does not depend
        // on the user's settings.
        var tuning = SpeechBackends.Tuning(backend);
        // The finally's Terminate runs first, then this using disposes the worker at the end of
        // the method.
        using var process = new WorkerProcess(
            WorkerOptions(backend, appDirectory, nvidia, tuning.MaxOutstandingSeconds));
        // The outcome is set from the worker's event threads. Asynchronous continuations keep the
        // awaiting code off those threads, and only the first TrySetResult counts, so any later
        // Ready, error or failure is ignored.
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.EventReceived += e =>
        {
            // The Ready must NAME the backend observed — a worker that reports the right
            // label is not necessarily running it, so the human label alone proves nothing.
            if (e is ReadyEvent r) result.TrySetResult(r.BackendObserved == SpeechBackends.WireName(backend));
            // An error after a matching Ready cannot turn the answer to false, because the first
            // result already won.
            if (e is WorkerErrorEvent) result.TrySetResult(false);
        };
        // Covers a worker that dies before sending any event; without it the check would sit out
        // the whole timeout.
        process.Failed += _ => result.TrySetResult(false);
        try
        {
            // The handlers are attached before launch, so an event the worker sends right away is
            // not missed.
            process.Launch();
            // Only the model path, the backend's wire name and its chunk size vary here; the other
            // load values are fixed for the check and do not come from user settings.
            process.Send(new WorkerCommand.Load(new LoadParameters(
                modelPath, SpeechBackends.WireName(backend), tuning.ChunkMs, 400, -45, 60, 15_000, false)));
            // Either the caller's token or the timeout ends the wait. The timeout is 120 seconds
            // when none is given, and SpeechEngineSetup always passes none. Both surface as
            // OperationCanceledException and are caught below as false.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout ?? TimeSpan.FromSeconds(120));
            return await result.Task.WaitAsync(limit.Token).ConfigureAwait(false);
        }
        // A backend premise the machine lacks — a CUDA runtime DLL the worker cannot
        // load surfaces as a start failure or a dead pipe — lands in the same honest
        // false answer as a verification refusal.
        catch (Exception ex) when (ex is InvalidOperationException or global::System.ComponentModel.Win32Exception
            or IOException or OperationCanceledException) { return false; }
        finally { process.Terminate(TimeSpan.FromSeconds(5)); }
    }

    /// <summary>
    /// Executables with a main window right now, one per name, leaving out this process.
    /// </summary>
    public static IReadOnlyList<string> RunningWindowedApps()
    {
        // Ignoring case collapses two processes whose names differ only in case into one entry.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each Process holds a handle, so the using below disposes every one, including those
        // skipped.
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // A process that exits mid-enumeration, or one that cannot be inspected, throws
                // here and is skipped.
                try
                {
                    // A process with no main window is left out, and so is this one.
                    if (process.MainWindowHandle == nint.Zero || process.Id == Environment.ProcessId) continue;
                    // ProcessName has no extension, so ".exe" is appended to make entries
                    // comparable with image names.
                    seen.Add(process.ProcessName + ".exe");
                }
                catch (Exception ex) when (ex is InvalidOperationException or global::System.ComponentModel.Win32Exception) { }
            }
        }
        return [.. seen];
    }

    /// <summary>
    /// Where an executable lives now, null when every route fails: the running instance,
    /// the registered install, then well-known per-user locations.
    /// </summary>
    public static string? AppPath(string imageName)
    {
        // 1. The running instance — exact, and needs no guessing about install layout.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(imageName)))
        {
            using (process)
            {
                try
                {
                    // MainModule can throw for a process that is elevated or of another bitness.
                    // That instance is skipped, and the next instance or route is tried.
                    if (process.MainModule?.FileName is { } path && File.Exists(path)) return path;
                }
                catch (Exception ex) when (ex is InvalidOperationException or global::System.ComponentModel.Win32Exception
                    or NotSupportedException) { }
            }
        }
        // 2. The registered install — covers a meeting that was closed.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            // Each hive is tried on its own, so an access error in one does not stop the other.
            // The current user is tried first, so a per-user registration wins.
            try
            {
                // The App Paths key's default value holds the executable path.
                using var key = hive.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\App Paths\{imageName}");
                // The registered value may be quoted. A quoted "C:\App\a.exe" is trimmed to
                // C:\App\a.exe before it is checked and returned.
                if (key?.GetValue(null) is string path && File.Exists(path.Trim('"'))) return path.Trim('"');
            }
            catch (Exception ex) when (ex is global::System.Security.SecurityException or UnauthorizedAccessException
                or IOException) { }
        }
        // 3. Well-known per-user locations — Discord and Slack both install here.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Lowercasing makes the name match ignore case, but each returned path keeps its own
        // casing.
        foreach (var path in imageName.ToLowerInvariant() switch
        {
            "zoom.exe" => [Path.Combine(roaming, "Zoom", "bin", "Zoom.exe")],
            "teams.exe" => [Path.Combine(local, "Microsoft", "Teams", "current", "Teams.exe")],
            "ms-teams.exe" => [Path.Combine(local, "Microsoft", "WindowsApps", "ms-teams.exe")],
            "slack.exe" => [Path.Combine(local, "slack", "slack.exe")],
            "discord.exe" => SafeGlob(Path.Combine(local, "Discord"), "app-*", "Discord.exe"),
            _ => Array.Empty<string>(),
        })
            if (File.Exists(path)) return path;
        // No route found an existing file.
        return null;
    }

    /// <summary>One level of wildcard under a folder — newest version first.</summary>
    private static string[] SafeGlob(string folder, string pattern, string file)
    {
        try
        {
            // A missing folder gives no candidates. A folder that fails to list also gives none,
            // so the lookup continues rather than failing.
            return Directory.Exists(folder)
                ? Directory.GetDirectories(folder, pattern).OrderDescending().Select(d => Path.Combine(d, file)).ToArray()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Opens the system microphone privacy page. Never a capability grant — only the
    /// user can change a denied microphone, and the mode stays recorded either way.
    /// </summary>
    public static void OpenMicrophoneSettings(ILogSink log)
    {
        try
        {
            // UseShellExecute is needed to open an ms-settings URI, since .NET defaults it to
            // false. Process.Start can return null, which the using tolerates.
            using var _ = Process.Start(new ProcessStartInfo(MicrophoneSettingsUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is global::System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Diagnostics discipline: the type name, never the exception text.
            log.Log(LogCategory.Live, LogLevel.Warning, $"Microphone settings could not be opened; errorType={ex.GetType().Name}");
        }
    }

    /// <summary>Opens the system sound settings — where the default playback device is chosen.</summary>
    public static void OpenSoundSettings(ILogSink log)
    {
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(SoundSettingsUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is global::System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only the exception's type name is logged, never its message.
            log.Log(LogCategory.Live, LogLevel.Warning, $"Sound settings could not be opened; errorType={ex.GetType().Name}");
        }
    }

    /// A finished request: its shape, never anything said.
    private static void LogRelayMetrics(ILogSink log, LiveRelayMetrics m) =>
        log.Log(LogCategory.Relay, LogLevel.Information, m.LogLine());
}
