// Test helper: Live joined as WindowsLive.Create joins it, against the stand-ins: the relay is the service
// stand-in hosted in this process (signed in and paid by the test's own call), one SessionCoordinator per start
// over a WorkerProcess that WindowsLive.WorkerOptions resolves under the app's LiveWorker folder (there the
// stand-in stubs/SpeechWorker speaks a script), the model installed through LiveModelStore, and the Windows
// capture sources replaced by ToneSources the test speaks into. The controller runs on a UI thread of its own.
// Tests using it run one at a time (collection "Live"): each runs its own service stand-in and worker process.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using ValneLio.Core.Analysis;
using ValneLio.Core.Auth;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Models;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;
using ValneLio.Core.Testing;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Live.Answer;
using ValneLio.Live.Audio;
using ValneLio.Live.Config;
using ValneLio.Live.Model;
using ValneLio.Live.Embedding;
using ValneLio.Live.Pipeline;
using ValneLio.Live.Profile;
using ValneLio.Live.Relay;
using ValneLio.Live.Session;
using ValneLio.Live.Speech;
using ValneLio.Live.Worker;
using ValneLio.Tests.Service;
using ValneLio.Windows.Live;
using ValneLio.Windows.ViewModels;

namespace ValneLio.Tests.LiveJobs;

public sealed class LiveRig : IAsyncDisposable
{
    private readonly List<WorkerProcess> _workers = [];
    private LiveModelStore _models = null!;

    private LiveRig(StandIn service, Computer computer, string dir)
    {
        Service = service;
        Computer = computer;
        Directory = dir;
    }

    public StandIn Service { get; }
    public Computer Computer { get; }
    public string Directory { get; }
    public UiThread Ui { get; } = new();
    public LiveSettings Settings { get; set; } = LiveSettings.Defaults;
    /// <summary>The processes "running" on this machine, for the meeting-app lookup.</summary>
    public List<string> Running { get; } = [];
    public ToneSource Mic { get; } = new(SourceId.You);
    public ToneSource Meeting { get; } = new(SourceId.Others);
    public LiveSessionController Live { get; private set; } = null!;
    public Uri BaseUrl => Service.BaseUrl;
    public ISessionTokenProvider Tokens => Computer.Auth;
    /// <summary>The app folder the worker is resolved under: LiveWorker/speech-worker.exe.</summary>
    private string AppDirectory => Path.Combine(Directory, "app");

    /// <param name="script">What the worker hears, one utterance a line, in order.</param>
    public static async Task<LiveRig> StartAsync(string[] script, Func<Task<PreparedAnswerBank?>>? prepared = null)
    {
        var service = await StandIn.StartAsync();
        await service.SetAsync(new { paid = true });
        var computer = new Computer(service);
        await computer.SignInAsync();
        var rig = new LiveRig(service, computer, System.IO.Directory.CreateTempSubdirectory("valnelio-live-").FullName);
        var scriptFile = Path.Combine(rig.Directory, "script.txt");
        File.WriteAllLines(scriptFile, script);
        WorkerBundle.Write(rig.AppDirectory, scriptFile);
        var models = ModelFiles.Store(Path.Combine(rig.Directory, "models"), ModelFiles.Bytes, ModelFiles.Sha256(ModelFiles.Bytes));
        await models.EnsureModelAsync();
        rig._models = models;
        var dependencies = new LiveSessionDependencies
        {
            Settings = () => rig.Settings,
            IsSignedIn = () => computer.Auth.State is AuthenticationState.SignedIn,
            InstalledModelPath = () => models.InstalledModelPath,
            InstalledModel = slot => slot == LiveModelSlot.English ? models.InstalledModelPath : null,
            Microphone = () => MicrophoneAccess.Allowed,
            MakeRelay = () => new LiveRelayClient(service.BaseUrl, new LiveRelayTokenProvider(computer.Auth)),
            MakeSession = (s, llm, metrics) => new SessionCoordinator(s, llm, () =>
            {
                var worker = new WorkerProcess(WindowsLive.WorkerOptions(
                    SpeechBackends.FromWire(s.Backend) ?? SpeechBackend.Cpu, rig.AppDirectory, null, s.MaxOutstandingSeconds));
                lock (rig._workers) rig._workers.Add(worker);
                return worker;
            }, metrics),
            SpeechBackends = l => WindowsLive.SpeechPlan(l, [], rig.AppDirectory, null),
            MakeSources = (live, apps) => apps.Count > 0 ? [rig.Mic, rig.Meeting] : [rig.Mic],
            RunningMeetingApps = live => WindowsLive.RunningMeetingApps(live.MeetingApps,
                [.. rig.Running.Select((name, i) => new ValneLio.Live.Capture.ProcessEntry(100 + i, 1, name))]),
            AppAudioSupported = () => true,
            PreparedAnswers = prepared!,
        };
        rig.Live = await rig.Ui.Run(() => new LiveSessionController(dependencies, rig.Ui));
        return rig;
    }

