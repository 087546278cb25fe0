using ValneLio.Core.Analysis;
using ValneLio.Live.Session;

namespace ValneLio.Live.Presentation;

/// <summary>
/// What the Live control should read, given the current live session, sign-in and local setup state.
/// Pure, no UI: the app's live pill and tray menu both map onto it. The view stays dumb: it reads
/// <see cref="Title"/>/<see cref="IsEnabled"/> verbatim as its text and <see cref="Action"/> as
/// its routing, all decided here.
/// </summary>
public sealed record LiveToggleState(
    string Title,
    string? Trailing,
    bool IsEnabled,
    bool ShowsLiveDot,
    string? Help,
    LiveToggleAction Action,
    LiveFixDestination Destination = LiveFixDestination.Live)
{
    public const string SignInHelp = "Sign in to use Live";
    public const string SetUpTitle = "Set up Live";
    public const string SetUpHelp = "Live needs a one-time download. Opens the Analysis tab";
    public const string MaintenanceTitle = "Live paused: maintenance";

    /// <summary>
    /// Short calm title for a failed Live session, shared by the in-window Live tab and the tray pill to
    /// keep the messaging in one place.
    /// </summary>
    public static string ShortErrorTitle(LiveError error) => error switch
    {
        LiveError.DailyLimit => "Live paused: monthly limit",
        LiveError.Maintenance => MaintenanceTitle,
        LiveError.NotSignedIn => "Sign in for Live",
        LiveError.NotSetUp => SetUpTitle,
        _ => "Fix Live",
    };

    /// <returns>
    /// Stopping: disabled, no control for that purpose. Preparing: "Cancel", on, keeps its place (the
    /// grey between pressing and listening is nothing interactive, not a confirmation). Listening:
    /// "Listening — End Live". Downloading: "Downloading… {0}%" off the setup fraction,
    /// not indeterminate. Not ready: "Set up Live" + "Fix it". Maintenance: disabled. Ready +
    /// signed out: "Start Live" disabled, help "Sign in to use Live". Ready + signed in: "Start Live",
    /// no help.
    /// </returns>
    public static LiveToggleState Resolve(
        LiveState live,
        bool isSignedIn,
        LiveSetupState setup,
        bool callTriggered = false,
        LiveUsageLimit? usageLimit = null,
        bool underMaintenance = false)
    {
        // Session states are checked before setup, maintenance, limit and sign-in, so a session
        // that is starting or running can always be cancelled or ended, even under maintenance or
        // a usage limit.
        switch (live.Kind)
        {
            case LiveStateKind.Preparing:
                // Enabled with Toggle so that a second press during preparation cancels the start.
                return new LiveToggleState("Starting…", Trailing: "Cancel", IsEnabled: true,
                    ShowsLiveDot: false, Help: null, Action: LiveToggleAction.Toggle);

            case LiveStateKind.Listening:
                return new LiveToggleState(
                    callTriggered ? "Listening (auto) — End Live" : "Listening — End Live",
                    Trailing: null, IsEnabled: true, ShowsLiveDot: true, Help: null, Action: LiveToggleAction.Toggle);

            case LiveStateKind.Stopping:
                return new LiveToggleState("Stopping…", Trailing: null, IsEnabled: false,
                    ShowsLiveDot: false, Help: null, Action: LiveToggleAction.None);
        }

        // Must come before the IsReady check; otherwise a download in progress would show only
        // "Set up Live" and hide its percentage.
        if (setup.Kind == LiveSetupStateKind.Downloading)
        {
            // Clamp: an out-of-range fraction would otherwise render a nonsense percentage.
            var percent = (int)Math.Floor(Math.Clamp(setup.Fraction, 0d, 1d) * 100);
            return new LiveToggleState(
                $"Downloading… {percent}%", Trailing: null, IsEnabled: true, ShowsLiveDot: false,
                Help: SetUpHelp, Action: LiveToggleAction.FixIt);
        }

        // Checked before sign-in, so a signed-out user without setup still gets an enabled "Set up
        // Live".
        if (!setup.IsReady)
        {
            return new LiveToggleState(
                SetUpTitle, Trailing: null, IsEnabled: true, ShowsLiveDot: false,
                Help: SetUpHelp, Action: LiveToggleAction.FixIt);
        }

        // Infrastructure-outage state: refuse to start Live rather than burn time and retries against
        // a maintenance window (calm copy instead of a confusing connection failure). IsEnabled is false,
        // not merely help text, so the control cannot still attempt a start. This check runs before the
        // monthly-limit and error branches below.
        if (underMaintenance)
        {
            // Uses the same title as ShortErrorTitle(Maintenance), so the outage and the
            // failed-session paths read identically.
            return new LiveToggleState(
                MaintenanceTitle,
                Trailing: null,
                IsEnabled: false,
                ShowsLiveDot: false,
                Help: LiveErrors.Message(LiveError.Maintenance),
                Action: LiveToggleAction.None);
        }

        // The limit only applies when signed in; a signed-out user falls through to the sign-in
        // prompt instead. It also wins over any Error state, including a DailyLimit error.
        if (isSignedIn && usageLimit is { } limit)
        {
            return new LiveToggleState(
                limit.Title, Trailing: null, IsEnabled: false, ShowsLiveDot: false,
                Help: limit.Message, Action: LiveToggleAction.None);
        }

        // An Error kind with no Error value falls through to the ordinary "Start Live" control.
        if (live.Kind == LiveStateKind.Error && live.Error is { } error)
        {
            return new LiveToggleState(
                ShortErrorTitle(error), Trailing: "Fix it", IsEnabled: true,
                ShowsLiveDot: false, Help: LiveErrors.Message(error), Action: LiveToggleAction.FixIt,
                Destination: error == LiveError.DailyLimit ? LiveFixDestination.Account : LiveFixDestination.Live);
        }

        // Signed out gives a disabled control with Action None, so the help text is the only
        // prompt.
        var help = isSignedIn ? null : SignInHelp;
        return new LiveToggleState(
            "Start Live", Trailing: null, IsEnabled: isSignedIn, ShowsLiveDot: false,
            Help: help, Action: isSignedIn ? LiveToggleAction.Toggle : LiveToggleAction.None);
    }
}
