using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValneLio.Core.Analysis;
using ValneLio.Core.Auth;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// The Account pane: sign-in, the usage gauge, the invite-code entry, device
/// takeover, and linking or unlinking logins.
///
/// Owns which of the persisted AuthState cases is showing, the open InviteIssue,
/// and the link, unlink and sign-out completions. A view reads the state back;
/// it never decides anything about the state machine.
/// </summary>
public sealed class AccountViewModel : ObservableObject, IDisposable
{
    /// <summary>How often the usage gauge's reading is re-asked while the pane
    /// is open and signed in.</summary>
    public static readonly TimeSpan UsagePollInterval = TimeSpan.FromSeconds(30);

    private readonly AppModel _model;
    private readonly AccountServices _services;
    private readonly IClock _clock;
    private readonly Action<Action> _post;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ILogSink? _log;
    private readonly TimeZoneInfo _timeZone;
    private readonly global::System.Globalization.CultureInfo _culture;

    // Async completions (issue write-back, provider load) are tracked so a
    // test can join them without parking on a real clock (SettleAsync).
    private readonly List<Task> _work = [];

    public ILogSink? Log => _log;

    // Banner message when non-null. Independent of the pane's visibility.
    private string? _banner;
    public string? Banner
    {
        get => _banner;
        set
        {
            if (SetProperty(ref _banner, value))
                OnPropertyChanged(nameof(HasBanner));
        }
    }
    public bool HasBanner => !string.IsNullOrEmpty(_banner);

    // Whether the pane is open; set through SetVisible.
    private bool _visible;
    public bool IsVisible => _visible;

    // The phone panel's card, told whether it is on screen by UpdatePolling.
    public CompanionCardViewModel? Companion { get; }

    // Whether the phone panel is toggled open; only reported while signed in
    // and while the companion card is shown.
    private bool _phoneInFront;
    public bool PhoneInFront
    {
        // The stored toggle survives while the card is hidden, but it is only reported under both
        // conditions.
        get => _phoneInFront && Root == AccountRoot.SignedIn && (Companion?.IsShown ?? false);
        set
        {
            if (_phoneInFront == value) return;
            _phoneInFront = value;
            OnPropertyChanged(nameof(PhoneInFront));
        }
    }

    // The usage poll. Runs only while the pane is visible and signed in;
    // stopped from SetVisible(false), Dispose, and from Refresh() the instant
    // the state leaves SignedIn.
    private CancellationTokenSource? _pollCts;
    public bool IsPollingUsage => _pollCts is not null;

    public void SetVisible(bool visible)
    {
        // Repeat calls with the same value do nothing. Showing loads providers; hiding saves any
        // open pass edit.
        if (_disposed || _visible == visible) return;
        _visible = visible;
        if (visible) Track(_services.Providers.LoadAsync());
        else Profile.EndPassEdit(revert: false);
        UpdatePolling();
        OnPropertyChanged(nameof(IsVisible));
    }

    public AccountViewModel(
        AppModel model,
        AccountServices services,
        IClock clock,
        Action<Action>? post = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        ILogSink? log = null,
        TimeZoneInfo? timeZone = null,
        global::System.Globalization.CultureInfo? culture = null,
        CompanionCardViewModel? companion = null)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        Companion = companion;
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // The default runs the action inline on whichever thread raised the service event. A host
        // passes its own post to marshal Refresh elsewhere.
        _post = post ?? (static a => a());
        _delay = delay ?? Task.Delay;
        _log = log;
        _timeZone = timeZone ?? TimeZoneInfo.Local;
        _culture = culture ?? global::System.Globalization.CultureInfo.CurrentCulture;

