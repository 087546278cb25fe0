using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Settings;
using ValneLio.Windows.Presentation;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Account;

/// <summary>
/// The phone-pairing card. <see cref="CompanionCardViewModel"/> owns what it shows — restoring,
/// pairing, connected, failed (§10.3) — and this card renders it, so a connection opened from
/// anywhere reads the same (R8.12, §10.5).
///
/// <para>
/// <b>Chrome.</b> Standalone the card shows its caption eyebrow above a padded chrome border.
/// Embedded — in the pairing surface — the ShowsChrome switch hides the caption and drops the
/// chrome's background, border and padding.
/// </para>
/// </summary>
public sealed partial class CompanionDevicesCard : UserControl
{
    private CompanionCardViewModel? _vm;
    /// <summary>
    /// Set while the card writes CodeField.Text itself, so OnCodeChanged ignores the echo instead
    /// of feeding it back into the view-model.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// True while the shared confirmation host is awaiting an answer; it hides the inline confirm
    /// panel and blocks a second disconnect click.
    /// </summary>
    private bool _askingDisconnect;
    private bool _showsChrome = true;

    public CompanionDevicesCard()
    {
        InitializeComponent();

        Eyebrow.Text = "Companion device";
        AutomationProperties.SetName(CardRoot, "Companion device");

        RestoringText.Text = "Checking for a paired phone…";

        CodeLabel.Text = "Device Code";
        CodeField.PlaceholderText = "XXXX-XXXX";
        AutomationProperties.SetName(CodeField, "Pairing code");
        AutomationProperties.SetHelpText(CodeField,
            "Open ValneLio Companion on your phone and type the code it shows.");
        ToolTipService.SetToolTip(CodeField,
            "Open ValneLio Companion on your phone and type the code it shows.");
        InfoButton.Text =
            "Open ValneLio Companion on your phone and type the code it shows. Only type a code " +
            "shown on your own phone. Whoever's phone shows this code will receive your answers.";
        AutomationProperties.SetName(InfoButton, "More information");

        AutomationProperties.SetName(SubmittingRing, "Pairing");
        PairButton.Content = "Pair";
        CancelDisconnectButton.Content = "Cancel";
        ConfirmDisconnectButton.Content = "Confirm";

        OnlyOneText.Text = "Only one phone can be connected at a time. Disconnect it to pair a different one.";
        RetryButton.Content = "Try again";

        // The disconnect gets the destructive red wash (UI_UX.md §2.2).
        HoverGlowLayer.SetKindOverride(DisconnectButton, HoverGlowKind.Destructive);

        KeyDown += OnCardKeyDown;
        // Brushes are resolved per theme, so a theme switch must re-resolve them.
        ActualThemeChanged += (_, _) => Apply();
    }

    /// <summary>
    /// Whether the outer row-tinted chrome and the caption are rendered. The pairing surface sets
    /// this false; everything else leaves it true.
    /// </summary>
    public bool ShowsChrome
    {
        get => _showsChrome;
        set
        {
            // Setting the same value does nothing, so chrome values set elsewhere are not reset.
            if (_showsChrome == value) return;
            _showsChrome = value;

            Eyebrow.Visibility = value ? Visibility.Visible : Visibility.Collapsed;

            // Clearing the chrome's LOCAL values restores its Style setters.
            if (value)
            {
                Chrome.ClearValue(Border.BackgroundProperty);
                Chrome.ClearValue(Border.BorderThicknessProperty);
                // Padding is a local value in the markup, so it is restored by value rather than
                // cleared.
                Chrome.Padding = new Thickness(14, 10, 14, 10);
            }
            else
            {
                Chrome.Background = null;
                Chrome.BorderThickness = new Thickness(0);
                Chrome.Padding = new Thickness(0);
            }
        }
    }

    /// <summary>
    /// Attaches the card to one view-model (R7.3). Idempotent.
    /// </summary>
    public void Attach(CompanionCardViewModel vm)
    {
        // Re-attaching the same view-model returns early so handlers are never subscribed twice.
        if (ReferenceEquals(_vm, vm)) return;

        // Unsubscribes from any previous view-model before the new one is wired.
        Detach();
        _vm = vm;
        vm.PropertyChanged += OnChanged;
        vm.Announcement += OnAnnouncement;
        vm.FocusRequested += OnFocusRequested;
        Apply();
    }

    public void Detach()
    {
        // A confirmation still on screen must not outlive the link it was asking about (R8.11).
        if (_askingDisconnect) ConfirmationCardHost.For(this)?.Cancel();

        // With nothing attached, only the pending confirmation is cancelled.
        if (_vm is null) return;
        _vm.PropertyChanged -= OnChanged;
        _vm.Announcement -= OnAnnouncement;
        _vm.FocusRequested -= OnFocusRequested;
        _vm = null;
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // PropertyChanged can arrive off the UI thread; controls may only be touched on it.
        if (DispatcherQueue.HasThreadAccess) Apply(); else DispatcherQueue.TryEnqueue(Apply);
    }

