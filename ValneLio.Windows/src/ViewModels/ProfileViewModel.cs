using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValneLio.Core.Auth;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.ViewModels;

/// <summary>The profile page: the account's handle and display name, and editing and saving them.</summary>
public sealed class ProfileViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The services are built elsewhere; this page only calls into them and never disposes them.
    /// </summary>
    private readonly AccountServices _services;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ILogSink? _log;
    private UserSummary? _user;
    /// <summary>
    /// The source of the availability check in flight, or null when there is none. A finishing
    /// check applies its answer only while its own source is still stored here.
    /// </summary>
    private CancellationTokenSource? _checkCts;
    /// <summary>
    /// Once set, RaiseAll stays silent, and editing the pass and committing do nothing.
    /// </summary>
    private bool _disposed;
    private string _handleDraft = "";
    private string _nameDraft = "";
    private ProfileFieldState _handleState = ProfileFieldState.Idle;
    private ProfileFieldState _nameState = ProfileFieldState.Idle;

    /// <summary>The availability check in flight, or a completed task when there is none.</summary>
    internal Task PendingCheck { get; private set; } = Task.CompletedTask;

    /// <summary>The built service, the delay from which the availability check debounces, and the shared log.</summary>
    public ProfileViewModel(
        AccountServices services,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        ILogSink? log = null)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        // Without an injected delay, the debounce waits on the real clock through Task.Delay.
        _delay = delay ?? Task.Delay;
        _log = log;
        // The command's can-execute reads CanSaveHandle, so it re-queries only when RaiseAll calls
        // NotifyCanExecuteChanged.
        SaveHandleCommand = new AsyncRelayCommand(SaveHandleAsync, () => CanSaveHandle);
        SaveDisplayNameCommand = new AsyncRelayCommand(
            SaveDisplayNameAsync,
            () => CanSaveDisplayName);
        ManageCommand = new AsyncRelayCommand(ManageAsync);
    }

    /// <summary>The user this page is showing.</summary>
    public UserSummary? User => _user;

    /// <summary>The avatar's letters, derived from the display name.</summary>
    public string Initials => _user is not null ? InitialsOf(_user.DisplayName) : "";

    /// <summary>The account's handle, as the server minted it.</summary>
    public string Handle => _user?.Handle ?? "";

    /// <summary>The account's display name.</summary>
    public string DisplayName => _user?.DisplayName ?? "";

    /// <summary>The verified address, read-only, straight from the server.</summary>
    public string? Email => _user?.VerifiedEmail;

    /// <summary>Whether the server allows the handle to be changed.</summary>
    public bool CanChangeHandle => _user?.CanChangeHandle ?? false;

    /// <summary>Whether the server allows the display name to be changed.</summary>
    public bool CanChangeDisplayName => _user?.CanChangeDisplayName ?? false;

    /// <summary>What is being typed into the handle field, at most fifteen characters.</summary>
    public string HandleDraft
    {
        get => _handleDraft;
        set
        {
            // A null value reads as empty, and a longer value keeps its first 15 characters. For
            // example, a 20-character paste keeps characters 1 to 15.
            var clipped = (value ?? "").Length > 15
                ? (value ?? "")[..15]
                : value ?? "";
            // A 16th typed character clips back to the same draft. The change is still announced,
            // so a field showing the longer text re-reads the clipped value.
            if (clipped == _handleDraft)
            {
                OnPropertyChanged(nameof(HandleDraft));
                return;
            }

            _handleDraft = clipped;
            // Every real change re-validates the draft and restarts the availability check.
            HandleDraftChanged();
        }
    }

    /// <summary>What the handle field says about the draft.</summary>
    public ProfileFieldState HandleState
    {
        get => _handleState;
        // Setting the state announces every property and refreshes both commands.
        private set { _handleState = value; RaiseAll(); }
    }

    /// <summary>Whether the draft differs from what the account holds, so save is offered.</summary>
    public bool HandleDirty => CanChangeHandle && _handleDraft != Handle;

    /// <summary>Whether the save affordance is enabled.</summary>
    public bool CanSaveHandle =>
        HandleEditRules.CanSave(_handleDraft, Handle, _handleState == ProfileFieldState.Available, CanChangeHandle);

    /// <summary>The asynchronous command that saves the handle, busy while it runs.</summary>
    public IAsyncRelayCommand SaveHandleCommand { get; }

    /// <summary>What is being typed into the display name field.</summary>
    public string DisplayNameDraft
    {
        get => _nameDraft;
        set
        {
            var clipped = (value ?? "").Length > DisplayNameMaximumLength
                ? (value ?? "")[..DisplayNameMaximumLength]
                : value ?? "";
            if (clipped == _nameDraft)
            {
                OnPropertyChanged(nameof(DisplayNameDraft));
                return;
            }

            _nameDraft = clipped;
            var trimmed = clipped.Trim();
            // A draft of only spaces is invalid. Otherwise the untrimmed draft is compared, so
            // "Ann " against "Ann" reads as Editing.
            _nameState = trimmed.Length == 0
                ? ProfileFieldState.NameInvalid
                : clipped == DisplayName
                    ? ProfileFieldState.Idle
                    : ProfileFieldState.Editing;
            RaiseAll();
        }
    }

    /// <summary>What the display name field says about the draft.</summary>
    public ProfileFieldState DisplayNameState => _nameState;

    /// <summary>Whether the draft differs from what the account holds, so save is offered.</summary>
    public bool DisplayNameDirty => CanChangeDisplayName && _nameDraft != DisplayName;

    /// <summary>Whether the save affordance is enabled.</summary>
    public bool CanSaveDisplayName =>
        _nameState.Kind == ProfileFieldKind.Editing &&
        DisplayNameEditRules.CanSave(
            _nameDraft,
            DisplayName,
            _nameState.Kind == ProfileFieldKind.Saving,
            CanChangeDisplayName);

    /// <summary>The asynchronous command that saves the display name, busy while it runs.</summary>
    public IAsyncRelayCommand SaveDisplayNameCommand { get; }

    /// <summary>The asynchronous command that opens the account dashboard in the browser.</summary>
    public IAsyncRelayCommand ManageCommand { get; }

    /// <summary>Whether the card's back face is showing.</summary>
    public bool PassShowsBack { get; private set; }

    /// <summary>Whether the pass offers editing at all.</summary>
    public bool OffersPassEdit => PassEditRules.OffersEdit(CanChangeHandle, CanChangeDisplayName);

    /// <summary>Whether either field is mid-save, so the pass's cancel and done are held.</summary>
    public bool IsSavingProfile =>
        _handleState.Kind == ProfileFieldKind.Saving || _nameState.Kind == ProfileFieldKind.Saving;

    /// <summary>What the pass's done would save, or none when nothing is pending.</summary>
    public PassEditChange? PendingChange =>
        _user is null
            ? null
            : PassEditRules.Change(
                _handleDraft,
                Handle,
                _handleState == ProfileFieldState.Available,
                CanChangeHandle,
                _nameDraft,
                DisplayName,
                _nameState.Kind == ProfileFieldKind.Saving,
                CanChangeDisplayName);

    /// <summary>Whether the pass's done is enabled.</summary>
    public bool CanSaveProfile => PendingChange is not null && !IsSavingProfile;

    /// <summary>
    /// Turns the pass over for editing, reverting each field's edit in progress first.
    /// Does nothing once disposed, without a user, when already turned, or when there is nothing to edit.
    /// </summary>
    public void BeginPassEdit()
    {
        if (_disposed || _user is null || PassShowsBack || !OffersPassEdit)
        {
            return;
        }

        // Drafts revert before the card turns, so the back face opens on the account's values.
        // Each revert is held while its field is saving.
        CancelHandleEdit();
        CancelDisplayNameEdit();
        PassShowsBack = true;
        RaiseAll();
    }

    /// <summary>
    /// Turns the pass back. Reverts anything pending when asked, as cancel does, except while either
    /// field is mid-save, when cancel is held.
    /// </summary>
    public void EndPassEdit(bool revert)
    {
        // The revert runs even when the card is already facing front.
        if (revert)
        {
            CancelHandleEdit();
            CancelDisplayNameEdit();
        }

        if (!PassShowsBack)
        {
            return;
        }

        PassShowsBack = false;
        RaiseAll();
    }

    /// <summary>
    /// Commits the pending change: the handle first, then the display name, each through the field's
    /// own save, so each keeps its own conflict and locked handling. True only when every pending
    /// change landed, after which the card turns back.
    /// </summary>
    public async Task<bool> CommitAsync(PassEditChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // Nothing is committed while either field is saving, so two writes from here never
        // overlap.
        if (_disposed || IsSavingProfile)
        {
            return false;
        }

        // The handle goes first. If it fails, the display name is not attempted and the card stays
        // turned.
        if (change.Handle is { } handle && !await SaveHandleCoreAsync(handle))
        {
            return false;
        }

        if (change.DisplayName is { } name && !await SaveDisplayNameCoreAsync(name))
        {
            return false;
        }

        // Once disposed, the card is left alone, but true still reports that the writes landed.
        if (!_disposed)
        {
            // Each successful save has already reset its draft, so there is nothing left to
            // revert.
            EndPassEdit(revert: false);
        }

        return true;
    }

    /// <summary>
    /// Presents the given user, keeping an edit in progress only while the field's value and
    /// permission are unchanged, and resetting the rest.
    /// </summary>
    public void Present(UserSummary? user)
    {
        var previous = _user;
        // An equal summary changes nothing and announces nothing.
        if (Equals(previous, user))
        {
            return;
        }

        _user = user;
        // Without a user there is nothing to edit, so the card turns back.
        if (user is null)
        {
            PassShowsBack = false;
        }

        // The draft is kept only when both summaries exist, the handle is unchanged and still
        // changeable, and the draft is a real edit. For example, a server rename from "ann" to
        // "ann2" resets the draft to "ann2".
        var resetHandleDraft = !(previous is not null &&
            user is not null &&
            previous.Handle == user.Handle &&
            user.CanChangeHandle &&
            _handleDraft != previous.Handle);
        if (resetHandleDraft)
        {
            // Lock calls Present while a save is still Saving. Keeping that state lets the save
            // decide the final one, unless the user is gone.
            if (_handleState.Kind != ProfileFieldKind.Saving || user is null)
            {
                CancelCheck();
            }

            // The draft always follows the presented handle, even in the middle of a save.
            _handleDraft = user?.Handle ?? "";
            if (_handleState.Kind != ProfileFieldKind.Saving || user is null)
            {
                _handleState = ProfileFieldState.Idle;
            }
        }

        // The display name follows the same keep-or-reset rule as the handle.
        if (!(previous is not null &&
            user is not null &&
            previous.DisplayName == user.DisplayName &&
            user.CanChangeDisplayName &&
            _nameDraft != previous.DisplayName))
        {
            _nameDraft = user?.DisplayName ?? "";
            if (_nameState.Kind != ProfileFieldKind.Saving || user is null)
            {
                _nameState = ProfileFieldState.Idle;
            }
        }

        RaiseAll();
    }

    /// <summary>Discards the handle draft and reverts the field to the account's handle.</summary>
    public void CancelHandleEdit()
    {
        if (_handleState.Kind == ProfileFieldKind.Saving)
        {
            // A write is in flight. Cancel is held until it settles.
            return;
        }

        // The check is cancelled so that a late answer cannot mark the reverted draft.
        CancelCheck();
        _handleDraft = Handle;
        _handleState = ProfileFieldState.Idle;
        RaiseAll();
    }

    /// <summary>Discards the display name draft and reverts the field to the account's name.</summary>
    public void CancelDisplayNameEdit()
    {
        // As with the handle, cancel is held while a write is in flight.
        if (_nameState.Kind == ProfileFieldKind.Saving)
        {
            return;
        }

        _nameDraft = DisplayName;
        _nameState = ProfileFieldState.Idle;
        RaiseAll();
    }

    /// <summary>
    /// Validates the draft as it is typed, asking the server about availability only for a valid,
    /// different, unreserved candidate.
    /// </summary>
    private void HandleDraftChanged()
    {
        // Each keystroke cancels the previous check, so only the latest draft's answer can land.
        CancelCheck();
        var user = _user;
        if (user is null || !user.CanChangeHandle)
        {
            // Nothing is checked, but the typed text is still announced.
            RaiseAll();
            return;
        }

        // Comparison happens after normalising, so a draft that normalises to the current handle
        // is Idle, not a change.
        var candidate = HandleRules.Normalise(_handleDraft);
        if (candidate == user.Handle)
        {
            HandleState = ProfileFieldState.Idle;
            return;
        }

        if (!HandleRules.IsValidFormat(candidate))
        {
            HandleState = ProfileFieldState.InvalidFormat;
            return;
        }

        // A candidate that differs from the current handle only in letter case skips the reserved
        // test and goes to the server.
        if (!string.Equals(candidate, user.Handle, StringComparison.OrdinalIgnoreCase) &&
            HandleRules.IsReserved(candidate))
        {
            HandleState = ProfileFieldState.Reserved;
            return;
        }

        // The source is stored before the check starts, so the check can tell later whether it has
        // been superseded.
        var cts = _checkCts = new CancellationTokenSource();
        HandleState = ProfileFieldState.Checking;
        // The task is exposed so that callers can await the check to settle.
        PendingCheck = CheckHandleAsync(candidate, user.Handle, cts);
    }

    private async Task CheckHandleAsync(string candidate, string current, CancellationTokenSource cts)
    {
        // Any path that yields no answer leaves the field Idle, never Available.
        var next = ProfileFieldState.Idle;
        try
        {
            // The check waits 350 ms. A keystroke within that time cancels it before any request
            // is made.
            await _delay(HandleCheckDebounce, cts.Token);
            // This is re-tested in case the supplied delay ignores the token.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            var result = await _services.Handles.CheckAsync(candidate, cts.Token, current);
            if (cts.IsCancellationRequested)
            {
                return;
            }

            // An unrecognised result maps to Idle, so only an explicit Available enables save.
            next = result switch
            {
                HandleCheck.Available => ProfileFieldState.Available,
                HandleCheck.Taken => ProfileFieldState.Taken,
                HandleCheck.Reserved => ProfileFieldState.Reserved,
                HandleCheck.Invalid => ProfileFieldState.InvalidFormat,
                _ => ProfileFieldState.Idle,
            };
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Only this check's own cancellation is swallowed. Any other cancellation is logged
            // below as a failed check.
            return;
        }
        catch (Exception ex)
        {
            // A failed check is a non-result, never proof the name is free.
            _log?.Log(
                LogCategory.Account,
                LogLevel.Information,
                "Username check failed; errorType=" + ex.GetType().Name);
            next = ProfileFieldState.Idle;
        }

        // A superseded check, or any check after dispose, leaves the field untouched.
        if (_disposed || cts.IsCancellationRequested || cts != _checkCts)
        {
            return;
        }

        _checkCts = null;
        HandleState = next;
    }

    /// <summary>Saves the draft through the command, so its busy flag is the service's busy flag.</summary>
    private async Task SaveHandleAsync()
    {
        // The rules are re-tested at run time, since the state can move between enabling and
        // executing.
        if (!CanSaveHandle)
        {
            return;
        }

        // The normalised form is what gets saved, matching the candidate that was checked.
        await SaveHandleCoreAsync(HandleRules.Normalise(_handleDraft));
    }

    private async Task<bool> SaveHandleCoreAsync(string candidate)
    {
        var user = _user;
        if (user is null || !user.CanChangeHandle)
        {
            return false;
        }

        // The check is cancelled so that a late answer cannot overwrite Saving.
        CancelCheck();
        // Saving makes IsSavingProfile true, which holds cancel and done and keeps Present from
        // resetting the state.
        HandleState = ProfileFieldState.Saving;

        try
        {
            // The write runs with CancellationToken.None, so disposing or leaving the page does
            // not abort it.
            var changed = await _services.Profile.UpdateHandleAsync(candidate, CancellationToken.None);
            // After one change the summary is presented with the handle locked.
            Lock(changed with { CanChangeHandle = false });
            _log?.Log(LogCategory.Account, LogLevel.Information, "Username changed");
            // The server accepted the change, so it still counts as saved even after dispose.
            if (_disposed)
            {
                return true;
            }

            _handleDraft = Handle;
            HandleState = ProfileFieldState.Idle;
            return true;
        }
        catch (AuthenticationException ex)
        {
            _log?.Log(
                LogCategory.Account,
                LogLevel.Information,
                "Username change refused; code=" + (ex.Code ?? ex.Failure.ToString()));
            if (_disposed)
            {
                return false;
            }

            switch (ex.Failure)
            {
                case AuthFailure.HandleTaken:
                    // The exact request proved taken or conflicting. Never translate this into availability.
                    _handleDraft = Handle;
                    // The draft reverts, but the state keeps the refused candidate so the field
                    // can name it.
                    HandleState = ProfileFieldState.Conflicted(candidate);
                    break;
                case AuthFailure.HandleReserved:
                    // The draft is left as typed so it can be corrected.
                    HandleState = ProfileFieldState.Reserved;
                    break;
                case AuthFailure.HandleChangeUsed:
                    // A server-true refusal. The current summary lands through the session, so the
                    // pass and field re-render as a locked fact rather than staying editable.
                    Lock((_services.Auth.PresentedUser ?? user) with { CanChangeHandle = false });
                    _handleDraft = Handle;
                    HandleState = ProfileFieldState.Idle;
                    break;
                default:
                    // Any other refusal reverts the draft and shows a retryable failure.
                    _handleDraft = Handle;
                    HandleState = ProfileFieldState.Failed(
                        "That handle could not be saved. Try again.");
                    break;
            }

            return false;
        }
    }

    /// <summary>Saves the trimmed draft through the command, so its busy flag is the service's busy flag.</summary>
    private async Task SaveDisplayNameAsync()
    {
        if (!CanSaveDisplayName)
        {
            return;
        }

        // Leading and trailing spaces are dropped. For example, "  Ann " saves as "Ann".
        await SaveDisplayNameCoreAsync(_nameDraft.Trim());
    }

    /// <summary>Saves the display name and turns the server's answer, whatever it says, into the row.</summary>
    private async Task<bool> SaveDisplayNameCoreAsync(string candidate)
    {
        var user = _user;
        if (user is null || !user.CanChangeDisplayName)
        {
            return false;
        }

        // Saving makes IsSavingProfile true and holds cancel until the write settles.
        _nameState = ProfileFieldState.Saving;
        RaiseAll();

        var saved = false;
        try
        {
            // As with the handle, the write is not tied to the page's lifetime.
            var changed = await _services.Profile.UpdateDisplayNameAsync(candidate, CancellationToken.None);
            // After one change the summary is presented with the display name locked.
            Lock(changed with { CanChangeDisplayName = false });
            _log?.Log(LogCategory.Account, LogLevel.Information, "Display name changed");
            if (_disposed)
            {
                return true;
            }

            _nameDraft = DisplayName;
            _nameState = ProfileFieldState.Idle;
            saved = true;
        }
        catch (AuthenticationException ex)
        {
            _log?.Log(
                LogCategory.Account,
                LogLevel.Information,
                "Display name change refused; code=" + (ex.Code ?? ex.Failure.ToString()));
            if (_disposed)
            {
                return false;
            }

            if (ex.Failure == AuthFailure.NameChangeUsed)
            {
                // A server-true refusal. The current summary lands through the session, so the
                // pass and field re-render as a locked fact rather than staying editable.
                Lock((_services.Auth.PresentedUser ?? user) with { CanChangeDisplayName = false });
                _nameState = ProfileFieldState.Idle;
            }
            else
            {
                _nameState = ProfileFieldState.Failed("That name could not be saved. Try again.");
            }

            // Every refusal reverts the draft to the account's name.
            _nameDraft = DisplayName;
        }

        // The row is announced once, after the outcome is set.
        RaiseAll();
        return saved;
    }

    /// <summary>Takes a server summary as current and presents it.</summary>
    private void Lock(UserSummary user)
    {
        // The session is updated first and then its presented user is shown, falling back to the
        // given summary when it presents none.
        _services.Auth.UpdateUser(user);
        Present(_services.Auth.PresentedUser ?? user);
    }

    /// <summary>Opens the account dashboard in the browser.</summary>
    private async Task ManageAsync()
    {
        try
        {
            await _services.Browser.OpenAsync(AccountCopy.DashboardUrl, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // The browser was refused or is unavailable. The failure is logged and the page stays as it is.
            _log?.Log(
                LogCategory.Account,
                LogLevel.Warning,
                "Opening the account website failed; errorType=" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// The avatar's letters for a display name: the first letter of each of the first two words, uppercase.
    /// </summary>
    /// <param name="name">The display name.</param>
    public static string InitialsOf(string name) =>
        string.Concat(name
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(word => char.ToUpperInvariant(word[0])));

    private void CancelCheck()
    {
        // The source is cancelled and dropped, so a finishing check sees it no longer owns
        // _checkCts.
        _checkCts?.Cancel();
        _checkCts = null;
    }

    private void RaiseAll()
    {
        if (_disposed)
        {
            return;
        }

        // An empty property name tells bindings that every property changed. The commands need
        // their own notices.
        OnPropertyChanged(string.Empty);
        SaveHandleCommand.NotifyCanExecuteChanged();
        SaveDisplayNameCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Cancels the pending check. The browser belongs to the service, so nothing else to free.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Only the check is cancelled. A save in flight still runs to completion.
        CancelCheck();
    }

    /// <summary>The maximum display name length the field accepts.</summary>
    public const int DisplayNameMaximumLength = 20;

    /// <summary>How long the draft must rest before the server is asked, so only a pause becomes a request.</summary>
    public static readonly TimeSpan HandleCheckDebounce = TimeSpan.FromMilliseconds(350);
}
