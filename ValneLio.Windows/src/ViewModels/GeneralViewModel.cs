using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// Settings → General (lifecycle.md §4.5): startup, notification area and updates.
/// </summary>
public sealed class GeneralViewModel : SettingsSectionViewModel
{
    public const string LaunchAtLoginTitle = "Launch at sign-in";
    public const string LaunchAtLoginHelper = "Mirrors Windows Settings → Apps → Startup";

    public const string ShowInTrayTitle = "Show in the notification area";
    public const string ShowInTrayHelper = "ValneLio keeps running when this is off";

    public const string UpdatesTitle = "Automatic updates";
    public const string UpdatesHint = "Updates keep your settings and keep you signed in.";
    public const string AutomaticChecksHelp = "Checks once a day. ValneLio asks before installing anything.";

    private readonly IUpdateService _updates;
    private readonly IClock _clock;
    private readonly Action<Action> _post;

    public GeneralViewModel(
        ISettingsSink sink,
        IUpdateService updates,
        IClock clock,
        Action<Action>? post = null,
        ILogSink? log = null)
        : base(sink, log)
    {
        _updates = updates ?? throw new ArgumentNullException(nameof(updates));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // With no poster supplied, callbacks run inline on whatever thread the updater raises
        // StateChanged from.
        _post = post ?? (static a => a());

        CheckNowCommand = new RelayCommand(CheckNow);
        // Enabled only while PendingUpdate is non-null. OnUpdatesChanged re-queries it after each
        // updater change.
        InstallUpdateCommand = new RelayCommand(() => _updates.Install(), () => PendingUpdate is not null);
        _updates.StateChanged += OnUpdatesChanged;
    }

    public bool LaunchAtLogin => Settings.LaunchAtLogin;
    public bool ShowInTray => Settings.ShowInMenuBar;

    /// <summary>
    /// The status-only lines stated in Mac's larger type so both platforms get the
    /// same emphasis decision when the sentence changes. The action carries its own
    /// wording — lifecycle.md §4.7: no FULL help twice.
    /// </summary>
    public string StartupStatus => GeneralPaneLogic.StartupStatus(LaunchAtLogin);

    public string UpdatesStatus => GeneralPaneLogic.UpdatesStatus(PendingUpdate is not null);

    public string VersionText => "Version 7.3.0 · " + LastCheckedText;

    public string LastCheckedText => _updates.LastChecked is { } at
        ? "Last checked " + LastChecked(at, _clock.UtcNow)
        : NotCheckedYet;

    public const string NotCheckedYet = "Not checked yet on this computer";

    /// <summary>
    /// The visible update — null unless the updater reports one available or
    /// installing (release.md §7.16, parity.md §7.1).
    /// </summary>
    public UpdateNoticeContent? PendingUpdate
    {
        get
        {
            var state = _updates.State;
            // Any other updater state hides the card entirely.
            if (state is not (UpdateState.Available or UpdateState.Installing)) return null;
            return UpdateNoticeContent.From(_updates.State, _updates.AvailableVersion, "7.3.0");
        }
    }

    /// <summary>Default announced detail — the button's label owns the action
    /// (lifecycle.md §4.6).</summary>
    public string? UpdateCardDetail => PendingUpdate?.CardDetail(LastCheckedText);

    public bool AutomaticChecks
    {
        get => _updates.AutomaticChecks;
        set
        {
            // Writing an equal value is a no-op, so a binding echo neither re-sets the updater nor
            // raises a change.
            if (_updates.AutomaticChecks == value) return;
            _updates.AutomaticChecks = value;
            OnPropertyChanged();
        }
    }

    public IRelayCommand CheckNowCommand { get; }
    public IRelayCommand InstallUpdateCommand { get; }

    public Task<bool> SetLaunchAtLoginAsync(bool on) =>
        ApplyAsync(s => s with { LaunchAtLogin = on });

    public Task<bool> SetShowInTrayAsync(bool on) =>
        ApplyAsync(s => s with { ShowInMenuBar = on });

    /// <summary>Fires when the visible container opens, so the update line is current.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(LastCheckedText));
        OnPropertyChanged(nameof(UpdateCardDetail));
    }

    private void CheckNow()
    {
        _updates.CheckNow();
        // The lines refresh right away. Later results of the check arrive through
        // OnUpdatesChanged.
        Refresh();
    }

    private void OnUpdatesChanged()
    {
        _post(() =>
        {
            if (_disposed) return;                 // a queued callback may land after closure
            Refresh();
            OnPropertyChanged(nameof(PendingUpdate));
            OnPropertyChanged(nameof(UpdatesStatus));
            OnPropertyChanged(nameof(AutomaticChecks));
            InstallUpdateCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>
    /// Release.md §7.16: the age word is a pure function of the stamp and now.
    /// </summary>
    public static string LastChecked(DateTimeOffset? at, DateTimeOffset now)
    {
        // A null stamp reads "never".
        if (at is not { } a) return "never";
        // A stamp later than now gives a negative span, which falls under one minute and reads
        // "just now".
        var seconds = now - a;
        if (seconds < TimeSpan.FromMinutes(1)) return "just now";
        // Units are truncated, not rounded. For example, 119 seconds gives 1 minute, 1 h 59 m
        // gives "1 hour ago", and 36 hours gives "1 day ago".
        if (seconds < TimeSpan.FromHours(1)) return Plural((int)seconds.TotalMinutes, "minute");
        if (seconds < TimeSpan.FromDays(1)) return Plural((int)seconds.TotalHours, "hour");
        return Plural((int)seconds.TotalDays, "day");
    }

    /// <summary>
    /// For example, 1 gives "1 minute ago" and 5 gives "5 minutes ago".
    /// </summary>
    private static string Plural(int n, string unit) => n == 1 ? "1 " + unit + " ago" : $"{n} {unit}s ago";

    private bool _disposed;
    public override void Dispose()
    {
        if (_disposed) return;
        // The flag is set before unsubscribing, so a callback already queued through _post returns
        // without touching the view.
        _disposed = true;
        _updates.StateChanged -= OnUpdatesChanged;
        base.Dispose();
    }
}
