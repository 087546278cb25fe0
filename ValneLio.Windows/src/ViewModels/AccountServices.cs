using ValneLio.Core.Auth;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// One cancellable sign-in.
///
/// Only the newest may finish or clear the busy flag. Otherwise an attempt that
/// is cancelled quickly can observe its own cancellation only after the next
/// provider has started, and leave the buttons disabled.
/// </summary>
public sealed class SignInFlight
{
    private CancellationTokenSource? _cts;

    public bool IsActive => _cts is not null;

    public CancellationTokenSource Start()
    {
        // The older attempt is cancelled before its source is replaced, so its later Finish no
        // longer matches and cannot clear the newer attempt's state.
        _cts?.Cancel();
        return _cts = new CancellationTokenSource();
    }

    public void Finish(CancellationTokenSource cts)
    {
        if (ReferenceEquals(_cts, cts))
        {
            _cts = null;
        }
        // The source is disposed even when it is stale, so the caller must not touch it after
        // Finish.
        cts.Dispose();
    }

    /// <summary>
    /// This does not clear the current source. IsActive stays true until the attempt calls Finish.
    /// </summary>
    public void Cancel() => _cts?.Cancel();
}

/// <summary>
/// The shared-backend services the screen talks to.
///
/// Bundled so the window and the account viewmodel receive one value instead
/// of several constructors that each have to agree on which instances to share.
/// </summary>
public sealed record AccountServices(
    AuthenticationService Auth,
    IAuthApi Api,
    ProviderDirectory Providers,
    ProfileService Profile,
    HandleAvailability Handles,
    IBrowserLauncher Browser)
{
    /// <summary>
    /// A with-expression copies this field, so copies of the record share one SignInFlight.
    /// </summary>
    public SignInFlight Flight { get; } = new();

    /// <summary>
    /// Builds every service from the client and its clock.
    ///
    /// Keyed off the client so they share the transport and the auth state.
    /// </summary>
    public static AccountServices Create(
        AuthenticationService auth, IAuthApi api, IClock clock, IBrowserLauncher browser) =>
        new(auth, api, new ProviderDirectory(api), new ProfileService(api, auth),
            new HandleAvailability(api, clock, auth), browser);
}