    public FakeOverlayPresenter Overlays { get; } = new();
    public FakeTextRecognizer Ocr { get; } = new();

    /// <summary>The app model as CompositionRoot builds it, on the rig's UI thread, against the stand-in, with the ValneLio.Core.Testing fakes
    /// where the Windows hosts stand (screen, OCR, overlay...).</summary>
    public Task<AppModel> ModelAsync(AppSettings settings, ICompanionDelivery? companion = null) => Ui.Run(() =>
    {
        var legal = new LegalAcceptance(Path.Combine(Directory, "legal-acceptance.v1.json"));
        legal.Accept(Computer.Clock);
        return new AppModel(new AppModelDependencies(new InMemorySettingsStore(settings), legal, Computer.Auth,
            new AnalysisClient(BaseUrl, clock: Computer.Clock), new FakeScreenCapturer(), new FakeImageEncoder(), Ocr,
            new FakeMonitorLocator(), Overlays, new FakeTriggerSource(), new FakeClipboard(), new FakeLaunchAtLogin(),
            new FakeNotifier(), new FakeSoundPlayer(), new FakeAppRelauncher(), new FakeUpdateService(),
            new FakeAccessibilitySettings(), Ui, Computer.Clock, Computer.Log, "7.3.0", false)
        {
            Companion = companion ?? new InertCompanionDelivery(),
        });
    });

    /// <summary>The profile as WindowsLive.CreateProfile builds it for CompositionRoot, against the rig's relay,
    /// its files under &lt;rig&gt;/data.</summary>
    public LiveProfileService Profile(ISentenceEmbedderSource? embedding = null) => WindowsLive.CreateProfile(
        () => Settings, change => { Settings = change(Settings); return Task.CompletedTask; },
        Path.Combine(Directory, "data"), () => true, Tokens, BaseUrl, embedding);

    /// <summary>The Live settings page as App hands it the rig's controller and the installed model's setup, through
    /// the settings window's view model over <see cref="ModelAsync"/>.</summary>
    public async Task<LiveSettingsViewModel> PageAsync()
    {
        var model = await ModelAsync(AppSettings.Defaults with { Configured = true });
        return await Ui.Run(() => new SettingsViewModel(model, new FakeUpdateService(), Computer.Clock,
            AccountServices.Create(Computer.Auth, Computer.Api, Computer.Clock, Computer.Browser), new TimerScheduler(), log: Computer.Log,
            live: new LiveSettingsServices(new LiveSetup(_models, _ => Task.FromResult(true)), Live, () => [])).Live!);
    }

    /// <summary>Waits (polling on the UI thread) until the condition holds.</summary>
    public Task Until(Func<bool> condition, int seconds = 20) => Ui.Until(condition, seconds);

    public Task Listening() => Until(() => Live.State.Kind == LiveStateKind.Listening);

    /// <summary>The worker process the current session runs on.</summary>
    public Process RunningWorker()
    {
        lock (_workers)
            return Process.GetProcessById(_workers.Last().ProcessId ?? throw new InvalidOperationException("No worker runs."));
    }

    public async ValueTask DisposeAsync()
    {
        await Ui.Run(() => Live.ApplicationWillExit());
        Ui.Dispose();
        await Mic.StopAsync();
        await Meeting.StopAsync();
        lock (_workers) foreach (var worker in _workers) worker.Dispose();
        await Service.DisposeAsync();
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>The stand-in worker laid out where the program looks for it: &lt;app&gt;/LiveWorker/speech-worker.exe.</summary>
public static class WorkerBundle
{
    public static void Write(string appDirectory, string scriptPath)
    {
        var dll = WorkerDll();
        var folder = Path.Combine(appDirectory, "LiveWorker");
        Directory.CreateDirectory(folder);
        var exe = WorkerProcess.BundledExecutablePath(appDirectory);
        if (OperatingSystem.IsWindows())
        {
            // The build's own apphost is speech-worker.exe; it reads the script from the environment.
            foreach (var file in Directory.EnumerateFiles(Path.GetDirectoryName(dll)!))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), overwrite: true);
            Environment.SetEnvironmentVariable("VALNELIO_WORKER_SCRIPT", scriptPath);
            return;
        }
        var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { Length: > 0 } host && File.Exists(host)
            ? host
            : Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet";
        File.WriteAllText(exe, $"#!/bin/sh\nexec \"{dotnet}\" \"{dll}\" --script \"{scriptPath}\"\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>The worker the test project's reference built: beside this build's output (artifacts
    /// layout) or under stubs/SpeechWorker/bin.</summary>
    private static string WorkerDll()
    {
        var found = new List<FileInfo>();
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            foreach (var place in new[] { Path.Combine(dir.FullName, "SpeechWorker"), Path.Combine(dir.FullName, "stubs", "SpeechWorker", "bin") })
            {
                if (Directory.Exists(place))
                    found.AddRange(new DirectoryInfo(place).EnumerateFiles("speech-worker.dll", SearchOption.AllDirectories)
                        .Where(f => File.Exists(Path.ChangeExtension(f.FullName, ".runtimeconfig.json"))));
            }
        }
        return found.OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName
            ?? throw new FileNotFoundException("The stand-in speech worker is not built.");
    }
}

/// <summary>A small model file, its pin, and a LiveModelStore whose download a test's handler serves.</summary>
public static class ModelFiles
{
    public static readonly byte[] Bytes = RandomNumberGenerator.GetBytes(48 * 1024);

