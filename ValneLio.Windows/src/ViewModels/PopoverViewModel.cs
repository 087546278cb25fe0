using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValneLio.Core.Models;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Live.Presentation;
using ValneLio.Live.Session;
using ValneLio.Windows.Overlay;
using ValneLio.Windows.Startup;
using ValneLio.Windows.Tray;

namespace ValneLio.Windows.ViewModels;

/// <summary>The tray popover's content-side presentation. It is deliberately a
/// member-for-member twin of the macOS ``PopoverViewModel``: friendly state copy,
/// the active-only pause action, the instant appearance toggle, trigger enum
/// values with shortcut capture staged behind an explicit Save, and the companion
/// "Output" row. It never launches the companion or scans the LAN — the row only
/// renders from the already detected pairing.
///
/// Commits and status reports that arrive while the popover is hidden land in this same
/// model, so reopening it shows current rather than frozen state: every change re-reads
/// the settings, companion, OCR, failure, and update reports before notifying.</summary>
public sealed class PopoverViewModel : ObservableObject, global::System.IDisposable
{
    /// <summary>The exact 4.6.0-parity copy for a failed OCR engine — the only actionable
    /// failure the popover surfaces. Recovery is restarting the app.</summary>
    public const string OcrUnavailableText = "Text reading unavailable — Restart ValneLio";

    /// <summary>The exact 4.6.0-parity copy for an update check that could not reach the feed.</summary>
    public const string UpdateCheckFailedText = "Couldn’t check for updates";

    private readonly AppModel _model;
    private readonly IUpdateService _updates;
    private readonly ITrayCommands _commands;
    private readonly IClock _clock;
    private readonly global::System.Action<global::System.Action> _post;
    private readonly ILogSink? _log;
    private bool _disposed;
    private bool _failureDismissed;
    private string? _dismissedVersion;
    private bool _isDark;
    private bool _companionOffered;
    private bool? _companionOfferedOverride;
    private bool? _companionPairedOverride;
    private bool _ocrUnavailable;
    private LastResultCard? _lastResult;
    private UpdateNoticeContent? _update;
    private bool _isPaused;
    private string _statusText = "Resting";
    private string _triggerSummary = "";
    private string _triggerSpokenValue = "";
    private IReadOnlyList<PopoverDropdownItem> _triggerItems = [];
    private IReadOnlyList<OutputSegment> _outputSegments = [];
    private string _pauseResumeText = "Pause";
    private string? _errorText;
    private readonly PopoverLiveServices? _live;
    private LiveToggleState? _liveToggle;
    private bool _liveToggleVisible = true;
    private LiveCallPrompt? _callPrompt;
    private LiveCallCountdown? _callCountdown;
    private string? _autoStartFailure;
    private bool _underMaintenance;
    private string? _maintenanceMessage;

    /// <summary>Owns the popover's one shared flat-menu presentation.</summary>
    public PopoverDropdownController Dropdown { get; } = new();