    private static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private void Apply()
    {
        var vm = _vm;
        if (vm is null) return;

        CardRoot.Visibility = Show(vm.IsShown);

        // Exactly one sibling view shows at a time (R8.12, §10.3).
        var view = vm.View;
        RestoringRoot.Visibility = Show(view == CompanionCardView.Restoring);
        // The ring only spins when the card is shown and restoring, so a hidden card does no
        // animation work.
        RestoringRing.IsActive = vm.IsShown && view == CompanionCardView.Restoring;

        CodeEntryRoot.Visibility = Show(view == CompanionCardView.CodeEntry);
        ConnectedRoot.Visibility = Show(view == CompanionCardView.Connected);
        ErrorRoot.Visibility = Show(view == CompanionCardView.Error);

        switch (view)
        {
            case CompanionCardView.CodeEntry:
                ApplyCodeEntry(vm);
                break;
            case CompanionCardView.Connected:
                ApplyConnected(vm);
                break;
            case CompanionCardView.Error:
                ApplyDot(ErrorDot, ErrorDotHalo, ErrorDotFill, vm);
                ErrorText.Text = vm.ErrorMessage ?? "";
                break;
        }
    }

    private void ApplyCodeEntry(CompanionCardViewModel vm)
    {
        ApplyDot(CodeDot, CodeDotHalo, CodeDotFill, vm);

        _applying = true;
        try
        {
            // Writing only on a difference leaves the user's caret alone when the text already
            // matches.
            if (CodeField.Text != vm.Code)
            {
                CodeField.Text = vm.Code;
                CodeField.SelectionStart = CodeField.Text.Length;
            }
        }
        finally { _applying = false; }

        CodeField.IsReadOnly = vm.CodeFieldLocked;
        // Dimmed, not frozen, while submitting (R8.11): the form reads as busy, not editable-but-ignored.
        CodeField.Opacity = vm.CodeFieldLocked ? 0.85 : 1;

        // Theme brushes are looked up only when an Application exists; otherwise the border keeps
        // its current brush.
        if (Application.Current is not null)
        {
            CodeField.BorderBrush = vm.CodeFieldIsError
                ? ThemeBrushes.Get(this, "DestructiveBorderBrush")
                : ThemeBrushes.Get(this, "SurfaceControlBorderBrush");
        }

        SubmittingRing.Visibility = Show(vm.IsSubmitting);
        SubmittingRing.IsActive = vm.IsSubmitting;
        PairButton.IsEnabled = vm.CanPair;

        var error = vm.CodeErrorText;
        CodeErrorText.Text = error ?? "";
        CodeErrorText.Visibility = Show(error is not null);
        // The visible error reads beneath the field; its spoken form names it for screen readers.
        AutomationProperties.SetName(CodeErrorText, vm.CodeErrorSpoken ?? "");

        var notice = vm.DisconnectedNotice;
        DisconnectedNotice.Text = notice ?? "";
        DisconnectedNotice.Visibility = Show(notice is not null);
    }

    private void ApplyConnected(CompanionCardViewModel vm)
    {
        ApplyDot(PhoneDot, PhoneDotHalo, PhoneDotFill, vm);

        PhoneName.Text = vm.PhoneName ?? "";
        PresenceText.Text = vm.PresenceText ?? "";

        // The awaiting-pickup caption has its own AutomationId (§11.9) so it can be told apart
        // from the ordinary presence caption.
        AutomationProperties.SetAutomationId(PresenceText,
            vm.IsAwaitingPickup ? "companionAwaitingPickup" : "companionPhonePresence");

        DisconnectingRing.Visibility = Show(vm.IsDisconnecting);
        DisconnectingRing.IsActive = vm.IsDisconnecting;
        AutomationProperties.SetName(DisconnectingRing, vm.DisconnectingLabel ?? "");

        // The inline confirm panel stands in for the trigger unless the shared confirmation host is asking.
        var confirming = vm.IsConfirmingDisconnect && !_askingDisconnect;
        DisconnectButton.Visibility = Show(!confirming);
        ConfirmPanel.Visibility = Show(confirming);

        DisconnectButton.IsEnabled = vm.CanDisconnect;
        DisconnectText.Text = vm.DisconnectLabel ?? "";
        AutomationProperties.SetName(DisconnectButton, vm.DisconnectLabel ?? "");
        AutomationProperties.SetName(CancelDisconnectButton, vm.CancelDisconnectLabel ?? "");
        AutomationProperties.SetName(ConfirmDisconnectButton, vm.ConfirmDisconnectLabel ?? "");

        var error = vm.DisconnectErrorText;
        DisconnectErrorText.Text = error ?? "";
        DisconnectErrorText.Visibility = Show(error is not null);
    }

