using System;
using System.Collections.Generic;
using ValneLio.Core.Analysis;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Testing;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Live.Audio;
using ValneLio.Live.Config;
using ValneLio.Live.Model;
using ValneLio.Live.Pipeline;
using ValneLio.Live.Profile;
using ValneLio.Live.Relay;
using ValneLio.Live.Session;
using ValneLio.Live.Speech;
using ValneLio.Windows.ViewModels;

namespace ValneLio.Windows.Startup;

/// <summary>
/// The live side of a ui-testing launch: a real
/// <see cref="LiveSessionController"/> wired to sources that need no audio
/// device, no model download and no network. <see cref="Setup"/> and
/// <see cref="Calls"/> are the same live objects the shell uses, so every UI
/// action goes through the production code; only the outside world is fixed.
/// </summary>
public sealed class UiTestingLiveFixture
{
    /// <summary>The process the fixture treats as an in-progress call.</summary>
    public const string CallApp = "Zoom.exe";

    private readonly DrivenMonitor _monitor = new();
    private readonly LiveSettings _settings;

    /// <summary>
    /// Builds the fixture over <paramref name="model"/>: the meeting app is <see cref="CallApp"/>,
    /// the model is already installed, the sources are none, and the relay points at the fake
    /// service origin, which answers nothing. <paramref name="openSettings"/> is where the
    /// popover's "Open settings" lands.
    /// </summary>
    public UiTestingLiveFixture(AppModel model, Action<SettingsTab> openSettings)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(openSettings);
        _settings = LiveSettings.Defaults with { AudioSource = LiveAudioSource.Meeting, MeetingApps = [CallApp] };
        var installed = new InstalledModel();
        Live = new LiveSessionController(new LiveSessionDependencies
        {
            Settings = () => _settings,
            IsSignedIn = () => true,
            UsageLimit = () => model.LiveUsageLimit,
            UnderMaintenance = () => model.ServiceUnderMaintenance,
            InstalledModelPath = () => installed.InstalledModelPath,
            InstalledModel = _ => installed.InstalledModelPath,
            Microphone = () => MicrophoneAccess.Allowed,
            MakeRelay = () => new LiveRelayClient(FakeAuthApi.DefaultBaseUrl,
                new LiveRelayTokenProvider((_, _) => Task.FromResult("ui-testing"))),
            MakeSession = (s, llm, metrics) => new SessionCoordinator(s, llm,
                () => new ValneLio.Live.Worker.WorkerProcess(ValneLio.Windows.Live.WindowsLive.WorkerOptions(
                    SpeechBackend.Cpu, AppContext.BaseDirectory, null, s.MaxOutstandingSeconds)), metrics),
            MakeSources = (_, _) => Array.Empty<ILiveAudioSource>(),
            RunningMeetingApps = live => live.MeetingApps,
            AppAudioSupported = () => true,
        });
        Setup = new LiveSetup(installed, _ => Task.FromResult(true));
        var ui = global::System.Threading.SynchronizationContext.Current;
        Calls = new LiveCallCoordinator(Live, _monitor, () => _settings, () => Setup.AllowsStart,
            _ => { }, () => openSettings(SettingsTab.Live), null, LiveSettingsViewModel.ShortName,
            ui is null ? null : action => ui.Post(_ => action(), null));
        Live.CallInProgress = () => Calls.CallInProgress;
        Services = new PopoverLiveServices(Live, Setup, Calls, () => true, openSettings);
        Calls.Refresh();
    }

    public LiveSessionController Live { get; }
    public LiveSetup Setup { get; }
    public LiveCallCoordinator Calls { get; }
    public PopoverLiveServices Services { get; }

    /// <summary>
    /// Reports <see cref="CallApp"/> as in use, exactly as the process monitor
    /// does when Zoom's audio client appears.
    /// </summary>
    public void ReportCall()
    {
        // The set passed is the whole in-use set, so only the call app counts as running. The
        // comparer matches process names case-insensitively. Before Start, or after Stop, OnChange
        // is null and the report is dropped.
        _monitor.OnChange?.Invoke(new HashSet<string>(new[] { CallApp },
                                                       StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>A model already on disk.</summary>
    private sealed class InstalledModel : ILiveModelSource
    {
        public LiveModelManifest Manifest { get; } =
            new("ui-testing", "r", "v", "asr.gguf", 1, new string('0', 64));
        public string InstalledModelPath => "C:\\ui-testing\\asr.gguf";
        /// <summary>
        /// Always Ready, so the setup never offers a download.
        /// </summary>
        public LiveModelStatus Status => new LiveModelStatus.Ready(InstalledModelPath);
        /// <summary>
        /// The status never changes, so handlers are accepted and dropped and never fire.
        /// </summary>
        public event Action<LiveModelStatus>? StatusChanged { add { } remove { } }
        /// <summary>
        /// Completes at once with the fixed path: nothing is fetched.
        /// </summary>
        public Task<string> EnsureModelAsync() => Task.FromResult(InstalledModelPath);
        public void Cancel() { }
    }

    /// <summary>Call detection that only reports when <see cref="ReportCall"/> is called.</summary>
    private sealed class DrivenMonitor : IMeetingCallMonitor
    {
        /// <summary>
        /// Public so ReportCall can invoke the callback that Start stored.
        /// </summary>
        public Action<IReadOnlySet<string>>? OnChange;
        public void Start(IReadOnlyList<string> watched, Action<IReadOnlySet<string>> onChange)
            => OnChange = onChange;
        /// <summary>
        /// After Stop, ReportCall does nothing until Start is called again.
        /// </summary>
        public void Stop() => OnChange = null;
    }
}