    public PopoverViewModel(AppModel model, IUpdateService updates, ITrayCommands commands,
        IClock clock, Overlay.IOverlayScheduler scheduler, global::System.Action<global::System.Action>? post = null,
        ILogSink? log = null, PopoverLiveServices? live = null)
    {
        _live = live;
        _model = model ?? throw new global::System.ArgumentNullException(nameof(model));
        _updates = updates ?? throw new global::System.ArgumentNullException(nameof(updates));
        _commands = commands ?? throw new global::System.ArgumentNullException(nameof(commands));
        _clock = clock ?? throw new global::System.ArgumentNullException(nameof(clock));
        // Without a poster, callbacks run inline on whatever thread raised the change. With one,
        // update and live reports are marshalled before they touch bound properties.
        _post = post ?? (a => a());
        _log = log;
        WarmUpRow = new WarmUpRowViewModel(model, clock,
            scheduler ?? throw new global::System.ArgumentNullException(nameof(scheduler)));
        Notifications = new NotificationsViewModel(model, updates, clock, scheduler, _post);
        WarmUpRow.PropertyChanged += OnWarmUpRowChanged;

        CopyCommand = new RelayCommand(() => Run(TrayCommand.CopyLastResult), () => _commands.CanPerform(TrayCommand.CopyLastResult));
        ShowAgainCommand = new RelayCommand(() => Run(TrayCommand.ShowLastResultAgain), () => _commands.CanPerform(TrayCommand.ShowLastResultAgain));
        SettingsCommand = new RelayCommand(() => Run(TrayCommand.Settings));
        NotificationsCommand = new RelayCommand(OpenNotifications);
        PauseResumeCommand = new RelayCommand(() => Run(TrayCommand.TogglePause, closeFirst: false)); // stays open so the label can flip
        QuitCommand = new RelayCommand(() => Run(TrayCommand.Quit));
        // Install and Retry split on IsFailure, so at most one of them is enabled for a given
        // notice.
        InstallUpdateCommand = new RelayCommand(() => Run(TrayCommand.Updates), () => _update is { IsFailure: false });
        RetryUpdateCommand = new RelayCommand(() => Run(TrayCommand.Updates), () => _update?.IsFailure == true);
        DismissUpdateCommand = new RelayCommand(DismissUpdate, () => _update is not null);
        ToggleAppearanceCommand = new AsyncRelayCommand(ToggleAppearanceAsync);
        LiveToggleCommand = new RelayCommand(PerformLiveToggle, () => _liveToggle is { IsEnabled: true });

        _model.PropertyChanged += OnModelChanged;
        _updates.StateChanged += OnUpdatesChanged;
        if (_live is not null)
        {
            _live.Live.PropertyChanged += OnLiveChanged;
            _live.Setup.PropertyChanged += OnLiveChanged;
            if (_live.Calls is { } calls) calls.PropertyChanged += OnLiveChanged;
        }
        // Runs last because Refresh calls NotifyCanExecuteChanged on every command; before the
        // commands are assigned it would hit null references. The subscriptions above are already
        // in place, so nothing raised during this first read is missed.
        Refresh();
    }

    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public bool IsPaused { get => _isPaused; private set => SetProperty(ref _isPaused, value); }
    public bool IsDark { get => _isDark; private set => SetProperty(ref _isDark, value); }
    /// <summary>The compact in-flow label — a spoken shortcut display for the shortcut
    /// mode (never a value the UI must parse back), the bare corner+seconds summary
    /// otherwise (macOS parity, where the count is a spoken value text).</summary>
    public string TriggerSummary { get => _triggerSummary; private set => SetProperty(ref _triggerSummary, value); }

    /// <summary>The trigger's full assistive value ("Shortcut: Ctrl+Alt+L" / "Corner:
    /// Top left, 1.5 seconds") for the dropdown button's accessible name — narrator
    /// reads it on focus, matching macOS which speaks the same mode-aware summary.</summary>
    public string TriggerSpokenValue { get => _triggerSpokenValue; private set => SetProperty(ref _triggerSpokenValue, value); }

    /// <summary>The flat, grouped trigger choices.</summary>
    public IReadOnlyList<PopoverDropdownItem> TriggerItems
    {
        get => _triggerItems;
        private set
        {
            // Refresh rebuilds this list on every tick and model change. Comparing element by
            // element keeps an unchanged list from raising PropertyChanged and rebinding the
            // dropdown once a second.
            if (!global::System.Linq.Enumerable.SequenceEqual(_triggerItems, value)) SetProperty(ref _triggerItems, value);
        }
    }
    /// <summary>True when this PC has found the direct companion on the network.
    /// The popover's output choice appears only while this is true.</summary>
    public bool CompanionOffered { get => _companionOffered; set { _companionOfferedOverride = value; Refresh(); } }
    /// <summary>True when pairing is configured and the direct listener has been seen
    /// recently. Mirrors <c>AppModel.CompanionOffered</c>; the row never contacts the LAN.</summary>
    private bool ModelOffersCompanion => _model.CompanionPairing is not null && _model.CompanionOffered;
    /// <summary>Externally observed companion reachability for focused VM tests. Null
    /// means use the live model signal.</summary>
    public bool CompanionPaired => _companionPairedOverride ?? _model.CompanionPaired;

    internal void SetCompanionPairedForTesting(bool? paired)
    {
        // Passing null hands CompanionPaired back to the live model signal.
        _companionPairedOverride = paired;
        Refresh();
    }

