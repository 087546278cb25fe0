using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValneLio.Core.Auth;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// The workspace invite step.
///
/// The field masks what is typed and, once a whole code is there, checks it with the backend
/// after <see cref="CheckDebounce"/> of silence. Every edit cancels the previous check, so an
/// answer for a code that is no longer on screen never reaches the status strip. The check is
/// started fire-and-forget; <see cref="Pending"/> holds it for anyone who needs to await it.
/// </summary>
public sealed class InviteViewModel : ObservableObject, IDisposable
{
    public const string Prefix = "TE-";
    public const string Placeholder = "XXXX-XXXX";
    public const string Label = "Invite code";

    public const string IdleStatus = "Enter the code from your invite.";
    public const string CheckingStatus = "Checking the code…";
    public const string ValidStatus = "Code accepted. Sign in with the account it was sent to.";
    public const string InvalidStatus = "That code isn’t valid.";
    public const string FailedStatus = "Couldn’t check the code.";
    public const string RateLimitedStatus = "Too many attempts. Try again in a few minutes.";
    public const string RetryLabel = "Try again";
    public const string ChangeCodeLabel = "Use a different code";
    public const string AcceptedMarkLabel = "Code accepted";

    /// <summary>How long the field has to be left alone before a check goes out.</summary>
    public static readonly TimeSpan CheckDebounce = TimeSpan.FromMilliseconds(250);

    private readonly IAuthApi _api;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ILogSink? _log;

    private InviteCheckState _check = InviteCheckState.Idle;
    private InviteIssue? _issue;
    private string _code = "";

    // Cancelled on every edit, so a slow answer for a code that is no longer on screen cannot
    // win. Cancellation is the right mechanism rather than a flag: it stops the request itself
    // instead of only ignoring its result.
    private CancellationTokenSource? _checkCts;
    private bool _disposed;

    /// <summary>
    /// The check the latest edit started. Awaited by the tests; ignored by the field, which must
    /// not block its own TextChanged handler.
    /// </summary>
    internal Task Pending { get; private set; } = Task.CompletedTask;

