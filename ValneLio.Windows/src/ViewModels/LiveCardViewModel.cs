using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Auth;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Live.Presentation;
using ValneLio.Live.Session;
using ValneLio.Windows.Overlay;

namespace ValneLio.Windows.ViewModels
{
    /// <summary>
    /// View model for the Settings > Live card: its state (idle, setting up
    /// with progress, listening with its tally), the button, and the Capture /
    /// Answers in / Language chips.
    ///
    /// Nothing here invents state: the live recording, the speech model
    /// download and the tally are published by
    /// <see cref="LiveSettingsViewModel"/>, and this class only turns them,
    /// together with the trigger, the account and the model, into the card's words.
    /// </summary>
    public sealed partial class LiveCardViewModel : ObservableObject, IDisposable
    {
        private readonly LiveSettingsViewModel _live;
        private readonly AppModel _model;
        private readonly TriggerViewModel _trigger;
        private readonly AccountViewModel _account;
        private readonly IClock _clock;
        private readonly IOverlayScheduler _scheduler;
        private IDisposable? _tick;
        private IDisposable? _poll;
        private bool _gateOpen;

        /// <summary>
        /// Raised when a sign-in did not start, and by PerformGateAction for any gate other than
        /// NoSubscription.
        /// </summary>
        public event Action? ShowAccountRequested;

        /// <summary>
        /// Asks the view to open the screen capture settings page.
        /// </summary>
        public event Action? OpenScreenCaptureRequested;

        public LiveCardViewModel(
            LiveSettingsViewModel live,
            AppModel model,
            TriggerViewModel trigger,
            AccountViewModel account,
            IClock clock,
            IOverlayScheduler scheduler)
        {
            _live = live ?? throw new ArgumentNullException(nameof(live));
            _model = model ?? throw new ArgumentNullException(nameof(model));
            _trigger = trigger ?? throw new ArgumentNullException(nameof(trigger));
            _account = account ?? throw new ArgumentNullException(nameof(account));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));

