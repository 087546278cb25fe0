using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Windows.Presentation;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Settings;

/// <summary>
/// The pane's frame, built in code: the area list at the left, the pages scrolling at the right,
/// and every page built once.
/// </summary>
public sealed partial class LivePane
{
    private readonly StackPanel SidebarHost = new()
    {
        Padding = new Thickness(12, LivePageMetrics.PaneTopPadding, 12, 18),
    };

    private readonly ScrollViewer PageScroll = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };

    /// <summary>
    /// Builds the frame once. The sidebar and both scroll areas are in place before the Build calls
    /// fill them.
    /// </summary>
    private void InitializeComponent()
    {
        _pageKey = "";
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LivePageMetrics.SidebarWidth) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        var sidebar = new ScrollViewer { Content = SidebarHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        PageScroll.Content = new StackPanel
        {
            Padding = new Thickness(LivePageMetrics.PaneSidePadding, LivePageMetrics.PaneTopPadding,
                LivePageMetrics.PaneSidePadding, LivePageMetrics.PaneBottomPadding),
            Children = { _pageStack, _errorLine },
        };
        Grid.SetColumn(PageScroll, 1);
        root.Children.Add(sidebar);
        root.Children.Add(PageScroll);
        Content = root;
        SettingsControls.FollowTheme(sidebar, () => sidebar.Background = ThemeBrushes.Get(sidebar, "SurfaceInsetBrush"));

        BuildSidebar();
        BuildSetupPage();
        BuildListening();
        BuildAnswers();
        BuildAboutYou();
        InitFileAreas();
        BuildOutput();
        BuildScreenAnalysis();
    }

    /// <summary>Runs a view-model change the pane started, then redraws from the result.</summary>
    private async Task WithApplyingAsync(Func<Task> change)
    {
        // Apply runs only after the change completes. If the change throws, Apply is skipped.
        await change();
        Apply();
    }

    /// <summary>Fills the meeting-apps sheet: one option per app, toggled in place.</summary>
    private void RenderMeetingApps(LiveSettingsViewModel vm, VariableSizedWrapGrid grid, TextBlock empty)
    {
        grid.Children.Clear();
        var apps = vm.SheetApps;
        foreach (var app in apps)
        {
            // The lambda captures only the image name, so each option toggles its own app.
            var image = app.ImageName;
            grid.Children.Add(LiveMeetingAppTiles.SheetOption(this, app, async () =>
            {
                await vm.ToggleMeetingAppAsync(image);
                // After each toggle the whole sheet is rendered again from SheetApps, so every
                // option shows the state the view model now holds.
                RenderMeetingApps(vm, grid, empty);
            }));
        }
        empty.Visibility = apps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
