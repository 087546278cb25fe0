using System.ComponentModel;
using ValneLio.App.Settings;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Auth;
using ValneLio.Core.Settings;
using ValneLio.Windows.Presentation;
using ValneLio.Windows.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ValneLio.App.Account;

/// <summary>
/// The account section's single home: the OAuth sign-in flow, the profile & membership card,
/// and the account dashboard. Shared by the account section and onboarding's first stop, where
/// <see cref="Onboarding"/> selects sign-in's own form and <see cref="HostScroll"/> hands
/// scrolling back to the page that hosts it.
/// </summary>
public sealed partial class AccountPane : UserControl
{
    private AccountViewModel? _vm;
    private bool _onboarding;
    private readonly Thickness _signedOutMargin;
    private readonly Thickness _progressMargin;
    private readonly Thickness _restoreFailedMargin;

    // True while the sign-out confirmation card is open; Detach cancels it so the card is not
    // left behind once the pane is unmounted.
    private bool _askingSignOut;
    // True while the account flip has the phone card sitting on top of the membership card.
    private bool _placedPhoneFront;
    // The wallet's one animation. Stopped and replaced when the user flips mid-flight.
    private Storyboard? _swap;

    public AccountPane()
    {
        InitializeComponent();
        CancelSignInButton.Content = "Cancel";
        RestoreFailedTitle.Text = "Your saved session is still secure";
        RetryRestoreButton.Content = "Retry session restore";
        SignedOutTitle.Text = "Log in to ValneLio";
        SignedOutSubtitle.Text = "Choose a provider to analyze your screen. Your provider credentials never enter the ValneLio app.";
        SignupClosedTitle.Text = "We’re not accepting new accounts right now.";
        SignupClosedBody.Text = "ValneLio is invite-only and sign-ups are closed for the moment. If you already have an account, sign in instead.";
        InviteLink.Content = "New to ValneLio? I have an invite code ›";
        BackLink.Content = "Back to sign in";
        // The signed-in account's exit.
        SignOutText.Text = "Sign out";
        AutomationProperties.SetName(SignOutButton, "Sign out");
        SignOutButton.Style = SettingsControls.PlainButtonStyle;
        SignOutFace.Children.Add(HoverGlowLayer.Create(HoverGlowKind.Sky, 9));
        DashboardText.Text = "Account dashboard";
        AutomationProperties.SetName(DashboardButton, "Manage account on the website");
        ToolTipService.SetToolTip(DashboardButton, "Opens your account on account-portal.example, where you can also delete it.");
        DashboardButton.Style = SettingsControls.PlainButtonStyle;
        DashboardFace.Children.Add(HoverGlowLayer.Create(HoverGlowKind.Continue, 9));
        PhoneTitle.Text = "Your phone";
        PhoneLead.Text = "Pair your phone to get answers there instead of on this computer.";
        PhoneFootTitle.Text = "Your phone";
        AutomationProperties.SetName(PhoneCard, "Your phone");
        // The ribbon's name would stack over the only title the face has.
        Companion.ShowsChrome = false;
        WalletSwap.Style = SettingsControls.PlainButtonStyle;
        // The foot rule spans the phone card less its 52 px of inset.
        PhoneCard.SizeChanged += (_, e) => PhoneFootRule.X2 = e.NewSize.Width - 52;
        BlankClickFocus.Attach(PageContent);
        // The content fills at least the viewport's height, so the page has no blank area of its own left.
        PageScroll.SizeChanged += (_, e) => PageContent.MinHeight = e.NewSize.Height;
        // Starts the wallet at rest, with the membership card in front.
        PlaceWallet(animated: false);
        // Captured from the loaded form, so onboarding can compact the spread and the page can restore it.
        _signedOutMargin = SignedOutRoot.Margin;
        // These are the margins from the markup (48, 48 and 24 top), kept so leaving onboarding
        // can restore them.
        _progressMargin = ProgressRoot.Margin;
        _restoreFailedMargin = RestoreFailedRoot.Margin;
        ActualThemeChanged += (_, _) =>
        {
            // Re-applies so the brand mark and provider logos are fetched for the new theme.
            _tilesKey = "";
            Apply();
        };
        ApplyForm();
    }

