/*
 * Backs the Live settings page. Nearly every property is computed when it is read, from the saved
 * Live settings JSON, the session controller, the model setup, the profile service and the audio
 * output monitor. Every settings change goes through ChangeAsync, which rewrites the Live section
 * through the base class's ApplyAsync. The constructor subscribes to change events on those
 * sources, and the handlers mostly call RaiseAll so the page reads everything again; Dispose
 * removes the same subscriptions. A few fields hold page state that is never saved: the hotkey
 * being recorded and its last refusal, notes edit mode, a pending regenerate confirmation and
 * whether the prepared questions are open. Hotkey recording runs as BeginRecording, then
 * RecordKeyAsync for each key the host reports, and ends in CancelRecording or a saved
 * combination.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ValneLio.Core.Analysis;
using ValneLio.Core.Platform;
using ValneLio.Live.Answer;
using ValneLio.Live.Audio;
using ValneLio.Live.Config;
using ValneLio.Live.Detection;
using ValneLio.Live.Model;
using ValneLio.Live.Presentation;
using ValneLio.Live.Profile;
using ValneLio.Live.Session;
using ValneLio.Live.Speech;

namespace ValneLio.Windows.ViewModels;

/// <summary>The Live settings page: the speech language and its model download, the audio source and meeting apps,
/// echo protection, the speech engine, answers and teleprompter, hotkeys, and the personal context files. Owns the
/// live controller and setup reference the strip works from.</summary>
public sealed class LiveSettingsViewModel : SettingsSectionViewModel
{
    /// <summary>
    /// Fixed page texts. ReadyText, SlowWarning, ProcessorText, DownloadTitle and FinishSetupTitle
    /// are also returned by properties and static helpers further down, so editing one of them
    /// changes what those members return.
    /// </summary>
    public const string SetupTitle = "Set up Live";

    public const string SetupPrivacyLine = "Speech is turned into text on this computer. ValneLio never saves your conversations.";

    public const string ReadyText = "Live is ready";

    /// <summary>The audio sources can only change while Live is off.</summary>
    public const string AudioLockedNote = "End Live to change the source, meeting apps or echo protection.";

    public const string NoMeetingAppsFound = "No meeting apps or browsers found on this computer. Live will listen to your microphone.";

    public const string BrowserCaption = "Google Meet & web calls";

    public const string LanguageLockedHelp = "End Live to change the language";
    public const string DownloadTitle = "Download";
    public const string FinishSetupTitle = "Finish setup";
    public const string TryAgainTitle = "Try again";
    public const string SheetIntro = "Live hears the checked apps that are running when you press Start. Only apps on this computer are listed.";
    public const string EchoHelper = "Removes sound your mic picks up from your speakers. Software + Windows adds a short delay.";
    public const string ProcessorText = "Processor";
    public const string GraphicsCardHelper = "Faster speech recognition, with less load on the processor";
    public const string GraphicsCardLockedHelp = "End Live to change the speech engine";
    public const string SlowWarning = "Live may be slower on this computer because of its hardware.";
    public const string TeleprompterHotkeysHint = "Active while answers are showing. Esc cancels recording.";

    /// <summary>
    /// Nullable here even though the constructor takes setup and live as non-nullable, so every
    /// member guards them; IsAvailable reports whether both are present.
    /// </summary>
    private readonly LiveSetup? _setup;
    private readonly LiveSessionController? _live;
    /// <summary>
    /// The names it returns are put into a case-insensitive set by RunningSet, which also absorbs
    /// the exceptions it may throw.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _runningImages;
    private readonly Action<bool>? _setRecording;
    /// <summary>
    /// Never null after construction: a missing resolver becomes one that returns null. Its answers
    /// are cached in _appPaths.
    /// </summary>
    private readonly Func<string, string?> _appPath;
    private readonly Action? _openMicrophoneSettings;
    private readonly LiveHotkeys? _hotkeys;
    private readonly LiveProfileService? _profile;
    private readonly Func<IReadOnlyList<GpuAdapterInfo>> _gpuAdapters;
    private readonly AudioOutputMonitor? _audioOutput;
    /// <summary>
    /// The action the recorder is armed for, or null when nothing is being recorded; HotkeyRows
    /// marks the matching row.
    /// </summary>
    private LiveHotkeyAction? _recording;
    /// <summary>
    /// The last refused combination's message, tied to the action it was meant for. BeginRecording,
    /// a successful recording, ResetHotkeysAsync and RestoreTeleprompterHotkeysAsync clear it.
    /// </summary>
    private (LiveHotkeyAction Action, string Message)? _refusal;
    private readonly ILogSink? _logSink;
    private bool _notesEditing;
    private bool _confirmingRegenerate;
    private bool _preparedQuestionsShown;
    /// <summary>
    /// Image name to resolved path (or null), compared ignoring case. SheetApps clears it on every
    /// read; App fills it one image at a time.
    /// </summary>
    private readonly Dictionary<string, string?> _appPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both delegates are called on every read of PrimaryEnabled and PrimaryHelp. They raise no
    /// change events, so ServiceStateChanged is the way to make the page read them again.
    /// </summary>
    public Func<LiveUsageLimit?> UsageLimit { get; set; } = () => null;

    public Func<bool> UnderMaintenance { get; set; } = () => false;

    /// <summary>
    /// Built once, in the order of LiveLanguages.All. SpeechLanguageIndex indexes the same list, so
    /// the two positions match.
    /// </summary>
    public IReadOnlyList<string> SpeechLanguageOptions { get; } = LiveLanguages.All.Select(LiveLanguages.MenuLabel).ToArray();

    /// <summary>
    /// Each position is the enum value the matching index setter casts to (AudioSourceIndex,
    /// EchoModeIndex, OnCallStartIndex, AnswerStyleIndex, AdvanceIndex). Reordering a list without
    /// its enum breaks the mapping. Phrase sizes go through PhraseSizeOrder instead of a cast.
    /// </summary>
    public IReadOnlyList<string> AudioSourceOptions { get; } = ["Meeting", "Practice"];

    public IReadOnlyList<string> EchoModeOptions { get; } = ["Off", "Software", "Software + Windows"];

    public IReadOnlyList<string> OnCallStartOptions { get; } = ["Off", "Ask me", "Start automatically"];

    public IReadOnlyList<string> AnswerStyleOptions { get; } = ["Technical", "Business"];

    public IReadOnlyList<string> AdvanceOptions { get; } = ["Follow my speech", "Timed", "Manual"];

    public IReadOnlyList<string> PhraseSizeOptions { get; } = ["Short", "Normal", "Long", "Auto"];

    /// <summary>
    /// sink and log go to the base class. Every parameter after runningImages is optional, and each
    /// member that uses one copes with its absence.
    /// </summary>
    public LiveSettingsViewModel(
        ISettingsSink sink,
        LiveSetup setup,
        LiveSessionController live,
        Func<IReadOnlyList<string>> runningImages,
        ILogSink? log = null,
        Action<bool>? setRecording = null,
        Func<string, string?>? appPath = null,
        Action? openMicrophoneSettings = null,
        LiveHotkeys? hotkeys = null,
        LiveProfileService? profile = null,
        Func<IReadOnlyList<GpuAdapterInfo>>? gpuAdapters = null,
        AudioOutputMonitor? audioOutput = null)
        : base(sink, log)
    {
        // Each handler attached here is detached in Dispose; a new subscription needs a matching
        // removal there.
        _audioOutput = audioOutput;
        if (_audioOutput is not null) _audioOutput.PropertyChanged += OnAudioOutputChanged;
        // A missing adapter source becomes an empty list, so Adapters never has to check for null.
        _gpuAdapters = gpuAdapters ?? (() => []);
        _setup = setup;
        _live = live;
        _runningImages = runningImages;
        _setRecording = setRecording;
        _appPath = appPath ?? (_ => null);
        _openMicrophoneSettings = openMicrophoneSettings;
        _hotkeys = hotkeys;
        _logSink = log;
        if (_setup is not null) _setup.PropertyChanged += OnSetupChanged;
        if (_live is not null) _live.PropertyChanged += OnLiveChanged;
        if (_hotkeys is not null) _hotkeys.ConflictsChanged += RaiseAll;
        _profile = profile;
        if (_profile is not null) _profile.PropertyChanged += OnProfileChanged;
    }

    /// <summary>Raised when starting Live needs the user to sign in first.</summary>
    public event Action? ShowAccountRequested;

    /// <summary>
    /// With no controller, the page behaves as if Live were off.
    /// </summary>
    private LiveState State => _live?.State ?? LiveState.Off;

    public string StripTitle => LivePaneLogic.StripTitle(State);

    public LiveStripDot StripDot => LivePaneLogic.StripDot(State);

    /// <summary>
    /// Built from the state, the last stop notice, and whether setup has just finished; FixItTitle
    /// and PerformFixIt read its FixIt.
    /// </summary>
    public LiveStatusLine? StatusLine
        => LivePaneLogic.StripStatusLine(LivePaneLogic.Status(State, _live?.StopNotice, _setup?.JustFinished ?? false), State);

    public string? FixItTitle => StatusLine?.FixIt is { } fixIt ? LivePaneLogic.FixItTitle(fixIt) : null;

    /// <summary>The primary button's title, read by the page along with <see cref="PrimaryEnds"/>.</summary>
    public string PrimaryTitle => LivePaneLogic.PrimaryTitle(State);

    /// <summary>
    /// Depends on the setup state and on both host delegates, which are called again each time this
    /// is read.
    /// </summary>
    public bool PrimaryEnabled
        => LivePaneLogic.PrimaryEnabled(State, SetupState, UsageLimit(), UnderMaintenance());

    /// <summary>
    /// Uses State.IsActive, while IsLocked checks Listening or Preparing. The two are separate
    /// tests and need not agree for every state kind.
    /// </summary>
    public bool PrimaryEnds => State.IsActive;

    public string? PrimaryHelp => LivePaneLogic.PrimaryHelp(State, SetupState, UsageLimit(), UnderMaintenance());

    /// <summary>The Home header's state.</summary>
    public LiveState LiveState => State;

    /// <summary>Which area the primary button started Live from, or null while Live is off.</summary>
    public LiveStartMode? SessionMode => _live?.SessionMode;

    /// <summary>The running session's counts and elapsed time.</summary>
    public LiveSessionTally Tally => _live?.Tally ?? LiveSessionTally.Empty;

    /// <summary>What happened at the end of the last session, shown only while Live is off.</summary>
    public string? StopNotice => State.Kind == LiveStateKind.Off ? _live?.StopNotice : null;

    /// <summary>
    /// Zero when there is no setup.
    /// </summary>
    public long SetupDownloadBytes => _setup?.DownloadBytes ?? 0L;

    public bool IsFinishSetup => _setup?.IsFinishSetup ?? false;

    /// <summary>
    /// Raises change notifications for every property. This is how changes to UsageLimit or
    /// UnderMaintenance reach the page.
    /// </summary>
    public void ServiceStateChanged() => RaiseAll();

    /// <summary>Press the button that owns this page: start or stop Live.</summary>
    public void TogglePrimary()
    {
        // Without a controller, pressing does nothing and never asks for sign-in.
        if (_live is null) return;
        _live.Toggle();
        // Must run after Toggle: the need to sign in is read from the state the toggle left
        // behind.
        if (LivePaneLogic.NeedsSignIn(_live.State))
            ShowAccountRequested?.Invoke();
    }

    /// <summary>Press the Practice button: start a mock interview, asking for sign-in as the primary button does.</summary>
    public void Practice()
    {
        if (_live is null) return;
        // Same order as TogglePrimary: start first, then check the new state for a sign-in
        // request.
        _live.StartPractice();
        if (LivePaneLogic.NeedsSignIn(_live.State))
            ShowAccountRequested?.Invoke();
    }

    public void PerformFixIt()
    {
        // Acts on the fix-it of the status line as it is at the moment of the call. TryAgain
        // simply toggles Live again; a null fix-it or any other value does nothing.
        switch (StatusLine?.FixIt)
        {
            case LiveFixIt.OpenMicrophoneSettings:
                _openMicrophoneSettings?.Invoke();
                break;
            case LiveFixIt.TryAgain:
                _live?.Toggle();
                break;
        }
    }

    public ILogSink? Log => _logSink;

    /// <summary>
    /// Parses Settings.Live on every read, with no caching, so each property sees the latest saved
    /// settings. Members that need several values copy it into a local first, for example
    /// SpeechEngine and TranslationIndex.
    /// </summary>
    private LiveSettings Live => LiveSettings.FromJson(Settings.Live);

    public LiveSettings CurrentLive => Live;

    /// <summary>
    /// The change is applied to the settings ApplyAsync hands in, not to the Live property, and the
    /// result is merged back into the raw Live value with MergeInto. ChangeThenPreloadAsync uses
    /// the bool result to decide whether to preload.
    /// </summary>
    private Task<bool> ChangeAsync(Func<LiveSettings, LiveSettings> change)
        => ApplyAsync(s => s with
        {
            Live = change(LiveSettings.FromJson(s.Live)).MergeInto(s.Live),
        });

    /// <summary>Whether Live itself is available: it needs both the session controller and the setup.</summary>
    public bool IsAvailable => _live is not null && _setup is not null;

    /// <summary>Whether a session owns the pipeline right now.</summary>
    public bool IsLocked => _live?.State.Kind is LiveStateKind.Listening or LiveStateKind.Preparing;

    /// <summary>
    /// NotInstalled when there is no setup, so ShowsSetup stays true and CanDownload is true.
    /// </summary>
    public LiveSetupState SetupState => _setup?.State ?? LiveSetupState.NotInstalled;

    /// <summary>
    /// Null without a setup; otherwise the static SetupLineFor builds it from the setup's byte
    /// counts, slot and the chosen language's name.
    /// </summary>
    public LiveSetupLine? SetupLine
        => _setup is null ? null : SetupLineFor(SetupState, _setup.DownloadBytes, _setup.TotalBytes,
            _setup.IsFinishSetup, _setup.Slot, SpeechLanguageName);

    public bool ShowsSetup => !SetupState.IsReady;

    /// <summary>
    /// The banner replaces the tab only when LivePaneLogic decides so from whether a setup line
    /// exists and whether the other model slot is installed. Otherwise SetupBannerInSettings shows
    /// it inside the settings.
    /// </summary>
    public bool SetupBannerReplacesTab
        => LivePaneLogic.SetupBannerReplacesTab(SetupLine is not null, _setup?.OtherModelInstalled == true);

    public bool SetupBannerInSettings => SetupLine is not null && !SetupBannerReplacesTab;

    /// <summary>
    /// Falls back to the English slot when there is no setup.
    /// </summary>
    public string SetupTitleText
        => LivePaneLogic.SetupTitleFor(_setup?.Slot ?? LiveModelSlot.English, SpeechLanguageName);

    public string SpeechLanguageName => Live.SpeechLanguageEntry.EnglishName;

    public LiveLanguage SpeechLanguage => Live.SpeechLanguageEntry;

    public string SpeechLocale => Live.SpeechLanguage;

    /// <summary>
    /// Locale used for the flag, worked out by LivePaneLogic from the language entry and the saved
    /// locale.
    /// </summary>
    public string SpeechFlagLocale => LivePaneLogic.FlagLocale(Live.SpeechLanguageEntry, Live.SpeechLanguage);

    public IReadOnlyList<LiveRegionOption> SpeechRegions => LivePaneLogic.RegionOptions(Live.SpeechLanguageEntry);

    public int SpeechLanguageIndex
    {
        // IndexOf gives -1 when the saved entry is not in LiveLanguages.All; the setter below
        // ignores -1 and any index past the end.
        get => LiveLanguages.All.ToList().IndexOf(Live.SpeechLanguageEntry);
        set
        {
            if (value >= 0 && value < LiveLanguages.All.Count)
                ChooseLanguage(LiveLanguages.All[value]);
        }
    }

    public void ChooseLanguage(LiveLanguage language)
    {
        // A locked language makes the call a no-op, even when called directly rather than through
        // the index.
        if (LanguageLocked) return;
        var current = Live;
        // ChoosingLanguage returns the settings that would result. If they equal the current ones,
        // nothing is saved and no model slot is selected.
        if (LivePaneLogic.ChoosingLanguage(language, current) == current) return;
        ChangeAsync(l => LivePaneLogic.ChoosingLanguage(language, l));
        // The model slot for the new language is selected right away; this does not wait for the
        // save started above.
        _setup?.Select(LiveModelSlots.For(language));
    }

    public void ChooseRegion(string locale)
    {
        // Choosing the locale already saved returns before LivePaneLogic is asked.
        if (LanguageLocked || locale == Live.SpeechLanguage) return;
        if (LivePaneLogic.ChoosingRegion(locale, Live) == Live) return;
        ChangeAsync(l => LivePaneLogic.ChoosingRegion(locale, l));
    }

    /// <summary>
    /// Locked while a session holds the pipeline or while the model setup is running.
    /// </summary>
    public bool LanguageLocked => IsLocked || SetupState.IsRunning;

    public string LanguageHelp => LivePaneLogic.LanguageHelp(LanguageLocked);

    /// <summary>The download transfer state the page's other buttons read (their availability is this state).</summary>
    public bool CanDownload => SetupState.Kind == LiveSetupStateKind.NotInstalled;
    /// <summary>
    /// Retry is offered only after a failure. Cancel is offered while downloading or verifying, but
    /// not during PreparingSpeech.
    /// </summary>
    public bool CanRetry => SetupState.Kind == LiveSetupStateKind.Failed;
    public bool CanCancel => SetupState.Kind is LiveSetupStateKind.Downloading or LiveSetupStateKind.Verifying;

    /// <summary>
    /// The fraction is clamped to 0..1 (1.04 shows 1.0, -0.1 shows 0). Verifying shows a full bar.
    /// Every other kind shows 0, and PreparingSpeech is drawn as indeterminate instead.
    /// </summary>
    public double SetupProgress => SetupState.Kind switch
    {
        LiveSetupStateKind.Downloading => Math.Clamp(SetupState.Fraction, 0d, 1d),
        LiveSetupStateKind.Verifying => 1d,
        _ => 0d,
    };

    public bool SetupProgressIndeterminate => SetupState.Kind == LiveSetupStateKind.PreparingSpeech;

    /// <summary>The setup button's verb: Download before any download has been asked for, Finish setup once it
    /// has.</summary>
    public string SetupButtonTitle => _setup?.IsFinishSetup == true ? FinishSetupTitle : DownloadTitle;

    /// <summary>
    /// Without a setup, zero sizes, not finishing and the English defaults give the plain
    /// speech-model sentence with no size.
    /// </summary>
    public string SetupIntro => _setup is null
        ? SetupIntroText(0, 0, false)
        : SetupIntroText(_setup.DownloadBytes, _setup.TotalBytes, _setup.IsFinishSetup, _setup.Slot, SpeechLanguageName);

    /// <summary>
    /// Picks one sentence. The multilingual slot has its own wording unless setup is only being
    /// finished. Finishing setup mentions a download only when downloadBytes is positive. Otherwise
    /// the wording depends on how downloadBytes compares with modelBytes.
    /// </summary>
    public static string SetupIntroText(
        long downloadBytes, long modelBytes, bool finishSetup,
        LiveModelSlot slot = LiveModelSlot.English, string languageName = "English")
    {
        if (slot == LiveModelSlot.Multilingual && !finishSetup)
        {
            // The download counts as including extra libraries only when it is bigger than the
            // model and the model size is known. For example, a model of 1,500,000,000 bytes and a
            // download of 2,300,000,000 takes the library wording, sized from the whole download.
            var optimised = downloadBytes > modelBytes && modelBytes > 0;
            return optimised
                ? $"{languageName} needs a one-time download of the multilingual speech model and NVIDIA’s graphics card libraries (about {Size(downloadBytes)}), then a short setup on this computer."
                : $"{languageName} needs a one-time download of the multilingual speech model{(downloadBytes > 0 ? $" (about {Size(downloadBytes)})" : "")} and a short setup on this computer.";
        }

        // Applies to every slot, since the multilingual branch above only runs when not finishing
        // setup.
        if (finishSetup)
            return downloadBytes <= 0
                ? "To finish setting up, Live needs a short check of this computer. Nothing is downloaded."
                : $"To finish setting up, Live needs a one-time download of NVIDIA’s graphics card libraries (about {Size(downloadBytes)}) and a short check of this computer.";

        // A non-positive size gives a sentence with no size in it.
        if (downloadBytes <= 0)
            return "Live needs a one-time download of the speech model and a short setup on this computer.";
        // A download no bigger than the model, or an unknown model size (0 or less), is described
        // as the model alone.
        if (downloadBytes <= modelBytes || modelBytes <= 0)
            return $"Live needs a one-time download of the speech model (about {Size(downloadBytes)}) and a short setup on this computer.";

        // The base transfer plus the graphics card libraries.
        return $"Live needs a one-time download of the speech model and NVIDIA’s graphics card libraries (about {Size(downloadBytes)}), then a short setup on this computer.";
    }

    public static string Size(long bytes)
    {
        // The megabyte figure comes from LiveSetup.Megabytes. At 1000 or more, the text is built
        // from the raw bytes in gigabytes with one decimal and the invariant culture, so the
        // separator is always a point: 1,240,000,000 bytes gives "1.2 GB" when Megabytes reports
        // at least 1000.
        var mb = LiveSetup.Megabytes(bytes);
        return mb >= 1000 ? (bytes / 1e9).ToString("0.0", CultureInfo.InvariantCulture) + " GB" : $"{mb} MB";
    }

    /// <summary>The model download states the area renders as: idle (the intro), transferring (percent and
    /// megabytes), verifying and setting up, or the failure. Null once the model is ready.</summary>
    public static LiveSetupLine? SetupLineFor(
        LiveSetupState setup, long downloadBytes, long modelBytes, bool finishSetup,
        LiveModelSlot slot = LiveModelSlot.English, string languageName = "English")
    {
        // Each case returns a LiveSetupLine whose positional flags differ by state; only Ready
        // returns null.
        switch (setup.Kind)
        {
            case LiveSetupStateKind.Ready:
                return null;
            case LiveSetupStateKind.NotInstalled:
                return new LiveSetupLine(
                    SetupIntroText(downloadBytes, modelBytes, finishSetup, slot, languageName), null, null, true, false, false, false, false);
            case LiveSetupStateKind.Downloading:
                // Floor keeps the percent from reading 100 before the fraction reaches 1: 0.999
                // shows 99%. With fraction 0.456, 300 of 658 MB and no StageText, the text is
                // "Downloading… 45% (300 of 658 MB)".
                var fraction = Math.Clamp(setup.Fraction, 0d, 1d);
                return new LiveSetupLine(
                    $"{setup.StageText ?? "Downloading…"} {(int)Math.Floor(fraction * 100d)}% ({setup.DownloadedMegabytes} of {setup.TotalMegabytes} MB)",
                    fraction, null, false, true, false, true, false);
            case LiveSetupStateKind.Verifying:
                return new LiveSetupLine(setup.StageText ?? "Verifying…", 1d, null, false, true, false, true, false);
            case LiveSetupStateKind.PreparingSpeech:
                return new LiveSetupLine(setup.StageText ?? "Setting up speech recognition…", null, null, false, false, false, true, false);
            // Failed, and any kind not listed above. A missing FailureMessage gives empty text.
            default:
                return new LiveSetupLine(setup.FailureMessage ?? "", null, null, false, false, true, false, true);
        }
    }

    /// <summary>
    /// Sizes are passed as zero because they only feed the NotInstalled intro, which this switch
    /// never asks for. NotInstalled ends up as empty text. Ready shows ReadyText only right after
    /// setup has finished.
    /// </summary>
    public string SetupStatusText => SetupState.Kind switch
    {
        LiveSetupStateKind.Downloading or LiveSetupStateKind.Verifying or LiveSetupStateKind.PreparingSpeech or LiveSetupStateKind.Failed
            => SetupLineFor(SetupState, 0, 0, false)?.Text ?? "",
        LiveSetupStateKind.Ready => _setup?.JustFinished == true ? ReadyText : "",
        _ => "",
    };

    /// <summary>What the last setup run wanted the page to know: its notice, plus the slow-computer warning when
    /// the processor engine turned out slow here. Nothing unless the run just finished.</summary>
    public IReadOnlyList<string> SetupNotices
    {
        get
        {
            var setup = _setup;
            if (setup is null)
                return Array.Empty<string>();
            return SetupNoticeLines(setup.JustFinished, setup.NoticeMessage, setup.SavedChoice);
        }
    }

    /// <summary>
    /// Nothing unless justFinished. Otherwise the notice comes first when non-empty, then
    /// SlowWarning when the saved choice is the processor and marked slow. A notice plus a slow Cpu
    /// choice gives two lines; a graphics card choice gives only the notice.
    /// </summary>
    public static IReadOnlyList<string> SetupNoticeLines(
        bool justFinished, string? notice, SpeechEngineChoice? choice)
    {
        if (!justFinished)
            return Array.Empty<string>();
        var lines = new List<string>();
        if (!string.IsNullOrEmpty(notice))
            lines.Add(notice);
        if (choice is { Backend: SpeechBackend.Cpu, Slow: true })
            lines.Add(SlowWarning);
        return lines;
    }

    /// <summary>
    /// Download, Retry and CancelDownload pass straight to the setup and do nothing without one.
    /// </summary>
    public void Download() => _setup?.Download();

    public void Retry() => _setup?.Retry();

    public void CancelDownload() => _setup?.Cancel();

    public int AudioSourceIndex
    {
        // The enum value is the index, so the getter casts directly. The setter accepts only 0 or
        // 1 and skips saving when the value is unchanged.
        get => (int)Live.AudioSource;
        set
        {
            if (value is 0 or 1 && value != AudioSourceIndex)
                ChangeAsync(l => l with { AudioSource = (LiveAudioSource)value });
        }
    }

    public string AudioSourceHelper => Live.AudioSource == LiveAudioSource.Meeting
        ? "Your microphone and your meeting apps"
        : "Your microphone only";

    /// <summary>
    /// The meeting app list and the call-start row only apply to the Meeting source.
    /// </summary>
    public bool ShowsMeetingApps => Live.AudioSource == LiveAudioSource.Meeting;

    public string MeetingAppsHelper
        => "Live hears the checked apps that are running when you press Start. A browser covers Google Meet & web calls.";

    public IReadOnlyList<LiveMeetingApp> Tiles
    {
        get
        {
            // Every saved app appears here, marked selected, whether or not it is installed.
            // Running status comes from one snapshot taken for this read.
            var running = RunningSet();
            return Live.MeetingApps.Select(image => App(image, running, true)).ToArray();
        }
    }

    public IReadOnlyList<LiveMeetingApp> SheetApps
    {
        get
        {
            // Cleared on every read, so paths are looked up afresh each time the sheet is built.
            // Tiles reuses whatever this cache still holds.
            _appPaths.Clear();
            var running = RunningSet();
            var chosen = new HashSet<string>(Live.MeetingApps, StringComparer.OrdinalIgnoreCase);
            // Known apps are kept only when LiveMeetingApp reports them installed, in
            // KnownMeetingApps order.
            var listed = KnownMeetingApps
                .Select(k => App(k.Image, running, chosen.Contains(k.Image)))
                .Where(app => app.IsInstalled)
                .ToList();
            // Saved apps not already listed are appended, compared ignoring case. A saved app
            // therefore stays visible even when it is not installed or not known.
            listed.AddRange(Live.MeetingApps
                .Where(image => !listed.Any(l => string.Equals(l.ImageName, image, StringComparison.OrdinalIgnoreCase)))
                .Select(image => App(image, running, true)));
            return listed;
        }
    }

    private LiveMeetingApp App(string image, HashSet<string> running, bool selected)
    {
        // Looks up the cached path first, so one sheet build resolves each image once.
        if (!_appPaths.TryGetValue(image, out var path))
        {
            try
            {
                // Failures of the IO, access or invalid-operation kinds count as no path. That
                // null is cached too, so the resolver is not tried again for the image until
                // _appPaths is cleared. Other exceptions propagate.
                path = _appPath(image);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                path = null;
            }
            _appPaths[image] = path;
        }
        return new LiveMeetingApp(image, DisplayName(image), running.Contains(image), ShortName(image), IsBrowser(image), path, selected);
    }

    /// <summary>
    /// Presence is tested ignoring case, so "zoom.EXE" toggles a saved "Zoom.exe" off rather than
    /// adding a second entry.
    /// </summary>
    public Task<bool> ToggleMeetingAppAsync(string image)
        => Live.MeetingApps.Contains(image, StringComparer.OrdinalIgnoreCase)
            ? RemoveMeetingAppAsync(image)
            : AddMeetingAppAsync(image);

    /// <summary>
    /// Needs the Meeting source and at least one saved app.
    /// </summary>
    public bool ShowsCallStartRow => ShowsMeetingApps && Live.MeetingApps.Count > 0;

    /// <summary>
    /// IsBrowser is passed as a predicate together with the apps the running session captured.
    /// </summary>
    public LiveActivationNote ActivationNote
        => LivePaneLogic.ActivationNote(Live, State, _live?.CapturedMeetingApps, IsBrowser);

    /// <summary>
    /// Unknown when there is no output monitor.
    /// </summary>
    private AudioOutputKind AudioOutput => _audioOutput?.Kind ?? AudioOutputKind.Unknown;

    /// <summary>
    /// Both headphone texts take !SetupBannerReplacesTab as their last argument and are raised
    /// again by OnAudioOutputChanged.
    /// </summary>
    public string? HeadphonesWarning
        => LivePaneLogic.HeadphonesWarning(AudioOutput, Live, State, !SetupBannerReplacesTab);

    public string? HeadphonesAdvice
        => LivePaneLogic.HeadphonesAdvice(AudioOutput, Live, State, !SetupBannerReplacesTab);

    /// <summary>
    /// Does nothing without a monitor.
    /// </summary>
    public void StartAudioOutput() => _audioOutput?.Start();

    private void OnAudioOutputChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two properties depend on the output monitor, so a change there refreshes only
        // them rather than the whole page.
        OnPropertyChanged(nameof(HeadphonesWarning));
        OnPropertyChanged(nameof(HeadphonesAdvice));
    }

    /// <summary>
    /// FirstOrDefault on a list of value tuples yields a tuple of nulls when nothing matches, so ??
    /// falls back to LiveCallCoordinator.AppName for unknown images. DisplayName works the same
    /// way.
    /// </summary>
    public static string ShortName(string image)
        => KnownMeetingApps.FirstOrDefault(k => string.Equals(k.Image, image, StringComparison.OrdinalIgnoreCase)).ShortName
           ?? LiveCallCoordinator.AppName(image);

    public static string DisplayName(string image)
        => KnownMeetingApps.FirstOrDefault(k => string.Equals(k.Image, image, StringComparison.OrdinalIgnoreCase)).Name
           ?? LiveCallCoordinator.AppName(image);

    public static bool IsKnown(string image)
        => KnownMeetingApps.Any(k => string.Equals(k.Image, image, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Compared ignoring case, like every other image lookup here.
    /// </summary>
    public static bool IsBrowser(string image) => Browsers.Contains(image, StringComparer.OrdinalIgnoreCase);

    public Task<bool> AddMeetingAppAsync(string image)
    {
        // Only images in KnownMeetingApps can be added. Any other image gets a completed false
        // task and nothing is saved.
        if (!IsKnown(image))
            return Task.FromResult(false);
        // Appends the image exactly as given. ToggleMeetingAppAsync only calls this when no match
        // is already saved.
        return ChangeAsync(l => l with { MeetingApps = [.. l.MeetingApps, image] });
    }

    /// <summary>
    /// Removes every saved entry that matches ignoring case.
    /// </summary>
    public Task<bool> RemoveMeetingAppAsync(string image)
        => ChangeAsync(l => l with
        {
            MeetingApps = l.MeetingApps.Where(a => !string.Equals(a, image, StringComparison.OrdinalIgnoreCase)).ToArray(),
        });

    public int EchoModeIndex
    {
        get => (int)Live.EchoMode;
        set
        {
            // Accepts 0 to 2, the three EchoModeOptions, and casts straight to EchoMode.
            if (value is >= 0 and <= 2 && value != EchoModeIndex)
                ChangeAsync(l => l with { EchoMode = (EchoMode)value });
        }
    }

    public int OnCallStartIndex
    {
        get => (int)Live.OnCallStart;
        set
        {
            // Same range check as EchoModeIndex, for the three OnCallStartOptions.
            if (value is >= 0 and <= 2 && value != OnCallStartIndex)
                ChangeAsync(l => l with { OnCallStart = (LiveOnCallStart)value });
        }
    }

    public static string SpeechEngineStatus(
        SpeechBackend? running, string? deviceName, SpeechEngineChoice? saved, IReadOnlyList<GpuAdapterInfo> adapters)
    {
        // The running backend wins. After that comes a saved graphics card choice, named from the
        // adapter list; anything else reads as the processor. For example, nothing running and a
        // saved graphics card choice whose DeviceName gives "X" returns "Graphics card · X".
        if (running is { } backend)
            return SpeechBackends.IsGpu(backend) ? GraphicsCardText(backend, deviceName) : ProcessorText;
        if (saved is not null && SpeechBackends.IsGpu(saved.Backend))
            return GraphicsCardText(saved.Backend, saved.DeviceName(adapters));
        return ProcessorText;
    }

    private static string GraphicsCardText(SpeechBackend backend, string? name)
    {
        // A blank or whitespace name falls back to the backend label. Every graphics card backend
        // other than SpeechBackend.Cuda is labelled Vulkan.
        if (!string.IsNullOrWhiteSpace(name))
            return "Graphics card · " + name.Trim();
        return "Graphics card (" + (backend == SpeechBackend.Cuda ? "CUDA" : "Vulkan") + ")";
    }

    public static string? SpeechEngineWarning(SpeechBackend? running, SpeechEngineChoice? saved)
    {
        // Warns only when the saved choice is the processor and marked slow, and nothing other
        // than the processor is running. A running graphics card hides the warning.
        var slow = saved is { Backend: SpeechBackend.Cpu, Slow: true }
                   && (running is null || running == SpeechBackend.Cpu);
        return slow ? SlowWarning : null;
    }

    public LiveSpeechEngineRow SpeechEngine
    {
        get
        {
            var live = Live;
            var adapters = Adapters();
            // The running backend and the device name are only used while Live is active.
            // Otherwise the status falls back to the saved choice.
            SpeechBackend? running = State.IsActive ? _live?.ActiveSpeechBackend : null;
            var saved = live.SpeechEngine;
            // The second value says whether BestAdapter found an adapter in the list.
            return new LiveSpeechEngineRow(
                SpeechEngineStatus(running, running is null ? null : _live?.SpeechDeviceName, saved, adapters),
                SpeechBackendPlanner.BestAdapter(adapters) is not null,
                live.UseGraphicsCard,
                SpeechEngineWarning(running, saved));
        }
    }

    public bool UseGraphicsCard
    {
        get => Live.UseGraphicsCard;
        set
        {
            if (value != UseGraphicsCard)
                ChangeAsync(l => l with { UseGraphicsCard = value });
        }
    }

    private IReadOnlyList<GpuAdapterInfo> Adapters()
    {
        try
        {
            // Adapter enumeration failing with an invalid-operation or COM error is treated as no
            // adapters.
            return _gpuAdapters();
        }
        catch (Exception e) when (e is InvalidOperationException or COMException)
        {
            return Array.Empty<GpuAdapterInfo>();
        }
    }

    /// <summary>
    /// The helper text changes as soon as the profile offers a recommended style.
    /// </summary>
    public string AnswerStyleHelper => _profile?.RecommendedAnswerStyle is not null
        ? "Recommended from your notes"
        : "Technical stays crisp; Business focuses on decisions and impact";

    /// <summary>
    /// Worked out by LiveProfileService from the saved settings, the key of the current profile
    /// result and any recommendation. It is not simply the saved AnswerStyle.
    /// </summary>
    public AnswerMode ResolvedAnswerStyle
        => LiveProfileService.ResolvedAnswerStyle(Live, LiveProfileService.ResumeKey(_profile?.Result), _profile?.RecommendedAnswerStyle);

    public int AnswerStyleIndex
    {
        get => (int)ResolvedAnswerStyle;
        set
        {
            // Compares against the resolved style rather than the saved one, so choosing the style
            // already shown saves nothing even if the saved AnswerStyle differs.
            if (value is not (0 or 1) || value == AnswerStyleIndex) return;
            // The current profile's key is saved with the choice; ResolvedAnswerStyle is given the
            // same key on later reads.
            var key = LiveProfileService.ResumeKey(_profile?.Result);
            ChangeAsync(l => l with { AnswerStyle = (AnswerMode)value, AnswerStyleChosenForResume = key });
        }
    }

    public bool ShowTeleprompter
    {
        get => Live.ShowTeleprompter;
        set
        {
            // This and the boolean setters below save only when the value differs from the saved
            // one.
            if (value != ShowTeleprompter)
                ChangeAsync(l => l with { ShowTeleprompter = value });
        }
    }

    public bool ShowAnswersPanel
    {
        get => Live.ShowAnswersPanel;
        set
        {
            if (value != ShowAnswersPanel)
                ChangeAsync(l => l with { ShowAnswersPanel = value });
        }
    }

    public bool ShowLiveTranscript
    {
        get => Live.ShowLiveTranscript;
        set
        {
            if (value != ShowLiveTranscript)
                ChangeAsync(l => l with { ShowLiveTranscript = value });
        }
    }

    public bool AutoAnswer
    {
        get => Live.AutoAnswer;
        set
        {
            if (value != AutoAnswer)
                ChangeAsync(l => l with { AutoAnswer = value });
        }
    }

    public bool HoldHalfFinished
    {
        get => Live.HoldHalfFinished;
        set
        {
            if (value != HoldHalfFinished)
                ChangeAsync(l => l with { HoldHalfFinished = value });
        }
    }

    public bool ClickThrough
    {
        get => Live.ClickThrough;
        set
        {
            if (value != ClickThrough)
                ChangeAsync(l => l with { ClickThrough = value });
        }
    }

    public int AdvanceIndex
    {
        get => (int)Live.Advance;
        set
        {
            // Accepts 0 to 2, the three AdvanceOptions, cast to TeleprompterAdvance.
            if (value is >= 0 and <= 2 && value != AdvanceIndex)
                ChangeAsync(l => l with { Advance = (TeleprompterAdvance)value });
        }
    }

    public int PhraseSizeIndex
    {
        // Stored as a TeleprompterSize and mapped through PhraseSizeOrder. IndexOf gives -1 for a
        // size not in that array.
        get => Array.IndexOf(PhraseSizeOrder, Live.PhraseSize);
        set
        {
            if (value is >= 0 and <= 3 && value != PhraseSizeIndex)
                ChangeAsync(l => l with { PhraseSize = PhraseSizeOrder[value] });
        }
    }

    public int ContextLines
    {
        get => Live.ContextLines;
        set
        {
            // Holds the count itself, not a list index, so only 1 or 2 is accepted.
            if (value is 1 or 2 && value != ContextLines)
                ChangeAsync(l => l with { ContextLines = value });
        }
    }

    public string DeliverySummary => LivePaneLogic.DeliveryStyleSummary(Live, ResolvedAnswerStyle);

    /// <summary>
    /// "Off" sits at position 0, so every translation language is one place further on than in
    /// LivePaneLogic.TranslationOptions.
    /// </summary>
    public IReadOnlyList<string> TranslationOptions
        => ["Off", .. LivePaneLogic.TranslationOptions(Live).Select(LiveLanguages.MenuLabel)];

    public int TranslationIndex
    {
        get
        {
            var live = Live;
            var entry = LivePaneLogic.TranslationEntry(live);
            // No translation entry means Off, index 0.
            if (entry is null) return 0;
            // The +1 skips the Off slot. An entry missing from the options gives IndexOf -1, which
            // also lands on 0.
            return LivePaneLogic.TranslationOptions(live).ToList().IndexOf(entry) + 1;
        }
        set
        {
            var options = LivePaneLogic.TranslationOptions(Live);
            // The range runs to options.Count inclusive because of the Off slot. With options [A,
            // B], value 2 saves B's DefaultLocale and value 0 saves null.
            if (value < 0 || value > options.Count || value == TranslationIndex) return;
            var locale = value == 0 ? null : options[value - 1].DefaultLocale;
            ChangeAsync(l => l with { TranslationLanguage = locale });
        }
    }

    /// <summary>
    /// While Live is running, the wording says the change only takes effect from the next start.
    /// </summary>
    public string TranslationHelper => IsLocked
        ? "Adds a translation under each answer, from the next time Live starts"
        : "Adds a translation under each answer";

    public string AdvancedSummary => LivePaneLogic.ResponsesAdvancedSummary(Live);

    public IReadOnlyList<LiveHotkeyRow> HotkeyRows
    {
        get
        {
            var keys = Live.Hotkeys;
            // Problems are checked against the capture shortcut too, converted from
            // Settings.HotKey.
            var problems = LiveHotkeyPlanner.Problems(keys, LiveKeyCombo.FromCaptureShortcut(Settings.HotKey));
            // One row per LiveHotkeyAction. A refusal for the row's action replaces the planner's
            // problem message for that row.
            return Enum.GetValues<LiveHotkeyAction>().Select(action => new LiveHotkeyRow(
                action,
                action == LiveHotkeyAction.AnswerNow ? "Respond-now hotkey" : LiveHotkeyActions.Label(action),
                keys[action].Display,
                _refusal is { } refusal && refusal.Action == action
                    ? refusal.Message
                    : problems.FirstOrDefault(p => p.Action == action)?.Message,
                _recording == action)).ToArray();
        }
    }

    public bool HotkeysAreDefaults => Live.Hotkeys == LiveHotkeySettings.Defaults;

    public LiveHotkeyAction? RecordingAction => _recording;

    /// <summary>
    /// Set by the host and called when a key is refused; left null, refusals make no sound.
    /// </summary>
    public Action? Beep { get; set; }

    public LiveKeyCombo AnswerNowCombo => Live.Hotkeys.AnswerNow;

    public LiveKeyCombo ComboFor(LiveHotkeyAction action) => Live.Hotkeys[action];

    /// <summary>
    /// A refusal message comes first, then the recording prompt, then the default help.
    /// </summary>
    public string AnswerNowHelper
        => AnswerNowRefusal ?? (_recording == LiveHotkeyAction.AnswerNow
            ? "Press the combination, or Esc to cancel"
            : "The same key also works while Live answers by itself");

    public string? AnswerNowRefusal
        => _refusal is { } refusal && refusal.Action == LiveHotkeyAction.AnswerNow ? refusal.Message : null;

    /// <summary>
    /// While listening, the conflicts reported by the registered LiveHotkeys are used. Otherwise
    /// they are worked out from the saved keys.
    /// </summary>
    public IReadOnlyList<string> HotkeyConflicts
        => (State.Kind == LiveStateKind.Listening && _hotkeys is not null
                ? _hotkeys.Conflicts
                : LiveHotkeyPlanner.Problems(Live.Hotkeys, LiveKeyCombo.FromCaptureShortcut(Settings.HotKey)))
            .Select(c => c.Message).ToArray();

    /// <summary>
    /// Only the teleprompter actions are compared, so a changed AnswerNow key still reads as
    /// "Defaults" here.
    /// </summary>
    public bool TeleprompterHotkeysAreDefaults
        => LiveHotkeyActions.Teleprompter.All(a => Live.Hotkeys[a] == LiveHotkeySettings.Defaults[a]);

    public string TeleprompterHotkeysSummary => TeleprompterHotkeysAreDefaults ? "Defaults" : "Customised";

    /// <summary>
    /// Any refusal not for AnswerNow shows here, since AnswerNowRefusal covers that one.
    /// </summary>
    public string? TeleprompterRefusal
        => _refusal is { } refusal && refusal.Action != LiveHotkeyAction.AnswerNow ? refusal.Message : null;

    public Task<bool> RestoreTeleprompterHotkeysAsync()
    {
        // Recording is cancelled and any refusal dropped before saving, so no row keeps a stale
        // state.
        CancelRecording();
        _refusal = null;
        // Aggregate replaces each teleprompter action with its default and leaves every other key
        // as saved.
        return ChangeAsync(l => l with
        {
            Hotkeys = LiveHotkeyActions.Teleprompter.Aggregate(l.Hotkeys, (k, a) => k.With(a, LiveHotkeySettings.Defaults[a])),
        });
    }

    /// <summary>
    /// Saves without any checks; RecordKeyAsync validates a combination before calling this.
    /// </summary>
    public Task<bool> SetHotkeyAsync(LiveHotkeyAction action, LiveKeyCombo combo)
        => ChangeAsync(l => l with { Hotkeys = l.Hotkeys.With(action, combo) });

    public Task<bool> ResetHotkeysAsync()
    {
        CancelRecording();
        _refusal = null;
        return ChangeAsync(l => l with { Hotkeys = LiveHotkeySettings.Defaults });
    }

    public void CancelRecording()
    {
        // Returns early when not recording, so the host is told to leave recording mode only once.
        if (_recording is null) return;
        _recording = null;
        _setRecording?.Invoke(false);
        RaiseAll();
    }

    /// <summary>
    /// Arms the recorder for one action and tells the host to enter recording mode, through
    /// _setRecording with true; any earlier refusal is cleared.
    /// </summary>
    public void BeginRecording(LiveHotkeyAction action)
    {
        _recording = action;
        _refusal = null;
        _setRecording?.Invoke(true);
        // Raises everything so HotkeyRows and AnswerNowHelper show the armed row.
        RaiseAll();
    }

    public Task<bool> RecordKeyAsync(LiveRecordedKey key)
    {
        // A key reported while nothing is being recorded is ignored.
        if (_recording is not { } action)
            return Task.FromResult(false);

        switch (key.Kind)
        {
            // Modifiers alone keep the recorder armed and waiting for the main key.
            case LiveRecordedKeyKind.ModifiersOnly:
                return Task.FromResult(false);
            case LiveRecordedKeyKind.Cancel:
                CancelRecording();
                return Task.FromResult(false);
            // An unsupported key sets a refusal and beeps but leaves the recorder armed, so the
            // next key press is still recorded.
            case LiveRecordedKeyKind.Unsupported:
                _refusal = (action, "Use a letter, a number or an arrow key, with Ctrl, Alt or Win.");
                Beep?.Invoke();
                RaiseAll();
                return Task.FromResult(false);
        }

        var combo = key.Combo;
        // Recording ends before the combination is checked. A refused combination therefore leaves
        // the recorder disarmed, with the refusal shown until BeginRecording runs again.
        CancelRecording();
        var problem = LiveHotkeyPlanner.RecorderProblem(Live.Hotkeys, action, combo, LiveKeyCombo.FromCaptureShortcut(Settings.HotKey));
        if (problem is not null)
        {
            _refusal = (action, problem);
            Beep?.Invoke();
            RaiseAll();
            return Task.FromResult(false);
        }
        // An accepted combination clears any refusal before it is saved.
        _refusal = null;
        return SetHotkeyAsync(action, combo);
    }

    public bool HasProfile => _profile is not null;

    public IReadOnlyList<LiveProfileAttachment> Attachments
        => _profile?.Attachments ?? Array.Empty<LiveProfileAttachment>();

    public bool IsPreparingNotes => _profile?.IsPreparingNotes ?? false;

    /// <summary>
    /// False without a profile, so AddFilesTooltip and FilesCount only show the full text when the
    /// profile refuses more files.
    /// </summary>
    private bool FilesFull => _profile is { } profile && !profile.CanAddFiles;

    /// <summary>
    /// Adding is also blocked while notes are being prepared.
    /// </summary>
    public bool CanAddFiles => _profile is { } profile && profile.CanAddFiles && !IsPreparingNotes;

    public string? AddFilesTooltip => FilesFull ? "5 of 5 files attached. Remove one to add another." : null;

    /// <summary>
    /// The file spinner yields to the notes preparation state.
    /// </summary>
    public bool ShowsFilesSpinner => (_profile?.IsLoading ?? false) && !IsPreparingNotes;

    public string? AttachMessage => _profile?.AttachMessage;

    public string? LegacyNotice => _profile?.LegacyNotice;

    /// <summary>
    /// Errors are hidden while notes are being prepared.
    /// </summary>
    public string? NotesError => IsPreparingNotes ? null : _profile?.NotesError;

    public static IReadOnlyList<string> FileTypes => LiveProfileService.PickerExtensions;

    public async Task<int> AddFilesAsync(IReadOnlyList<string> paths, ContextFileKind? kind = null)
    {
        // Returns 0 without calling the profile when adding is not allowed.
        if (_profile is null || !CanAddFiles)
            return 0;
        return await _profile.AddFilesAsync(paths, kind);
    }

    public void RemoveFile(string id)
    {
        // Removal is ignored while notes are being prepared.
        if (!IsPreparingNotes)
            _profile?.RemoveFile(id);
    }

    public IReadOnlyList<LiveProfileAttachment> AboutFiles
        => _profile?.AboutFiles ?? Array.Empty<LiveProfileAttachment>();

    public IReadOnlyList<LiveProfileAttachment> RoleFiles
        => _profile?.RoleFiles ?? Array.Empty<LiveProfileAttachment>();

    /// <summary>
    /// Any kind other than Role lists the About files.
    /// </summary>
    public IReadOnlyList<LiveProfileAttachment> FilesOf(ContextFileKind kind)
        => kind == ContextFileKind.Role ? RoleFiles : AboutFiles;

    public static string FilesTitle => "Files";

    public string FilesCount => FilesFull
        ? "5 of 5 files attached. Remove one to add another."
        : LivePaneLogic.FilesCount(Attachments.Count);

    public static string FilesFullHelper => "5 of 5 files attached. Remove one to add another.";

    public static string FileKindTitle(ContextFileKind kind) => LivePaneLogic.FileKindTitle(kind);

    public static string FileAreaHelper(ContextFileKind kind) => LivePaneLogic.FileAreaHelper(kind);

    public static string AddFilesTitleFor(ContextFileKind kind) => LivePaneLogic.AddFilesTitleFor(kind);

    public static string DropHint => "or drop a file here";

    public static string MoveTitle(ContextFileKind to) => LivePaneLogic.MoveTitle(to);

    public static string MoveName(LiveProfileAttachment file)
        => LivePaneLogic.MoveName(ContextFileKinds.Other(file.Kind), file.Name);

    public void MoveFile(string id)
    {
        // An unknown id is ignored. ContextFileKinds.Other gives the opposite kind.
        var file = Attachments.FirstOrDefault(a => a.Id == id);
        if (file is not null)
            SetKind(id, ContextFileKinds.Other(file.Kind));
    }

    public void SetKind(string id, ContextFileKind kind) => _profile?.SetKind(id, kind);

    public LiveProfileAttachment? KindHintFile
    {
        get
        {
            // The hint's Item1 is a file id and Item2 the suggested kind. If that file is no
            // longer attached, this returns null, which also empties KindHintSuggested, KindHint
            // and KindHintMoveTitle.
            if (_profile?.KindHint is not { } hint)
                return null;
            return Attachments.FirstOrDefault(a => a.Id == hint.Item1);
        }
    }

    public ContextFileKind? KindHintSuggested
        => KindHintFile is not null ? _profile?.KindHint?.Item2 : null;

    public string? KindHint
        => KindHintFile is { } file && KindHintSuggested is { } kind ? LivePaneLogic.KindHint(file.Name, kind) : null;

    public string? KindHintMoveTitle
        => KindHintSuggested is { } kind ? LivePaneLogic.MoveTitle(kind) : null;

    public void KindHintMove()
    {
        if (KindHintFile is { } file && KindHintSuggested is { } kind)
            SetKind(file.Id, kind);
    }

    public void DismissKindHint() => _profile?.DismissKindHint();

    public static string PersonalContextTitle => "Personal context";

    /// <summary>
    /// Its middle paragraph is the same text as WhatIsSentExplanation; keep the two the same when
    /// editing either.
    /// </summary>
    public static string PersonalContextInfo
        => "What you have done, from your own files (resume, work notes). Answers use it as your experience.\n\nEach answer request carries the question, the last 15 minutes of conversation (both sides), recent topics and the last three questions, plus, if you took one while Live was on, your latest LeetCode or Multiple Choice capture. Your Personal context, and a short summary of what the role needs when you attach a job or thesis description, go with every answer, and so do up to three of your prepared answers when they fit the question. With AI notes on, your files are also sent once to write these notes and prepare those answers, which are kept on this computer only. ValneLio stores none of it on its servers; the AI provider may cache your notes and capture for up to an hour to answer faster.\n\nQuestions are matched to your prepared answers on this computer, never sent to be matched. Matching uses a one-time download of about 90 MB to this computer.";

    public bool ShowsJobDescription => RoleFiles.Count > 0;

    public static string JobDescriptionTitle => "Job description";

    public static string JobDescriptionInfo
        => "An analysis of your job or thesis description, for you to read before the interview: what the role is about and everything the document says. Answers treat the role as things you can do, not things you've done: asked how you'd build something in it, they answer “I'd build it by…”.";

    public bool IsPreparingJob => _profile?.IsPreparingRole ?? false;

    /// <summary>
    /// Empty while the role is being read, so ShowsJobAnalysis is false then.
    /// </summary>
    public string JobAnalysis => IsPreparingJob ? "" : _profile?.RoleNotes?.Analysis ?? "";

    public bool ShowsJobAnalysis => JobAnalysis.Length > 0;

    public string JobAnalysisEmpty => IsPreparingJob
        ? "Reading the job or thesis description…"
        : LivePaneLogic.JobAnalysisEmpty(UseAINotes);

    public string? JobError => IsPreparingJob ? null : _profile?.RoleError;

    public bool CanRegenerateJob => ShowsJobDescription && !IsPreparingJob;

    public static string JobRegenerateName => "Analyse the job or thesis description again";

    public void RegenerateJob()
    {
        // The null-forgiving operator holds here: CanRegenerateJob needs role files, and RoleFiles
        // is empty without a profile.
        if (CanRegenerateJob)
            _profile!.RegenerateRoleAsync();
    }

    public string NotesText => _profile?.Notes?.Text ?? "";

    public bool NotesEditing => _notesEditing && !IsPreparingNotes;

    /// <summary>
    /// The editor shows when editing, or when there are no notes yet, but never while notes are
    /// being prepared.
    /// </summary>
    public bool ShowsNotesEditor => !IsPreparingNotes && (_notesEditing || NotesText.Length == 0);

    /// <summary>
    /// The edited tag needs notes that are both edited and of a known Kind.
    /// </summary>
    public bool ShowsEditedTag => _profile?.Notes is { Edited: true, Kind: not null } && !IsPreparingNotes;

    /// <summary>
    /// Counts zero while preparing, which feeds NotesCountText, NotesCountName and NotesOverCap.
    /// </summary>
    public int NotesCount => IsPreparingNotes ? 0 : NotesText.Length;

    public string NotesCountText => LivePaneLogic.NotesCount(NotesCount);

    public string NotesCountName => LivePaneLogic.NotesCountName(NotesCount);

    public bool NotesOverCap => LivePaneLogic.NotesOverCap(NotesCount);

    public bool ShowsEditButton => !IsPreparingNotes && NotesText.Length > 0;

    public string EditButtonTitle => NotesEditing ? "Done" : "Edit";

    public string EditButtonName => NotesEditing ? "Done editing notes" : "Edit notes";

    public string NotesHelper => IsPreparingNotes
        ? "Your notes appear here in a moment."
        : LivePaneLogic.NotesHelper(_profile?.Notes?.Kind, NotesCount, AboutFiles.Count > 0);

    public IReadOnlyList<(string, string)> NotesLines => LiveProfileNotesLogic.DisplayLines(NotesText);

    public void ToggleNotesEditing()
    {
        // Leaving edit mode flushes the notes before the flag flips.
        if (_notesEditing)
            FlushNotes();
        _notesEditing = !_notesEditing;
        RaiseAll();
    }

    /// <summary>
    /// Without a profile, the text comes back unchanged.
    /// </summary>
    public string EditNotes(string text) => _profile?.EditNotes(text) ?? text;

    public void FlushNotes() => _profile?.FlushNotes();

    public bool UseAINotes
    {
        get => Live.UseAINotes;
        set
        {
            if (value == UseAINotes) return;
            // The profile is preloaded only after the save reports success.
            ChangeThenPreloadAsync(l => l with { UseAINotes = value });
        }
    }

    public bool CanRegenerate => AboutFiles.Count > 0 && _profile?.IsLoading != true;

    public string RegenerateName => LivePaneLogic.RegenerateName(UseAINotes);

    public void Regenerate()
    {
        if (!CanRegenerate || _profile is null) return;
        // Edited notes are not overwritten straight away: the flag raises the Regenerate
        // confirmation, and ConfirmReplace does the work if accepted.
        if (_profile.Notes?.Edited ?? false)
        {
            _confirmingRegenerate = true;
            RaiseAll();
            return;
        }
        _profile.RegenerateAsync();
    }

    public void PreloadProfile() => _profile?.Preload();

    private async Task ChangeThenPreloadAsync(Func<LiveSettings, LiveSettings> change)
    {
        if (await ChangeAsync(change))
            PreloadProfile();
    }

    public PreparedBankFile? Prepared => _profile?.Prepared;

    public bool IsPreparingAnswers => _profile?.IsPreparingAnswers ?? false;

    public bool ShowsPreparedRow => HasProfile;

    public string PreparedStatus
        => LivePaneLogic.PreparedStatus(UseAINotes, AboutFiles.Count > 0, _profile?.PreparingProgress,
            Prepared?.QuestionCount ?? 0, Prepared?.Points.Count ?? 0, _profile?.PreparedError);

    /// <summary>
    /// A warning only when preparation failed, nothing is prepared, files exist, AI notes are on
    /// and no preparation is running.
    /// </summary>
    public bool PreparedStatusIsWarning
        => _profile?.PreparedError is not null && Prepared is null && AboutFiles.Count > 0 && UseAINotes && !IsPreparingAnswers;

    public bool CanRegeneratePrepared
        => _profile is not null && UseAINotes && AboutFiles.Count > 0 && !IsPreparingAnswers;

    public void RegeneratePreparedAnswers()
    {
        // CanRegeneratePrepared already checks that the profile exists, so the null-forgiving
        // operator holds.
        if (CanRegeneratePrepared)
            _profile!.RegeneratePreparedAnswers();
    }

    public bool ShowsPreparedToggle => Prepared is not null && !IsPreparingAnswers;

    /// <summary>
    /// The remembered choice survives while the toggle is hidden and comes back when it shows
    /// again.
    /// </summary>
    public bool PreparedQuestionsShown => _preparedQuestionsShown && ShowsPreparedToggle;

    public string PreparedToggleTitle => PreparedQuestionsShown ? "Hide prepared questions" : "Show prepared questions";

    public void TogglePreparedQuestions()
    {
        if (!ShowsPreparedToggle) return;
        _preparedQuestionsShown = !_preparedQuestionsShown;
        RaiseAll();
    }

    public void RemovePreparedQuestion(string id) => _profile?.RemovePreparedQuestion(id);

    public bool ShowsPreparedMatchingNote => AboutFiles.Count > 0;

    public static string PreparedMatchingNote
        => "Questions are matched to these answers on this computer and never sent anywhere. Matching uses a one-time download of about 90 MB to this computer.";

    public LiveProfileConfirmation? Confirmation
    {
        get
        {
            // A pending regenerate confirmation takes priority over the profile's files-changed
            // confirmation.
            if (_confirmingRegenerate)
                return LiveProfileConfirmation.Regenerate;
            return _profile?.NeedsReplaceConfirmation ?? false ? LiveProfileConfirmation.FilesChanged : null;
        }
    }

    /// <summary>
    /// These texts and ids test only for FilesChanged, so both Regenerate and no confirmation get
    /// the regenerate wording.
    /// </summary>
    public string ConfirmationTitle => Confirmation == LiveProfileConfirmation.FilesChanged
        ? "Your files changed. Write new notes from them?"
        : "Replace your edited notes with new ones from your files?";

    public string ConfirmationMessage => Confirmation == LiveProfileConfirmation.FilesChanged
        ? LivePaneLogic.FilesChangedConfirmMessage(UseAINotes)
        : LivePaneLogic.RegenerateConfirmMessage(UseAINotes);

    public string ConfirmationCancelTitle => Confirmation == LiveProfileConfirmation.FilesChanged
        ? "Keep my notes"
        : "Cancel";

    public string ConfirmationCancelId => Confirmation == LiveProfileConfirmation.FilesChanged
        ? "liveModeFilesChangedKeep"
        : "liveModeRegenerateConfirmCancel";

    public string ConfirmationConfirmId => Confirmation == LiveProfileConfirmation.FilesChanged
        ? "liveModeFilesChangedReplace"
        : "liveModeRegenerateConfirmReplace";

    public void ConfirmReplace()
    {
        // Read before the flag is cleared, since clearing it changes what Confirmation returns.
        // Edit mode closes either way.
        var confirmation = Confirmation;
        _confirmingRegenerate = false;
        _notesEditing = false;
        if (confirmation == LiveProfileConfirmation.Regenerate)
            _profile?.RegenerateAsync();
        else if (confirmation == LiveProfileConfirmation.FilesChanged)
            _profile?.ReplaceEditedNotes();
        RaiseAll();
    }

    public void CancelConfirmation()
    {
        // Cancelling only tells the profile to keep edited notes in the files-changed case.
        // Cancelling a regenerate just drops the flag and leaves edit mode as it was.
        var confirmation = Confirmation;
        _confirmingRegenerate = false;
        if (confirmation == LiveProfileConfirmation.FilesChanged)
            _profile?.KeepEditedNotes();
        RaiseAll();
    }

    public static string WhatIsSentExplanation
        => "Each answer request carries the question, the last 15 minutes of conversation (both sides), recent topics and the last three questions, plus, if you took one while Live was on, your latest LeetCode or Multiple Choice capture. Your Personal context, and a short summary of what the role needs when you attach a job or thesis description, go with every answer, and so do up to three of your prepared answers when they fit the question. With AI notes on, your files are also sent once to write these notes and prepare those answers, which are kept on this computer only. ValneLio stores none of it on its servers; the AI provider may cache your notes and capture for up to an hour to answer faster.";

    private HashSet<string> RunningSet()
    {
        try
        {
            // Enumeration failures with an invalid-operation or access error give an empty set, so
            // every app reads as not running.
            return new HashSet<string>(_runningImages(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void OnSetupChanged(object? sender, PropertyChangedEventArgs e) => RaiseAll();

    private void OnProfileChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Preparation starting ends edit mode, so the editor does not stay open over notes being
        // rewritten.
        if (e.PropertyName == "IsPreparingNotes" && IsPreparingNotes)
            _notesEditing = false;
        RaiseAll();
    }

    private void OnLiveChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Tally changes refresh only Tally. The listed names refresh the whole page, and any other
        // property name is ignored.
        if (e.PropertyName == "Tally")
            OnPropertyChanged(nameof(Tally));
        if (e.PropertyName is "State" or "StopNotice" or "CapturedMeetingApps" or "ActiveSpeechBackend" or "SpeechDeviceName" or "SessionMode")
            RaiseAll();
    }

    /// <summary>
    /// The screen analysis area reads the app-wide activation mode rather than the Live settings.
    /// </summary>
    public string AreaStatus(LiveSubTab area) => area switch
    {
        LiveSubTab.Audio => LivePaneLogic.ListeningStatus(Live),
        LiveSubTab.Responses => LivePaneLogic.AnswersStatus(Live, ResolvedAnswerStyle),
        LiveSubTab.PersonalContext => LivePaneLogic.AboutYouStatus(Attachments.Count),
        LiveSubTab.Analyse => LivePaneLogic.ScreenAnalysisStatus(Settings.ActivationMode),
        _ => "",
    };

    public string AreaSubtitle(LiveSubTab area) => LivePaneLogic.AreaSubtitle(area, Live);

    public ShowAnswersIn ShowAnswersIn
    {
        get => LivePaneLogic.ShowAnswersInChoice(Live);
        set
        {
            // Saves only when the choice differs from the one LivePaneLogic derives from the
            // current settings.
            if (value != ShowAnswersIn)
                ChangeAsync(l => LivePaneLogic.Applying(value, l));
        }
    }

    /// <summary>
    /// The "off" entry comes first, so positions line up with TranslationIndex.
    /// </summary>
    public IReadOnlyList<(string Id, string Label)> TranslationMenu
        => [("off", "Off"), .. LivePaneLogic.TranslationOptions(Live).Select(l => (l.DefaultLocale, LiveLanguages.MenuLabel(l)))];

    /// <summary>
    /// Index 0 is "off"; any other index reads the locale id at the same position in
    /// TranslationMenu.
    /// </summary>
    public string TranslationId => TranslationIndex == 0 ? "off" : TranslationMenu[TranslationIndex].Id;

    public void ChooseTranslation(string id)
    {
        // An unknown id is ignored. A known one goes through the TranslationIndex setter and its
        // checks.
        var index = TranslationMenu.Select(o => o.Id).ToList().IndexOf(id);
        if (index >= 0)
            TranslationIndex = index;
    }

    public string PersonalContextSummary => IsPreparingNotes ? "Preparing notes…" : NotesCountText;

    public string? JobDescriptionSummary => IsPreparingJob ? "Reading…" : null;

    public string PreparedSummary
        => LivePaneLogic.PreparedRowSummary(Prepared?.QuestionCount ?? 0, IsPreparingAnswers);

    public IReadOnlyList<NotesSection> NotesSections => LiveProfileNotesLogic.Presentation(NotesText);

    public IReadOnlyList<AnalysisSection> JobSections => LivePaneLogic.AnalysisSections(JobAnalysis);

    /// <summary>
    /// Two role files named a.pdf and b.docx give "From a.pdf, b.docx".
    /// </summary>
    public string? JobSource => RoleFiles.Count == 0
        ? null
        : "From " + string.Join(", ", RoleFiles.Select(f => f.Name));

    public bool ShowsPreparedList => Prepared is { Points: { Count: > 0 } } && !IsPreparingAnswers;

    public override void Dispose()
    {
        // Recording is cancelled first so the host leaves recording mode. Each handler attached in
        // the constructor is then detached before the base class disposes.
        CancelRecording();
        if (_setup is not null) _setup.PropertyChanged -= OnSetupChanged;
        if (_live is not null) _live.PropertyChanged -= OnLiveChanged;
        if (_hotkeys is not null) _hotkeys.ConflictsChanged -= RaiseAll;
        if (_profile is not null) _profile.PropertyChanged -= OnProfileChanged;
        if (_audioOutput is not null) _audioOutput.PropertyChanged -= OnAudioOutputChanged;
        base.Dispose();
    }

    /// <summary>
    /// The order here is the order of the known apps in SheetApps. ShortName and DisplayName read
    /// the second and third fields, and every lookup ignores case.
    /// </summary>
    public static readonly IReadOnlyList<(string Image, string Name, string ShortName)> KnownMeetingApps =
    [
        ("Zoom.exe", "Zoom", "Zoom"),
        ("ms-teams.exe", "Microsoft Teams", "Teams"),
        ("Teams.exe", "Microsoft Teams (classic)", "Teams classic"),
        ("Webex.exe", "Webex", "Webex"),
        ("atmgr.exe", "Webex Meetings", "Webex Meetings"),
        ("Slack.exe", "Slack", "Slack"),
        ("Discord.exe", "Discord", "Discord"),
        ("Skype.exe", "Skype", "Skype"),
        ("chrome.exe", "Google Chrome", "Chrome"),
        ("msedge.exe", "Microsoft Edge", "Edge"),
        ("brave.exe", "Brave", "Brave"),
        ("Arc.exe", "Arc", "Arc"),
        ("firefox.exe", "Firefox", "Firefox"),
    ];

    /// <summary>
    /// Tested by IsBrowser ignoring case.
    /// </summary>
    private static readonly string[] Browsers = ["chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "Arc.exe"];

    /// <summary>
    /// Positions match PhraseSizeOptions and PhraseSizeIds; PhraseSizeIndex maps through this array
    /// in both directions.
    /// </summary>
    private static readonly TeleprompterSize[] PhraseSizeOrder =
        [TeleprompterSize.Short, TeleprompterSize.Normal, TeleprompterSize.Long, TeleprompterSize.Auto];

    /// <summary>
    /// Each id list runs parallel to the option list of the same name, position for position.
    /// </summary>
    public static IReadOnlyList<string> AudioSourceIds { get; } = ["meeting", "practice"];

    public static IReadOnlyList<string> OnCallStartIds { get; } = ["off", "ask", "startAutomatically"];

    public static IReadOnlyList<string> EchoModeIds { get; } = ["off", "software", "softwareAEC"];

    public static IReadOnlyList<string> AnswerStyleIds { get; } = ["technical", "business"];

    public static IReadOnlyList<string> AdvanceIds { get; } = ["speech", "timed", "manual"];

    public static IReadOnlyList<string> PhraseSizeIds { get; } = ["short", "normal", "long", "auto"];

    /// <summary>
    /// Position 0 stands for one line, unlike ContextLines, which holds the count itself.
    /// </summary>
    public static IReadOnlyList<string> ContextLineIds { get; } = ["1", "2"];

    public static IReadOnlyList<string> ContextLineOptions { get; } = ["1 line", "2 lines"];
}
