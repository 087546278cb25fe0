/*
 * Drives navigation in the Live settings pane: switching between sidebar areas and their nested
 * sub-pages, and rebuilding what is shown after each change. Property changes from the settings
 * view model and the live view model reach OnChanged, which runs Apply on the UI thread.
 * SelectArea, Open and GoBack cancel any recording, update _subPage and the slide direction, then
 * call Apply. Apply re-derives the sidebar state, picks a page key for ShowPage, and refreshes
 * each page from the view models. The builder helpers create the pages, headers, warning rows,
 * sidebar and setup page that these steps later show or hide.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Settings;
using ValneLio.Live.Config;
using ValneLio.Live.Presentation;
using ValneLio.Windows.ViewModels;
using UserControl = Microsoft.UI.Xaml.Controls.UserControl;
using Visibility = Microsoft.UI.Xaml.Visibility;

namespace ValneLio.App.Settings;

public sealed partial class LivePane : UserControl
{
    /// <summary>
    /// Drops this pane's event subscriptions.
    /// </summary>
    public void Detach()
    {
        // The settings view model and five nested objects all feed OnChanged, and each is unhooked
        // here so a closed pane stops reacting to them. Clearing _settings makes any later Apply
        // return at once, and makes a second Detach skip this block.
        if (_settings is { } settingsVm)
        {
            settingsVm.PropertyChanged -= OnChanged;
            settingsVm.Analyse.PropertyChanged -= OnChanged;
            settingsVm.Analyse.Trigger.PropertyChanged -= OnChanged;
            settingsVm.Analyse.Advanced.PropertyChanged -= OnChanged;
            settingsVm.Output.PropertyChanged -= OnChanged;
            settingsVm.OutputDevice.PropertyChanged -= OnChanged;
            // Drop a recorder half-captured when the page closes, and detach the
            // warm-up row with the rest.
            _shortcutRecorder?.Cancel();
            _warmUpRow.Detach();
            _settings = null;
        }

        // The live view model is handled separately because it can be absent while settings are
        // present. Recording is cancelled and notes are flushed before the handler is removed.
        if (_vm is not { } vm)
            return;
        vm.CancelRecording();
        // A typed local note otherwise dies with the page if its 2s pause never
        // elapsed.
        vm.FlushNotes();
        vm.PropertyChanged -= OnChanged;
        _vm = null;
    }

    /// <summary>Test seam: opens <paramref name="page"/> as if its row were tapped.</summary>
    internal void OpenPageForTesting(LiveSubPage page)
    {
        // Sets the remembered area to the page's own area before opening, so the pane ends up in
        // the same state a tap inside that area would leave.
        RememberedArea = LiveSubPages.Area(page);
        Open(page);
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Change events may be raised off the UI thread, and Apply touches controls. It therefore
        // runs inline only when this thread has dispatcher access, and is queued otherwise.
        if (DispatcherQueue.HasThreadAccess)
            Apply();
        else
            DispatcherQueue.TryEnqueue(Apply);
    }

    private static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

    private void Apply()
    {
        var settings = _settings;
        if (settings is null)
            return;
        // _applying stays true for the whole pass and is cleared in finally even if a step throws,
        // so other code can tell that a refresh is under way.
        _applying = true;
        try
        {
            var areas = VisibleAreas;
            var area = ShownArea;
            var shownPage = ShownPage;
            // A remembered sub-page is dropped when ShownPage reports none while its area is still
            // the shown one. For example, with _subPage set to a page whose area is the shown area
            // and ShownPage null, _subPage becomes null.
            if (_subPage is { } openPage && shownPage is null && LiveSubPages.Area(openPage) == area)
                _subPage = null;
            ApplySidebar(areas, area);
            // A replaced tab gets its setup page.
            var setupPage = _vm is { } replaced
                && LivePaneLogic.ShowsSetupBanner(replaced.SetupBannerReplacesTab, area);
            ShowPage(setupPage ? "setup" : PageName(area, shownPage));
            if (_vm is { } vm)
            {
                ApplySetupPage(vm, area);
                ApplyListening(vm);
                ApplyAnswers(vm);
                ApplyAboutYou(vm);
                _errorLine.Text = vm.ErrorText ?? "";
                _errorLine.Visibility = Shown(vm.HasError);
                // The warning brush is fetched on every pass, so the error line picks up the
                // current theme at each Apply.
                _errorLine.Foreground = ThemeBrushes.Get(this, "WarningBrush");
            }
            else
            {
                // With no live view model the error line is hidden, but screen analysis and output
                // still apply because they read only the settings.
                _errorLine.Visibility = Visibility.Collapsed;
            }
            ApplyScreenAnalysis(settings);
            ApplyOutput(settings);
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>
    /// A sub-page wins over its area: with no page the key is "area:Analyse", and with a page it is
    /// "page:" plus the page name. The two prefixes keep an area and a page with the same name from
    /// sharing a key.
    /// </summary>
    private static string PageName(LiveSubTab area, LiveSubPage? page) =>
        page is { } p ? PageKey(p) : PageKey(area);

    private static string PageKey(LiveSubTab area) => $"area:{area}";
    private static string PageKey(LiveSubPage page) => $"page:{page}";

    private void ShowPage(string name)
    {
        // An unregistered name leaves page null. The third argument is true only when some page
        // has already been shown, the name changes, and the control is loaded.
        _pages.TryGetValue(name, out var page);
        ContentSlide.Switch(_pages.Values, page,
            _pageKey.Length != 0 && name != _pageKey && IsLoaded);
        // Re-applying the same key stops here, so a refresh from a property change keeps the
        // scroll position and plays no entrance.
        if (name == _pageKey)
            return;
        // The first key ever shown gets no entrance animation. An unloaded control or an
        // unregistered key also skips it.
        var firstApplication = _pageKey.Length == 0;
        _pageKey = name;
        // Every page begins at its top; the offset is set before the entrance plays.
        PageScroll.ChangeView(null, 0, null, disableAnimation: true);
        if (firstApplication || !IsLoaded || !_pages.TryGetValue(name, out var shown))
            return;
        ContentSlide.Play(shown,
            _slideForward ? SlideDirection.Forward : SlideDirection.Backward);
    }

    /// <summary>Activates a group, or backs out of the current sub-page first.</summary>
    private void SelectArea(LiveSubTab area)
    {
        var current = ShownArea;
        // Re-tapping the shown area with no sub-page open does nothing: no recorder is cancelled
        // and no Apply runs.
        if (area == current && _subPage is null)
            return;
        var config = LivePaneLogic.Areas.ToList();
        // The slide direction follows the order of the areas.
        _slideForward = area != current && config.IndexOf(area) >= config.IndexOf(current);
        CancelRecorders();
        _subPage = null;
        RememberedArea = area;
        Apply();
    }

    private void Open(LiveSubPage page)
    {
        CancelRecorders();
        // Opening a sub-page always slides forward, whatever area or page is current.
        _slideForward = true;
        _subPage = page;
        Apply();
    }

    private void GoBack()
    {
        CancelRecorders();
        // Flush a still-unsaved note on back too, else backing out inside the 2s
        // pause leaves it unsaved.
        if (_subPage is LiveSubPage.PersonalContext)
            _vm?.FlushNotes();
        _slideForward = false;
        // Steps one level up through LiveSubPages.Parent and slides backward. At area level
        // _subPage is already null and stays null.
        _subPage = _subPage is { } current ? LiveSubPages.Parent(current) : null;
        Apply();
    }

    /// <summary>
    /// Every navigation cancels both recorders first, so a recording or a half-captured shortcut
    /// does not continue on a page that is no longer shown.
    /// </summary>
    private void CancelRecorders()
    {
        _vm?.CancelRecording();
        _shortcutRecorder?.Cancel();
    }

    // --- building ---

    private GroupStackPanel AddPage(string key, string automationId, string name)
    {
        // Pages start collapsed and are registered under their key for ShowPage. Reusing a key
        // replaces the dictionary entry, but the earlier panel stays in _pageStack.
        var page = new GroupStackPanel { Visibility = Visibility.Collapsed };
        AutomationProperties.SetAutomationId(page, automationId);
        AutomationProperties.SetName(page, name);
        _pages[key] = page;
        _pageStack.Children.Add(page);
        return page;
    }

    private LivePageHeader Header(string title, string titleId, string? subtitle = null,
        string? back = null, UIElement? trailing = null)
    {
        var header = new LivePageHeader
        {
            Title = title,
            TitleAutomationId = titleId,
            Subtitle = subtitle,
            BackTitle = back,
            Margin = new Thickness(0)
        };
        if (trailing is not null)
            header.Trailing = trailing;
        // Each header's back request goes to GoBack, so every back arrow follows the same parent
        // chain of sub-pages.
        header.BackRequested += (_, _) => GoBack();
        return header;
    }

    private static Button Secondary(string content, string automationId, string? name = null)
    {
        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // When the app resources lack this style, the button keeps its default style instead of
        // failing.
        if (Application.Current.Resources.TryGetValue("ValneLioSecondaryButtonStyle", out var style))
            button.Style = (Style)style;
        AutomationProperties.SetAutomationId(button, automationId);
        if (name is not null)
            AutomationProperties.SetName(button, name);
        return button;
    }

    private Grid WarningRow(string automationId, out TextBlock text, double size = 12)
    {
        var row = new GroupGrid { ColumnSpacing = 6 };
        AutomationProperties.SetAutomationId(row, automationId);
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The icon is sized by PointerHeight rather than by the size parameter, which only sets
        // the text size.
        var icon = SettingsControls.Glyph("\uE7BA", PointerHeight);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 3, 0, 0);
        var line = text = SettingsControls.Text(size, null, true);
        // Polite, not Assertive, so a changed message does not interrupt.
        AutomationProperties.SetLiveSetting(line, AutomationLiveSetting.Polite);
        Grid.SetColumn(line, 1);
        row.Children.Add(icon);
        row.Children.Add(line);
        // The warning colours are set inside FollowTheme so both the icon and the text are
        // recoloured when the theme changes.
        SettingsControls.FollowTheme(row, () =>
        {
            icon.Foreground = ThemeBrushes.Get(row, "WarningBrush");
            line.Foreground = ThemeBrushes.Get(row, "WarningBrush");
        });
        return row;
    }

    /// <summary>A warning-styled row about headphones, collapsed until it has a message.</summary>
    private Grid HeadphonesRow(string automationId, double size, out TextBlock text)
    {
        // The row starts collapsed and is shown only through ShowHeadphones. The icon is kept out
        // of the accessibility tree, so screen readers hear only the message.
        var row = new GroupGrid { ColumnSpacing = 6, Visibility = Visibility.Collapsed };
        AutomationProperties.SetAutomationId(row, automationId);
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = SettingsControls.Glyph("\uE7F6", size - 1);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 0, 0);
        AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
        var line = text = SettingsControls.Text(size, null, true);
        AutomationProperties.SetLiveSetting(line, AutomationLiveSetting.Polite);
        Grid.SetColumn(line, 1);
        row.Children.Add(icon);
        row.Children.Add(line);
        SettingsControls.FollowTheme(row, () =>
        {
            icon.Foreground = ThemeBrushes.Get(row, "WarningBrush");
            line.Foreground = ThemeBrushes.Get(row, "WarningBrush");
        });
        return row;
    }

    private static void ShowHeadphones(Grid row, TextBlock text, string? message)
    {
        // A null message collapses the row and clears both the text and the automation name. Any
        // non-null message, even an empty one, shows the row.
        row.Visibility = Shown(message is not null);
        text.Text = message ?? "";
        AutomationProperties.SetName(row, message ?? "");
    }

    // --- sidebar ---

    private void BuildSidebar()
    {
        AutomationProperties.SetAutomationId(_areaList, "liveSubTabs");
        AutomationProperties.SetName(_areaList, "Analysis sections");
        // The sidebar is one flat list in which each group's heading precedes its areas. Headings
        // and items are kept in dictionaries so ApplySidebar can toggle them later.
        foreach (var group in LivePaneLogic.Groups)
        {
            var heading = GroupHeading(group);
            // Only the first group's heading has no top margin; later headings get 12 to separate
            // the groups.
            heading.Margin = new Thickness(0, group == LivePaneLogic.Groups[0] ? 0.0 : 12, 0, 4);
            _groupHeadings[group] = heading;
            _areaList.Children.Add(heading);
            foreach (var area in LiveSubTabs.Areas(group))
            {
                var item = new SettingsSidebarItem
                {
                    Title = LiveSubTabs.AreaTitle(area),
                    Glyph = LiveSubTabs.AreaGlyph(area)
                };
                AutomationProperties.SetAutomationId(item, $"liveSubTab_{LiveSubTabs.AreaId(area)}");
                // A C# foreach variable is fresh on each iteration, so every item's click selects
                // its own area.
                item.Click += (_, _) => SelectArea(area);
                _areaItems[area] = item;
                _areaList.Children.Add(item);
            }
        }
        Grid.SetRow(_areaList, 0);
        SidebarHost.Children.Add(_areaList);

        var label = SettingsControls.Text(12);
        label.Text = "What Live keeps";
        label.VerticalAlignment = VerticalAlignment.Center;
        // The label is hidden from automation, so the info button, named "Privacy", is what screen
        // readers announce.
        AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
        SettingsControls.FollowTheme(label,
            () => label.Foreground = ThemeBrushes.Get(label, "TextTertiaryBrush"));
        _privacyInfo.OpensOnHover = true;
        _privacyInfo.Placement = FlyoutPlacementMode.TopEdgeAlignedLeft;
        _privacyInfo.TextMaxWidth = 320;
        _privacyInfo.TextAutomationId = "liveModePrivacyLine";
        _privacyInfo.Text = "• ValneLio never saves your conversations. Answers use the last 15 minutes of the call: both sides, and what you read aloud from the teleprompter.\n• Once a minute it writes a short note (kept up to 15 minutes) and keeps key facts, like decisions and corrected numbers, until Live stops.\n• Coding requests, and captures you take while Live listens, send the last 3 minutes of the call; a coding request also sends your screen’s text and a screenshot of the display under your pointer.\n• It’s all held in memory only and wiped when Live stops. The AI provider may briefly cache repeated parts, including the earlier conversation (up to an hour), to answer faster.";
        AutomationProperties.SetAutomationId(_privacyInfo, "liveModePrivacyInfoButton");
        AutomationProperties.SetName(_privacyInfo, "Privacy");
        _privacyFoot.Children.Add(label);
        _privacyFoot.Children.Add(_privacyInfo);
        // The footer sits in row 4 of SidebarHost, below the area list in row 0.
        Grid.SetRow(_privacyFoot, 4);
        SidebarHost.Children.Add(_privacyFoot);
    }

    private static FrameworkElement GroupHeading(LiveSubTabGroup group)
    {
        var row = new Grid { ColumnSpacing = 8, Padding = new Thickness(4, 0, 4, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var label = SettingsControls.Text(11, FontWeights.SemiBold);
        label.Text = LiveSubTabs.Title(group);
        AutomationProperties.SetAutomationId(label, $"liveSubTabGroup_{LiveSubTabs.Id(group)}");
        AutomationProperties.SetHeadingLevel(label, AutomationHeadingLevel.Level2);
        var rule = new Rectangle { Height = 1, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAccessibilityView(rule, AccessibilityView.Raw);
        Grid.SetColumn(rule, 1);
        row.Children.Add(label);
        row.Children.Add(rule);
        SettingsControls.FollowTheme(row, () =>
        {
            label.Foreground = ThemeBrushes.Get(row, "InformTextBrush");
            rule.Fill = ThemeBrushes.Get(row, "InformBorderBrush");
        });
        return row;
    }

    private void ApplySidebar(IReadOnlyList<LiveSubTab> visible, LiveSubTab shown)
    {
        // The privacy footer is shown only while a live view model is attached.
        _privacyFoot.Visibility = Shown(_vm is not null);
        foreach (var (area, item) in _areaItems)
        {
            item.Visibility = Shown(visible.Contains(area));
            item.IsSelected = area == shown;
            // The Analyse and Output statuses come from the settings; the other areas take theirs
            // from the live view model, or show an empty string without one.
            item.Status = area switch
            {
                // These two read the settings themselves, so their status is there
                // without the live view model.
                LiveSubTab.Analyse => LivePaneLogic.ScreenAnalysisStatus(
                    _settings.Analyse.Trigger.Mode),
                LiveSubTab.Output => _settings.Output.SidebarStatus,
                _ => _vm?.AreaStatus(area) ?? ""
            };
        }
        // A group heading is shown when at least one of its areas is visible, so an empty group
        // disappears with its heading.
        foreach (var (group, heading) in _groupHeadings)
            heading.Visibility = Shown(visible.Any(area => LiveSubTabs.Group(area) == group));
    }

    // --- the Your Setup page in Settings ---

    private void BuildSetupPage()
    {
        AutomationProperties.SetAutomationId(_setupPage, "liveSetupPage");
        _setupPage.Visibility = Visibility.Collapsed;
        _setupHeader.BackRequested += (_, _) => GoBack();
        _setupPage.Children.Add(_setupHeader);
        // The first-run setup surface, applied when the setup banner replaces the tab.
        _firstSetupBanner = new LiveSetupBanner(this, showsLanguage: true);
        _setupPage.Children.Add(_firstSetupBanner.Root);
        _pages["setup"] = _setupPage;
        _pageStack.Children.Add(_setupPage);
    }

    private void ApplySetupPage(LiveSettingsViewModel vm, LiveSubTab area)
    {
        // The setup header copies the current area's title, and its automation id follows the
        // pattern "live" + area id + "Title".
        _setupHeader.Title = LiveSubTabs.AreaTitle(area);
        _setupHeader.TitleAutomationId = $"live{LiveSubTabs.AreaId(area)}Title";
        _setupHeader.Subtitle = vm.AreaSubtitle(area);
        if (vm.SetupBannerReplacesTab)
            _firstSetupBanner?.Apply(vm);
    }
    internal LiveSettingsViewModel? ViewModel => _vm;
    /// <summary>
    /// These calls forward to the live view model; the null-conditional drops the choice when no
    /// view model is attached.
    /// </summary>
    internal void ChooseLanguage(LiveLanguage language) => _vm?.ChooseLanguage(language);
    internal void ChooseRegion(string locale) => _vm?.ChooseRegion(locale);
}
