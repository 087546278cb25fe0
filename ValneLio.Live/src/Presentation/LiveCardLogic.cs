using System.Globalization;
using ValneLio.Core.Analysis;
using ValneLio.Core.Auth;
using ValneLio.Core.Models;
using ValneLio.Live.Session;

namespace ValneLio.Live.Presentation;

/// <summary>Which Live slot the card shows — its inner card, or the sign-in hero standing in for it.</summary>
public abstract record LiveStartGate
{
    /// <summary>Live is free right now — the card behaves as it always did.</summary>
    public sealed record Available : LiveStartGate;

    /// <summary>Nobody is signed in, so Live is a signed-out screen rather than a limit someone ran into.</summary>
    public sealed record SignedOut : LiveStartGate;

    /// <summary>Signed in, but the subscription no longer covers Live.</summary>
    public sealed record NoSubscription : LiveStartGate;

    /// <summary>The free allowance is spent.</summary>
    /// <param name="Message">The limit line the card shows.</param>
    public sealed record LimitReached(string Message) : LiveStartGate;
}

/// <summary>
/// Turns Live's state into the words the card shows — the hero's parts, the session label, what the
/// in-session hero says. A <c>static</c> class beside <see cref="LivePaneLogic"/>, so the ordering of the checks is
/// pinned down without rendering anything.
/// </summary>
public static class LiveCardLogic
{
    // The inner-card parts — fixed per phase, exposed so a view binds them instead of restating them.
    public const string LoadingText = "Loading the speech model…";
    public const string LoadingNote = "Usually a few seconds";
    public const string StoppingTitle = "Ending the session";
    public const string StoppingNote = "Clearing everything Live held in memory";
    public const string SetupTitle = "Live needs a one-time download";
    public const string ClearedText = "Cleared from memory";

    // The setup slot.
    public const string VerifyingTitle = "Checking the download…";
    public const string PreparingSpeechTitle = "Setting up speech (one-time)…";
    public const string FailedTitle = "The download didn’t finish";
    public const string DownloadTitle = "Download";
    public const string FinishSetupTitle = "Finish setup";
    public const string CancelTitle = "Cancel";
    public const string RetryTitle = "Retry";
    public const string SettingUpTitle = "Setting up…";
    public const string CaptureLabel = "Code capture";
    public const string AnswersLabel = "Answers in";
    public const string LanguageLabel = "Language";
    public const string SettingHint = "Opens to change it here";
    public const string CaptureHeading = "How do you want to ask?";
    public const string CaptureNote = "ValneLio reads the screen under your pointer.";
    public const string AllCaptureSettings = "All Code Capture settings";

    public const string AllCaptureSettingsLink = "All Code Capture settings ›";

    public const string TriggerGroupName = "How ValneLio fires";
    public const string TimeLabel = "Time";
    public const string AnsweredLabel = "Questions answered";
    public const string LastAnswerLabel = "Last answer";
    public const string LastedLabel = "Lasted";
    public const string ConversationLabel = "Conversation";

    public const string GateClose = "Close";

    public const string GateUnavailableValue = "Unavailable";

    public const string CardName = "Live";
    public const string SigningInLine = "Finish in your browser. Live is ready once you’re back.";
    public const string SigningInSpoken = "Signing in";
    public const string LoadingProvidersSpoken = "Loading login providers";
    public const string CheckAgain = "Check again";
    public const string Retry = "Retry";
    public const string StartHelp = "Starts a meeting when a call is on, otherwise a test on your mic.";