    public InviteViewModel(IAuthApi api, Func<TimeSpan, CancellationToken, Task>? delay = null, ILogSink? log = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));

        // Tests can pass their own delay so the debounce can be skipped or controlled.
        _delay = delay ?? Task.Delay;
        _log = log;

        RetryCommand = new RelayCommand(Retry, () => ShowsRetry);
        ChangeCodeCommand = new RelayCommand(Reset);
    }

    /// <summary>
    /// What the field shows: uppercase, grouped XXXX-XXXX, without the prefix. Setting it masks
    /// the text and starts a new check when the code actually changed.
    /// </summary>
    public string Code
    {
        get => _code;
        set
        {
            var masked = Mask(value ?? "");

            // An accepted code written back unchanged is not an edit.
            if (Check == InviteCheckState.Valid && masked == _code)
                return;

            // No edit: notify anyway so the field picks up the masked text.
            if (masked == _code)
            {
                OnPropertyChanged();
                return;
            }

            _code = masked;
            OnPropertyChanged();

            // An edit is a new claim, so a verdict from sign-in stops being the truth of anything
            // on screen.
            _issue = null;

            StartCheck();
        }
    }

    /// <summary>The whole code with its prefix, or null while the field does not hold a complete code.</summary>
    public string? FullCode => _code.Length == 9 ? Prefix + _code : null;

    public InviteCheckState Check { get => _check; private set { _check = value; RaiseAll(); } }

    /// <summary>Why the last sign-in attempt was turned away, or null.</summary>
    public InviteIssue? Issue => _issue;

    /// <summary>True once the backend has accepted the code (the Valid state).</summary>
    public bool IsAccepted => _check == InviteCheckState.Valid;

    /// <summary>What the strip says. A verdict from sign-in wins; otherwise the current check's own status.</summary>
    public string Status
    {
        get
        {
            if (_issue is { } issue)
                return InviteIssueText.Message(issue);

            return _check switch
            {
                InviteCheckState.Checking => CheckingStatus,
                InviteCheckState.Valid => ValidStatus,
                InviteCheckState.Invalid => InvalidStatus,
                InviteCheckState.RateLimited => RateLimitedStatus,
                InviteCheckState.Failed => FailedStatus,
                _ => IdleStatus,
            };
        }
    }

    public StatusTone Tone
    {
        get
        {
            if (_issue is not null)
                return _issue != InviteIssue.Required ? StatusTone.Error : StatusTone.Neutral;

            return _check switch
            {
                InviteCheckState.Valid => StatusTone.Success,
                InviteCheckState.Invalid or InviteCheckState.RateLimited => StatusTone.Error,
                _ => StatusTone.Neutral,
            };
        }
    }

    /// <summary>
    /// While a sign-in issue is shown, it hides the progress mark, the accepted mark and Retry.
    /// </summary>
    public bool ShowsProgress => _issue is null && _check == InviteCheckState.Checking;
    public bool ShowsValidMark => _issue is null && _check == InviteCheckState.Valid;
    public bool ShowsRetry => _issue is null && _check == InviteCheckState.Failed && FullCode is not null;

    /// <summary>The field locks once the code is accepted.</summary>
    public bool FieldLocked => _issue is null && _check == InviteCheckState.Valid;

    public IRelayCommand RetryCommand { get; }
    public IRelayCommand ChangeCodeCommand { get; }

    /// <summary>The normalized code, with a separator after the first four characters; never a prefix.</summary>
    public static string Mask(string raw)
    {
        var digits = InviteCode.Normalize(raw);
        // The separator goes in only once there is a fifth character, so ABCDE becomes ABCD-E and
        // ABCD stays ABCD.
        if (digits.Length > 4)
            return digits[..4] + "-" + digits[4..];

        return digits;
    }

    /// <summary>The person wants a different code, or never entered one.</summary>
    public void Reset()
    {
        CancelCheck();
        _code = "";
        _issue = null;
        // This goes through the Check setter, so clearing _code and _issue above is announced in
        // one notification.
        Check = InviteCheckState.Idle;
    }

    /// <summary>
    /// Sign-in was turned away because of the invite: show why, and move the check to the
    /// matching state.
    /// </summary>
    public void ApplyIssue(InviteIssue issue)
    {
        CancelCheck();
        _issue = issue;
        // Sets the field rather than Check so that bindings are notified only once, after both the
        // issue and the state are in place.
        _check = issue switch
        {
            InviteIssue.Invalid => InviteCheckState.Invalid,
            InviteIssue.TooManyAttempts => InviteCheckState.RateLimited,
            _ => InviteCheckState.Idle,
        };
        RaiseAll();
    }

    private void Retry()
    {
        // This is checked again here because the command can run before CanExecute is re-queried.
        if (FullCode is null)
            return;

        StartCheck();
    }

    /// <summary>
    /// Cancel the previous check and, if the field holds a complete code, start a new one.
    /// Fire-and-forget by design (see <see cref="Pending"/>).
    /// </summary>
    private void StartCheck()
    {
        CancelCheck();

        var code = FullCode;
        if (code is null)
        {
            // An incomplete code sends no request; the strip goes back to the idle prompt.
            Check = InviteCheckState.Idle;
            return;
        }

        var cts = new CancellationTokenSource();
        // Stored before the check runs, so an edit that arrives during the run cancels this source
        // and not an older one.
        _checkCts = cts;

        // This must be set before RunCheckAsync starts: if the delay and the request both finish
        // synchronously, the result is applied at once, and the Checking guard there would drop
        // it.
        Check = InviteCheckState.Checking;
        Pending = RunCheckAsync(code, cts);
    }

    /// <summary>
    /// The wait is here, off the edit: waits out the debounce, asks the backend, and applies the
    /// answer only if the check was not superseded in the meantime.
    /// </summary>
    private async Task RunCheckAsync(string code, CancellationTokenSource cts)
    {
        try
        {
            await _delay(CheckDebounce, cts.Token);

            var ok = await _api.CheckInviteAsync(code, cts.Token);

            // An answer that came back after this check was cancelled, or for a code the field no
            // longer holds, is dropped so it cannot overwrite a newer state.
            if (cts.IsCancellationRequested || !Equals(FullCode, code))
                return;
            // A verdict only replaces Checking; any other state was set after this check started
            // and stays.
            if (_check == InviteCheckState.Checking)
                Check = ok ? InviteCheckState.Valid : InviteCheckState.Invalid;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Superseded by a newer edit or closed: nothing to show.
        }
        catch (Exception)
        {
            // Any other failure counts as Failed, under the same staleness guards as a normal
            // answer.
            if (cts.IsCancellationRequested || !Equals(FullCode, code))
                return;
            if (_check == InviteCheckState.Checking)
                Check = InviteCheckState.Failed;
        }
    }

    /// <summary>
    /// Cancel inflight work. <see cref="RunCheckAsync"/> swallows the cancellation, so callers
    /// need not await <see cref="Pending"/>.
    /// </summary>
    private void CancelCheck()
    {
        _checkCts?.Cancel();
        _checkCts = null;
    }

    private void RaiseAll()
    {
        // After Dispose, state may still change, but bindings are no longer notified.
        if (_disposed)
            return;

        // An empty property name tells bindings that every property changed, which also covers
        // Code, Status, Tone and the Shows* flags.
        OnPropertyChanged(string.Empty);
        // Retry's CanExecute reads ShowsRetry, so it has to be re-queried whenever the state
        // changes.
        RetryCommand.NotifyCanExecuteChanged();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        CancelCheck();
    }
}