    /// <summary>
    /// True when the form is hosted inside onboarding's first stop rather than on its own page.
    /// The page-level mark, heading and lead are collapsed, the sign-in spread compacts, and the
    /// signed-in account is shown as a single row instead of the dashboard.
    /// </summary>
    public bool Onboarding
    {
        get => _onboarding;
        set
        {
            // Setting the same value again skips the relayout.
            if (_onboarding == value) return;
            _onboarding = value;
            ApplyForm();
            Apply();
        }
    }

    /// <summary>
    /// The host page's scroll viewer, disabled while the signed-in dashboard scrolls itself.
    /// Left null, nothing outside the pane is touched.
    /// </summary>
    public ScrollViewer? HostScroll { get; set; }

    private void ApplyForm()
    {
        var onboarding = _onboarding;
        // NaN leaves the width automatic, so the column stretches to the onboarding host.
        Column.Width = onboarding ? double.NaN : 800;
        Column.HorizontalAlignment = onboarding ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
        // The page's own top/bottom inset is the onboarding page's to provide when hosted.
        Column.Padding = onboarding ? new Thickness(0) : new Thickness(0, 26, 0, 40);
        Mark.Visibility = Show(!onboarding);
        SignedOutTitle.Visibility = Show(!onboarding);
        SignedOutSubtitle.Visibility = Show(!onboarding);
        // The sign-in spread compacts when hosted.
        SignedOutRoot.Margin = onboarding ? new Thickness(0) : _signedOutMargin;
        ProgressRoot.Margin = onboarding
            ? new Thickness(0, 12, 0, 0)
            : _progressMargin;
        RestoreFailedRoot.Margin = onboarding ? new Thickness(0) : _restoreFailedMargin;
        InviteLink.Content = onboarding ? "I have an invite code" : "New to ValneLio? I have an invite code ›";
    }

    public void Attach(AccountViewModel vm)
    {
        // Reattaching the same view model is a no-op, so its handlers are never subscribed twice.
        if (ReferenceEquals(_vm, vm)) return;
        // Unsubscribes from the previous view model before the new one is wired up.
        Detach();
        _vm = vm;
        vm.PropertyChanged += OnChanged;
        InviteView.Attach(vm.Invite);
        TakeoverRoot.Attach(vm);
        Profile.Attach(vm);
        if (vm.Companion is { } companion)
        {
            Companion.Attach(companion);
            companion.PropertyChanged += OnCompanionChanged;
        }
        Apply();
    }

    public void Detach()
    {
        if (_askingSignOut) ConfirmationCardHost.For(this)?.Cancel();
        if (_vm is null) return;
        _vm.PropertyChanged -= OnChanged;
        InviteView.Detach();
        TakeoverRoot.Detach();
        Profile.Detach();
        if (_vm.Companion is { } companion) companion.PropertyChanged -= OnCompanionChanged;
        Companion.Detach();
        _vm = null;
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // PropertyChanged may be raised off the UI thread, so the update is queued onto the pane's
        // dispatcher.
        if (DispatcherQueue.HasThreadAccess) Apply();
        else DispatcherQueue.TryEnqueue(Apply);
    }

