// Test helper: Live joined as WindowsLive.Create joins it (LiveRelayClient against the service stand-in, one
// SessionCoordinator per start over a WorkerProcess that WindowsLive.WorkerOptions resolves under the app's
// LiveWorker folder), with the Windows hosts replaced: a test voice for the microphone, no graphics adapters,
// microphone access unknown. The speech worker is the stand-in (stubs/SpeechWorker), started as a process.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using ValneLio.Core.Auth;
using ValneLio.Live.Answer;
using ValneLio.Live.Audio;
using ValneLio.Live.Config;
using ValneLio.Live.Model;
using ValneLio.Live.Pipeline;
using ValneLio.Live.Relay;
using ValneLio.Live.Session;
using ValneLio.Live.Speech;
using ValneLio.Live.Worker;
using ValneLio.Tests.Service;
using ValneLio.Windows.Live;

namespace ValneLio.Tests.LiveSession;

public sealed class LiveRig : IAsyncDisposable
{
    private readonly List<WorkerProcess> _workers = [];

    private LiveRig(StandIn service, Computer computer, string root, LiveModelStore models)
    {
        Service = service;
        Computer = computer;
        Root = root;
        Voice = new TestVoice(SourceId.You);
        var live = LiveSettings.FromJson(null);
        var dependencies = new LiveSessionDependencies
        {
            Settings = () => live,
            IsSignedIn = () => computer.Auth.State is AuthenticationState.SignedIn,
            InstalledModelPath = () => models.InstalledModelPath,
            InstalledModel = slot => slot == LiveModelSlot.English ? models.InstalledModelPath : null,
            Microphone = () => MicrophoneAccess.Unknown,
            MakeRelay = () => new LiveRelayClient(service.BaseUrl, new LiveRelayTokenProvider(computer.Auth)),
            MakeSession = (s, llm, metrics) => new SessionCoordinator(s, llm, () =>
            {
                var worker = new WorkerProcess(WindowsLive.WorkerOptions(
                    SpeechBackends.FromWire(s.Backend) ?? SpeechBackend.Cpu, AppDirectory, null, s.MaxOutstandingSeconds));
                lock (_workers) _workers.Add(worker);
                return worker;
            }, metrics),
            SpeechBackends = l => WindowsLive.SpeechPlan(l, [], AppDirectory, null),
            MakeSources = (_, _) => [Voice],
            RunningMeetingApps = _ => [],
            AppAudioSupported = () => false,
        };
        Controller = new LiveSessionController(dependencies, uiContext: null);
    }

    public StandIn Service { get; }
    public Computer Computer { get; }
    public string Root { get; }
    public TestVoice Voice { get; }
    public LiveSessionController Controller { get; }
    /// <summary>The app folder the worker is resolved under: LiveWorker/speech-worker.exe.</summary>
    public string AppDirectory => Path.Combine(Root, "app");

    /// <summary>The stand-in service (paid account, signed in), the worker bundle that reads the utterance
    /// lines in turn, and the model installed through LiveModelStore.</summary>
    public static async Task<LiveRig> StartAsync(params string[] utterances)
    {
        var service = await StandIn.StartAsync();
        await service.SetAsync(new { paid = true });
        var computer = new Computer(service);
        await computer.SignInAsync(AuthProvider.Github);
        var root = Directory.CreateTempSubdirectory("valnelio-live-").FullName;
        File.WriteAllLines(Path.Combine(root, "utterances.txt"), utterances);
        WorkerBundle.Write(Path.Combine(root, "app"), Path.Combine(root, "utterances.txt"));
        var models = ModelFiles.Store(Path.Combine(root, "models"), ModelFiles.Bytes, ModelFiles.Sha256(ModelFiles.Bytes));
        await models.EnsureModelAsync();
        return new LiveRig(service, computer, root, models);
    }

    /// <summary>The worker process the current session runs on.</summary>
    public Process RunningWorker()
    {
        lock (_workers)
            return Process.GetProcessById(_workers.Last().ProcessId ?? throw new InvalidOperationException("No worker runs."));
    }

