using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;
using ValneLio.Live.Audio;
using ValneLio.Live.Presentation;
using ValneLio.Live.Profile;
using ValneLio.Live.Session;
using ValneLio.Live.Speech;
using ValneLio.Windows.Overlay;
using ValneLio.Windows.Startup;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// The Live-owned collaborators of <see cref="LiveSettingsViewModel"/>, beyond what <see cref="AppModel"/>
/// and the settings sink already carry: the session setup, the <see cref="LiveSessionController"/>,
/// the running-process listing, the per-app path resolver, the microphone-settings opener, the Live
/// <see cref="LiveHotkeys"/>, the <see cref="LiveProfileService"/>, the <see cref="GpuAdapterInfo"/>
/// inventory and the <see cref="AudioOutputMonitor"/>.
/// </summary>
public sealed record LiveSettingsServices(
    LiveSetup Setup,
    LiveSessionController Controller,
    Func<IReadOnlyList<string>> RunningImages,
    Func<string, string>? AppPath                          = null,
    Action? OpenMicrophoneSettings                         = null,
    LiveHotkeys? Hotkeys                                   = null,
    LiveProfileService? Profile                            = null,
    Func<IReadOnlyList<GpuAdapterInfo>>? GpuAdapters       = null,
    AudioOutputMonitor? AudioOutput                        = null);

/// <summary>
/// View model for the Settings window — one container with sidebar tabs. Every setting is bound
/// two-way to its section view model, and each of those persists itself through
/// ModelSettingsSink to the single AppModel. The tabs are General, Live and Account.
/// </summary>
public sealed class SettingsViewModel : ObservableObject, IDisposable
{
    public const string WindowTitle = "ValneLio Settings";

    private readonly AppModel _model;
    private readonly ModelSettingsSink _sink;
    private SettingsTab _selectedTab;
    private bool _checking, _disposed, _opened;
    /// <summary>
    /// The order of this array fixes the tab indices, the order of TabOptions and TabAutomationIds,
    /// and which way content slides between tabs.
    /// </summary>
    private readonly SettingsTab[] _tabs = { SettingsTab.General, SettingsTab.Live, SettingsTab.Account };

    public SettingsViewModel(
        AppModel model, IUpdateService updates, IClock clock, AccountServices account,
        IOverlayScheduler scheduler,
        Action<Action>? post = null, Func<bool>? reduceTransparency = null, ILogSink? log = null,
        // The auto-dismiss countdown's timer, injectable so tests drive the window synchronously.
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        LiveSettingsServices? live = null)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _sink = new ModelSettingsSink(model);
        General = new GeneralViewModel(_sink, updates, clock, post, log);
        OutputDevice = new OutputDeviceViewModel(model, _sink, log);
        Output = new OutputViewModel(
            _sink, reduceTransparency, log,
            effectiveTarget: () => model.EffectiveOutputTarget, phonePaired: () => model.CompanionPaired,
            cardPositions: model.CardPositions);
        Analyse = new AnalyseViewModel(model, _sink, clock, scheduler, log);
        Account = new AccountViewModel(
            model, account, clock, post, delay, log,
            companion: model.CompanionPairing is { } manager
                ? new CompanionCardViewModel(manager, clock, scheduler)
                : null);

        // The Live services are handed in by the owner of the sessions — null in presets and tests,
        // which leave the Live panes out.
        if (live is not null)
        {
            Live = new LiveSettingsViewModel(
                _sink, live.Setup, live.Controller, live.RunningImages, log, model.SetRecordingShortcut,
                live.AppPath, live.OpenMicrophoneSettings, live.Hotkeys, live.Profile,
                live.GpuAdapters, live.AudioOutput);
            Live.ShowAccountRequested += () => SelectedTab = SettingsTab.Account;
            Live.UsageLimit = () => model.LiveUsageLimit;
            Live.UnderMaintenance = () => model.ServiceUnderMaintenance;
            Live.PropertyChanged += OnLiveChanged;
            // Seeded from the starting state so that OnLiveChanged reacts only to later changes in
            // whether Live is set up.
            _liveSetUp = !Live.SetupBannerReplacesTab;

            LiveCard = new LiveCardViewModel(Live, model, Analyse.Trigger, Account, clock, scheduler);
            // The card's sign-in links open the same window-local Account hop.
            LiveCard.ShowAccountRequested += () => SelectedTab = SettingsTab.Account;
            // The hop goes through SelectedTab, which folds Analyse onto the Live tab with its
            // Analysis sub-page.
            LiveCard.OpenScreenCaptureRequested += () => SelectedTab = SettingsTab.Analyse;
        }

