/*
 * Shows the welcome texts and a sign-in control bound to the view model's account, and shows the
 * Continue button only while signed in. Attach swaps in a view model, detaching any previous one,
 * and subscribes to its changes. Each change runs Apply on the UI thread, which acts only when
 * IsSignedIn differs from what was last shown. The first display, or one before the control is
 * loaded, sets the button directly. Later changes fade its opacity, making it visible before a
 * fade-in and collapsing it after a fade-out.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.ComponentModel;
using ValneLio.App.Account;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Onboarding;

/// <summary>
/// The onboarding's welcome (the first step): the sign-in pane with a welcome line and a
/// "Continue" button that is shown, fading in, only while signed in.
/// </summary>
public sealed partial class WelcomePage : UserControl
{
    /// <summary>
    /// 200 ms normally, 160 ms under reduced motion.
    /// </summary>
    static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(200), ReducedFade = TimeSpan.FromMilliseconds(160);

    OnboardingViewModel? _vm;
    /// <summary>
    /// Null until the first Apply, which lets Apply tell the initial display (no animation) from a
    /// real change.
    /// </summary>
    bool? _shownSignedIn;
    /// <summary>
    /// The running storyboard, kept so a later change can stop it midway.
    /// </summary>
    Storyboard? _fade;

    public WelcomePage()
    {
        InitializeComponent();
        WelcomeTitle.Text = "Welcome to ValneLio";
        WelcomeSubtitle.Text = "Log in to get started";
        GetStarted.Content = "Continue";
        SignIn.Onboarding = true;
    }

    /// <summary>The Continue button.</summary>
    public Button GetStartedButton => GetStarted;

    public void Attach(OnboardingViewModel vm)
    {
        // Attaching the same view model again is a no-op, so handlers are never added twice.
        if (ReferenceEquals(_vm, vm))
        {
            return;
        }
        Detach();
        _vm = vm;
        SignIn.Attach(vm.Account);
        vm.PropertyChanged += OnChanged;
        Apply();
    }

    public void Detach()
    {
        if (_vm == null)
        {
            return;
        }
        _vm.PropertyChanged -= OnChanged;
        SignIn.Detach();
        _vm = null;
    }

    void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (DispatcherQueue.HasThreadAccess)
        {
            Apply();
        }
        else
        {
            DispatcherQueue.TryEnqueue(Apply);
        }
    }

    void Apply()
    {
        var vm = _vm;
        // An Apply queued through the dispatcher can still run after Detach; it stops here.
        if (vm is null)
        {
            return;
        }
        var value = vm.IsSignedIn;
        // Changes to other properties leave a running fade untouched.
        if (_shownSignedIn == value)
        {
            return;
        }
        var first = _shownSignedIn == null;
        _shownSignedIn = value;
        _fade?.Stop();
        _fade = null;
        // Without a load there is nothing on screen to animate, so the final state is set
        // directly.
        if (first || !IsLoaded)
        {
            GetStarted.Opacity = 1;
            GetStarted.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        var duration = ValneLioTheme.ReduceMotion ? ReducedFade : Fade;
        // With no From, the fade starts at the button's current opacity.
        var fade = new DoubleAnimation { To = value ? 1 : 0, Duration = new Duration(duration), EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        Storyboard.SetTarget(fade, GetStarted);
        Storyboard.SetTargetProperty(fade, "Opacity");
        var board = new Storyboard();
        board.Children.Add(fade);
        _fade = board;
        if (value)
        {
            // Fading in starts from fully transparent but already visible.
            GetStarted.Opacity = 0;
            GetStarted.Visibility = Visibility.Visible;
        }
        else
        {
            // Collapse once the fade lands, unless the user has signed in again meanwhile.
            board.Completed += (_, _) =>
            {
                if (_shownSignedIn == false)
                {
                    GetStarted.Visibility = Visibility.Collapsed;
                }
            };
        }
        board.Begin();
    }

    /// <summary>
    /// Holds Fill at least as tall as the viewport; a viewport 400 px high gives MinHeight 400.
    /// </summary>
    void OnScrollSizeChanged(object sender, SizeChangedEventArgs e) => Fill.MinHeight = e.NewSize.Height;

    /// <summary>
    /// Does nothing when no view model is attached.
    /// </summary>
    void OnGetStartedClick(object sender, RoutedEventArgs e) => _vm?.AdvanceAsync();
}
