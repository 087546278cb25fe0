/*
 * Builds the General settings tab in code and keeps its controls in step with one
 * GeneralViewModel. Attach subscribes to the model's PropertyChanged and calls Apply, which copies
 * the model's values into the switches, texts and button states. User toggles flow back to the
 * model through the Toggled handlers. The _applying flag stops Apply's own writes to IsOn from
 * being sent back as user changes. With no model attached, the switches and buttons change nothing
 * in any model.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using ValneLio.App.Theme.Controls;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Settings;

/// <summary>
/// The General tab: launch at sign-in, the tray icon, and updates, over
/// <see cref="GeneralViewModel"/>.
/// </summary>
public sealed class GeneralPane : UserControl
{
    private readonly ToggleSwitch _launch = Switch(GeneralViewModel.LaunchAtLoginTitle, "generalLaunchAtLogin");
    private readonly ToggleSwitch _tray = Switch(GeneralViewModel.ShowInTrayTitle, "generalShowInTray");
    private readonly ToggleSwitch _automatic = Switch(GeneralViewModel.UpdatesTitle, "generalAutomaticChecks");
    private readonly TextBlock _startup = SettingsControls.Text(12, wrap: true, secondary: true);
    private readonly TextBlock _updates = SettingsControls.Text(13, FontWeights.SemiBold, wrap: true);
    private readonly TextBlock _detail = SettingsControls.Text(12, wrap: true, secondary: true);
    private readonly TextBlock _version = SettingsControls.Text(12, wrap: true, secondary: true);
    private readonly Button _checkNow = new() { Content = "Check now" };
    private readonly Button _install = new() { Content = "Install update" };
    private GeneralViewModel? _vm;
    /// <summary>
    /// True only while Apply sets the three switches. Setting IsOn raises Toggled, and the handlers
    /// skip their work while this is set.
    /// </summary>
    private bool _applying;

    public GeneralPane()
    {
        AutomationProperties.SetAutomationId(_checkNow, "generalCheckNow");
        AutomationProperties.SetAutomationId(_install, "generalInstallUpdate");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _checkNow, _install } };
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 6,
                Padding = new Thickness(24),
                Children =
                {
                    Heading("Startup"), _launch, Helper(GeneralViewModel.LaunchAtLoginHelper), _startup,
                    _tray, Helper(GeneralViewModel.ShowInTrayHelper),
                    Heading("Updates"), _updates, _detail, _automatic, Helper(GeneralViewModel.AutomaticChecksHelp),
                    Helper(GeneralViewModel.UpdatesHint), buttons, _version,
                },
            },
        };
        // The setter's result is awaited. When it reports false, Apply puts the switch back to the
        // model's current value, so a refused change does not stay shown as on or off.
        _launch.Toggled += async (_, _) => { if (!_applying && _vm is { } vm && !await vm.SetLaunchAtLoginAsync(_launch.IsOn)) Apply(); };
        _tray.Toggled += async (_, _) => { if (!_applying && _vm is { } vm && !await vm.SetShowInTrayAsync(_tray.IsOn)) Apply(); };
        // This switch has no result to check. It assigns the property directly, and any
        // PropertyChanged the model raises runs Apply again.
        _automatic.Toggled += (_, _) => { if (!_applying && _vm is { } vm) vm.AutomaticChecks = _automatic.IsOn; };
        _checkNow.Click += (_, _) => _vm?.CheckNowCommand.Execute(null);
        _install.Click += (_, _) => _vm?.InstallUpdateCommand.Execute(null);
    }

    public void Attach(GeneralViewModel vm)
    {
        // Detaching first means the pane listens to one model at a time. Attaching the same model
        // twice also adds its handler only once.
        Detach();
        _vm = vm;
        vm.PropertyChanged += OnChanged;
        Apply();
    }

    public void Detach()
    {
        if (_vm is null) return;
        _vm.PropertyChanged -= OnChanged;
        _vm = null;
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Apply();

    private void Apply()
    {
        if (_vm is not { } vm) return;
        // Only the IsOn assignments are guarded, since the text and visibility changes below raise
        // no Toggled event.
        _applying = true;
        _launch.IsOn = vm.LaunchAtLogin;
        _tray.IsOn = vm.ShowInTray;
        _automatic.IsOn = vm.AutomaticChecks;
        _applying = false;
        _startup.Text = vm.StartupStatus;
        _updates.Text = vm.UpdatesStatus;
        _detail.Text = vm.UpdateCardDetail ?? "";
        // A null detail collapses the text block, so an empty line takes no space on the page.
        _detail.Visibility = vm.UpdateCardDetail is null ? Visibility.Collapsed : Visibility.Visible;
        _version.Text = vm.VersionText;
        // The install button shows only while PendingUpdate is non-null. Its enabled state follows
        // the command's CanExecute and is refreshed on every model change.
        _install.Visibility = vm.PendingUpdate is null ? Visibility.Collapsed : Visibility.Visible;
        _install.IsEnabled = vm.InstallUpdateCommand.CanExecute(null);
    }

    private static ToggleSwitch Switch(string title, string id)
    {
        var toggle = new ToggleSwitch { Header = title };
        AutomationProperties.SetAutomationId(toggle, id);
        return toggle;
    }

    private static TextBlock Heading(string text)
    {
        var heading = SettingsControls.Text(15, FontWeights.SemiBold);
        heading.Text = text;
        heading.Margin = new Thickness(0, 12, 0, 2);
        // Marks section titles as level-two headings, so screen readers can move between them.
        AutomationProperties.SetHeadingLevel(heading, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level2);
        return heading;
    }

    private static TextBlock Helper(string text)
    {
        var helper = SettingsControls.Text(12, wrap: true, secondary: true);
        helper.Text = text;
        return helper;
    }
}
