/*
 * Applies UI-testing fixtures to the running app once, after a short delay. Schedule sets up a
 * one-shot dispatcher timer whose tick runs ApplyAsync. ApplyAsync reads bare flags through
 * options.Has and key=value flags through Value, then opens the settings window on a chosen tab.
 * It then sets view models and controls found in the visual tree into specific states, and finally
 * steps the onboarding window forward. Where state arrives asynchronously, it polls in 100 ms
 * steps with a fixed cap and then carries on whether or not the wait succeeded.
 */
using Microsoft.UI.Xaml.Media;

using System;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.UI.Dispatching;

using ValneLio.App.Onboarding;
using ValneLio.App.Settings;
using ValneLio.Core.Auth;
using ValneLio.Core.Models;
using ValneLio.Core.Settings;
using ValneLio.Live.Presentation;
using ValneLio.Live.Session;
using ValneLio.Windows.Startup;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Startup;

internal static class UiTestingFixtures
{
    /// <summary>
    /// Holds the pending timer from Schedule until its tick runs, and is set back to null as the
    /// tick begins.
    /// </summary>
    private static DispatcherQueueTimer s_timer;
    private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(1200);

    public static void Schedule(UiTestingOptions options, WindowCoordinator windows,
        DispatcherQueue queue, ValneLio.Core.Platform.ILogSink log)
    {
        // With no flags at all, no timer is created and nothing is applied.
        if (options.Flags.Count == 0) return;
        var timer = queue.CreateTimer();
        s_timer = timer;
        timer.Interval = Delay;
        timer.IsRepeating = false;
        // The handler is an async lambda, so any failure from ApplyAsync is caught here; only the
        // exception type name is logged, not its message.
        timer.Tick += async (_, _) =>
        {
            s_timer = null;
            try { await ApplyAsync(options, windows); }
            catch (Exception ex) { log.Log(ValneLio.Core.Platform.LogCategory.Lifecycle, ValneLio.Core.Platform.LogLevel.Warning, "UI-testing fixture failed; errorType=" + ex.GetType().Name); }
        };
        timer.Start();
    }

    private static string Value(UiTestingOptions options, string key)
    {
        // Returns the text after the first flag that starts with "key=", compared ordinally. A
        // bare flag such as "tab" without "=" never matches, and when a key repeats, the first one
        // wins.
        var flag = options.Flags.FirstOrDefault(f => f.StartsWith(key + "=", StringComparison.Ordinal));
        if (flag is null) return null;
        // The prefix skips the key and its "=": for "tab=live" the prefix is 4 and the result is
        // "live", while "tab=" gives an empty string.
        var prefix = key.Length + 1;
        return flag[prefix..];
    }

    /// <summary>
    /// Maps a live-page value to a sub-page; a null or unrecognised value falls to the discard and
    /// yields null.
    /// </summary>
    private static ValneLio.Live.Presentation.LiveSubPage? LivePage(string value) => value switch
    {
        "answers-advanced" => ValneLio.Live.Presentation.LiveSubPage.AnswersAdvanced,
        "teleprompter-hotkeys" => ValneLio.Live.Presentation.LiveSubPage.TeleprompterHotkeys,
        "personal-context" => ValneLio.Live.Presentation.LiveSubPage.PersonalContext,
        "job" => ValneLio.Live.Presentation.LiveSubPage.JobDescription,
        "prepared" => ValneLio.Live.Presentation.LiveSubPage.PreparedAnswers,
        "screen-advanced" => ValneLio.Live.Presentation.LiveSubPage.ScreenAdvanced,
        _ => null
    };

    /// <summary>
    /// Builds the phase, tally and note that are forced onto the live card, or returns null for an
    /// unknown or null value. Times are relative to now: "listening" started 252 s ago (4:12) with
    /// the last answer 48 s ago, and "stopped" carries only a note with a null phase.
    /// </summary>
    private static (ValneLio.Live.Presentation.LiveCardPhase Phase, ValneLio.Live.Session.LiveSessionTally Tally, string Note)? LiveCardFixture(string value)
    {
        var now = DateTimeOffset.UtcNow;
        return value switch
        {
            "starting" => (new ValneLio.Live.Presentation.LiveCardPhase.Starting("Loading the speech model…", null), null, null),
            "listening" => (new ValneLio.Live.Presentation.LiveCardPhase.Listening(),
                new ValneLio.Live.Session.LiveSessionTally { StartedAt = now.AddSeconds(-252), Answered = 3, LastAnswerAt = now.AddSeconds(-48) }, null),
            "stopping" => (new ValneLio.Live.Presentation.LiveCardPhase.Stopping(), null, null),
            "ended" => (new ValneLio.Live.Presentation.LiveCardPhase.Ended(new ValneLio.Live.Session.LiveSessionEnded(TimeSpan.FromSeconds(761), 7, now)), null, null),
            "error" => (new ValneLio.Live.Presentation.LiveCardPhase.Problem(ValneLio.Live.Session.LiveErrors.Message(ValneLio.Live.Session.LiveError.CaptureDenied), ValneLio.Live.Presentation.LiveFixIt.OpenSystemSettings), null, null),
            "notinstalled" => (new ValneLio.Live.Presentation.LiveCardPhase.Setup(new ValneLio.Live.Presentation.LiveCardSetup.NotInstalled()), null, null),
            "downloading" => (new ValneLio.Live.Presentation.LiveCardPhase.Setup(new ValneLio.Live.Presentation.LiveCardSetup.Downloading(0.42)), null, null),
            "verifying" => (new ValneLio.Live.Presentation.LiveCardPhase.Setup(new ValneLio.Live.Presentation.LiveCardSetup.Verifying()), null, null),
            "failed" => (new ValneLio.Live.Presentation.LiveCardPhase.Setup(new ValneLio.Live.Presentation.LiveCardSetup.Failed(ValneLio.Live.Session.LiveSetupState.Failed(ValneLio.Live.Session.LiveSetupFailure.Download).FailureMessage ?? "")), null, null),
            "stopped" => (null, null, "Live stopped when the computer went to sleep"),
            _ => null
        };
    }