            // Every subscription made here is removed in Dispose; the model goes through a
            // filtering handler instead of OnChanged.
            _live.PropertyChanged += OnChanged;
            _trigger.PropertyChanged += OnChanged;
            _account.PropertyChanged += OnChanged;
            _model.PropertyChanged += OnModelChanged;
            // Decided at construction, so a card built while a session is already listening starts
            // its clock at once.
            UpdateTicking();
        }

        /// <summary>
        /// All time reads go through the injected clock, so the elapsed time, the last-answer line
        /// and the ticking decision all follow that one source.
        /// </summary>
        private DateTimeOffset Now => _clock.UtcNow;

        /// <summary>
        /// Reads the tally the strip reads, unless overridden by
        /// <see cref="ForcePhaseForTesting"/>.
        /// </summary>
        private LiveSessionTally Tally => _tallyOverride ?? _live.Tally;

        /// <summary>
        /// Forces the phase, tally and stop notice the card renders, or clears
        /// the overrides.
        /// </summary>
        public void ForcePhaseForTesting(
            LiveCardPhase? phase,
            LiveSessionTally? tally = null,
            string? stopNotice = null)
        {
            _phaseOverride = phase;
            _tallyOverride = tally;
            _stopNoticeOverride = stopNotice;
            UpdateTicking();
            // The empty name notifies every property at once. UpdateTicking runs first, so the
            // timer already matches the forced phase when the view re-reads.
            OnPropertyChanged(string.Empty);
        }

        private LiveCardPhase? _phaseOverride;
        private LiveSessionTally? _tallyOverride;
        private string? _stopNoticeOverride;

        /// <summary>The card's phase, from the live state, the setup state and the tally.</summary>
        public LiveCardPhase Phase =>
            _phaseOverride
            ?? LiveCardLogic.Phase(_live.LiveState, _live.SetupState, Tally, Now);

        /// <summary>Whether a start is allowed; the card asks instead of erroring when it is not.</summary>
        public LiveStartGate Gate => LiveCardLogic.StartGate(
            _account.IsSignedIn,
            _model.AccessEntitlement?.LacksSubscription == true,
            _model.LiveUsageLimit);

        /// <summary>
        /// Every gate value except Available blocks a start.
        /// </summary>
        private bool Gated => Gate is not LiveStartGate.Available;

        /// <summary>
        /// The dialog was opened, or the gate is the signed-out one, which asks by itself until it
        /// is closed by hand.
        /// </summary>
        private bool AsksNow => _gateOpen || (Gate is LiveStartGate.SignedOut && !_signedOutAskClosed);

        /// <summary>
        /// Starting is what the gate stops; a setup, a start or a wind-down is
        /// never asked about.
        /// </summary>
        private bool StartsFromHere => Phase switch
        {
            LiveCardPhase.Off or LiveCardPhase.Ended or LiveCardPhase.Problem => true,
            _ => false,
        };

        /// <summary>
        /// The gate the card is asking about right now, or <c>null</c> when no
        /// ask is showing. It is a fresh answer the moment any input changes:
        /// a recovered entitlement clears it.
        /// </summary>
        public LiveStartGate? AskingGate => AsksNow && Gated && StartsFromHere
            ? Gate
            : null;

        public bool IsListening => Phase is LiveCardPhase.Listening;

        // ── The state caption. ──────────────────────────────────────────────

        public string StateText => Phase switch
        {
            LiveCardPhase.Listening => LiveCardLogic.ListeningText(
                _live.SessionMode, Tally.StartedAt is { } started ? Now - started : TimeSpan.Zero),

            // The limit and the subscription get their own calm line, not an error.
            LiveCardPhase.Off => LiveCardLogic.GateStateText(Gate) ?? LiveCardLogic.StateText(Phase),
            _ => LiveCardLogic.StateText(Phase),
        };

        /// <summary>Whether the caption is a status tone rather than the quiet off one.</summary>
        public bool StateIsStatus => Phase is not LiveCardPhase.Off || Gated;

        // ── The chips. ──────────────────────────────────────────────────────

        /// <summary>The Capture chip's value, summarising the trigger.</summary>
        public string CaptureValue => LiveCardLogic.CaptureSummary(
            _trigger.Mode, _trigger.Corner, _trigger.DwellSeconds, _trigger.HotKey);

        public string CaptureSpoken => LiveCardLogic.CaptureSpoken(
            _trigger.Mode, _trigger.Corner, _trigger.DwellSeconds, _trigger.HotKey);

        /// <summary>"Left pane" / "Overlay" - the chip's value.</summary>
        public string AnswersValue => LivePaneLogic.Label(_live.ShowAnswersIn);

        /// <summary>The chip's value: the language's own name.</summary>
        public string LanguageValue => LivePaneLogic.LanguageName(_live.SpeechLanguage);

        /// <summary>The language's spoken name.</summary>
        public string LanguageSpoken => LivePaneLogic.LanguageMenuLabel(_live.SpeechLanguage);

        // ── The listening stats. ────────────────────────────────────────────

        public IReadOnlyList<LiveCardStat> Stats
        {
            get
            {
                var now = Now;
                switch (Phase)
                {
                    case LiveCardPhase.Listening:
                    {
                        var tally = Tally;
                        return new[]
                        {
                            new LiveCardStat(
                                "Time",
                                LiveCardLogic.Clock(tally.StartedAt is { } started ? now - started : TimeSpan.Zero)),
                            new LiveCardStat(
                                "Questions answered",
                                tally.Answered.ToString(CultureInfo.InvariantCulture)),
                            new LiveCardStat(
                                "Last answer",
                                LiveCardLogic.LastAnswer(tally.LastAnswerAt, now)),
                        };
                    }

                    // An ended session shows its own fixed duration and count, not the live tally.
                    case LiveCardPhase.Ended e:
                        return new[]
                        {
                            new LiveCardStat("Lasted", LiveCardLogic.Clock(e.Session.Duration)),
                            new LiveCardStat(
                                "Questions answered",
                                e.Session.Answered.ToString(CultureInfo.InvariantCulture)),
                            new LiveCardStat("Conversation", "Cleared from memory"),
                        };

                    default:
                        return Array.Empty<LiveCardStat>();
                }
            }
        }

        // ── The progress lines. ─────────────────────────────────────────────

        /// <summary>
        /// Shown while starting and during setup: the title, a hint and the
        /// real fraction when there is one.
        /// </summary>
        public (string Title, string Hint, double? Progress)? ProgressLine => Phase switch
        {
            LiveCardPhase.Starting starting => (
                starting.Text,
                starting.Progress is { } progress ? LiveCardLogic.Percent(progress) : "Usually a few seconds",
                starting.Progress),

            LiveCardPhase.Setup { State: LiveCardSetup.Downloading d } => (
                LiveCardLogic.DownloadingTitle(_live.SpeechLanguageName),
                LiveCardLogic.Percent(d.Fraction),
                d.Fraction),

            LiveCardPhase.Setup { State: LiveCardSetup.Verifying } => (
                "Checking the download…",
                "",
                null),

            LiveCardPhase.Setup { State: LiveCardSetup.PreparingSpeech } => (
                "Setting up speech (one-time)…",
                "",
                null),

            _ => null,
        };

        /// <summary>The note on the size of the setup download.</summary>
        public string? SetupNote => LiveCardLogic.SetupNote(_live.SetupDownloadBytes);

        /// <summary>The language chip is disabled while the setup is running.</summary>
        public bool LanguageChipEnabled => !_live.SetupState.IsRunning;

        /// <summary>
        /// Whether the Language chip's value can no longer be changed. See
        /// <see cref="LiveSettingsViewModel.LanguageLocked"/>.
        /// </summary>
        public bool LanguageLocked => _live.LanguageLocked;

        // ── The button, and its kind. ───────────────────────────────────────

        /// <summary>
        /// What the button does when pressed, derived from the card phase and
        /// the availability gate together, so the two cannot disagree about
        /// what a press will do.
        /// </summary>
        public LiveCardButtonKind ButtonKind => Phase switch
        {
            LiveCardPhase.Setup { State: LiveCardSetup.NotInstalled } => LiveCardButtonKind.Download,
            LiveCardPhase.Setup { State: LiveCardSetup.Failed } => LiveCardButtonKind.Retry,
            LiveCardPhase.Setup { State: LiveCardSetup.Downloading or LiveCardSetup.Verifying } => LiveCardButtonKind.Cancel,
            LiveCardPhase.Setup => LiveCardButtonKind.SettingUp,
            LiveCardPhase.Stopping => LiveCardButtonKind.Stopping,
            LiveCardPhase.Listening or LiveCardPhase.Starting => LiveCardButtonKind.End,
            _ => Gated ? LiveCardButtonKind.Unavailable : LiveCardButtonKind.Start,
        };

        /// <summary>The button's title for its current kind.</summary>
        public string ButtonTitle => ButtonKind switch
        {
            LiveCardButtonKind.Download => _live.IsFinishSetup ? "Finish setup" : "Download",
            LiveCardButtonKind.Retry => "Retry",
            LiveCardButtonKind.Cancel => "Cancel",
            LiveCardButtonKind.SettingUp => "Setting up…",
            LiveCardButtonKind.End => LivePaneLogic.PrimaryTitle(LiveState.Listening),
            LiveCardButtonKind.Stopping => LivePaneLogic.PrimaryTitle(LiveState.Stopping),
            _ => LivePaneLogic.PrimaryTitle(LiveState.Off),
        };

        /// <summary>
        /// The automation id of the button, so UI tests can find it whichever
        /// phase the card is in.
        /// </summary>
        public string ButtonAutomationId => ButtonKind switch
        {
            LiveCardButtonKind.Download => "liveCardDownloadButton",
            LiveCardButtonKind.Retry => "liveCardDownloadRetry",
            LiveCardButtonKind.Cancel => "liveCardDownloadCancel",
            LiveCardButtonKind.SettingUp => "liveCardDownloadBusy",
            _ => "liveModeStartButton",
        };

        /// <summary>
        /// Unavailable stays enabled so a press can open the ask; only Start defers to the live
        /// settings' own enabled state.
        /// </summary>
        public bool ButtonEnabled => ButtonKind switch
        {
            LiveCardButtonKind.Start => _live.PrimaryEnabled,
            LiveCardButtonKind.Stopping or LiveCardButtonKind.SettingUp => false,
            _ => true,
        };

        /// <summary>
        /// Start uses the live settings' help when it has one, otherwise a fixed line; Unavailable
        /// explains its gate.
        /// </summary>
        public string? ButtonHelp => ButtonKind switch
        {
            LiveCardButtonKind.Start => _live.PrimaryHelp ?? "Starts a meeting when a call is on, otherwise a test on your mic.",
            LiveCardButtonKind.Unavailable => LiveCardLogic.GateHelp(Gate),
            _ => null,
        };

        /// <summary>
        /// The value text is derived from ButtonKind, so it cannot drift from the button's title.
        /// </summary>
        public string? ButtonValue => ButtonKind switch
        {
            LiveCardButtonKind.Unavailable => "Unavailable",
            LiveCardButtonKind.Start => LivePaneLogic.StripTitle(LiveState.Off),
            LiveCardButtonKind.End or LiveCardButtonKind.Stopping => LivePaneLogic.StripTitle(LiveState.Listening),
            _ => null,
        };

        public void Press()
        {
            // The kind is read once, so the action matches the button that was showing when it was
            // pressed.
            switch (ButtonKind)
            {
                // Stopping and SettingUp fall through the switch and do nothing.
                case LiveCardButtonKind.Download:
                    _live.Download();
                    break;
                case LiveCardButtonKind.Retry:
                    _live.Retry();
                    break;
                case LiveCardButtonKind.Cancel:
                    _live.CancelDownload();
                    break;
                case LiveCardButtonKind.Unavailable:
                    // Pressing the unavailable button clears an earlier explicit close before
                    // reopening, so the press always counts as a fresh ask.
                    _signedOutAskClosed = false;
                    SetGateOpen(true);
                    break;
                case LiveCardButtonKind.Start:
                case LiveCardButtonKind.End:
                    _live.TogglePrimary();
                    break;
            }
        }

        // ── The degraded banner, with its Fix-it button. ───────────────────

        public string? ProblemText => (Phase as LiveCardPhase.Problem)?.Text;

        /// <summary>
        /// The title is null both when the card is not in Problem and when the problem has no
        /// fix-it.
        /// </summary>
        public string? FixItTitle => (Phase as LiveCardPhase.Problem)?.FixIt is { } f
            ? LivePaneLogic.FixItTitle(f)
            : null;

        public void PerformFixIt() => _live.PerformFixIt();

        // ── The headphones line, and the stop notice. ───────────────────────

        public string? HeadphonesWarning => _live.HeadphonesWarning;

        /// <summary>
        /// The notice appears only in Off and Ended, and a forced notice takes precedence over the
        /// live one.
        /// </summary>
        public string? StopNotice => Phase is LiveCardPhase.Off or LiveCardPhase.Ended
            ? _stopNoticeOverride ?? _live.StopNotice
            : null;

        // ── The setup notices. ──────────────────────────────────────────────

        public IReadOnlyList<string> SetupNotices => _live.SetupNotices;

        // ── The start dialog. ───────────────────────────────────────────────

        /// <summary>Opens or closes the inline dialog. Opening it while signed out is what pulls the providers.</summary>
        public void SetGateOpen(bool open)
        {
            // A gate that no longer applies cannot be opened.
            if (open && !Gated) return;
            // Captured before the close flag below is set, so the early return can tell whether
            // this call changed the derived ask even when _gateOpen itself stays the same.
            bool wasAsking = AskingGate is not null;

            // An explicit close is a decision, not something to re-decide on the
            // next refresh.
            if (!open) _signedOutAskClosed = true;

            // Fires the notify even when `_gateOpen` did not change but the
            // derived ask did.
            if (_gateOpen == open && wasAsking == (AskingGate is not null)) return;
            _gateOpen = open;
            // Only the signed-out gate loads the sign-in providers here; the other gates open
            // without touching the account.
            if (open && Gate is LiveStartGate.SignedOut)
                _account.LoadProvidersIfNeeded();
            // One notify for everything, so the closed state reliably clears it.
            OnPropertyChanged(string.Empty);
        }

        public void CloseGate() => SetGateOpen(false);

        public IReadOnlyList<AuthProvider> SignInProviders => _account.SignInProviders;

        /// <summary>The provider the pending button is opening in the browser.</summary>
        public AuthProvider? SigningInProvider => _account.SigningInProvider;

        public LiveCardSignInSlot SignInSlot => LiveCardLogic.SignInSlot(_account.ProviderState, SigningInProvider is not null);

        /// <summary>
        /// While a provider's browser page is pending, its name replaces the gate's own title.
        /// </summary>
        public string GateTitleText(LiveStartGate asking) => SigningInProvider is { } p
            ? LiveCardLogic.SigningInTitle(ProviderTitle(p))
            : LiveCardLogic.GateTitle(asking);

        /// <summary>Names the open page, so a second click never looks like a rebound button.</summary>
        public string GateLineText(LiveStartGate asking) =>
            SigningInProvider is { } ? "Finish in your browser. Live is ready once you’re back." :
            (asking is LiveStartGate.SignedOut ? LiveCardLogic.ProvidersLine(_account.ProviderState) : null) ??
            LiveCardLogic.GateLine(asking);

        public void ReloadProviders() => _account.ReloadProviders();

        /// <summary>Same strings as the tray and the Account panel, off one table.</summary>
        public static string ProviderTitle(AuthProvider provider) => AccountCopy.Title(provider);

        /// <summary>
        /// Signs in from the start dialog, closes the dialog once that returns,
        /// and shows the account when the sign-in did not start.
        /// </summary>
        public async Task SignInAsync(AuthProvider provider)
        {
            // A second sign-in while one is in flight is ignored, not queued, and the dialog is
            // left as it is.
            if (_account.AuthorizationInFlight) return;
            bool started = await _account.SignInWithoutInviteAsync(provider);
            // The dialog closes whether or not the sign-in started; the check only skips a
            // whole-card notify when it was already closed.
            if (_gateOpen)
            {
                _gateOpen = false;
                OnPropertyChanged(string.Empty);
            }
            // A sign-in that did not start falls back to the account screen, after the dialog has
            // already closed.
            if (!started) ShowAccountRequested?.Invoke();
        }

        /// <summary>Manage the subscription when there is none, otherwise show the account.</summary>
        public void PerformGateAction()
        {
            // The gate is read once, so the close and the branch below act on the same value.
            var gate = Gate;
            SetGateOpen(false);
            if (gate is LiveStartGate.NoSubscription)
            {
                _account.Profile.ManageCommand.ExecuteAsync(null);
                return;
            }
            ShowAccountRequested?.Invoke();
        }

        // ── The chips' actions. ─────────────────────────────────────────────

        /// <summary>Asks the view to open the screen capture settings; the banner's Open action.</summary>
        public void OpenScreenCapture() => OpenScreenCaptureRequested?.Invoke();

        public void ChooseAnswersIn(ShowAnswersIn choice) => _live.ShowAnswersIn = choice;

        private void OnChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Notifications raised after Dispose are dropped.
            if (_disposed) return;
            // The dialog gives way the moment a start is allowed again, or the
            // card is no longer in a phase a start is made from.
            if (_gateOpen && (!Gated || !StartsFromHere)) _gateOpen = false;
            // The close flag lasts only while some gate blocks a start, so the next gate that
            // appears asks afresh.
            if (!Gated) _signedOutAskClosed = false;
            // Entering the signed-out ask loads the providers once.
            if (AskingGate is LiveStartGate.SignedOut && !_askedSignedOut)
                _account.LoadProvidersIfNeeded();
            // This is recomputed on every change, so leaving the signed-out ask and coming back
            // loads the providers again, while staying in it never loads them twice.
            _askedSignedOut = AskingGate is LiveStartGate.SignedOut;
            UpdateTicking();
            OnPropertyChanged(string.Empty);
        }

        private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Null and the empty string are the whole-object notifications and must pass, since
            // they may cover the entitlement or the limit; any other single model property is
            // ignored so unrelated updates do not redraw the card.
            if (e.PropertyName is not (
                nameof(AppModel.AccessEntitlement) or
                nameof(AppModel.LiveUsageLimit) or
                nameof(AppModel.ServiceUnderMaintenance) or
                nameof(AppModel.Usage) or
                null or
                ""))
            {
                return;
            }

            // The gate reads these, so the card re-reads when they change.
            OnChanged(sender, e);
        }

        private bool _disposed;

        // ── The one clock. ──────────────────────────────────────────────────

        public bool IsTicking => _tick is not null;

        private void UpdateTicking()
        {
            // An overridden Listening or Ended phase always ticks; otherwise
            // the live state and the tally decide.
            bool wanted = _phaseOverride
                is LiveCardPhase.Listening or LiveCardPhase.Ended
                || (_phaseOverride is null && LiveCardLogic.Ticks(_live.LiveState, Tally, Now));
            // A timer is only created when none exists, so repeated calls while ticking keep a
            // single one-second timer instead of stacking them.
            if (wanted && _tick is null)
                _tick = _scheduler.Every(TimeSpan.FromSeconds(1), Tick);
            else if (!wanted)
            {
                // Disposing the handle stops the scheduler's callback; clearing the field lets a
                // later call start a new timer.
                _tick?.Dispose();
                _tick = null;
            }
        }

        private void Tick()
        {
            // A beat that arrives after Dispose does nothing.
            if (_disposed) return;
            // One beat drives every ticking line, and notifies only the props
            // that depend on the clock, not the card as a whole.
            OnPropertyChanged(nameof(Phase));
            OnPropertyChanged(nameof(Stats));
            OnPropertyChanged(nameof(StateText));
            // Ticking is re-decided on every beat because Ticks reads the clock, so the phase can
            // stop ticking as time passes with no property change at all.
            UpdateTicking();
            // Once ticking has stopped, the whole card is refreshed.
            if (_tick is null) OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Whether the last change left the signed-out ask showing, so the
        /// providers are loaded only on entering it.
        /// </summary>
        private bool _askedSignedOut;

        /// <summary>
        /// The ask the gate stopped, closed by hand. Cleared once the gate clears.
        /// </summary>
        private bool _signedOutAskClosed;

        public void Dispose()
        {
            // Dispose is idempotent; a second call returns before touching the subscriptions
            // again.
            if (_disposed) return;
            _disposed = true;
            _live.PropertyChanged -= OnChanged;
            _trigger.PropertyChanged -= OnChanged;
            _account.PropertyChanged -= OnChanged;
            _model.PropertyChanged -= OnModelChanged;
            _tick?.Dispose(); _tick = null;
            // Polling stops with the card, as does the clock.
            _poll?.Dispose(); _poll = null;
        }

        /// <summary>
        /// Refreshes usage and the access entitlement now and then on the
        /// model's own interval, so an upgrade made elsewhere lets the user start.
        /// </summary>
        public void StartPolling()
        {
            // Repeated calls never start a second poll, and none starts after Dispose. Poll runs
            // once right away so the first refresh does not wait a whole interval.
            if (_disposed || _poll is not null) return;
            Poll();
            _poll = _scheduler.Every(AppModel.LiveAccessRefreshInterval, Poll);
        }

        private void Poll()
        {
            // Both, deliberately: either refusing is enough to stop a start.
            _model.RefreshUsageAsync();
            _model.RefreshAccessEntitlementAsync();
        }
    }
}
