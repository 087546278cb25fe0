using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using ValneLio.App.Account;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Windows.Startup;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Settings;

/// <summary>
/// The settings window: one tab per <see cref="SettingsViewModel.TabOptions"/> (General, Assist,
/// Account), the maintenance banner above, and the notifications panel over the content.
/// </summary>
public sealed class SettingsWindow : Window
{
    private readonly SelectorBar _tabs = new();
    private readonly Theme.Controls.MaintenanceBanner _banner = new() { Margin = new Thickness(24, 8, 24, 0) };
    private readonly GeneralPane _general = new();
    private readonly Grid _live = new();
    private readonly SettingsLiveCard? _liveCard;
    private readonly LivePane _livePane = new();
    private readonly AccountPane _account = new();
    private readonly NotificationsPanel _notifications = new() { HorizontalAlignment = HorizontalAlignment.Right };
    private readonly Grid _root = new();
    /// <summary>
    /// Set only while Apply writes the selected item, so the SelectionChanged handler does not echo
    /// the index back into the view model.
    /// </summary>
    private bool _selecting;

    public SettingsWindow(SettingsViewModel vm)
    {
        ViewModel = vm;
        Title = SettingsViewModel.WindowTitle;
        // TabAutomationIds is read at the same index, so it needs at least as many entries as
        // TabOptions or the indexer throws.
        for (var i = 0; i < vm.TabOptions.Count; i++)
        {
            var item = new SelectorBarItem { Text = vm.TabOptions[i] };
            AutomationProperties.SetAutomationId(item, vm.TabAutomationIds[i]);
            _tabs.Items.Add(item);
        }
        _tabs.SelectionChanged += (_, _) =>
        {
            if (!_selecting && _tabs.SelectedItem is { } item) vm.SelectedTabIndex = _tabs.Items.IndexOf(item);
        };

        _live.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _live.RowDefinitions.Add(new RowDefinition());
        // The card is built only when both LiveCard and Live are present. Without it, the Auto row
        // 0 stays empty and takes no height.
        if (vm.LiveCard is { } card && vm.Live is { } live)
        {
            _liveCard = new SettingsLiveCard { Margin = new Thickness(24, 12, 24, 12) };
            _liveCard.Attach(card, live, vm.Analyse.Trigger);
            _live.Children.Add(_liveCard);
        }
        Grid.SetRow(_livePane, 1);
        _live.Children.Add(_livePane);
        _livePane.Attach(vm);
        _general.Attach(vm.General);
        _account.Attach(vm.Account);
        _notifications.Attach(vm.Notifications);

        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition());
        _root.Children.Add(_tabs);
        Grid.SetRow(_banner, 1);
        _root.Children.Add(_banner);
        // All three pages share row 2, and Apply keeps exactly one of them visible.
        foreach (var page in new FrameworkElement[] { _general, _live, _account })
        {
            Grid.SetRow(page, 2);
            _root.Children.Add(page);
        }
        // Spanning all three rows and added last, the panel draws over the tabs, the banner and
        // the pages.
        Grid.SetRowSpan(_notifications, 3);
        _root.Children.Add(_notifications);
        SettingsControls.FollowTheme(_root, () => _root.Background = ThemeBrushes.Get(_root, "SurfaceWindowBrush"));
        Content = _root;

        vm.PropertyChanged += OnChanged;
        Activated += (_, e) => { if (e.WindowActivationState != WindowActivationState.Deactivated) vm.Activated(); };
        // The view model's event holds this window through OnChanged, so closing removes that
        // handler and detaches every pane.
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= OnChanged;
            _general.Detach();
            _liveCard?.Detach();
            _livePane.Detach();
            _account.Detach();
            _notifications.Detach();
        };
        // Runs once so the first tab and the banner match the view model before any change is
        // raised.
        Apply();
    }

    public SettingsViewModel ViewModel { get; }

    /// <summary>The window's root element, themed by the coordinator.</summary>
    public FrameworkElement RootElement => _root;

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SettingsViewModel.SelectedTab) or nameof(SettingsViewModel.SelectedTabIndex)
            or nameof(SettingsViewModel.UnderMaintenance) or nameof(SettingsViewModel.MaintenanceMessage))
            Apply();
    }

    private void Apply()
    {
        var tab = ViewModel.SelectedTab;
        _selecting = true;
        // SelectedTabIndex must fall within the items built from TabOptions. An index out of range
        // throws here.
        _tabs.SelectedItem = _tabs.Items[ViewModel.SelectedTabIndex];
        _selecting = false;
        // Visibility follows SelectedTab while the bar follows SelectedTabIndex, so the two must
        // name the same tab.
        _general.Visibility = Show(tab == SettingsTab.General);
        _live.Visibility = Show(tab == SettingsTab.Live);
        _account.Visibility = Show(tab == SettingsTab.Account);
        _banner.Visibility = Show(ViewModel.UnderMaintenance);
        _banner.SetMessage(ViewModel.MaintenanceMessage);
    }

    private static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
}