    private void OnCompanionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Companion changes only affect the wallet, so the full Apply is not run for them.
        if (DispatcherQueue.HasThreadAccess) ApplyWallet();
        else DispatcherQueue.TryEnqueue(ApplyWallet);
    }

    private static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private void Apply()
    {
        if (_vm is not { } vm) return;
        BannerText.Text = vm.Banner ?? "";
        Banner.Visibility = Show(vm.HasBanner);

        ProgressRoot.Visibility = Show(vm.Root == AccountRoot.Progress);
        RestoreFailedRoot.Visibility = Show(vm.Root == AccountRoot.RestoreFailed);
        TakeoverRoot.Visibility = Show(vm.Root == AccountRoot.Takeover);
        SignedOutRoot.Visibility = Show(vm.Root == AccountRoot.SignedOut);
        // The dashboard is the signed-in view's whole job on the account section; onboarding's
        // slot doesn't show it, and the account section loses Column to it.
        var signedInDashboard = vm.Root == AccountRoot.SignedIn && !_onboarding;
        // The dashboard and Column share the root grid, so showing one collapses the other.
        SignedInRoot.Visibility = Show(signedInDashboard);
        Column.Visibility = Show(!signedInDashboard);
        OnboardingSignedInRow.Visibility = Show(vm.Root == AccountRoot.SignedIn && _onboarding);
        // The page scroll isn't hosted by this control, so it is switched from here, where the
        // root is known: the dashboard scrolls itself and the host is parked at the top.
        if (HostScroll is { } host)
        {
            host.VerticalScrollMode = signedInDashboard ? ScrollMode.Disabled : ScrollMode.Enabled;
            host.VerticalScrollBarVisibility = signedInDashboard ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            // The host is parked at the top instantly, and only when it has actually scrolled.
            if (signedInDashboard && host.VerticalOffset > 0)
                host.ChangeView(null, 0, null, disableAnimation: true);
        }
        if (_onboarding && vm.Root == AccountRoot.SignedIn)
            ApplyOnboardingSignedIn(vm);

        ProgressText.Text = vm.ProgressText ?? "";
        CancelSignInButton.Visibility = Show(vm.CanCancelSignIn);
        RestoreFailedMessage.Text = vm.RestoreFailedMessage;
        if (vm.Root == AccountRoot.SignedOut) ApplySignedOut(vm);

        var error = vm.ActionError;
        ActionError.Text = error ?? "";
        // Action errors belong to the signed-in dashboard and stay hidden on every other root.
        ActionError.Visibility = Show(vm.Root == AccountRoot.SignedIn && !string.IsNullOrEmpty(error));
        // Disabled while sign-out runs or while its confirmation card is open, so only one request
        // is in flight.
        SignOutButton.IsEnabled = !vm.SignOutCommand.IsRunning && !_askingSignOut;
        ApplyWallet();
    }

    /// <summary>True while a paired phone is showing in the wallet at all.</summary>
    private bool PhoneOffered => _vm?.Companion?.IsShown ?? false;

    /// <summary>
    /// Shows the wallet as the view model says it should look: which card up front, what the
    /// phone's foot reads, and whether the flip surface is offered at all.
    /// </summary>
    private void ApplyWallet()
    {
        if (_vm is not { } vm) return;
        var phone = PhoneOffered;
        var phoneFront = vm.PhoneInFront;
        // The wallet is only re-placed when the front card actually changes. Repeated Apply calls
        // therefore never restart or interrupt a running flip.
        if (phoneFront != _placedPhoneFront)
        {
            _placedPhoneFront = phoneFront;
            // The flip animates only when the phone is offered and the dashboard is signed in. Any
            // other change of front card snaps into place.
            PlaceWallet(animated: phone && vm.Root == AccountRoot.SignedIn);
        }
        PhoneCard.Visibility = Show(phone);
        WalletSwap.Visibility = Show(phone);
        // 52 is the ribbon the card behind shows below the one in front.
        Wallet.Height = 300 + (phone ? 52 : 0);
        PhoneFootStatus.Text = vm.Companion?.PhoneStatus ?? "Not paired";
        var label = AccountPassCopy.ShowLabel(phoneFront);
        AutomationProperties.SetName(WalletSwap, label);
        ToolTipService.SetToolTip(WalletSwap, label);
    }

    /// <summary>Brings the other card up into the dominant place. The view model decides whether
    /// there is anything to bring up; the pane only runs the motion.</summary>
    private void OnSwap(object sender, RoutedEventArgs e)
    {
        // Flipping means nothing without a phone card, so the click is ignored then.
        if (_vm is not { } vm || !PhoneOffered) return;
        vm.PhoneInFront = !vm.PhoneInFront;
        ApplyWallet();
    }

    /// <summary>
    /// Puts each card where the wallet rests it and moves between the two resting states: the
    /// card behind is scaled down slightly and dropped to peek below the one in front. A flip
    /// mid-flight stops the running storyboard first.
    /// </summary>
    private void PlaceWallet(bool animated)
    {
        var phoneFront = _placedPhoneFront;
        Canvas.SetZIndex(PhoneCard, phoneFront ? 2 : 1);
        Canvas.SetZIndex(PassHost, phoneFront ? 1 : 2);

        // The face that is down must not trap a pointer or focus: its nested fields and buttons
        // stay in the tree and would otherwise keep answering for a face nobody is looking at.
        PhoneCard.HidesContent = !phoneFront;
        PassHost.HidesContent = phoneFront;
        // Only the face in front takes pointer input.
        PhoneCard.IsHitTestVisible = phoneFront;
        PassHost.IsHitTestVisible = !phoneFront;
        // Same reason as the hit testing, which IsHitTestVisible alone does not deliver: a
        // disabled control is the framework's own statement that Tab leaves it alone.
        Companion.IsEnabled = phoneFront;
        Profile.IsEnabled = !phoneFront;

        var flipTurn = 0.97;
        var faceDrop = 52d;
        // With the phone in front, the phone rests at (1, 0) and the pass at (0.97, 52). With the
        // pass in front the two pairs trade places.
        var (upScale, upDrop) = phoneFront ? (1d, 0d) : (flipTurn, faceDrop);
        var (downScale, downDrop) = phoneFront ? (flipTurn, faceDrop) : (1d, 0d);

        // Any running board is stopped before the new placement, so two storyboards never drive
        // the same transforms at once.
        _swap?.Stop();
        _swap = null;

        // The constructor lands here because the pane is not loaded yet. A storyboard is only
        // started once the control is in the tree.
        if (!animated || !IsLoaded)
        {
            Snap(PhoneTransform, (upScale, upDrop));
            Snap(PassTransform, (downScale, downDrop));
            // Both cards are made fully opaque whenever the wallet snaps to rest.
            PhoneCard.Opacity = PassHost.Opacity = 1;
            return;
        }

        var board = new Storyboard();
        var reduceMotion = ValneLioTheme.ReduceMotion;
        Travel(board, PhoneTransform, (upScale, upDrop), reduceMotion);
        Travel(board, PassTransform, (downScale, downDrop), reduceMotion);
        // A board replaced by a later flip must not clear the newer one out of _swap.
        board.Completed += (_, _) => { if (ReferenceEquals(_swap, board)) _swap = null; };
        _swap = board;
        board.Begin();
    }

    private static void Snap(CompositeTransform target, (double Scale, double Y) to)
    {
        target.ScaleX = target.ScaleY = to.Scale;
        target.TranslateY = to.Y;
    }

    private static void Travel(Storyboard board, CompositeTransform target, (double Scale, double Y) to, bool reduceMotion)
    {
        var duration = AccountPassMotion.Swap(reduceMotion);
        var curve = AccountPassMotion.SwapCurve(reduceMotion);
        Animate("ScaleX", to.Scale);
        Animate("ScaleY", to.Scale);
        Animate("TranslateY", to.Y);

        void Animate(string property, double value)
        {
            // A single key frame with no From value animates from whatever the transform holds
            // now.
            var animation = new DoubleAnimationUsingKeyFrames();
            animation.KeyFrames.Add(new SplineDoubleKeyFrame
            {
                KeyTime = duration,
                Value = value,
                KeySpline = new KeySpline
                {
                    ControlPoint1 = new global::Windows.Foundation.Point(curve.Item1, curve.Item2),
                    ControlPoint2 = new global::Windows.Foundation.Point(curve.Item3, curve.Item4),
                },
            });
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, property);
            board.Children.Add(animation);
        }
    }

    /// <summary>
    /// The command's task is not awaited, so the click returns at once.
    /// </summary>
    private void OnManage(object sender, RoutedEventArgs e) => _vm?.Profile.ManageCommand.ExecuteAsync(null);

    private void ApplyOnboardingSignedIn(AccountViewModel vm)
    {
        var displayName = AccountCopy.LoggedInAs(vm.Profile.DisplayName);
        // A blank or whitespace email counts as absent. The row's accessible name is then the
        // display name alone.
        var email = string.IsNullOrWhiteSpace(vm.Profile.Email) ? null : vm.Profile.Email;
        OnboardingSignedInText.Text = displayName;
        OnboardingSignedInEmail.Text = email ?? "";
        OnboardingSignedInEmail.Visibility = Show(email is not null);
        AutomationProperties.SetName(
            OnboardingSignedInRow,
            email is { } addressed ? displayName + ", " + addressed : displayName);
    }

    private void ApplySignedOut(AccountViewModel vm)
    {
        // The brand mark follows the theme; reassigned only when it changes.
        var mark = BrandMark.For(ActualTheme);
        // Only a different mark is assigned, so an unchanged source is not reset on every Apply.
        if (!ReferenceEquals(Mark.Source, mark)) Mark.Source = mark;
        var status = vm.ProviderStatusText;
        ProviderStatusPanel.Visibility = Show(status is not null);
        ProviderStatusText.Text = status ?? "";
        ProvidersLoadingRing.Visibility = Show(vm.ProviderState is ProviderDirectoryState.Loading);
        RetryProvidersButton.Visibility = Show(vm.ShowsProviderRetry);
        RetryProvidersButton.Content = vm.ProviderRetryLabel;
        var panel = vm.SignedOutView;
        // Any provider status text means the directory is not usable. The invite form, the
        // sign-up-closed notice and the back link then stay hidden, while the invite link follows
        // its own flag.
        var providersUsable = status is null;
        InviteView.Visibility = Show(providersUsable && panel == SignedOutView.Invite);
        SignupClosedNotice.Visibility = Show(providersUsable && panel == SignedOutView.SignupClosed);
        InviteLink.Visibility = Show(vm.ShowsInviteLink);
        BackLink.Visibility = Show(providersUsable && panel != SignedOutView.SignIn);
        BuildTiles(vm.ProviderTiles);
        var error = vm.SignedOutError;
        SignedOutError.Text = error ?? "";
        SignedOutError.Visibility = Show(!string.IsNullOrEmpty(error));
    }

    private string _tilesKey = "";
    private void BuildTiles(IReadOnlyList<ProviderTile> tiles)
    {
        // Rebuilt against whichever theme the control is rooted in; the key keeps a same-theme
        // Apply cheap.
        var key = string.Join(";", tiles.Select(t => $"{t.Provider}:{t.Enabled}")) + ":" + ActualTheme;
        if (key == _tilesKey) return;
        _tilesKey = key;

        // Tiles are recreated rather than updated, and their click handlers go with the old
        // buttons.
        Tiles.Children.Clear();
        foreach (var tile in tiles)
        {
            // Visual only: the button's own accessible name states the offered action.
            var label = new TextBlock
            {
                Text = tile.Title, FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Style = (Style)Application.Current.Resources["ValneLioBaseTextStyle"],
                Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush"),
            };
            AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
            // The provider's mark above its name.
            var logo = new Image
            {
                Width = 40, Height = 40,
                Source = ProviderLogo.For(tile.Provider, ActualTheme),
            };
            AutomationProperties.SetAccessibilityView(logo, AccessibilityView.Raw);
            var content = new StackPanel
            {
                Spacing = 8, MinWidth = 44, MinHeight = 44,
                Children = { logo, label },
            };

            // Copied into a local so each click handler starts sign-in with its own tile's
            // provider.
            var provider = tile.Provider;
            var button = new Button
            {
                Content = content,
                IsEnabled = tile.Enabled,
                Opacity = tile.Enabled ? 1 : 0.38,
                Style = (Style)Application.Current.Resources["ValneLioBareButtonStyle"],
                Padding = new Thickness(2),
            };
            AutomationProperties.SetName(button, tile.Label);
            AutomationProperties.SetHelpText(button, tile.Hint);
            AutomationProperties.SetAutomationId(button, "loginWith" + tile.Title);
            ToolTipService.SetToolTip(button, tile.Hint);
            // A click arriving after Detach finds no view model and does nothing.
            button.Click += (_, _) => _vm?.SignInCommand.ExecuteAsync(provider);
            Tiles.Children.Add(button);
        }
    }

    private void OnCancelSignIn(object sender, RoutedEventArgs e) => _vm?.CancelSignInCommand.Execute(null);
    private void OnRetryRestore(object sender, RoutedEventArgs e) => _vm?.RetryRestoreCommand.ExecuteAsync(null);
    private void OnRetryProviders(object sender, RoutedEventArgs e) => _vm?.RetryProvidersCommand.ExecuteAsync(null);
    private void OnShowInvite(object sender, RoutedEventArgs e)
    {
        _vm?.ShowInviteCommand.Execute(null);
        // Focus moves to the code field right after the command switches the view to the invite
        // form.
        InviteView.FocusField();
    }
    private void OnBackToSignIn(object sender, RoutedEventArgs e) => _vm?.BackToSignInCommand.Execute(null);

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        if (_vm is not { } vm || _askingSignOut) return;

        _askingSignOut = true;
        bool confirmed;
        try { confirmed = await ConfirmationCardHost.ShowAsync(this, ConfirmationCopy.SignOut()); }
        finally { _askingSignOut = false; }
        // The pane can be detached or attached to another view model while the confirmation card
        // is open, and Detach cancels the card. Signing out is skipped unless the view model that
        // opened the card is still the attached one.
        if (confirmed && ReferenceEquals(_vm, vm)) await vm.SignOutCommand.ExecuteAsync(null);
        // Re-run after the flag clears so the sign-out button is enabled again, including when the
        // user declined. Apply does nothing if the pane was detached meanwhile.
        Apply();
    }
}