    /// <summary>
    /// The setup slot's statement for this state. <see langword="null"/> once the speech model is ready, so the card
    /// falls through to whichever phase is showing. A download's progress is clamped at the edge — a bar must
    /// never read past 100% however the runtime's totals fall out.
    /// </summary>
    public static LiveCardSetup? Setup(LiveSetupState state) => state.Kind switch
    {
        LiveSetupStateKind.Ready => null,
        LiveSetupStateKind.NotInstalled => new LiveCardSetup.NotInstalled(),
        LiveSetupStateKind.Downloading => new LiveCardSetup.Downloading(Math.Clamp(state.Fraction, 0.0, 1.0)),
        LiveSetupStateKind.Verifying => new LiveCardSetup.Verifying(),
        LiveSetupStateKind.PreparingSpeech => new LiveCardSetup.PreparingSpeech(),

        // Failed — any other state is a failure.
        _ => new LiveCardSetup.Failed(state.FailureMessage ?? ""),
    };

    /// <summary>
    /// Which inner card fills the slot, and what it carries. Live's own setup check sits above a not-set-up
    /// error: without the model a start can never succeed, and a setup is what the failure actually wants.
    /// The tally's session summary only ever shows once the session is over.
    /// </summary>
    public static LiveCardPhase Phase(
        LiveState state,
        LiveSetupState setup,
        LiveSessionTally tally,
        DateTimeOffset now)
    {
        // Only the Error case and the default case consult setup and tally. Preparing, Listening
        // and Stopping map straight to their own card whatever the download or last session looks
        // like.
        switch (state.Kind)
        {
            case LiveStateKind.Preparing:
                return new LiveCardPhase.Starting(Text: LoadingText, Progress: null);

            case LiveStateKind.Listening:
                return new LiveCardPhase.Listening();

            case LiveStateKind.Stopping:
                return new LiveCardPhase.Stopping();

            case LiveStateKind.Error:
            {
                // An Error state with no recorded cause is treated as LiveUnavailable, so the
                // Problem card always has a message and a fix-it to show.
                var error = state.Error ?? LiveError.LiveUnavailable;

                // Live's own setup state sits above a NotSetUp error, not below it.
                if (error == LiveError.NotSetUp
                    && Setup(setup) is { } needsSetup)
                {
                    // This is reached only while the model isn't Ready. Once Setup returns null, a
                    // NotSetUp error falls through to the ordinary Problem card below.
                    return new LiveCardPhase.Setup(needsSetup);
                }

                // The message and its fix-it come from the same error value, so the text and the
                // button always describe one cause.
                return new LiveCardPhase.Problem(LiveErrors.Message(error), LivePaneLogic.FixIt(error));
            }

            // Off and any other kind land here. The order is setup first, then the ended recap,
            // then the resting card, so a pending download hides a recap that is still lingering.
            default:
            {
                if (Setup(setup) is { } needsSetup)
                {
                    return new LiveCardPhase.Setup(needsSetup);
                }

                // The linger is strict. If a session ended at 10:00:00, it reads Ended at
                // 10:00:07.9 and Off at 10:00:08. This test must stay identical to the one in
                // Ticks, or the recap could freeze on screen or the card could tick with nothing
                // to update.
                if (tally.Ended is { } ended && now - ended.At < EndedLinger)
                {
                    return new LiveCardPhase.Ended(ended);
                }

                return new LiveCardPhase.Off();
            }
        }
    }

    /// <summary>
    /// Whether the slot should re-read the clock: while a session is listening, so its <i>elapsed</i> reads true,
    /// and while Live is off with a just-ended session still inside its linger, so the card falls back to its own
    /// ready setting once the linger expires. Off otherwise, so the resting card is truly inert.
    /// </summary>
    public static bool Ticks(LiveState state, LiveSessionTally tally, DateTimeOffset now)
    {
        // Preparing, Stopping and Error return false, so their cards never change with time alone.
        switch (state.Kind)
        {
            case LiveStateKind.Listening:
            {
                return true;
            }

            case LiveStateKind.Off:
            {
                // This is the same linger test as Phase's recap check. Ticking stops on the same
                // instant the recap gives way to Off.
                return tally.Ended is { } ended && now - ended.At < EndedLinger;
            }

            default:
            {
                return false;
            }
        }
    }

