/*
 * Runs the first-run setup in a fixed-size window and mirrors an OnboardingViewModel onto its
 * controls. The constructor hands the view model to each child control, then every property change
 * reruns Apply on the UI thread. Apply switches between the step 0 welcome pane and the step 1
 * scroll area and updates the footer and error line. It then calls ApplySheets, which compares the
 * sheets' current state with what was last shown to decide on the dim's fade and which sheet to
 * open. Enter and Escape are routed to the view model by sheet and step, and closing the window
 * unhooks everything the constructor attached.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using System.ComponentModel;
using ValneLio.App.Account;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Windows.ViewModels;
using Windows.System;

namespace ValneLio.App.Onboarding;

/// <summary>
/// The first-run onboarding window: the welcome (sign-in) step, the microphone test, and the
/// agreement and all-set sheets shown over a dim of the whole window.
/// </summary>
public sealed partial class OnboardingWindow : Window
{
    readonly OnboardingViewModel _vm;
    /// <summary>
    /// Starts at -1 so the first Apply always counts as a step change and scrolls to the top.
    /// </summary>
    int _shownStep = -1;
    /// <summary>
    /// Which sheets the last ApplySheets showed, compared against the view model to spot a sheet
    /// newly appearing.
    /// </summary>
    bool _agreementUp, _allSetUp;

    public OnboardingWindow(OnboardingViewModel vm)
    {
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        InitializeComponent();
        Title = "Welcome to ValneLio";
        // When the presenter is not an OverlappedPresenter, the window keeps its default sizing
        // behaviour.
        if (AppWindow.Presenter is OverlappedPresenter overlapped)
        {
            overlapped.IsResizable = false;
            overlapped.IsMaximizable = false;
            overlapped.IsMinimizable = false;
        }
        Heading.Text = "Set up ValneLio";
        WelcomeFooter.Text = OnboardingViewModel.WelcomeFooter;
        Welcome.Attach(vm);
        MicrophoneTest.Attach(vm.MicrophoneTest);
        Agreement.Attach(vm);
        AllSet.Attach(vm);
        WarmUpRow.Attach(vm.WarmUpRow);
        vm.PropertyChanged += OnChanged;
        Root.KeyDown += OnRootKeyDown;
        // Keeps the agreement sheet 48 px shorter than the window root; a root 600 px tall allows
        // a sheet at most 552 px.
        Root.SizeChanged += (_, e) => Agreement.SheetMaxHeight = e.NewSize.Height - 48;
        Root.ActualThemeChanged += (_, _) => HeaderMark.Source = BrandMark.For(Root.ActualTheme);
        HeaderMark.Source = BrandMark.For(Root.ActualTheme);
        Activated += OnActivated;
        // Unsubscribing stops the view model's event from keeping this closed window reachable and
        // calling into it.
        Closed += (_, _) => Detach();
        // Brings the controls in line with the view model's current state before any change is
        // raised.
        Apply();
    }

    public OnboardingViewModel ViewModel => _vm;

    public FrameworkElement RootElement => Root;

    void Detach()
    {
        _vm.PropertyChanged -= OnChanged;
        Root.KeyDown -= OnRootKeyDown;
        Activated -= OnActivated;
        Welcome.Detach();
        MicrophoneTest.Detach();
        Agreement.Detach();
        AllSet.Detach();
        WarmUpRow.Detach();
    }

    void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        // Any activation other than Deactivated counts, whether by pointer or by code.
        if (e.WindowActivationState != WindowActivationState.Deactivated)
        {
            _vm.WindowActivated();
        }
    }

    void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // PropertyChanged can arrive off the UI thread, and XAML controls may only be touched on
        // their dispatcher thread, so Apply is queued there in that case.
        if (Root.DispatcherQueue.HasThreadAccess)
        {
            Apply();
        }
        else
        {
            Root.DispatcherQueue.TryEnqueue(Apply);
        }
    }

    static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    void Apply()
    {
        var step = _vm.Step;
        Header.Visibility = Show(_vm.HeaderVisible);
        Subtitle.Text = _vm.Subtitle;
        StepText.Text = _vm.StepText;
        // Step 0 shows the welcome pane and step 1 the scroll area; any other step shows neither.
        Welcome.Visibility = Show(step == 0);
        Scroll.Visibility = Show(step == 1);
        // Scrolls to the top without animation only on a step change, so reapplying within one
        // step keeps the reader's position.
        if (step != _shownStep)
        {
            _shownStep = step;
            Scroll.ChangeView(null, 0, null, true);
        }
        WelcomeFooter.Visibility = Show(step == 0);
        BackButton.Visibility = Show(_vm.BackVisible);
        ContinueButton.Visibility = Show(_vm.FooterPrimaryVisible);
        ContinueButton.Content = _vm.ContinueText;
        var last = _vm.IsLastStep;
        AutomationProperties.SetAutomationId(ContinueButton, last ? "finishSetup" : "continueSetup");
        ContinueButton.IsEnabled = _vm.CanAdvance;
        // A null ErrorText clears the line and collapses it.
        ErrorLine.Text = _vm.ErrorText ?? "";
        ErrorLine.Visibility = Show(_vm.ErrorText != null);
        ApplySheets();
    }

    void ApplySheets()
    {
        var agreement = _vm.AgreementShown;
        var allSet = _vm.AllSetShown;
        // The dim fades in only when a sheet appears while none was up; a sheet already up keeps it as it is.
        var wasUp = _agreementUp || _allSetUp;
        // True when either sheet goes from hidden to shown; sheets closing leave it false.
        var fromIdle = agreement && !_agreementUp || allSet && !_allSetUp;
        _agreementUp = agreement;
        _allSetUp = allSet;
        Agreement.Visibility = Show(agreement);
        // The agreement wins: all-set is only visible while the agreement is not.
        AllSet.Visibility = Show(allSet && !agreement);
        Overlay.Visibility = Show(agreement || allSet);
        if (!fromIdle)
        {
            return;
        }
        // If agreement closes as all-set opens in one change, wasUp is true, so there is no fade
        // and only AllSet.Opened runs.
        if (!wasUp)
        {
            FadeIn();
        }
        if (agreement)
        {
            Agreement.Opened();
        }
        else
        {
            AllSet.Opened();
        }
    }

    // The dim fades in from nothing over the sheet's appearance, shorter under reduced motion.
    void FadeIn()
    {
        // From 0 restarts the dim from transparent each time rather than from whatever opacity it
        // was left at.
        var fade = new DoubleAnimation { From = 0, To = 1, Duration = new Duration(TimeSpan.FromMilliseconds(ValneLioTheme.ReduceMotion ? 160 : 220)), EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        Storyboard.SetTarget(fade, Overlay);
        Storyboard.SetTargetProperty(fade, "Opacity");
        var board = new Storyboard();
        board.Children.Add(fade);
        board.Begin();
    }

    void OnRootKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // A key already handled by a focused child control is left alone.
        if (e.Handled)
        {
            return;
        }
        if (e.Key == VirtualKey.Escape)
        {
            // Escape cancels only the agreement; with the all-set sheet up the key is swallowed
            // without acting.
            if (_vm.AgreementShown)
            {
                _vm.CancelAgreement();
            }
            // Only a sheet up takes the key: plain Escape on a step leaves it to the focused controls.
            e.Handled = _vm.AgreementShown || _vm.AllSetShown || e.Handled;
            return;
        }
        if (e.Key != VirtualKey.Enter)
        {
            return;
        }
        // Enter goes first to all-set, then the agreement, then step 0 when signed in, then step 1
        // when CanAdvance; otherwise it passes on unhandled.
        if (_vm.AllSetShown)
        {
            _vm.Done();
        }
        else if (_vm.AgreementShown)
        {
            _vm.Agree();
        }
        else if (_vm.Step == 0 && _vm.IsSignedIn)
        {
            _vm.AdvanceAsync();
        }
        else if (_vm.Step == 1 && _vm.CanAdvance)
        {
            _vm.AdvanceAsync();
        }
        else
        {
            return;
        }
        e.Handled = true;
    }

    void OnCancelClick(object sender, RoutedEventArgs e) => _vm.Cancel();

    void OnBackClick(object sender, RoutedEventArgs e) => _vm.Back();

    void OnContinueClick(object sender, RoutedEventArgs e) => _vm.AdvanceAsync();
}