    public static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>The manifest document as the app bundles it, pinning <paramref name="sha256"/>.</summary>
    public static LiveModelManifest Manifest(long bytes, string sha256)
    {
        var entry = new { id = "asr-test", repository = "valnelio/asr-test", revision = "0123456789abcdef", filename = "asr.gguf", bytes, sha256 };
        using var json = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(new { english = entry, multilingual = entry with { id = "asr-test-multi" } }));
        return LiveModelManifests.Parse(json).English;
    }

    public static LiveModelStore Store(string root, byte[] served, string pinnedSha256) =>
        new(Manifest(served.Length, pinnedSha256), root, new ServingHandler(served));

    /// <summary>Serves the model file at the manifest's address, honouring a Range request.</summary>
    public sealed class ServingHandler(byte[] body) : HttpMessageHandler
    {
        public List<Uri> Requested { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            lock (Requested) Requested.Add(request.RequestUri!);
            var from = request.Headers.Range?.Ranges.First().From ?? 0;
            var response = new HttpResponseMessage(from > 0 ? System.Net.HttpStatusCode.PartialContent : System.Net.HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(body, (int)from, body.Length - (int)from),
            };
            if (from > 0) response.Content.Headers.ContentRange = new(from, body.Length - 1, body.Length);
            return Task.FromResult(response);
        }
    }
}

/// <summary>
/// A capture source that delivers 16 kHz audio in real time: near silence, and for each <see cref="Speak"/>
/// a tone followed by a pause, once the turns before are played.
/// </summary>
public sealed class ToneSource(SourceId id) : ILiveAudioSource
{
    private const int Rate = 16_000;
    private readonly Queue<(long Speech, long Pause)> _turns = new();
    private CancellationTokenSource? _cts;
    private Task? _feed;

    public SourceId SourceId => id;

    /// <summary>Voices the next utterance (the worker takes its words from the script), then pauses.</summary>
    public void Speak(double seconds, double pause = 2.0)
    {
        lock (_turns) _turns.Enqueue(((long)(seconds * Rate), (long)(pause * Rate)));
    }

    public Task StartAsync(Action<float[], ulong> deliver, Action<SourceEvent> onEvent)
    {
        var cts = _cts = new CancellationTokenSource();
        _feed = Task.Run(async () =>
        {
            var clock = Stopwatch.StartNew();
            long sent = 0, speechEnd = 0, turnEnd = 0;
            while (!cts.IsCancellationRequested)
            {
                var due = (long)(clock.Elapsed.TotalSeconds * Rate);
                if (due - sent >= 320)
                {
                    var samples = new float[(int)Math.Min(due - sent, Rate / 5)];
                    for (var i = 0; i < samples.Length; i++, sent++)
                    {
                        if (sent >= turnEnd)
                        {
                            lock (_turns)
                            {
                                if (_turns.TryDequeue(out var turn))
                                    (speechEnd, turnEnd) = (sent + turn.Speech, sent + turn.Speech + turn.Pause);
                            }
                        }
                        samples[i] = (sent < speechEnd ? 0.3f : 0.0002f) * (float)Math.Sin(2 * Math.PI * 220 * sent / Rate);
                    }
                    deliver(samples, AnswerEngine.MonotonicNs(TimeProvider.System));
                }
                try { await Task.Delay(20, cts.Token); } catch (OperationCanceledException) { }
            }
        });
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_feed is { } feed) await feed;
    }
}

/// <summary>One thread standing in for the app's UI thread: the controller's posts and the test's calls run on it.</summary>
public sealed class UiThread : SynchronizationContext, IMainThread, IDisposable
{
    private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> _queue = new();

    public UiThread()
    {
        new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state);
        }) { IsBackground = true, Name = "Live jobs UI" }.Start();
    }

    public override void Post(SendOrPostCallback d, object? state)
    {
        try { _queue.Add((d, state)); } catch (InvalidOperationException) { } // after the test ended
    }

    public Task<T> Run<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ =>
        {
            try { done.SetResult(work()); } catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    public Task Run(Action work) => Run(() => { work(); return true; });

    public async Task<T> RunAsync<T>(Func<Task<T>> work) => await await Run(work);

    public async Task Until(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await Run(condition))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not come true.");
            await Task.Delay(25);
        }
    }

    public bool IsCurrent => Current == this;

    public void Post(Action action) => Post(_ => action(), null);

    public Task RunAsync(Func<Task> action) => RunAsync<bool>(async () => { await action(); return true; });

    public void Dispose() => _queue.CompleteAdding();
}
