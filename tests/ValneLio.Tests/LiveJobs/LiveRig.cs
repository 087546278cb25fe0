// Test helper: a Live session joined as WindowsLive.Create joins it, against the stand-ins: the relay is the
// service stand-in hosted in this process (signed in and paid by the test's own call), the speech worker is
// stubs/SpeechWorker speaking a script, and the Windows capture sources are ToneSources the test speaks into.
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
using ValneLio.Live.Pipeline;
using ValneLio.Live.Relay;
using ValneLio.Live.Session;
using ValneLio.Live.Worker;
using ValneLio.Tests.Service;
using ValneLio.Windows.Live;

namespace ValneLio.Tests.LiveJobs;

public sealed class LiveRig : IAsyncDisposable
{
    public static readonly string WorkerPath =
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "speech-worker.exe" : "speech-worker");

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

    /// <param name="script">What the worker hears, one utterance a line, in order.</param>
    public static async Task<LiveRig> StartAsync(string[] script, Func<Task<PreparedAnswerBank?>>? prepared = null)
    {
        var service = await StandIn.StartAsync();
        await service.SetAsync(new { paid = true });
        var computer = new Computer(service);
        await computer.SignInAsync();
        var rig = new LiveRig(service, computer, System.IO.Directory.CreateTempSubdirectory("lj").FullName);
        var scriptFile = Path.Combine(rig.Directory, "script.txt");
        File.WriteAllLines(scriptFile, script);
        var model = Path.Combine(rig.Directory, "asr.gguf");
        File.WriteAllText(model, "stand-in model");
        var dependencies = new LiveSessionDependencies
        {
            Settings = () => rig.Settings,
            IsSignedIn = () => computer.Auth.State is AuthenticationState.SignedIn,
            InstalledModelPath = () => model,
            InstalledModel = _ => model,
            Microphone = () => MicrophoneAccess.Allowed,
            MakeRelay = () => new LiveRelayClient(service.BaseUrl, new LiveRelayTokenProvider(computer.Auth)),
            MakeSession = (s, llm, metrics) => new SessionCoordinator(s, llm, () => new WorkerProcess(
                new WorkerProcess.Options(WorkerPath, ["--script", scriptFile], s.MaxOutstandingSeconds)), metrics),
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

    /// <summary>The app model as CompositionRoot builds it, on the rig's UI thread, against the stand-in, with the 004 fakes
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

    /// <summary>Waits (polling on the UI thread) until the condition holds.</summary>
    public async Task Until(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await Ui.Run(condition))
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Timed out; Live is {await Ui.Run(() => Live.State.Kind)}.");
            await Task.Delay(25);
        }
    }

    public Task Listening() => Until(() => Live.State.Kind == LiveStateKind.Listening);

    public async ValueTask DisposeAsync()
    {
        await Ui.Run(() => Live.ApplicationWillExit());
        Ui.Dispose();
        await Service.DisposeAsync();
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>A capture source that delivers 16 kHz audio in real time: near silence, or a tone while the test speaks.</summary>
public sealed class ToneSource(SourceId id) : ILiveAudioSource
{
    private const int Rate = 16_000;
    private CancellationTokenSource? _cts;
    private long _speakUntil;
    private long _sent;

    public SourceId SourceId => id;

    /// <summary>Voices the next utterance (the worker takes its words from the script).</summary>
    public void Speak(double seconds) => Interlocked.Exchange(ref _speakUntil, Interlocked.Read(ref _sent) + (long)(seconds * Rate));

    public Task StartAsync(Action<float[], ulong> deliver, Action<SourceEvent> onEvent)
    {
        var cts = _cts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!cts.IsCancellationRequested)
            {
                var due = (long)(clock.Elapsed.TotalSeconds * Rate);
                var sent = Interlocked.Read(ref _sent);
                if (due - sent >= 320)
                {
                    var n = (int)Math.Min(due - sent, Rate / 5);
                    var samples = new float[n];
                    var until = Interlocked.Read(ref _speakUntil);
                    for (var i = 0; i < n; i++)
                        samples[i] = (sent + i < until ? 0.3f : 0.0002f) * (float)Math.Sin(2 * Math.PI * 220 * (sent + i) / Rate);
                    Interlocked.Add(ref _sent, n);
                    deliver(samples, AnswerEngine.MonotonicNs(TimeProvider.System));
                }
                try { await Task.Delay(20, cts.Token); } catch (OperationCanceledException) { }
            }
        });
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _cts?.Cancel();
        return Task.CompletedTask;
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
