using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Account;

/// <summary>
/// The device-takeover question shown in the account pane: ValneLio is signed in on another
/// computer; move it here or cancel, through <see cref="AccountViewModel"/>'s takeover commands.
/// </summary>
public sealed class TakeoverDialog : UserControl
{
    private readonly Border _card = new() { CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1), Padding = new Thickness(24) };
    private readonly TextBlock _title = SettingsControls.Text(17, FontWeights.SemiBold, wrap: true);
    private readonly TextBlock _message = SettingsControls.Text(13, wrap: true);
    private readonly TextBlock _device = SettingsControls.Text(12, wrap: true, secondary: true);
    private readonly Button _confirm = new() { Content = "Move to this computer" };
    private readonly Button _cancel = new() { Content = "Cancel" };
    private AccountViewModel? _vm;

    public TakeoverDialog()
    {
        AutomationProperties.SetAutomationId(_card, "accountTakeover");
        AutomationProperties.SetAutomationId(_confirm, "accountTakeoverConfirm");
        AutomationProperties.SetAutomationId(_cancel, "accountTakeoverCancel");
        AutomationProperties.SetHeadingLevel(_title, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level2);
        _confirm.Style = (Style)Application.Current.Resources["ValneLioPrimaryButtonStyle"];
        _cancel.Style = (Style)Application.Current.Resources["ValneLioSecondaryButtonStyle"];
        // After Detach the buttons do nothing, since _vm is null.
        _confirm.Click += (_, _) => _vm?.ConfirmTakeoverCommand.Execute(null);
        _cancel.Click += (_, _) => _vm?.CancelTakeoverCommand.Execute(null);
        _card.Child = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                _title, _message, _device,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0), Children = { _confirm, _cancel } },
            },
        };
        Content = _card;
        // The card brushes are looked up again whenever the theme changes.
        SettingsControls.FollowTheme(_card, () =>
        {
            _card.Background = ThemeBrushes.Get(_card, "SurfaceCardBrush");
            _card.BorderBrush = ThemeBrushes.Get(_card, "SurfaceCardBorderBrush");
        });
    }

    public void Attach(AccountViewModel vm)
    {
        // Detach first, so attaching again never leaves a second PropertyChanged handler on this
        // or an earlier view model.
        Detach();
        _vm = vm;
        vm.PropertyChanged += OnChanged;
        // PropertyChanged reports only later changes, so apply the current state now.
        Apply();
    }

    public void Detach()
    {
        if (_vm is null) return;
        _vm.PropertyChanged -= OnChanged;
        _vm = null;
    }

    /// <summary>
    /// Any property change re-reads every field; Apply overwrites everything, so repeats are
    /// harmless.
    /// </summary>
    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Apply();

    private void Apply()
    {
        // Once detached, the controls keep the last values shown.
        if (_vm is not { } vm) return;
        _title.Text = vm.TakeoverTitle;
        _message.Text = vm.TakeoverMessage ?? "";
        _device.Text = vm.TakeoverDevice is { } device ? device.Detail : "";
        // Collapse rather than blank the device line, so an absent device takes no room.
        _device.Visibility = vm.TakeoverDevice is null ? Visibility.Collapsed : Visibility.Visible;
        // Enablement is re-read on each property change, not on CanExecuteChanged.
        _confirm.IsEnabled = vm.ConfirmTakeoverCommand.CanExecute(null);
        _cancel.IsEnabled = vm.CancelTakeoverCommand.CanExecute(null);
    }
}