        // Titles come from TabTitle; automation ids are "settingsTab_" plus TabId.
        TabOptions = _tabs.Select(TabTitle).ToArray();
        TabAutomationIds = _tabs.Select(t => "settingsTab_" + TabId(t)).ToArray();
        Notifications = new NotificationsViewModel(model, updates, clock, scheduler, post);
        Notifications.AttentionRequested += ShowAttention;
        _model.PropertyChanged += OnModelChanged;
    }

    public NotificationsViewModel Notifications { get; }

    /// <summary>
    /// Raised whenever any source targets one of this window's named items. The window owns focus,
    /// scroll position and highlight timing; this view model only makes the target's tab active.
    /// </summary>
    public event Action<SettingsAttentionTarget>? AttentionRequested;

    /// <summary>
    /// Makes an attention target's tab active and reveals it. Selecting the same tab again still
    /// raises the event. The update target opens the General tab's update page first.
    /// </summary>
    public void ShowAttention(SettingsAttentionTarget target)
    {
        if (_disposed) return;
        // The update page is set before the tab changes, so the page is already in place when the
        // tab change is raised.
        if (target == SettingsAttentionTarget.Update) GeneralArea = GeneralArea.Updates;
        SelectedTab = SettingsAttention.Tab(target);
        // SelectedTab raises nothing when the tab is unchanged, so this event is the only signal
        // the window gets on a repeat target.
        AttentionRequested?.Invoke(target);
    }

    public GeneralViewModel General { get; }

    /// <summary>
    /// Whether the published service status marks the service as under maintenance.
    /// </summary>
    public bool UnderMaintenance => _model.ServiceUnderMaintenance;

    /// <summary>
    /// The banner message shown while <see cref="UnderMaintenance"/> holds.
    /// </summary>
    public string? MaintenanceMessage => MaintenanceBanner.Message(_model.MaintenanceMessage);
    public OutputDeviceViewModel OutputDevice { get; }
    public OutputViewModel Output { get; }
    public AnalyseViewModel Analyse { get; }
    public AccountViewModel Account { get; }

    /// <summary>
    /// The Live tab's Sessions view model. Null for presets and tests built without
    /// <see cref="LiveSettingsServices"/>.
    /// </summary>
    public LiveSettingsViewModel? Live { get; }

    /// <summary>
    /// The Live tab's Assist card. Null in presets and tests built without
    /// <see cref="LiveSettingsServices"/>.
    /// </summary>
    public LiveCardViewModel? LiveCard { get; }

    public IReadOnlyList<string> TabOptions { get; }

    /// <summary>
    /// Automation ids for the tab header and selector items, parallel to <see cref="TabOptions"/>.
    /// </summary>
    public IReadOnlyList<string> TabAutomationIds { get; }

    /// <summary>
    /// The human label of a tab: the member name, except the Live tab, which is titled "Assist".
    /// </summary>
    public static string TabTitle(SettingsTab tab) => tab switch
    {
        SettingsTab.Live => "Assist",
        _ => tab.ToString()
    };

    /// <summary>
    /// The tab's automation-id suffix (<c>settingsTab_{suffix}</c>): the member name, except the
    /// Live member, whose id is "Analysis".
    /// </summary>
    public static string TabId(SettingsTab tab) => tab switch
    {
        SettingsTab.Live => "Analysis",
        _ => tab.ToString()
    };

    public SettingsTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            // Analyse and Output are sub-pages of the Live tab: fold each onto the Live tab and
            // select its sub-page.
            if (value == SettingsTab.Analyse) { LiveSubTab = LiveSubTab.Analyse; value = SettingsTab.Live; }
            if (value == SettingsTab.Output) { LiveSubTab = LiveSubTab.Output; value = SettingsTab.Live; }
            // Read after the fold has moved the sub-page, so LiveSubTabLeft compares against the
            // page shown under the old tab.
            var before = ShownLiveSubTab;
            // Reselecting the current tab leaves TabTravel as it was and raises no change.
            if (_selectedTab == value) return;
            // Set before SetProperty raises the change, because TabTravel raises no notification
            // of its own and is read when SelectedTab changes.
            TabTravel = ContentSlideLogic.Travel(_selectedTab, value, _tabs);
            if (!SetProperty(ref _selectedTab, value)) return;
            OnPropertyChanged(nameof(SelectedTabIndex));
            LiveSubTabLeft(before);
            // Before the window opens, OpenedAsync seeds the Account visibility instead.
            if (_opened) Account.SetVisible(value == SettingsTab.Account);
        }
    }

    /// <summary>
    /// Which side the newly shown selected tab's content arrives from, set alongside
    /// <see cref="SelectedTab"/>.
    /// </summary>
    public SlideDirection TabTravel { get; private set; }

    /// <summary>
    /// The General area's shown page.
    /// </summary>
    public GeneralArea GeneralArea
    {
        get => _generalArea;
        set
        {
            if (_generalArea == value) return;
            // Computed from the old page before the field changes, and before the notification,
            // for the same reason as TabTravel.
            GeneralAreaTravel = ContentSlideLogic.Travel(_generalArea, value, GeneralPaneLogic.VisibleAreas);
            _generalArea = value;
            OnPropertyChanged(nameof(GeneralArea));
        }
    }

    /// <summary>
    /// Which side the newly shown General page arrives from, set alongside <see cref="GeneralArea"/>.
    /// </summary>
    public SlideDirection GeneralAreaTravel { get; private set; }

    private GeneralArea _generalArea;

    /// <summary>Zero-based position of the selected tab — the integer the stage navigators bind two-way.</summary>
    public int SelectedTabIndex
    {
        // If the selected tab is not in _tabs, IndexOf gives -1, and index 0 is reported instead.
        get => Math.Max(0, Array.IndexOf(_tabs, _selectedTab));
        set
        {
            // Values outside the tab range are ignored.
            if (value >= 0 && value < _tabs.Length) SelectedTab = _tabs[value];
        }
    }

    private LiveSubTab _liveSubTab;

    /// <summary>
    /// The Live sub-page the Live tab nests — the persisted pick. <see cref="ShownLiveSubTab"/> is the
    /// page the Live area actually shows now.
    /// </summary>
    public LiveSubTab LiveSubTab
    {
        get => _liveSubTab;
        set
        {
            // Travel is measured from the page actually shown, which can differ from the stored
            // pick. It is recomputed only when the pick changes.
            var before = ShownLiveSubTab;
            if (_liveSubTab != value)
                LiveSubTabTravel = ContentSlideLogic.Travel(before, value, Enum.GetValues<LiveSubTab>());
            if (!SetProperty(ref _liveSubTab, value)) return;
            RaiseLiveSubTabs();
            LiveSubTabLeft(before);
        }
    }

    /// <summary>
    /// Which side the newly shown <see cref="ShownLiveSubTab"/> content arrives from, set alongside
    /// <see cref="LiveSubTab"/>.
    /// </summary>
    public SlideDirection LiveSubTabTravel { get; private set; }

    /// <summary>
    /// The Live sub-pages the pane lays out, composed by <see cref="LivePaneLogic"/> from whether the
    /// Live view model is present.
    /// </summary>
    public IReadOnlyList<LiveSubTab> VisibleLiveSubTabs =>
        LivePaneLogic.VisibleSubTabs(Live is not null);

    /// <summary>The Live page actually shown now; see <see cref="LivePaneLogic.ShownSubTab"/>.</summary>
    public LiveSubTab ShownLiveSubTab => LivePaneLogic.ShownSubTab(_liveSubTab, VisibleLiveSubTabs);

    /// <summary>
    /// Display titles of the visible Live sub-tabs, for the Live tab's sub-tab bar.
    /// </summary>
    public IReadOnlyList<string> LiveSubTabOptions =>
        [.. VisibleLiveSubTabs.Select(LiveSubTabs.Title)];

    /// <summary>Zero-based position of the shown Live sub-page — the integer the sub-tab bar binds two-way.</summary>
    public int LiveSubTabIndex
    {
        // Positions count within the visible sub-tabs, not the enum. A shown page outside that
        // list reports 0.
        get => Math.Max(0, VisibleLiveSubTabs.ToList().IndexOf(ShownLiveSubTab));
        set
        {
            var tabs = VisibleLiveSubTabs;
            // Out-of-range indices are ignored.
            if (value >= 0 && value < tabs.Count)
                LiveSubTab = tabs[value];
        }
    }

    /// <summary>
    /// Whether the Live tab is showing the Analysis sub-page.
    /// </summary>
    public bool ShowsLiveAnalyse =>
        _selectedTab == SettingsTab.Live && ShownLiveSubTab == LiveSubTab.Analyse;

    /// <summary>
    /// Runs whenever the selection may have left a Live sub-page: releases the recording away from
    /// the Analysis page, flushes notes when leaving Sessions, and preloads the profile when
    /// arriving at Sessions.
    /// </summary>
    private void LiveSubTabLeft(LiveSubTab before)
    {
        // The sub-page actually shown now — none unless the Live tab is selected.
        var now = _selectedTab == SettingsTab.Live ? ShownLiveSubTab : (LiveSubTab?)null;

        // This releases the recording whenever Analysis is not on screen, including when another
        // tab is selected. It runs even when recording is already off.
        if (now != LiveSubTab.Analyse) Analyse.Trigger.SetRecording(false);
        // The flush and the preload fire only on a move off or onto PersonalContext, not on every call.
        if (before == LiveSubTab.PersonalContext && now != LiveSubTab.PersonalContext) Live?.FlushNotes();
        if (now == LiveSubTab.PersonalContext && before != LiveSubTab.PersonalContext) Live?.PreloadProfile();

        OnPropertyChanged(nameof(ShowsLiveAnalyse));
    }

    /// <summary>
    /// Notifies that the Live tab's visible sub-pages may have changed, and the sub-tab bar's
    /// indices with them.
    /// </summary>
    private void RaiseLiveSubTabs()
    {
        OnPropertyChanged(nameof(VisibleLiveSubTabs));
        OnPropertyChanged(nameof(ShownLiveSubTab));
        OnPropertyChanged(nameof(LiveSubTabOptions));
        OnPropertyChanged(nameof(LiveSubTabIndex));
        OnPropertyChanged(nameof(ShowsLiveAnalyse));
    }

    private bool _liveSetUp;

    private void OnLiveChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change in whether Live is set up matters here.
        var setUp = Live is { SetupBannerReplacesTab: false };
        // Live raises for any property, so the cached flag filters out everything except a change
        // in setup state.
        if (setUp == _liveSetUp) return;
        // Captured before the flag changes and before the notifications go out.
        var before = ShownLiveSubTab;
        _liveSetUp = setUp;
        RaiseLiveSubTabs();
        // The selection may stand on a sub-page that just changed.
        if (_selectedTab == SettingsTab.Live) LiveSubTabLeft(before);
    }

    /// <summary>
    /// What the Account tab's Service row shows: a contacting note during a check, otherwise
    /// AppModel.HealthMessage.
    /// </summary>
    public string ServiceStatus => _checking
        ? "Contacting the ValneLio analysis service…"
        : _model.HealthMessage;

    /// <summary>
    /// Records the window as open, seeds the selected tab's pane visibility and refreshes the
    /// status.
    /// </summary>
    public Task OpenedAsync(SettingsTab? tab = null, string? banner = null)
    {
        // The tab hop goes through the selector so the Analyse redirect holds here too.
        if (tab is { } t) SelectedTab = t;
        // Set after the tab hop, so the hop does not toggle Account visibility. The line below
        // seeds it once.
        _opened = true;
        Account.SetVisible(SelectedTab == SettingsTab.Account);
        Account.Banner = banner;
        General.Refresh();
        Activated();
        LiveCard?.StartPolling();
        return RefreshServiceAsync();
    }

    /// <summary>
    /// Re-reads the OS-sourced state a user may have fixed while the window was away — the
    /// companion presence and the microphone authorization.
    /// </summary>
    public void Activated()
    {
        if (_disposed) return;
        _model.RecheckCompanionPresence();
        _model.RefreshMicrophoneAuthorization();
    }

    /// <summary>
    /// Checks the service's health. Skipped when a check is already in flight or the window has
    /// been disposed.
    /// </summary>
    public async Task RefreshServiceAsync()
    {
        // A second call during a check returns at once. It does not wait for the check already
        // running.
        if (_disposed || _checking) return;
        SetChecking(true);
        // The finally clears the contacting note even when the check throws. The exception still
        // reaches the caller.
        try { await _model.CheckHealthAsync(); }
        finally { SetChecking(false); }
    }

    private void SetChecking(bool value)
    {
        _checking = value;
        // After disposal the flag is still reset, but no change is raised.
        if (!_disposed) OnPropertyChanged(nameof(ServiceStatus));
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property changed, so each branch also reacts
        // to it.
        if (!_disposed && e.PropertyName is nameof(AppModel.HealthMessage) or null or "")
            OnPropertyChanged(nameof(ServiceStatus));
        if (!_disposed && e.PropertyName is nameof(AppModel.EffectiveOutputTarget)
                or nameof(AppModel.CompanionPaired) or null or "")
            Output.CompanionStateChanged();
        // The maintenance banner tracks the published maintenance status.
        if (!_disposed && e.PropertyName is nameof(AppModel.ServiceUnderMaintenance)
            or nameof(AppModel.MaintenanceMessage) or null or "")
        {
            OnPropertyChanged(nameof(UnderMaintenance));
            OnPropertyChanged(nameof(MaintenanceMessage));
        }
        // A change in maintenance status reaches both the banner above and the Live view model.
        if (!_disposed && e.PropertyName is nameof(AppModel.ServiceUnderMaintenance)
            or nameof(AppModel.LiveUsageLimit) or null or "")
            Live?.ServiceStateChanged();
    }

    public void Dispose()
    {
        // Disposal is idempotent, and _disposed also silences the handlers that may still run.
        if (_disposed) return;
        _disposed = true;
        // The model's event holds a reference to this instance until the handler is removed.
        _model.PropertyChanged -= OnModelChanged;
        // Unhooked before Notifications is disposed, so nothing it raises during disposal reaches
        // ShowAttention.
        Notifications.AttentionRequested -= ShowAttention;
        Notifications.Dispose();
        General.Dispose();
        OutputDevice.Dispose();
        Output.Dispose();
        Analyse.Dispose();
        Account.Dispose();
        LiveCard?.Dispose();
        if (Live is not null)
        {
            // Unhooked before the flush, so any change the flush raises does not run
            // OnLiveChanged.
            Live.PropertyChanged -= OnLiveChanged;
            // Flush the typed notes before the Live view model goes away.
            Live.FlushNotes();
            Live.Dispose();
        }
        // The sink goes last, after every section built on it, including the Live flush just
        // above.
        _sink.Dispose();
    }
}