        Invite = new InviteViewModel(services.Api, _delay, log);
        Profile = new ProfileViewModel(services, _delay, log);
        // Invite state feeds SignupMode, SignedOutView, the tiles and CanSignIn. Any invite change
        // therefore re-raises everything and re-checks SignInCommand.
        Invite.PropertyChanged += (_, _) => RaiseAll();
        Profile.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Profile));

        RetryRestoreCommand = new AsyncRelayCommand(() => Track(_services.Auth.RetryRestoreAsync(CancellationToken.None)));
        CancelSignInCommand = new RelayCommand(CancelSignIn);
        RetryProvidersCommand = new AsyncRelayCommand(() => Track(_services.Providers.LoadAsync(force: true)));
        SignInCommand = new AsyncRelayCommand<AuthProvider>(SignInAsync, CanSignIn);
        ShowInviteCommand = new RelayCommand(() => SetInviteMode(true));
        BackToSignInCommand = new RelayCommand(() => SetInviteMode(false));
        ConfirmTakeoverCommand = new AsyncRelayCommand(ConfirmTakeoverAsync,
            () => !_services.Auth.TakeoverInFlight);
        // Refresh runs straight away rather than waiting for a StateChanged that would arrive
        // through _post.
        CancelTakeoverCommand = new RelayCommand(() => { _services.Auth.CancelTakeover(); Refresh(); },
            () => !_services.Auth.TakeoverInFlight);

        LinkCommand = new AsyncRelayCommand<AuthProvider>(LinkAsync);
        RequestUnlinkCommand = new RelayCommand<AuthProvider>(RequestUnlink);
        ConfirmUnlinkCommand = new AsyncRelayCommand(ConfirmUnlinkAsync);
        CancelUnlinkCommand = new RelayCommand(() => { _pendingUnlink = null; RaiseAll(); });
        SignOutCommand = new AsyncRelayCommand(SignOutAsync);

        _services.Auth.StateChanged += OnSessionChanged;
        _services.Providers.StateChanged += OnSessionChanged;
        _model.PropertyChanged += OnModelChanged;
        // This runs after subscribing, so the starting Root reflects the current session and a
        // change raised from here on is not missed.
        Refresh();
    }

    // ---- the pane's cases ----

    public AccountRoot Root { get; private set; }
    public string? ProgressText { get; private set; }

    public bool CanCancelSignIn => _services.Auth.State is AuthenticationState.Authorizing && _services.Flight.IsActive;

    // ---- sign-in ----

    public string? RestoreFailedMessage => (_services.Auth.State as AuthenticationState.RestoreFailed)?.Message ?? "";
    public IAsyncRelayCommand RetryRestoreCommand { get; }
    public IRelayCommand CancelSignInCommand { get; }

    public ProviderDirectoryState ProviderState => _services.Providers.State;

    public string? ProviderStatusText => ProviderState switch
    {
        ProviderDirectoryState.Loading => "Loading login providers…",
        ProviderDirectoryState.NoneEnabled => "No login providers are switched on yet. Check again in a moment.",
        ProviderDirectoryState.Unavailable => "Login providers are temporarily unavailable.",
        _ => null,
    };
    public bool ShowsProviderRetry => ProviderState is ProviderDirectoryState.NoneEnabled or ProviderDirectoryState.Unavailable;
    public string ProviderRetryLabel => ProviderState is ProviderDirectoryState.NoneEnabled ? "Check again" : "Retry";
    public IAsyncRelayCommand RetryProvidersCommand { get; }

    private IReadOnlyList<AuthProvider> DirectoryProviders => ProviderState is ProviderDirectoryState.Loaded loaded
        ? loaded.Providers : [];

    // The open invite issue can override the signup mode the directory reports.
    private SignupMode SignupMode =>
        Invite.Issue is InviteIssue.Required ? SignupMode.Invite
        : (ProviderState as ProviderDirectoryState.Loaded)?.SignupMode ?? SignupMode.Closed;

    public SignedOutView SignedOutView => _inviteMode
        ? SignupMode == SignupMode.Closed ? SignedOutView.SignupClosed : SignedOutView.Invite
        : SignedOutView.SignIn;

    // Whether the invite-code screen is showing.
    private bool _inviteMode;

    // The invite link shows on the sign-in screen once providers are loaded,
    // unless signup already requires an invite.
    public bool ShowsInviteLink => !_inviteMode
        && DirectoryProviders.Count > 0
        && SignupMode != SignupMode.Invite;

    // On the invite screen the provider tiles stay disabled until the typed
    // code is accepted.
    public bool ProviderTilesEnabled => !_inviteMode || Invite.IsAccepted;

    public IReadOnlyList<ProviderTile> ProviderTiles =>
        SignedOutView == SignedOutView.SignupClosed
            ? [] // signup closed replaces the tiles, not just dims them
            : DirectoryProviders.Select(p => new ProviderTile(
                p,
                AccountCopy.Title(p),
                ProviderTilesEnabled,
                AccountCopy.ContinueWith(p),
                ProviderTilesEnabled ? "Opens your browser for a secure login"
                                     : "Available once your invite code is accepted")).ToArray();
    public string SignupClosedText => "We’re not accepting new accounts right now.";
    public InviteViewModel Invite { get; }
    public string? SignedOutError
    {
        get
        {
            var failure = _services.Auth.State is AuthenticationState.Failed failed
                ? failed.Message
                : _services.Auth.State is AuthenticationState.SignedOut
                    ? _services.Auth.ErrorMessage
                    : null;
            return failure;
        }
    }
    public IAsyncRelayCommand<AuthProvider> SignInCommand { get; }
    public IRelayCommand ShowInviteCommand { get; }
    public IRelayCommand BackToSignInCommand { get; }

    public bool IsSignedIn => _services.Auth.State.IsSignedIn;

    /// <summary>True only when the session state is definitely signed out.</summary>
    public bool IsDefinitelySignedOut => _services.Auth.State.IsDefinitelySignedOut;

    /// <summary>The providers the sign-in screen shows right now, for a host
    /// that is not rendering this class's own tiles.</summary>
    public IReadOnlyList<AuthProvider> SignInProviders => DirectoryProviders;

    /// <summary>Starts loading the provider directory without forcing a
    /// reload.</summary>
    public void LoadProvidersIfNeeded()
    {
        if (_disposed) return;
        Track(_services.Providers.LoadAsync());
    }

    /// <summary>Forces the provider directory to load again.</summary>
    public void ReloadProviders()
    {
        if (_disposed) return;
        Track(_services.Providers.LoadAsync(force: true));
    }

    /// <summary>The provider whose browser sign-in is in flight, when it is
    /// not a link of another login to an account already shown.</summary>
    public AuthProvider? SigningInProvider => _services.Auth.State is AuthenticationState.Authorizing authorizing
        && _linking is null
        && _lastUser is null
        ? authorizing.Provider : null;

    public async Task<bool> SignInWithoutInviteAsync(AuthProvider provider)
    {
        if (_disposed || !DirectoryProviders.Contains(provider) || _services.Flight.IsActive
            || _services.Auth.AuthorizationInFlight) return false;
        var cts = _services.Flight.Start();
        RaiseAll();
        try { await Track(_services.Auth.SignInAsync(provider, inviteCode: null, cts.Token)); }
        finally { _services.Flight.Finish(cts); Refresh(); }
        // The result reflects the session after the attempt, not whether the attempt was allowed
        // to start.
        return _services.Auth.State.IsSignedIn;
    }

    private bool CanSignIn(AuthProvider provider) =>
        DirectoryProviders.Contains(provider)
        && ProviderTilesEnabled
        && !_services.Flight.IsActive
        && !_services.Auth.AuthorizationInFlight
        && SignedOutView != SignedOutView.SignupClosed;

    /// <summary>Whether a browser authorization is in flight.</summary>
    public bool AuthorizationInFlight => _services.Auth.AuthorizationInFlight;

    private async Task SignInAsync(AuthProvider provider)
    {
        if (!CanSignIn(provider)) return; // the command may not have cycled
        // An invite code is sent only from the invite screen. From the plain sign-in screen the
        // code is null.
        var code = _inviteMode ? Invite.FullCode : null;
        var cts = _services.Flight.Start();
        RaiseAll();
        try { await Track(_services.Auth.SignInAsync(provider, code, cts.Token)); }
        finally { _services.Flight.Finish(cts); Refresh(); }
    }

    private void CancelSignIn()
    {
        _services.Flight.Cancel();
        _log?.Log(LogCategory.App, LogLevel.Debug, "Account: browser sign-in cancelled from the pane");
    }

    private void SetInviteMode(bool on)
    {
        if (_inviteMode == on) return;
        _inviteMode = on;
        // Going back to sign-in discards the typed code and its verdict.
        if (!on) Invite.Reset();
        RaiseAll();
    }

    // ---- takeover ----

    public string TakeoverTitle => "Move ValneLio to this computer?";
    public string? TakeoverMessage =>
        TakeoverDevice is { } device ? AccountCopy.TakeoverMessage(device.Name) : null;
    public TakeoverDevice? TakeoverDevice =>
        _services.Auth.State is AuthenticationState.DeviceTakeover takeover
            ? new TakeoverDevice(takeover.Prompt.Device.Name, DeviceDetail(takeover.Prompt.Device))
            : null;
    public bool TakeoverInFlight => _services.Auth.TakeoverInFlight;
    public IAsyncRelayCommand ConfirmTakeoverCommand { get; }
    public IRelayCommand CancelTakeoverCommand { get; }

    private async Task ConfirmTakeoverAsync()
    {
        // Started before RaiseAll, so whatever the call sets before its first await is seen when
        // the takeover commands re-check CanExecute.
        var confirm = Track(_services.Auth.ConfirmTakeoverAsync(CancellationToken.None));
        RaiseAll();
        try { await confirm; }
        finally { Refresh(); }
    }

    public ProfileViewModel Profile { get; }

    // ---- Account ----

    public IReadOnlyList<LinkedAccountRow> LinkedAccounts
    {
        get
        {
            if (Profile.User is not { } user) return [];
            var linked = user.LinkedProviders;
            var directory = DirectoryProviders;
            // Rows follow enum order and include any provider that is linked or offered by the
            // directory. Unlink needs at least two linked logins. With only one linked, CanUnlink
            // is false and IsOnlyLogin is true.
            return Enum.GetValues<AuthProvider>()
                .Where(p => linked.Contains(p) || directory.Contains(p))
                .Select(p => new LinkedAccountRow(
                    p, AccountCopy.Title(p), linked.Contains(p),
                    CanLink: !linked.Contains(p) && directory.Contains(p) && _linking is null && !_services.Auth.AuthorizationInFlight,
                    CanUnlink: linked.Contains(p) && linked.Count > 1 && _linking is null,
                    IsWaiting: _linking == p,
                    UnlinkHelp: linked.Count > 1 ? AccountCopy.UnlinkHelp(p) : "Your only login. Link another one first.",
                    IsOnlyLogin: linked.Contains(p) && linked.Count <= 1))
                .ToArray();
        }
    }

    public AuthProvider? LinkingProvider => _linking;
    public AuthProvider? PendingUnlink => _pendingUnlink;

    public string? UnlinkConfirmTitle => _pendingUnlink is { } p ? AccountCopy.UnlinkTitle(p) : null;
    public string? UnlinkConfirmMessage => _pendingUnlink is { } p ? AccountCopy.UnlinkMessage(p) : null;
    public string? UnlinkConfirmLabel => _pendingUnlink is { } p ? AccountCopy.UnlinkLabel(p) : null;

    public IAsyncRelayCommand<AuthProvider> LinkCommand { get; }
    public IRelayCommand<AuthProvider> RequestUnlinkCommand { get; }
    public IAsyncRelayCommand ConfirmUnlinkCommand { get; }
    public IRelayCommand CancelUnlinkCommand { get; }

    private async Task LinkAsync(AuthProvider provider)
    {
        // Only one link, and no sign-in, may hold the flight at a time. Linking also needs a shown
        // user and a provider the directory offers.
        if (_linking is not null || _services.Flight.IsActive || _services.Auth.AuthorizationInFlight
            || Profile.User is not { } user || !DirectoryProviders.Contains(provider)) return;
        _actionError = null;
        _linking = provider;
        // Remembered so Refresh can keep showing this account while the link's authorization
        // replaces the presented user.
        _lastUser = user;
        var cts = _services.Flight.Start();
        RaiseAll();
        try { await Track(_services.Auth.LinkAsync(provider, cts.Token)); }
        finally
        {
            _services.Flight.Finish(cts);
            // Cleared before Refresh so the substitution above stops applying. If the link ended
            // without a presented user, the pane then leaves SignedIn.
            _linking = null;
            Refresh();
        }
    }

    private void RequestUnlink(AuthProvider provider)
    {
        var row = LinkedAccounts.FirstOrDefault(r => r.Provider == provider);
        // RequestUnlinkCommand has no CanExecute, so the row's own rule is re-checked here.
        if (row is null || !row.CanUnlink) return;
        _pendingUnlink = provider;
        RaiseAll();
    }

    private async Task ConfirmUnlinkAsync()
    {
        if (_pendingUnlink is not { } provider) return;
        // Cleared before the await, so the dialog closes at once and a second confirm returns
        // early.
        _pendingUnlink = null;
        _actionError = null;
        RaiseAll();
        try
        {
            await _services.Profile.UnlinkAsync(provider, CancellationToken.None);
            _log?.Log(LogCategory.App, LogLevel.Information, "Account: login unlinked; provider=" + AuthWire.Provider(provider));
        }
        catch (AuthenticationException ex)
        {
            _log?.Log(LogCategory.App, LogLevel.Information, "Account: unlink refused; code=" + (ex.Code ?? ex.Failure.ToString()));
            _actionError = ex.Message;
        }
        Refresh();
    }

    // ---- usage gauge ----

    public UsageGaugeState Usage
    {
        get
        {
            var state = _model.Usage;
            var gauge = DailyUsageGauge.FromState(state, _clock, _timeZone, _culture);
            return new UsageGaugeState(
                Percent: state is DailyUsageState.Loaded ? gauge.Percent : double.NaN,
                Warning: gauge.Warning,
                Limited: gauge.Limited,
                Footer: gauge.ResetText.Length > 0 ? gauge.ResetText : gauge.StatusText,
                AccessibilityText: gauge.AccessibilityText);
        }
    }

    // ---- sign out / failures ----

    public string? ActionError => _actionError ?? _services.Auth.ErrorMessage;
    public IAsyncRelayCommand SignOutCommand { get; }

    private async Task SignOutAsync()
    {
        _actionError = null;
        await Track(_services.Auth.SignOutAsync(CancellationToken.None));
        Refresh();
    }

    // ---- private ----

    private string? _actionError;
    private AuthProvider? _linking;
    private UserSummary? _lastUser;
    private AuthProvider? _pendingUnlink;
    private InviteIssue? _seenIssue;
    private bool _disposed;

    // ---- state mapping ----

    private void Refresh()
    {
        if (_disposed) return;
        var service = _services.Auth;
        var state = service.State;
        var user = service.PresentedUser;
        var issue = service.InviteIssue;
        // An issue is applied only when it differs from the last one seen. Otherwise every refresh
        // would reopen the invite screen after the user had gone back to sign-in.
        if (issue != _seenIssue)
        {
            _seenIssue = issue;
            if (issue is { } i)
            {
                _inviteMode = true;
                Invite.ApplyIssue(i);
            }
        }
        // PresentedUser can be null while a link's browser authorization runs. Without this swap
        // the pane would drop to Progress, and the else branch would clear the pending unlink and
        // hide the phone panel mid-link.
        if (user is null && state is AuthenticationState.Authorizing && _linking is not null && _lastUser is not null)
            user = _lastUser; // keep the account visible while a link signs in
        if (user is not null)
        {
            Root = AccountRoot.SignedIn;
            ProgressText = null;
            _lastUser = user;
            // Once a user is presented, the invite screen and its typed code have no further use.
            if (_inviteMode) { _inviteMode = false; Invite.Reset(); }
        }
        else
        {
            // Clearing _lastUser here is what lets SigningInProvider report a plain sign-in again
            // after an account has gone.
            _lastUser = null;
            _pendingUnlink = null;
            _phoneInFront = false;
            _actionError = null;
            (Root, ProgressText) = state switch
            {
                AuthenticationState.Restoring or AuthenticationState.Refreshing =>
                    (AccountRoot.Progress, "Restoring your session…"),
                AuthenticationState.SigningOut =>
                    (AccountRoot.Progress, "Signing out securely…"),
                AuthenticationState.Authorizing a =>
                    (AccountRoot.Progress, AccountCopy.WaitingFor(a.Provider)),
                AuthenticationState.RestoreFailed =>
                    (AccountRoot.RestoreFailed, null),
                AuthenticationState.DeviceTakeover =>
                    (AccountRoot.Takeover, null),
                _ => (AccountRoot.SignedOut, null),
            };
        }
        // Profile only ever receives the user while the root is SignedIn, so it shows nothing
        // during progress, takeover or restore failure.
        Profile.Present(Root == AccountRoot.SignedIn ? user : null);
        UpdatePolling();
        RaiseAll();
    }

    // Keeps the usage poll and the phone card in step with the current session
    // and visibility: both run only while the pane is open and signed in.
    private void UpdatePolling()
    {
        var shouldPoll = _visible && !_disposed && Root == AccountRoot.SignedIn;
        Companion?.SetOnScreen(shouldPoll);
        if (shouldPoll && _pollCts is null)
        {
            // The field is set before the loop starts, so IsPollingUsage is already true. Each
            // loop owns its own token, so a later restart never revives a cancelled loop.
            var cts = _pollCts = new CancellationTokenSource();
            _ = PollUsageAsync(cts.Token);
        }
        else if (!shouldPoll && _pollCts is not null)
        {
            // The cancelled loop exits at its next delay. A RefreshUsageAsync already under way
            // still finishes, because it is not given the token.
            _pollCts.Cancel();
            _pollCts = null;
        }
    }

    // One reading now, then one per interval until the token is cancelled.
    private async Task PollUsageAsync(CancellationToken ct)
    {
        // The first reading is taken at once rather than after one interval. With a 30 s interval,
        // a pane opened at 0 s reads at 0, 30, 60 s and so on.
        while (!ct.IsCancellationRequested)
        {
            await _model.RefreshUsageAsync();
            try { await _delay(UsagePollInterval, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private string DeviceDetail(CurrentDevice device)
    {
        var parts = new List<string>();
        if (device.LastSeenAt is { } seen)
        {
            var local = TimeZoneInfo.ConvertTime(seen, _timeZone);
            // Within 15 minutes counts as active. Otherwise the month-day pattern is used, which
            // gives "March 5" under en-US.
            parts.Add(_clock.UtcNow - seen < TimeSpan.FromMinutes(15)
                ? "Active now"
                : AccountCopy.LastUsed(local.ToString("M", _culture)));
        }
        else
        {
            parts.Add("Not used yet");
        }
        // Parts are joined with a middle dot, for example "Active now · Windows 11". A blank OS
        // version adds nothing.
        if (!string.IsNullOrWhiteSpace(device.OsVersion)) parts.Add(device.OsVersion!);
        return string.Join(" · ", parts);
    }

    // Service events are relayed through _post before the pane refreshes.
    private void OnSessionChanged() => _post(Refresh);

    // The gauge is recomputed on read; re-raise it whenever the model's usage
    // or limit changes.
    private void OnModelChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty name means every property changed, so the gauge is re-raised then too.
        if (e.PropertyName is nameof(AppModel.Usage) or nameof(AppModel.LimitHitUntil) or null or "")
            OnPropertyChanged(nameof(Usage));
    }

    // Raises every property and re-evaluates the commands' CanExecute.
    private void RaiseAll()
    {
        if (_disposed) return;
        // An empty property name tells bindings that every property changed. Only these three
        // commands have a CanExecute predicate to re-check.
        OnPropertyChanged(string.Empty);
        SignInCommand.NotifyCanExecuteChanged();
        ConfirmTakeoverCommand.NotifyCanExecuteChanged();
        CancelTakeoverCommand.NotifyCanExecuteChanged();
    }

    private Task Track(Task task)
    {
        lock (_work)
        {
            // Completed tasks are pruned on each add, so the list holds only work that may still
            // be pending.
            _work.RemoveAll(t => t.IsCompleted);
            _work.Add(task);
        }
        return task;
    }

    internal async Task SettleAsync()
    {
        // A completion can start new work, such as a Refresh that leads to another load. Each pass
        // re-collects what is pending, and the 50-pass cap keeps a test from spinning forever.
        for (var pass = 0; pass < 50; pass++)
        {
            Task[] tasks;
            lock (_work)
            {
                var all = new List<Task>();
                all.AddRange(_work.Where(t => !t.IsCompleted));
                all.Add(Invite.Pending);
                all.Add(Profile.PendingCheck);
                tasks = all.ToArray();
            }
            tasks = tasks.Where(t => !t.IsCompleted).ToArray();
            if (tasks.Length == 0) return;
            // Faults are ignored here because callers check the resulting model state. The next
            // pass only waits on tasks still running.
            try { await Task.WhenAll(tasks); }
            catch (Exception) { /* outcomes read from models; one new pass */ }
        }
    }

    public void Dispose()
    {
        // Dispose is idempotent. Unsubscribing first keeps late service events from reaching
        // Refresh, and Refresh also returns early once disposed.
        if (_disposed) return;
        _disposed = true;
        _services.Auth.StateChanged -= OnSessionChanged;
        _services.Providers.StateChanged -= OnSessionChanged;
        _model.PropertyChanged -= OnModelChanged;
        _pollCts?.Cancel();
        _pollCts = null;
        Invite.Dispose();
        Profile.Dispose();
        Companion?.Dispose();
    }
}

public enum AccountRoot { Progress, SignedOut, RestoreFailed, Takeover, SignedIn }