    // --- The hero -----------------------------------------------------------

    /// <summary>
    /// Which screen stands in for the card. Signed out comes first: nobody can use the subscription or the
    /// allowance of someone who isn't signed in. Not-subscribed comes next so a subscriber who has also spent the
    /// free allowance is never shown the free-only screen.
    /// </summary>
    public static LiveStartGate StartGate(bool signedIn, bool lacksSubscription, LiveUsageLimit? limit)
    {
        // This order is the precedence rule. Swapping the checks would show a limit or
        // subscription screen to someone who isn't signed in.
        if (!signedIn)
        {
            return new LiveStartGate.SignedOut();
        }
        else if (lacksSubscription)
        {
            return new LiveStartGate.NoSubscription();
        }
        else if (limit is not null)
        {
            // Any non-null limit gates Live, even one whose Message is empty.
            return new LiveStartGate.LimitReached(limit.Message);
        }
        else
        {
            return new LiveStartGate.Available();
        }
    }

    /// <summary>
    /// The card's state word for a gate, or <see langword="null"/> out of gate — so <see cref="StateText"/> keeps
    /// the word its own phase would have.
    /// </summary>
    public static string? GateStateText(LiveStartGate gate) => gate switch
    {
        LiveStartGate.SignedOut => "Signed out",
        LiveStartGate.NoSubscription => "No subscription",
        LiveStartGate.LimitReached => "Limit reached",
        _ => null
    };

    /// <summary>The full sentence for the gate, or <see langword="null"/> out of gate.</summary>
    public static string? GateHelp(LiveStartGate gate) => gate switch
    {
        LiveStartGate.SignedOut => "Sign in to use Live",
        LiveStartGate.NoSubscription => "Your ValneLio subscription isn’t active. Subscribe on the ValneLio website to use Live.",
        LiveStartGate.LimitReached limit => limit.Message,
        _ => null
    };

    /// <summary>The gate's title row.</summary>
    public static string GateTitle(LiveStartGate gate) => gate switch
    {
        LiveStartGate.SignedOut => "Sign in to use Live",
        LiveStartGate.NoSubscription => "Your subscription isn’t active",
        LiveStartGate.LimitReached => "You’ve reached your limit",
        _ => string.Empty
    };

    /// <summary>The line under the card's title, or an empty string when the screen has none to give.</summary>
    public static string GateLine(LiveStartGate gate) => gate switch
    {
        LiveStartGate.SignedOut => "Continue with the account you use on the ValneLio website.",
        LiveStartGate.NoSubscription => "Subscribe on the ValneLio website to use Live.",
        LiveStartGate.LimitReached limit => limit.Message,
        _ => string.Empty
    };

    /// <summary>The one button the screen offers; <c>null</c> when it offers none.</summary>
    public static string? GateAction(LiveStartGate gate) => gate switch
    {
        LiveStartGate.NoSubscription => "Open the website",
        LiveStartGate.LimitReached => "See usage",
        _ => null
    };

    /// <summary>The title while the browser flow runs.</summary>
    public static string SigningInTitle(string provider) => "Signing in with " + provider + "…";

    /// <summary>The provider directory's settled failure line, or <c>null</c> when there is none.</summary>
    public static string? ProvidersLine(ProviderDirectoryState state) => state switch
    {
        ProviderDirectoryState.NoneEnabled => "No login providers are switched on yet.",
        ProviderDirectoryState.Unavailable => "Login providers are temporarily unavailable.",
        _ => null
    };