    public async Task ListenAsync()
    {
        Controller.Activate();
        await Until(() => Controller.State.Kind is LiveStateKind.Listening or LiveStateKind.Error or LiveStateKind.Off);
        Assert.Equal(LiveState.Listening, Controller.State);
        await Until(() => Controller.LiveSessionId is not null);
    }

    /// <summary>Whether the stand-in still holds the live session open (its heartbeat answers).</summary>
    public async Task<bool> SessionOpenAsync(string id)
    {
        var token = await Computer.Auth.ValidAccessTokenAsync(TimeSpan.FromMinutes(1), default);
        using var http = new HttpClient { BaseAddress = Service.BaseUrl };
        using var request = new HttpRequestMessage(HttpMethod.Post, LiveRelayClient.LiveSessionHeartbeatPath(id))
        {
            Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json"),
        };
        request.Headers.Authorization = new("Bearer", token);
        using var response = await http.SendAsync(request);
        return response.IsSuccessStatusCode;
    }

    public static Task Until(Func<bool> condition, int seconds = 10) => Computer.Until(condition, seconds);

    public async ValueTask DisposeAsync()
    {
        Controller.ApplicationWillExit();
        await Voice.StopAsync();
        lock (_workers) foreach (var worker in _workers) worker.Dispose();
        await Service.DisposeAsync();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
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
/// A microphone stand-in: 16 kHz mono samples delivered in 20 ms packets at four times real time — room
/// noise throughout, and for each <see cref="Say"/> a speech-like burst (a 120 Hz voice with harmonics under
/// a syllable-rate envelope) followed by a pause.
/// </summary>
public sealed class TestVoice(SourceId source) : ILiveAudioSource
{
    private const int Rate = 16_000;
    private const int Packet = Rate / 50;
    private readonly Queue<(long Speech, long Pause)> _turns = new();
    private readonly Random _noise = new(7);
    private CancellationTokenSource? _run;
    private Task? _feed;

    public SourceId SourceId { get; } = source;

    /// <summary>Speaks for <paramref name="seconds"/>, then pauses, once the turns before are played.</summary>
    public void Say(double seconds, double pause = 2.0)
    {
        lock (_turns) _turns.Enqueue(((long)(seconds * Rate), (long)(pause * Rate)));
    }

    public Task StartAsync(Action<float[], ulong> deliver, Action<SourceEvent> onEvent)
    {
        _run = new CancellationTokenSource();
        var ct = _run.Token;
        onEvent(new SourceEvent.Started());
        _feed = Task.Run(async () =>
        {
            long sample = 0, turnStart = 0, speechEnd = 0, turnEnd = 0;
            while (!ct.IsCancellationRequested)
            {
                if (sample >= turnEnd)
                {
                    lock (_turns)
                    {
                        if (_turns.TryDequeue(out var turn))
                            (turnStart, speechEnd, turnEnd) = (sample, sample + turn.Speech, sample + turn.Speech + turn.Pause);
                    }
                }
                var chunk = new float[Packet];
                for (var i = 0; i < Packet; i++, sample++)
                {
                    var value = (_noise.NextDouble() - 0.5) * 0.002;
                    if (sample < speechEnd)
                    {
                        var t = (double)sample / Rate;
                        var envelope = 0.55 + 0.45 * Math.Sin(2 * Math.PI * 4 * (sample - turnStart) / Rate);
                        value += envelope * (0.25 * Math.Sin(2 * Math.PI * 120 * t) + 0.12 * Math.Sin(2 * Math.PI * 240 * t)
                            + 0.06 * Math.Sin(2 * Math.PI * 360 * t));
                    }
                    chunk[i] = (float)value;
                }
                deliver(chunk, AnswerEngine.MonotonicNs(TimeProvider.System));
                try { await Task.Delay(5, ct); } catch (OperationCanceledException) { }
            }
            onEvent(new SourceEvent.Ended("stopped"));
        });
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        _run?.Cancel();
        if (_feed is { } feed) await feed;
    }
}