    /// <summary>True exactly when the Output row is present — true iff a companion is
    /// offered, so a desktop without one never shows a row that cannot be chosen.</summary>
    public bool OutputRowVisible => CompanionOffered;

    /// <summary>The visible spoken-output voice choices — "On this PC" then "Companion app"
    /// — always grouped in the menu and exposed with selected-phrase context.</summary>
    public IReadOnlyList<OutputSegment> OutputSegments
    {
        get => _outputSegments;
        // Same guard as TriggerItems: the segments are rebuilt on every Refresh but only announced
        // when an element differs.
        private set { if (!global::System.Linq.Enumerable.SequenceEqual(_outputSegments, value)) SetProperty(ref _outputSegments, value); }
    }
    /// <summary>The shared warm-up button and its progress run — the whole
    /// in-flow presentation of the first-launch retry.</summary>
    public WarmUpRowViewModel WarmUpRow { get; }
    /// <summary>True when neither the engine nor a warm-up is live and the warm-up row
    /// is not visible, so the unavailable notice is shown instead of a second control.</summary>
    public bool OcrUnavailable { get => _ocrUnavailable; private set => SetProperty(ref _ocrUnavailable, value); }
    /// <summary>The most recent result rendered as the popover's calm preview card,
    /// or null before the first completed analysis.</summary>
    public LastResultCard? LastResult { get => _lastResult; private set => SetProperty(ref _lastResult, value); }
    /// <summary>The one-line update notice and its single control, or null when there is
    /// nothing to show. Version-aware: dismissing one version's offer or failure stays
    /// down until a *different* condition — a newer version, or a failed check going
    /// back to something else.</summary>
    public UpdateNoticeContent? Update
    {
        get => _update;
        private set => SetProperty(ref _update, value);
    }

    /// <summary>The display action: "Resume" while paused, "Pause" otherwise.</summary>
    public string PauseResumeText { get => _pauseResumeText; private set => SetProperty(ref _pauseResumeText, value); }

    /// <summary>A one-line validation or save failure, or null when the last change was
    /// accepted. The popover stays usable because every change rolls back.</summary>
    public string? ErrorText { get => _errorText; private set => SetProperty(ref _errorText, value); }

    public IRelayCommand CopyCommand { get; }
    public IRelayCommand ShowAgainCommand { get; }
    public IRelayCommand SettingsCommand { get; }
    /// <summary>Closes the popover and opens the notifications page.</summary>
    public IRelayCommand NotificationsCommand { get; }
    public NotificationsViewModel Notifications { get; }
    private void OpenNotifications()
    {
        if (_disposed) return;
        // Request the normal dismissal first, THEN present.
        CloseRequested?.Invoke();
        _model.PresentNotifications();
    }
    public IRelayCommand PauseResumeCommand { get; }
    public IRelayCommand QuitCommand { get; }
    public IRelayCommand InstallUpdateCommand { get; }
    public IRelayCommand RetryUpdateCommand { get; }
    public IRelayCommand DismissUpdateCommand { get; }
    public IAsyncRelayCommand ToggleAppearanceCommand { get; }
    /// <summary>True when the service is announcing maintenance; a banner then shows the message.</summary>
    public bool UnderMaintenance { get => _underMaintenance; private set => SetProperty(ref _underMaintenance, value); }
    /// <summary>The one-line service-provided message; null when the banner is hidden.</summary>
    public string? MaintenanceMessage { get => _maintenanceMessage; private set => SetProperty(ref _maintenanceMessage, value); }

    /// <summary>The live toggle's current per-state presentation, or null while
    /// the live host is absent.</summary>
    public LiveToggleState? LiveToggle { get => _liveToggle; private set => SetProperty(ref _liveToggle, value); }
    public IRelayCommand LiveToggleCommand { get; }

    /// <summary>False while a pending incoming-call prompt takes the toggle's slot in
    /// the popover row — the existing control hides itself instead of overlapping.</summary>
    public bool LiveToggleVisible { get => _liveToggleVisible; private set => SetProperty(ref _liveToggleVisible, value); }
    /// <summary>The in-place incoming-call prompt shown in the toggle's slot; null when
    /// none is pending.</summary>
    public LiveCallPrompt? CallPrompt { get => _callPrompt; private set => SetProperty(ref _callPrompt, value); }
    /// <summary>The pending call's auto-start countdown, or null when idle.</summary>
    public LiveCallCountdown? CallCountdown { get => _callCountdown; private set => SetProperty(ref _callCountdown, value); }
    /// <summary>The one-line note shown when an incoming call's auto-start could not be
    /// honoured; hidden while a call prompt is pending.</summary>
    public string? AutoStartFailure { get => _autoStartFailure; private set => SetProperty(ref _autoStartFailure, value); }