    /// <summary>The status dot is colored, so its label is spoken alongside every state (R8.12).</summary>
    private void ApplyDot(FrameworkElement dot, Ellipse halo, Ellipse fill, CompanionCardViewModel vm)
    {
        AutomationProperties.SetName(dot, vm.DotLabel);
        ToolTipService.SetToolTip(dot, vm.DotLabel);

        if (Application.Current is null) return;

        var brush = ThemeBrushes.Get(this, vm.Dot switch
        {
            CompanionDotStatus.Connected => "AccentDotBrush",
            CompanionDotStatus.Finishing => "WarningBrush",
            _ => "DestructiveTextBrush",
        });

        halo.Fill = brush;
        fill.Fill = brush;
    }

    private void OnCodeChanged(object sender, TextChangedEventArgs e)
    {
        if (_applying || _vm is not { } vm) return;
        // The view-model may normalise what it is given, so vm.Code can differ from what was
        // typed.
        vm.Code = CodeField.Text;

        // Normalization happens in the view-model; echo it back so the caret and text agree.
        if (CodeField.Text != vm.Code)
        {
            _applying = true;
            try
            {
                CodeField.Text = vm.Code;
                CodeField.SelectionStart = CodeField.Text.Length;
            }
            finally { _applying = false; }
        }
    }

    private void OnCodeKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != global::Windows.System.VirtualKey.Enter || _vm is not { } vm) return;
        // Handled so Enter does not bubble on to OnCardKeyDown or other handlers above.
        e.Handled = true;
        // The returned task is not awaited; results surface through property changes.
        vm.SubmitAsync();
    }

    /// <summary>Escape backs out of a pending confirmation (UI_UX.md §3.5).</summary>
    private void OnCardKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape is left unhandled, and keeps bubbling, unless a confirmation is pending.
        if (e.Key != global::Windows.System.VirtualKey.Escape || _vm is not { IsConfirmingDisconnect: true } vm) return;
        e.Handled = true;
        vm.CancelDisconnect();
    }

    private void OnPair(object sender, RoutedEventArgs e) => _vm?.SubmitAsync();
    private void OnRetry(object sender, RoutedEventArgs e) => _vm?.RetryAsync();
    private async void OnDisconnect(object sender, RoutedEventArgs e)
    {
        // A click while the host is already asking is ignored.
        if (_vm is not { } viewModel || _askingDisconnect) return;

        // R2.12b: destructive actions confirm. The phone's name is taken from the page itself —
        // never a generic "this device" (UI_UX.md §3.5).
        if (ConfirmationCardHost.For(this) is null || viewModel.PhoneName is not { } phoneName)
        {
            viewModel.RequestDisconnect();
            return;
        }

        // RequestDisconnect sets IsConfirmingDisconnect; the flag is raised before Apply so the
        // inline panel stays hidden while the host asks.
        viewModel.RequestDisconnect();
        _askingDisconnect = true;
        Apply();

        bool confirmed;
        try { confirmed = await ConfirmationCardHost.ShowAsync(this, ConfirmationCopy.DisconnectPhone(phoneName)); }
        finally { _askingDisconnect = false; }

        // The card may have been detached or re-attached while the dialog was open; an answer
        // given for the old view-model must not act on the new one.
        if (!ReferenceEquals(_vm, viewModel)) return;

        if (confirmed) await viewModel.ConfirmDisconnectAsync();
        else viewModel.CancelDisconnect();
        // _askingDisconnect is card state, not a view-model property, so clearing it raises no
        // PropertyChanged and the view must be re-applied here.
        Apply();
    }
    private void OnCancelDisconnect(object sender, RoutedEventArgs e) => _vm?.CancelDisconnect();
    private void OnConfirmDisconnect(object sender, RoutedEventArgs e) => _vm?.ConfirmDisconnectAsync();

    private void OnAnnouncement(string message)
    {
        // Always queued, even on the UI thread, so the notification is raised from the dispatcher
        // after the current work finishes.
        DispatcherQueue.TryEnqueue(() => Announce(message));
    }

    private void Announce(string message)
    {
        // The peer may not exist yet if no automation client has asked for it; one is created so
        // the notification can still be raised.
        var peer = FrameworkElementAutomationPeer.FromElement(CardRoot)
                   ?? FrameworkElementAutomationPeer.CreatePeerForElement(CardRoot);
        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.ActionCompleted,
            AutomationNotificationProcessing.ImportantMostRecent,
            message,
            "CompanionDeviceCard");
    }

    /// <summary>
    /// Focuses the control to land on after a state change (R7.8 / C7.4), once the view has
    /// rebuilt. Skipped when the target is not shown or not enabled. Programmatic focus only.
    /// </summary>
    private void OnFocusRequested(CompanionCardFocus focus)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Re-applied first so the visibility and enabled checks below see the state that asked
            // for focus.
            Apply();
            Control target = focus switch
            {
                CompanionCardFocus.CodeField => CodeField,
                CompanionCardFocus.Retry => RetryButton,
                CompanionCardFocus.CancelDisconnect => CancelDisconnectButton,
                _ => DisconnectButton,
            };

            // A hidden or disabled target gets no focus and focus stays where it was.
            if (target.Visibility == Visibility.Visible && target.IsEnabled)
                target.Focus(FocusState.Programmatic);
        });
    }

}