    /// <summary>The sign-in logos' slot's content — exactly one child at any moment, so it can never stack logos over a note.</summary>
    public static LiveCardSignInSlot SignInSlot(ProviderDirectoryState state, bool signingIn)
    {
        // Signing in wins over the directory's state, so the browser-flow note replaces logos,
        // Retry or Check again while a sign-in is running.
        if (signingIn)
        {
            return LiveCardSignInSlot.SigningIn;
        }
        else
        {
            // Any state not listed here, including one still loading, shows the loading child. The
            // slot is never empty.
            return state switch
            {
                ProviderDirectoryState.Loaded => LiveCardSignInSlot.Logos,
                ProviderDirectoryState.NoneEnabled => LiveCardSignInSlot.CheckAgain,
                ProviderDirectoryState.Unavailable => LiveCardSignInSlot.Retry,
                _ => LiveCardSignInSlot.Loading
            };
        }
    }

    /// <summary>The sentence for a provider's button — what the user is signing in with.</summary>
    public static string SignInWith(string provider) => "Sign in with " + provider;

    /// <summary>
    /// The setup slot's note — the model's size when the runtime reports one, a generic line otherwise.
    /// </summary>
    public static string SetupNote(long bytes)
    {
        // Zero or a negative size means the runtime reported none, so no "about 0 MB" is ever
        // shown. The invariant culture keeps the number's format the same in every locale.
        return bytes <= 0
            ? "The speech model runs on this computer"
            : "The speech model runs on this computer · about " + LiveSetup.Megabytes(bytes).ToString(CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>
    /// The failed slot's note — the same line without the downloader's leading "The download didn't finish."
    /// restatement, which the card's own title already carries.
    /// </summary>
    public static string FailedNote(string message)
    {
        // The prefix has a typographic apostrophe and a trailing space, and the comparison is
        // ordinal. Any other spelling passes through whole. For example, "The download didn’t
        // finish. Network lost." becomes "Network lost."
        const string prefix = "The download didn’t finish. ";
        return message.StartsWith(prefix, StringComparison.Ordinal)
            ? message[prefix.Length..]
            : message;
    }

    /// <summary>
    /// The downloading slot's title. <c>"Downloading the speech model · " + languageName</c> — a download that
    /// names what it is fetching, not a bare <b>Downloading…</b>.
    /// </summary>
    public static string DownloadingTitle(string languageName)
    {
        return "Downloading the speech model · " + languageName;
    }

    /// <summary>
    /// A fraction as a percent, floored — never rounded up past a completion it hasn't earned.
    /// </summary>
    public static string Percent(double fraction)
    {
        // The value is clamped, then floored: 0.999 reads 99%, 1.5 reads 100% and -0.2 reads 0%.
        // This way 100% appears only at an actual 1.0.
        return ((int)Math.Floor(Math.Clamp(fraction, 0.0, 1.0) * 100)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// The session's state word: <b>Preparing</b> is <c>"Starting…"</c>, <b>Stopping</b> is <c>"Stopping…"</c>,
    /// and a recorded <b>Error</b> is <c>"Couldn't start"</c> whatever its cause, so every state has one to show.
    /// </summary>
    public static string StateText(LiveCardPhase phase) => phase switch
    {
        LiveCardPhase.Setup { State: LiveCardSetup.NotInstalled or LiveCardSetup.Failed } => "Not set up",
        LiveCardPhase.Setup { } => LiveCardLogic.SettingUpTitle,
        LiveCardPhase.Off => "Off",
        LiveCardPhase.Starting => "Starting…",
        LiveCardPhase.Listening => "Listening",
        LiveCardPhase.Stopping => "Stopping…",
        LiveCardPhase.Ended => "Ended",
        _ => "Couldn’t start"
    };

    /// <summary>
    /// How the card says which mode is running: <c>Listening · Meeting</c> for a meeting or no mode,
    /// <c>Testing Live · mic only</c> for a test. A mock interview also shows the running <paramref name="elapsed"/>
    /// clock, e.g. <c>Practising · Mock interview · 14:32</c>, via <see cref="LiveCardLogic.Clock" />.
    /// </summary>
    public static string ListeningText(LiveStartMode? mode, TimeSpan elapsed) => mode switch
    {
        LiveStartMode.MockInterview => $"Practising · Mock interview · {LiveCardLogic.Clock(elapsed)}",
        LiveStartMode.TestLive => "Testing Live · mic only",
        _ => "Listening · Meeting"
    };

    /// <summary>
    /// A session's running time as the card speaks it: <c>MM:SS</c>, with the hours in front (<c>1:15:54</c>)
    /// only once there are some. The same function measures the live tally clock and the ended card's final
    /// total, so the two can never disagree.
    /// </summary>
    public static string Clock(TimeSpan elapsed)
    {
        // TotalSeconds, never Seconds: the latter is the raw component (0-59), so an 83-minute meeting would
        // read "23:54". Truncated, not rounded — 1.9 s reads 1, not 2.
        var total = Math.Max(0L, (long)elapsed.TotalSeconds);
        // For example, 4554 s gives 1 h, 15 min, 54 s and reads "1:15:54", while 872 s reads
        // "14:32". Negative spans were already floored to zero above.
        var hours = total / 3600;
        var minutes = (total % 3600) / 60;
        var seconds = total % 60;

        // Hours are unpadded and minutes are always two digits, so "1:05:09" and "05:09" are both
        // possible. The invariant culture keeps the separator fixed.
        return hours > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}:{seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{minutes:00}:{seconds:00}");
    }

    /// <summary>
    /// The card's <b>Last answer</b> line: <b>Just now</b> inside five seconds, <c>N s ago</c> inside a minute, then
    /// <c>N min ago</c>. <b>None yet</b> for a tally with nothing in it.
    /// </summary>
    public static string LastAnswer(DateTimeOffset? at, DateTimeOffset now)
    {
        // A null time means no answer has been recorded yet.
        if (at is not { } answered)
        {
            return "None yet";
        }

        // A time after now, such as from clock skew, clamps to zero and reads "Just now". Values
        // are truncated: 4.9 s reads "Just now", 59 s reads "59 s ago" and 119 s reads "1 min
        // ago".
        var ago = Math.Max(0, (long)(now - answered).TotalSeconds);
        if (ago < 5)
        {
            return "Just now";
        }
        if (ago < 60)
        {
            return ago.ToString(CultureInfo.InvariantCulture) + " s ago";
        }
        return (ago / 60).ToString(CultureInfo.InvariantCulture) + " min ago";
    }

    // --- The stored values, phrased ---------------------------------------

    /// <summary>
    /// The Live group's caption line from the stored settings: how a recording is meant to be triggered.
    /// </summary>
    public static string CaptureSummary(ActivationMode mode, ScreenCorner corner, double dwellSeconds, HotKey hotKey)
    {
        // Any mode other than HotCorner falls back to the hotkey caption. CaptureSpoken branches
        // the same way, so the visible and spoken captions always describe the same trigger.
        return mode switch
        {
            ActivationMode.HotCorner => $"{LivePaneLogic.CornerCaption(corner)} · {LivePaneLogic.DwellLabel(dwellSeconds)}",
            _ => LivePaneLogic.HotKeyDisplay(hotKey)
        };
    }

    /// <summary>
    /// The same caption as <see cref="CaptureSummary"/> for a screen reader.
    /// </summary>
    public static string CaptureSpoken(ActivationMode mode, ScreenCorner corner, double dwellSeconds, HotKey hotKey)
    {
        return mode switch
        {
            ActivationMode.HotCorner => $"Hot corner, {LivePaneLogic.CornerCaption(corner)}, wait {LivePaneLogic.DwellLabel(dwellSeconds)}",
            _ => "Keyboard shortcut, " + LivePaneLogic.HotKeySpoken(hotKey)
        };
    }

    /// <summary>How long an ended session's recap stays on the card before it falls back to the ready setting.</summary>
    public static readonly TimeSpan EndedLinger = TimeSpan.FromSeconds(8);
}