    /// <summary>Responds to the pending call prompt.</summary>
    public void RespondToCallPrompt(bool primary) => _live?.Calls?.Respond(primary);

    /// <summary>Tells the call coordinator whether the pointer is over the in-place prompt.</summary>
    public void SetCallPromptHovered(bool hovered) => _live?.Calls?.SetPromptHovered(hovered);

    private void PerformLiveToggle()
    {
        // Re-checks the enabled state at execution time, because the command's CanExecute may not
        // have been re-evaluated since the live state last changed.
        if (_live is null || _liveToggle is not { IsEnabled: true } state) return;
        switch (state.Action)
        {
            case LiveToggleAction.Toggle:
                _live.Live.Toggle();
                break;
            case LiveToggleAction.OpenSetup: // "Open settings <gear>": one discrete route.
                CloseRequested?.Invoke();
                // Only an Account destination opens the Account tab; every other destination
                // opens the Live tab.
                _live.OpenSettings(state.Destination == LiveFixDestination.Account
                    ? SettingsTab.Account : SettingsTab.Live);
                break;
        }
    }

    private void OnLiveChanged(object? sender, PropertyChangedEventArgs e)
        => _post(() => { if (!_disposed) RefreshLive(); });

    private void RefreshLive()
    {
        var l = _live;
        if (l is null) return;
        LiveToggle = LiveToggleState.Resolve(l.Live.State, l.IsSignedIn(), l.Setup.State,
            l.Live.SessionOrigin?.IsCallTriggered == true, _model.LiveUsageLimit,
            _model.ServiceUnderMaintenance);
        CallPrompt = l.Calls?.Prompt;
        LiveToggleVisible = CallPrompt is null; // the prompt takes the toggle's slot
        CallCountdown = l.Calls?.Countdown;
        // The failure note is suppressed while a prompt is pending, so the slot shows one thing at
        // a time.
        AutoStartFailure = CallPrompt is null ? l.Calls?.AutoStartFailure : null;
        // The command's availability follows LiveToggle.IsEnabled, which was just re-resolved.
        LiveToggleCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Raised when the popover should dismiss — by a command, Escape, or focus
    /// leaving it — so the window layer owns closing it.</summary>
    public event global::System.Action? CloseRequested;

    /// <summary>Called by the window each time the popover appears: closes the trigger
    /// dropdown, clears a stale error, rechecks companion presence and re-reads the
    /// model so state that changed while hidden is current.</summary>
    public void Opened()
    {
        Dropdown.Close();
        // Clearing the error on every open means a failure is shown only during the popover
        // session where it happened.
        ErrorText = null;
        // Asked before the Refresh below, so that Refresh reads whatever companion signal the
        // recheck has already updated.
        _model.RecheckCompanionPresence();
        Refresh();
    }

    /// <summary>Called by the window when the popover hides: closes the dropdown and
    /// tells a pending call prompt it is no longer shown.</summary>
    public void Closed()
    {
        // Closing also dismisses the dropdown, so it never reopens attached to a hidden popover.
        Dropdown.Close();
        _live?.Calls?.PromptClosed();
    }

    /// <summary>Opens or closes the grouped trigger choices with the current one
    /// selected; choosing an item commits it through AppModel.</summary>
    public void ToggleTriggerDropdown()
    {
        if (_disposed) return;
        var items = TriggerItems;
        // FindIndex returns -1 when no item is selected. Clamping opens the dropdown on the first
        // item instead.
        var selected = global::System.Math.Max(0, items.ToList().FindIndex(i => i.IsSelected));
        // The callback indexes the list captured at open time, so a Refresh while the dropdown is
        // open cannot shift which item a chosen index means.
        Dropdown.Toggle(items.Count, selected, index =>
        {
            // The task is discarded. SaveAsync catches every exception from the settings update
            // and reports it through ErrorText instead.
            if (index >= 0 && index < items.Count) _ = CommitTriggerAsync(items[index].Id);
        });
    }

    /// <summary>One-second cadence tick: re-reads derived state (pause target, countdown rollover).</summary>
    public void Tick() => Refresh();

    /// <summary>Toggles only the two current light/dark appearances.</summary>
    public async Task ToggleAppearanceAsync()
    {
        if (_disposed) return;
        await SaveAsync(_model.Settings with { UseDarkAppearance = !_model.Settings.UseDarkAppearance }).ConfigureAwait(true);
    }

    /// <summary>Commits one trigger value. Unknown or no-op identifiers change nothing.</summary>
    public async Task CommitTriggerAsync(string id)
    {
        if (_disposed) return;
        var proposed = PopoverDropdown.Apply(_model.Settings, id);
        // AppSettings is a record, so == compares values. A choice that matches the current
        // settings skips the save and leaves ErrorText as it is.
        if (proposed is null || proposed == _model.Settings) return;
        await SaveAsync(proposed).ConfigureAwait(true);
    }

    /// <summary>Chooses a spoken-output destination. Companion is ignored — rather than
    /// silently mislabelled — whenever this desktop has no companion to speak from.</summary>
    public async Task SelectOutputAsync(OutputTarget target)
    {
        // Companion can only be chosen while paired, and choosing the current target is not saved
        // again.
        if (_disposed || !PopoverOutputLogic.CanChoose(target, CompanionPaired)
            || _model.Settings.OutputTarget == target) return;
        await SaveAsync(_model.Settings with { OutputTarget = target }).ConfigureAwait(true);
    }

    private async Task SaveAsync(AppSettings proposed)
    {
        try
        {
            // Resuming on the captured context keeps the ErrorText writes and the Refresh below on
            // the thread that started the change.
            await _model.UpdateSettingsAsync(proposed).ConfigureAwait(true);
            ErrorText = null;
        }
        catch (SettingsUpdateException e)
        {
            ErrorText = e.Message; // already the exact settings copy
        }
        catch (SettingsValidationException)
        {
            ErrorText = "ValneLio couldn’t save that change. Try again.";
        }
        catch (global::System.Exception e)
        {
            // Only the exception type is logged, not its message.
            _log?.Log(LogCategory.Settings, LogLevel.Error,
                $"Popover settings change failed; errorType={e.GetType().Name}");
            ErrorText = "ValneLio couldn’t save that change. Try again."; // rolled back already
        }
        // Runs on success and failure alike, so the popover re-reads whichever settings the model
        // now holds.
        Refresh();
    }

    /// <summary>Dismisses the notice, version-aware: an offer or a failure for one
    /// version stays down until a *different* condition appears — a newer version, a
    /// failed check going back to something else — so a dismissal survives the
    /// ordinary repeats the host replays on every report.</summary>
    private void DismissUpdate()
    {
        var displayed = _update;
        if (displayed is null) return;
        if (displayed.IsFailure)
            _failureDismissed = true;
        else
            _dismissedVersion = displayed.NewVersion ?? "";
        Refresh();
    }

    private void Run(TrayCommand command, bool closeFirst = true)
    {
        if (closeFirst) CloseRequested?.Invoke();
        _commands.Perform(command);
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

    private void OnWarmUpRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only visibility feeds OcrUnavailable; other warm-up row changes need no re-read.
        if (e.PropertyName == nameof(WarmUpRowViewModel.IsVisible)) Refresh();
    }

    private void OnUpdatesChanged() => _post(() =>
    {
        if (_disposed) return;
        // Any update report re-arms failure notices. A dismissed version is kept, so only a
        // different version shows again.
        _failureDismissed = false;
        Refresh();
    });

    private void Refresh()
    {
        if (_disposed) return;
        var settings = _model.Settings;
        StatusText = TrayDisplayStates.Label(TrayDisplayStates.Resolve(settings.Paused, _model.State));
        IsPaused = settings.Paused;
        IsDark = settings.UseDarkAppearance;
        PauseResumeText = settings.Paused ? "Resume" : "Pause";
        TriggerSummary = TriggerSummaryFor(settings);
        TriggerSpokenValue = settings.ActivationMode == ActivationMode.Hotkey
            ? PopoverDropdown.SpokenShortcut(settings.HotKey)
            : TriggerSummary;
        TriggerItems = PopoverDropdown.TriggerItems(settings);
        // OutputRowVisible is computed from CompanionOffered and has no field of its own. It needs
        // a separate notification whenever SetProperty reports a change.
        if (SetProperty(ref _companionOffered, _companionOfferedOverride ?? ModelOffersCompanion, nameof(CompanionOffered)))
            OnPropertyChanged(nameof(OutputRowVisible));
        OutputSegments = PopoverOutputLogic.Segments(settings.OutputTarget, CompanionPaired);
        // Unavailable only when the engine is not ready, no warm-up is pending and the warm-up row
        // is hidden. Otherwise the row or the engine covers it.
        OcrUnavailable = !_model.OcrReady && !_model.OcrWarmUpPending && !WarmUpRow.IsVisible;
        // Rebuilt on each Refresh, and the one-second Tick keeps the relative age on the card
        // moving.
        LastResult = _model.LastAnalysis is { } last ? Card(last) : null;
        Update = BuildUpdate();
        UnderMaintenance = _model.ServiceUnderMaintenance;
        MaintenanceMessage = MaintenanceBanner.Message(_model.MaintenanceMessage);
        // Model properties such as LiveUsageLimit and maintenance feed the live toggle, so a model
        // change re-resolves it here as well as on live events.
        RefreshLive();
        // Commands read _update and the tray command state, so their CanExecute is re-raised after
        // every re-read.
        CopyCommand.NotifyCanExecuteChanged();
        ShowAgainCommand.NotifyCanExecuteChanged();
        InstallUpdateCommand.NotifyCanExecuteChanged();
        RetryUpdateCommand.NotifyCanExecuteChanged();
        DismissUpdateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The compact trigger label: the shortcut label for the shortcut mode,
    /// the bare corner+seconds summary for hover-corner.</summary>
    public static string TriggerSummaryFor(AppSettings settings)
        => settings.ActivationMode == ActivationMode.Hotkey
            ? TrayMenu.ShortcutLabel(settings.HotKey)
            : $"{TrayMenu.CornerLabel(settings.Corner)} · {settings.DwellSeconds.ToString("0.0", global::System.Globalization.CultureInfo.InvariantCulture)}s";

    /// <summary>Renders an analysis as the preview card with its relative age.</summary>
    private LastResultCard Card(LastAnalysis last)
    {
        var age = RelativeAge.Text(last.At, _clock.UtcNow);
        return new LastResultCard(last.Result, RelativeAge.Eyebrow(age), age);
    }

    /// <summary>The notice content for this render, or null when nothing should show.
    /// A failed check yields a retry-capable notice — deliberately NOT a condition for
    /// the OCR-unavailable notice, which governs text reading alone.</summary>
    private UpdateNoticeContent? BuildUpdate()
    {
        // Never display over an active analysis.
        if (_model.State != AnalysisState.Idle) return null;
        var content = UpdateNoticeContent.From(_updates.State, _updates.AvailableVersion, "7.3.0");
        if (content is null) return null;
        if (content.IsFailure)
            return _failureDismissed ? null : content;
        // Dismissal asserts knowledge of THIS version's offer: a different
        // version (a newer build replacing the pending one) must show.
        return _dismissedVersion == (content.NewVersion ?? "") ? null : content;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before unsubscribing, so callbacks already posted through _post and running later
        // see it and return. A second Dispose call returns early.
        _disposed = true;
        // Removes the same handlers the constructor attached, so the model and services stop
        // holding this instance.
        _model.PropertyChanged -= OnModelChanged;
        _updates.StateChanged -= OnUpdatesChanged;
        if (_live is not null)
        {
            _live.Live.PropertyChanged -= OnLiveChanged;
            _live.Setup.PropertyChanged -= OnLiveChanged;
            if (_live.Calls is { } calls) calls.PropertyChanged -= OnLiveChanged;
        }
        WarmUpRow.PropertyChanged -= OnWarmUpRowChanged;
        WarmUpRow.Dispose();
        Notifications.Dispose();
        Dropdown.Close();
    }
}
