using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Models;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;
using ValneLio.Live.Audio;
using ValneLio.Windows.Audio;
using ValneLio.Windows.Overlay;
using ValneLio.Windows.Startup;
using ValneLio.Windows.Tray;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// The welcome sequence: a hero with the account, then the microphone step, then a soft "You're all set".
/// Onboarding creates no account, grants no right and consents to nothing. Closing before Finish saves and
/// completes nothing.
/// </summary>
public sealed class OnboardingViewModel : ObservableObject, IDisposable
{
    public const string WindowTitle = "Welcome to ValneLio";
    public const string Title = "Set up ValneLio";

    /// <summary>
    /// The finish page is the AllSetShown flag, not a step, so StepText tops out at "2 / 2".
    /// </summary>
    public const int PageCount = 2;
    public const int WelcomeStep = 0;
    public const int MicrophoneTestStep = 1;
    public const int LastStep = MicrophoneTestStep;

    /// <summary>The hero copy at the top of the first page.</summary>
    public const string WelcomeTitle = "Welcome to ValneLio";
    public const string WelcomeSubtitle = "Log in to get started";

    /// <summary>The footer's primary labels — settled here with everything the page reads.</summary>
    public const string GetStartedLabel = "Continue";

    // Paragraph shape: the lead and join together read "By continuing you agree to the Terms of use and the
    // Privacy policy." and are spoken once, as one automation Name, then crossed by the two links — which
    // stay separate buttons so each keeps its own hover, focus and pointer shape. XAML renders exactly these.
    public const string AgreementTitle = "Agree to continue";
    public const string AgreementLead = "By continuing you agree to the ";
    public const string AgreementJoin = " and the ";
    public const string AgreementEnd = ".";

    /// <summary>
    /// The same sentence as an automation Name: the paragraph renders it as lead + link + join + link +
    /// full stop, and this is exactly those pieces concatenated.
    /// </summary>
    public const string AgreementText = AgreementLead + "Terms of use" + AgreementJoin + "Privacy policy" + AgreementEnd;

    /// <summary>
    /// The standing warning. It accepts nothing a notice could record and grants no onboarding right.
    /// </summary>
    public const string PracticePledge =
        "Use ValneLio only for preparation and practice, never in a real interview, exam or assessment where outside help isn’t allowed.";

    /// <summary>The agreement card's buttons, the Settings confirmation card's roles.</summary>
    public const string AgreeLabel = "Agree";
    public const string CancelLabel = "Cancel";

    /// <summary>
    /// Expands the disclosure and crosses to "Show less"; the disclosure's current automation Name is
    /// whichever the state shows.
    /// </summary>
    public const string LearnMore = "Learn more";
    public const string ShowLess = "Show less";

    /// <summary>The tooltip, the disclosure's one secondary line. Named with the complete control.</summary>
    public const string LearnMoreHint = "Shows what is read, sent and never saved";
    public const string ShowLessHint = "Hides the privacy details";

    /// <summary>The disclosure's always-visible summary.</summary>
    public const string PrivacySummary = "Only the display under your pointer is read, and only when you trigger ValneLio. Each trigger sends that one still frame, plus the text read from it on this computer, for analysis. Neither is ever written to disk.";

    public const string PrivacyCaption = "Capture only content you are authorised to send.";

    /// <summary>
    /// The caption's note on permissions: the screen is read from single still frames on trigger, with no
    /// permission for Windows to ask.
    /// </summary>
    public const string PrivacyNoPermission = "Windows asks for no permission to read the screen. ValneLio takes single still frames, only when you trigger it, and never records.";

    public const string AllSetTitle = "You’re all set";
    public const string DoneLabel = "Done";

    /// <summary>
    /// Named and owned by this model rather than borrowed from OnboardingWindow.xaml so the pair cannot
    /// drift: the XAML's row order follows this list.
    /// </summary>
    public static readonly IReadOnlyList<(string What, string When)> PrivacyRows =
    [
        ("One still frame of one display", "read on trigger"),
        ("Its text, read on this computer", "sent with it"),
        ("That frame and text", "sent for analysis"),
        ("Saved screenshots or text", "never"),
    ];

    private readonly AppModel _model;
    private readonly IBrowserLauncher _browser;
    private readonly ILogSink? _log;

    private int _step;
    private bool _privacyDetailsShown;
    private bool _legalAgreed;
    private bool _agreementShown;
    private bool _allSetShown;
    private bool _busy;
    private string? _errorText;
    private bool _disposed;

    private readonly bool? _launchAtLogin;