    /// <summary>
    /// Depth-first, pre-order search of the visual tree that returns the first SettingsLiveCard
    /// reached, or null when the subtree has none.
    /// </summary>
    private static SettingsLiveCard FindLiveCard(Microsoft.UI.Xaml.DependencyObject root)
    {
        if (root is SettingsLiveCard found) return found;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            if (FindLiveCard(VisualTreeHelper.GetChild(root, index)) is { } card) return card;
        }
        return null;
    }

    /// <summary>
    /// Same pre-order search as FindLiveCard, but for the first LivePane.
    /// </summary>
    private static LivePane FindLivePane(Microsoft.UI.Xaml.DependencyObject root)
    {
        if (root is LivePane found) return found;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            if (FindLivePane(VisualTreeHelper.GetChild(root, index)) is { } pane) return pane;
        }
        return null;
    }

    private static async Task ApplyAsync(UiTestingOptions options, WindowCoordinator windows)
    {
        // The controls gallery opens independently of the settings fixtures below; it is dark
        // unless the "light" flag is present.
        if (options.Has("controls-gallery"))
            UiTestingControlsGallery.Show(
                dark: !options.Has("light"),
                openDropdown: options.Has("gallery-open"),
                showSecondSection: options.Has("gallery-m2b"),
                openConfirmation: options.Has("gallery-confirm"),
                pinInfo: options.Has("gallery-info"));
        var tab = Value(options, "tab") switch
        {
            "general" => SettingsTab.General,
            "live" => SettingsTab.Live,
            "analyse" => SettingsTab.Analyse,
            "account" => SettingsTab.Account,
            _ => (SettingsTab?)null
        };
        // These sub= overrides run after tab= and therefore win over it, for example tab=general
        // with sub=trigger opens Analyse.
        if (Value(options, "sub") == "output") tab = SettingsTab.Output;
        if (Value(options, "sub") is "trigger" or "advanced") tab = SettingsTab.Analyse;
        // Several spellings map to each live sub-tab, such as "about" and "personal" both mapping
        // to PersonalContext.
        var liveSub = Value(options, "live-sub") switch
        {
            "audio" or "listening" => LiveSubTab.Audio,
            "responses" or "answers" => LiveSubTab.Responses,
            "about" or "personal" => LiveSubTab.PersonalContext,
            "analyse" or "capture" or "screen" => LiveSubTab.Analyse,
            "onscreen" or "output" => LiveSubTab.Output,
            _ => (LiveSubTab?)null
        };
        // A live sub-tab or a recognised live-page implies the Live tab, but only when no tab has
        // been chosen yet.
        if (liveSub != null || LivePage(Value(options, "live-page")) != null) tab ??= SettingsTab.Live;
        // The banner flag takes precedence and opens Account with the expired sign-in message,
        // ignoring any chosen tab.
        if (options.Has("banner"))
            windows.OpenSettings(SettingsTab.Account, "Sign-in expired. Try again.");
        else if (tab is { } chosen)
            windows.OpenSettings(chosen, null);
        // Everything inside this block needs a settings window, whether it was opened just above
        // or was already open.
        if (windows.SettingsWindow is { } settings)
        {
            if (liveSub is { } chosenLive) settings.ViewModel.LiveSubTab = chosenLive;
            var analyse = settings.ViewModel.Analyse;
            if (options.Has("shortcut")) await analyse.Trigger.SetModeAsync(ActivationMode.Hotkey);
            // The area name is parsed case-insensitively, and an unparseable value is ignored.
            if (Value(options, "general-area") is { } requestedArea && Enum.TryParse(requestedArea, true, out GeneralArea area)) settings.ViewModel.GeneralArea = area;
            if (options.Has("output-device")) settings.ViewModel.OutputDevice.OfferedOverride = true;
            if (settings.ViewModel.Live is { } live)
            {
                // Waits at most 30 × 100 ms ≈ 3 s while notes are being prepared or attachments
                // exist but cannot yet be regenerated.
                for (var i = 0; i < 30 && (live.IsPreparingNotes || (live.Attachments.Count > 0 && !live.CanRegenerate)); i++) await Task.Delay(100);
                if (options.Has("notes-edit") && !live.NotesEditing) live.ToggleNotesEditing();
                if (options.Has("practice")) live.AudioSourceIndex = 1;
                if (options.Has("answer-key")) live.AutoAnswer = false;
                if (options.Has("profile-confirm")) live.Regenerate();
                if (options.Has("prepared-open"))
                {
                    // Waits up to about 3 s for the prepared toggle to appear, and opens the
                    // prepared questions only if they are not already shown.
                    for (var i = 0; i < 30 && !live.ShowsPreparedToggle; i++) await Task.Delay(100);
                    if (!live.PreparedQuestionsShown) live.TogglePreparedQuestions();
                }
            }
            if (settings.ViewModel.LiveCard is { } card)
            {
                // The three-var pattern matches any non-null tuple, so "stopped" is still applied
                // even though its phase is null.
                if (LiveCardFixture(Value(options, "live-card")) is (var phase, var tally, var note)) card.ForcePhaseForTesting(phase, tally, note);
                if (options.Has("card-gate")) card.SetGateOpen(true);
                // Values other than capture, answers or language are ignored, as is the case where
                // no card is found in the tree.
                if (Value(options, "card-open") is { } open)
                {
                    if (FindLiveCard(settings.RootElement) is { } band)
                    {
                        await Task.Delay(400);
                        if (open == "capture") band.OpenCaptureForTesting();
                        else if (open == "answers") band.OpenAnswersForTesting();
                        else if (open == "language") band.OpenLanguageForTesting();
                    }
                }
            }
            // A live page opens only when the value is recognised and a LivePane exists in the
            // settings tree.
            if (LivePage(Value(options, "live-page")) is { } livePage && FindLivePane(settings.RootElement) is { } pane)
            {
                pane.OpenPageForTesting(livePage);
                if (options.Has("rarely-open")) pane.OpenRarelyChangedForTesting();
            }
            var account = settings.ViewModel.Account;
            // invite-typed also opens the invite view first, then types options.InviteCode, or an
            // empty code when that is null.
            if (options.Has("invite-view") || options.Has("invite-typed")) account.ShowInviteCommand.Execute(null);
            if (options.Has("invite-typed")) account.Invite.Code = options.InviteCode ?? "";
            if (options.Has("invite-wrong"))
            {
                account.ShowInviteCommand.Execute(null);
                account.Invite.Code = "ABCD-1234";
            }
            if (options.Has("signin"))
            {
                account.LoadProvidersIfNeeded();
                // Waits up to 50 × 100 ms ≈ 5 s for sign-in providers to load before starting
                // Google sign-in.
                for (var i = 0; i < 50 && account.SignInProviders.Count == 0; i++) await Task.Delay(100);
                account.SignInCommand.ExecuteAsync(AuthProvider.Google);
            }
            // Both pass=back and wallet=phone first wait up to about 5 s for the account to reach
            // the signed-in root.
            if (Value(options, "pass") == "back" || Value(options, "wallet") == "phone")
            {
                for (var i = 0; i < 50 && account.Root != AccountRoot.SignedIn; i++) await Task.Delay(100);
                if (Value(options, "pass") == "back")
                {
                    account.Profile.BeginPassEdit();
                    if (options.Has("pass-draft"))
                    {
                        account.Profile.HandleDraft = "maya";
                        account.Profile.DisplayNameDraft = "Ada King";
                    }
                }
                if (Value(options, "wallet") == "phone")
                {
                    // A null Companion counts as not shown, so this wait runs until the companion
                    // appears or the roughly 5 s cap is reached.
                    for (var i = 0; i < 50 && account.Companion?.IsShown != true; i++) await Task.Delay(100);
                    account.PhoneInFront = true;
                }
            }
            // Uses the same provider wait as signin, but starts Facebook sign-in through the path
            // that skips the invite.
            if (options.Has("card-signing-in"))
            {
                account.LoadProvidersIfNeeded();
                for (var i = 0; i < 50 && account.SignInProviders.Count == 0; i++) await Task.Delay(100);
                account.SignInWithoutInviteAsync(AuthProvider.Facebook);
            }
        }
        if (windows.OnboardingWindow is { } onboarding)
        {
            var vm = onboarding.ViewModel;
            // Any of these flags waits up to about 5 s for sign-in and then advances one step.
            // step=2 or allset also agrees, and allset then advances once more.
            if (options.Has("agreement") || options.Has("details") || Value(options, "step") == "2" || options.Has("allset"))
            {
                for (var i = 0; i < 50 && !vm.IsSignedIn; i++) await Task.Delay(100);
                await vm.AdvanceAsync();
                if (options.Has("details")) vm.PrivacyDetailsShown = true;
                if (Value(options, "step") == "2" || options.Has("allset"))
                {
                    vm.Agree();
                    // The microphone test starts for any mic-test value except "idle"; when the
                    // flag is absent, the test is not started.
                    if (Value(options, "mic-test") is { } micState && micState != "idle") vm.MicrophoneTest.Start();
                    if (options.Has("allset")) await vm.AdvanceAsync();
                }
            }
        }
    }
}