    public OnboardingViewModel(AppModel model, AccountViewModel account, IBrowserLauncher browser, IClock clock,
        IOverlayScheduler scheduler, ILogSink? log = null, bool? launchAtLoginAtStart = null,
        MicrophoneTestModel? microphoneTest = null)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        Account = account ?? throw new ArgumentNullException(nameof(account));
        _browser = browser ?? throw new ArgumentNullException(nameof(browser));
        _log = log;
        _launchAtLogin = launchAtLoginAtStart;
        // Already agreed when the legal agreement is still current.
        _legalAgreed = !model.NeedsLegalAcceptance;
        // Whether it is passed in or created here, the test model is disposed with this one.
        MicrophoneTest = microphoneTest
            ?? MicrophoneTestFactory.Create(true, scheduler, log, null);
        WarmUpRow = new WarmUpRowViewModel(model, clock, scheduler);
        Account.PropertyChanged += OnAccountChanged;
        // The step starts at Welcome, so the account view starts visible. RaiseStep hides it on
        // later steps.
        Account.SetVisible(true);
    }

    /// <summary>Raised for Done and for Cancel alike; onboarding writes nothing on a closing it does not complete.</summary>
    public event Action? CloseRequested;

    /// <summary>Steps 0-based, out of <see cref="PageCount"/>.</summary>
    public int Step
    {
        get => _step;
        // RaiseStep runs only on a real change, so setting the same step tears nothing down.
        private set { if (SetProperty(ref _step, value)) RaiseStep(); }
    }

    public bool HeaderVisible => _step > 0;

    /// <summary>"1 / 2" — the current step beside the total.</summary>
    public string StepText => $"{_step + 1} / {PageCount}";

    public string Subtitle => "Test your microphone";

    public static string WelcomeFooter => $"Step 1 of {PageCount}";

    /// <summary>Back is inert on the first step.</summary>
    public bool BackVisible => _step > 0;

    /// <summary>
    /// The footer primary is hidden and collapsed on the first step: that page's one control is the account
    /// view's "Log in with…" button, and a second primary would compete with it.
    /// </summary>
    public bool FooterPrimaryVisible => _step > 0;

    public bool IsLastStep => _step == LastStep;
    public string ContinueText => IsLastStep ? "Finish" : GetStartedLabel;

    /// <summary>
    /// Advancing needs a sign-in from the first step. Logging out again is legitimate: it returns the
    /// account to its unauthenticated root, over which the footer primary's label is the same and the
    /// account view's "Log in with…" tiles are live.
    /// </summary>
    public bool CanAdvance => !_busy && !_allSetShown && (_step != WelcomeStep || IsSignedIn);

    /// <summary>The welcome step stays accurate and retryable when sign-in or the agreement fails.</summary>
    public string? ErrorText
    {
        get => _errorText;
        private set => SetProperty(ref _errorText, value);
    }

    public WarmUpRowViewModel WarmUpRow { get; }

    // ---- The welcome step ----

    public AccountViewModel Account { get; }

    public bool IsSignedIn => Account.Root == AccountRoot.SignedIn;

    /// <summary>"Logged in as …".</summary>
    public string SignedInText => IsSignedIn ? SignedInLine(Account.Profile.DisplayName) : "";

    /// <summary>The email beside it, where the provider supplied one.</summary>
    public string? SignedInEmail =>
        IsSignedIn && !string.IsNullOrWhiteSpace(Account.Profile.Email) ? Account.Profile.Email : null;

    public static string SignedInLine(string displayName) => AccountCopy.LoggedInAs(displayName);

    public bool LegalAgreed => _legalAgreed;

    public bool AgreementShown
    {
        get => _agreementShown;
        private set { if (SetProperty(ref _agreementShown, value)) OnPropertyChanged(nameof(CanAdvance)); }
    }

    /// <summary>
    /// Onboarding's own disclosure, expanded by the user only. Resets when onboarding builds a fresh model for
    /// a later run.
    /// </summary>
    public bool PrivacyDetailsShown
    {
        get => _privacyDetailsShown;
        set
        {
            if (!SetProperty(ref _privacyDetailsShown, value))
            {
                return;
            }
            OnPropertyChanged(nameof(PrivacyToggleText));
            OnPropertyChanged(nameof(PrivacyToggleHint));
        }
    }

    public string PrivacyToggleText => _privacyDetailsShown ? ShowLess : LearnMore;
    public string PrivacyToggleHint => _privacyDetailsShown ? ShowLessHint : LearnMoreHint;

    public void OpenTerms() => LegalCopy.Open(_browser, LegalAcceptance.TermsUrl, _log);

    public void OpenPrivacy() => LegalCopy.Open(_browser, LegalAcceptance.PrivacyUrl, _log);

    /// <summary>
    /// "Agree" in the agreement card: records the acceptance, clears the card and advances to the
    /// microphone step. A no-op while the card is not showing, so a stray automation invoke cannot record
    /// a decision nobody made.
    /// </summary>
    public void Agree()
    {
        if (!_agreementShown)
        {
            return;
        }
        // The card closes before the write. If recording fails, the error shows and Continue
        // brings the card back, because _legalAgreed is still false.
        AgreementShown = false;
        // Only record when the acceptance is still needed.
        if (_model.NeedsLegalAcceptance && !_model.AcceptLegalTerms())
        {
            ErrorText = "ValneLio couldn’t record that you accepted the terms. Try again.";
            return;
        }
        SetLegalAgreed(true);
        ErrorText = null;
        // The Step setter tears down the test and hides the account view.
        Step = 1;
    }

    /// <summary>"Cancel": back to the page, nothing recorded, nothing signed out.</summary>
    public void CancelAgreement() => AgreementShown = false;

    // ---- Microphone test ----

    public MicrophoneTestModel MicrophoneTest { get; }

    /// <summary>
    /// The window came forward: the microphone permission is read again while the microphone page shows.
    /// Guarded for the teardown where the handler is still subscribed.
    /// </summary>
    public void WindowActivated()
    {
        // Once the finish page shows, activation no longer re-reads the permission.
        if (!_disposed && _step == MicrophoneTestStep && !_allSetShown)
        {
            MicrophoneTest.RefreshPermission();
        }
    }

    // ---- All set ----

    public bool AllSetShown
    {
        get => _allSetShown;
        private set { if (SetProperty(ref _allSetShown, value)) OnPropertyChanged(nameof(CanAdvance)); }
    }

    /// <summary>The one line that teaches entering a question, from the saved settings.</summary>
    public string TryIt
    {
        get => _tryIt;
        private set => SetProperty(ref _tryIt, value);
    }

    private string _tryIt = "";

    /// <summary>
    /// Reads the finish page's only activation line from the saved settings: the documented shortcut while
    /// Shortcut is active, otherwise instruction for the selected corner. One state, so there is never two
    /// sentences offering triggers at once.
    /// </summary>
    public static string TryItLine(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // In Shortcut mode this reads "Press <shortcut label> to try ValneLio.". Otherwise the
        // corner label is lower-cased to sit mid-sentence.
        return settings.ActivationMode == ActivationMode.Hotkey
            ? "Press " + TrayMenu.ShortcutLabel(settings.HotKey) + " to try ValneLio."
            : "Move your pointer to the "
              + TrayMenu.CornerLabel(settings.Corner).ToLowerInvariant() + " corner of your screen to try ValneLio.";
    }

    /// <summary>
    /// Done on the "You're all set" page. Idempotent; a no-op before that page is showing, so a late
    /// automation invoke cannot bypass the page it closes.
    /// </summary>
    public void Done()
    {
        if (!_allSetShown)
        {
            return;
        }
        // Cleared before CloseRequested, so a second Done, even from inside the handler, does
        // nothing.
        AllSetShown = false;
        CloseRequested?.Invoke();
    }

    // ---- Navigation ----

    public async Task AdvanceAsync()
    {
        // While the agreement card shows, Continue does nothing. Only Agree or Cancel clears it.
        if (!CanAdvance || _agreementShown)
        {
            return;
        }
        ErrorText = null;

        if (_step == WelcomeStep)
        {
            // The first step has one job: the account.
            if (!IsSignedIn)
            {
                return;
            }
            // Not yet agreed: Continue shows the card instead, and Agree does the advancing.
            if (!_legalAgreed)
            {
                AgreementShown = true;
                return;
            }
            Step = MicrophoneTestStep;
            return;
        }

        // Only the microphone step gets here, as it is the last step.
        await FinishAsync();
    }

    /// <summary>Back navigation: no async write, no account change, no close.</summary>
    public void Back()
    {
        // Back does nothing from the finish page, because settings are already saved by then.
        if (_step == WelcomeStep || _allSetShown)
        {
            return;
        }
        ErrorText = null;
        MicrophoneTest.TearDown();
        Step = _step - 1;
    }

    /// <summary>
    /// Cancel on every page: no async write, no Settings, no onboarding-complete flag. Emits close only.
    /// </summary>
    public void Cancel()
    {
        // Still nothing recorded: onboarding's only write is the completion flag, written at Finish.
        MicrophoneTest.TearDown();
        CloseRequested?.Invoke();
    }

    private async Task FinishAsync()
    {
        // Busy holds CanAdvance false for the whole save, so a second Continue cannot start
        // another finish. The finally clears it on every return.
        SetBusy(true);
        try
        {
            try
            {
                var current = _model.Settings;
                // Start with Windows keeps the choice read at start, or the saved one when none was read.
                await _model.UpdateSettingsAsync(current with
                {
                    LaunchAtLogin = _launchAtLogin ?? current.LaunchAtLogin,
                    Configured = true,
                });
            }
            catch (Exception error) when (error is SettingsUpdateException or SettingsValidationException)
            {
                // The visible sentence stays at one.
                ErrorText = error.Message;
                return;
            }
            catch (Exception error)
            {
                // Only the exception type is logged, never its message.
                _log?.Log(LogCategory.Settings, LogLevel.Error, "Finishing setup failed; errorType=" + error.GetType().Name);
                ErrorText = "ValneLio couldn’t save that change. Try again.";
                return;
            }

            // Finishing ends onboarding ready to detect; a pause that cannot be lifted is a save shortfall
            // to report.
            if (_model.Settings.Paused)
            {
                // Resume, then re-read the settings. The save above has already succeeded, so
                // Configured stays true even when this reports an error.
                _model.Resume();
                if (_model.Settings.Paused)
                {
                    ErrorText = "ValneLio couldn’t save that change. Try again.";
                    return;
                }
            }

            // The agreed terms stop gating and are never shown again.
            if (_model.NeedsLegalAcceptance && !_model.AcceptLegalTerms())
            {
                // Settings are already saved here, so a retried Finish saves them again before
                // reaching this step.
                ErrorText = "ValneLio couldn’t record that you accepted the terms. Try again.";
                return;
            }

            _log?.Log(LogCategory.App, LogLevel.Information, "Setup finished");
            // The test stops before the finish page shows.
            MicrophoneTest.TearDown();
            // Read after the save, so the page reports the saved settings.
            TryIt = TryItLine(_model.Settings);
            // "You're all set" next; CloseRequested comes only from Done's press.
            AllSetShown = true;
        }
        finally
        {
            // Runs after every early return, so a failed finish can be retried.
            SetBusy(false);
        }
    }

    private void SetLegalAgreed(bool value)
    {
        if (_legalAgreed == value)
        {
            return;
        }
        _legalAgreed = value;
        OnPropertyChanged(nameof(LegalAgreed));
    }

    private void SetBusy(bool value)
    {
        // There is no equality check, so every call raises CanAdvance.
        _busy = value;
        OnPropertyChanged(nameof(CanAdvance));
    }

    private void RaiseStep()
    {
        // Every step change tears down the test, so it never runs past leaving the microphone
        // page.
        MicrophoneTest.TearDown();
        // A disposed account view is left untouched.
        if (!_disposed)
        {
            // The account view is shown only on the welcome step.
            Account.SetVisible(_step == WelcomeStep);
        }
        OnPropertyChanged(nameof(HeaderVisible));
        OnPropertyChanged(nameof(StepText));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(BackVisible));
        OnPropertyChanged(nameof(FooterPrimaryVisible));
        OnPropertyChanged(nameof(IsLastStep));
        OnPropertyChanged(nameof(ContinueText));
        // CanAdvance depends on the step through the welcome-step sign-in rule.
        OnPropertyChanged(nameof(CanAdvance));
    }

    /// <summary>
    /// The welcome step mirrors the account state live, so a sign-in or sign-out from the host's other
    /// routes updates both the status line and the footer primary's availability.
    /// </summary>
    private void OnAccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }
        // A null or empty name means every property changed.
        if (e.PropertyName is nameof(AccountViewModel.Root) or nameof(AccountViewModel.Profile)
            or null or "")
        {
            OnPropertyChanged(nameof(IsSignedIn));
            OnPropertyChanged(nameof(SignedInText));
            OnPropertyChanged(nameof(SignedInEmail));
            OnPropertyChanged(nameof(CanAdvance));
        }
    }

    /// <summary>
    /// Once, on a final close whatever the reason (completion, Cancel or the host's windows closing
    /// together), so no subscriber outlives the window. Nothing is recorded by a close here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first, so WindowActivated and account events that arrive during teardown do nothing.
        _disposed = true;
        Account.PropertyChanged -= OnAccountChanged;
        // The account view passed in is disposed here too. This model owns it once constructed.
        Account.Dispose();
        MicrophoneTest.Dispose();
        WarmUpRow.Dispose();
    }
}
