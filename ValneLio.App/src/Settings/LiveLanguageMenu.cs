/*
 * Builds a compact language picker of two chip buttons, language and region, each opening its own
 * popover. The host pushes state in through Apply, which stores it and calls Refresh; Refresh
 * rebuilds the chip contents only when a key built from that state and the theme has changed, and
 * ApplyChrome repaints the chip brushes from hover and open state. The language popover resets its
 * search and rebuilds its rows on every Opening, and keys typed in the search box move a highlight
 * through the current matches. A click or Enter commits through Choose, which raises
 * LanguageChosen; the region popover rebuilds its rows from the stored regions on each open and
 * commits through ChooseRegion and RegionChosen. _rows and _regionRows map each row key to its
 * list item and inner border, and both the click lookup and the highlight painting depend on them.
 */
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Live.Config;
using ValneLio.Live.Presentation;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using FontWeight = Windows.UI.Text.FontWeight;

namespace ValneLio.App.Settings;

/// <summary>The Live pane's language picker: a popover with search and a
/// highlight and, for a selected language with more than one speech locale,
/// a second popover of its regions.</summary>
public sealed class LiveLanguageMenu : UserControl
{
    /// <summary>
    /// Width of the fixed flag cell; the flag image inside it is 16 wide, so flags and the fallback
    /// icon take the same column width.
    /// </summary>
    public const double FlagWidth = 18;
    public const double PopoverWidth = 300;
    public const double RegionPopoverWidth = 220;
    /// <summary>
    /// Caps the language list's height; longer match lists scroll inside the ListView.
    /// </summary>
    public const double ListMaxHeight = 300;
    public const double RowHeight = 34;
    public const double RowCornerRadius = 6;
    public const double SearchCornerRadius = 7;

    /// <summary>
    /// Both chips carry a Value string, set in Refresh to the current label, next to their visual
    /// content.
    /// </summary>
    private readonly AutomationValueButton _languageButton = new();
    private readonly AutomationValueButton _regionButton = new();
    private readonly Flyout _languageFlyout = new() { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
    private readonly Flyout _regionFlyout = new() { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
    private readonly TextBox _search = new();
    private readonly TextBlock _noMatch = new();
    private readonly ListView _list = new();
    private readonly ListView _regionList = new();
    private readonly StackPanel _languagePanel = new() { Spacing = 8 };

    /// <summary>
    /// These defaults show until the host's first Apply call replaces them.
    /// </summary>
    private LiveLanguage _selected = LiveLanguages.English;
    private string _speechLocale = "en-US";
    private string _flagLocale = "en-US";
    /// <summary>
    /// An empty region list collapses the region chip in Refresh.
    /// </summary>
    private IReadOnlyList<LiveRegionOption> _regions = Array.Empty<LiveRegionOption>();
    /// <summary>
    /// While true, both chips are disabled and OpenListAt refuses to open the list.
    /// </summary>
    private bool _locked;
    /// <summary>
    /// Id of the highlighted language, a key of _rows; null means no row is lit.
    /// </summary>
    private string? _highlighted;
    /// <summary>
    /// The current filtered language list; clicks and Enter look up the chosen language only within
    /// it.
    /// </summary>
    private IReadOnlyList<LiveLanguage> _matches = LiveLanguages.All;
    /// <summary>
    /// Maps a language id to its list item and that item's inner border, which is the element the
    /// highlight paints.
    /// </summary>
    private readonly Dictionary<string, (ListViewItem Row, Border Highlight)> _rows = new();
    private readonly Dictionary<string, (ListViewItem Row, Border Highlight)> _regionRows = new();
    /// <summary>
    /// One-shot guard: set when Escape clears the query, it makes the next Closing of the language
    /// popover cancel itself and reset.
    /// </summary>
    private bool _keepOpen;
    // The state Refresh() last painted; unchanged means there is nothing to redo.
    private string _appliedKey = "";

    /// <summary>
    /// Builds the chip row, wires both popovers and ties theme changes to a forced repaint.
    /// </summary>
    public LiveLanguageMenu()
    {
        IsTabStop = false;
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(_languageButton);
        row.Children.Add(_regionButton);
        Content = row;

        // Both chips get the same style, padding and height, and both report hover into
        // _hoveredButton.
        foreach (var button in new[] { _languageButton, _regionButton })
        {
            if (Application.Current?.Resources.TryGetValue("ValneLioSecondaryButtonStyle", out var style) == true)
                button.Style = (Style)style;
            button.PointerEntered += (_, _) => { _hoveredButton = button; ApplyChrome(); };
            // Clears the hover only if it still points at this chip, so leaving one chip never
            // unsets the other's hover.
            button.PointerExited += (_, _) => { if (ReferenceEquals(_hoveredButton, button)) _hoveredButton = null; ApplyChrome(); };
            button.PointerCaptureLost += (_, _) => { if (ReferenceEquals(_hoveredButton, button)) _hoveredButton = null; ApplyChrome(); };
            button.Padding = new Thickness(13, 0, 13, 0);
            button.Height = 29;
            button.VerticalAlignment = VerticalAlignment.Center;
        }
        AutomationProperties.SetName(_languageButton, "Language");
        AutomationProperties.SetAutomationId(_languageButton, "liveLanguagePicker");
        AutomationProperties.SetName(_regionButton, "Region");
        AutomationProperties.SetAutomationId(_regionButton, "liveLanguageRegionPicker");
        _languageButton.Flyout = _languageFlyout;
        _regionButton.Flyout = _regionFlyout;
        BuildLanguageFlyout();
        BuildRegionFlyout();
        // Clearing _appliedKey makes the next Refresh rebuild the chip contents even if nothing
        // else in the key differs.
        ActualThemeChanged += (_, _) => { _appliedKey = ""; Refresh(); };
    }

    /// <summary>A language or a region was committed; the host saves it.</summary>
    public event Action<LiveLanguage>? LanguageChosen;
    /// <summary>
    /// Carries the locale string of the region the user picked.
    /// </summary>
    public event Action<string>? RegionChosen;

    /// <summary>
    /// Reads and overwrites the language chip's automation id, replacing the one set in the
    /// constructor.
    /// </summary>
    public string PickerAutomationId { get => AutomationProperties.GetAutomationId(_languageButton); set => AutomationProperties.SetAutomationId(_languageButton, value); }

    /// <summary>Either of this picker's popovers is open.</summary>
    public bool IsOpen => _languageFlyout.IsOpen || _regionFlyout.IsOpen;

    /// <summary>Open the language list anchored to an external element. Does
    /// nothing while the picker is locked or the list is already open.</summary>
    public void OpenListAt(FrameworkElement anchor, FlyoutPlacementMode placement)
    {
        // Guard for external callers: a locked picker or an already open list ignores the request.
        if (_locked || _languageFlyout.IsOpen) return;
        // Placement stays on the popover, so later opens from the language chip also use this
        // placement.
        _languageFlyout.Placement = placement;
        _languageFlyout.ShowAt(anchor);
    }

    /// <summary>The language list closed.</summary>
    public event Action? ListClosed;

    /// <summary>Close this picker's own lists.</summary>
    public void CloseLists()
    {
        if (_languageFlyout.IsOpen) _languageFlyout.Hide();
        if (_regionFlyout.IsOpen) _regionFlyout.Hide();
    }

    /// <summary>
    /// Collapses or shows the whole chip row, which is the control's Content; the popovers can
    /// still open through OpenListAt. Reads false when Content is null.
    /// </summary>
    public bool HidesButtons
    {
        get => Content is { Visibility: Visibility.Collapsed };
        set
        {
            if (Content is { } content)
                content.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Stores the host's state and repaints; the menu never changes _selected itself, so a choice
    /// only shows once the host calls Apply.
    /// </summary>
    public void Apply(LiveLanguage selected, string speechLocale, string flagLocale,
                      IReadOnlyList<LiveRegionOption> regions, bool locked)
    {
        _selected = selected;
        _speechLocale = speechLocale;
        _flagLocale = flagLocale;
        _regions = regions;
        _locked = locked;
        if (locked)
        {
            // A popover kept open would offer a choice Apply then ignores.
            if (_languageFlyout.IsOpen) _languageFlyout.Hide();
            if (_regionFlyout.IsOpen) _regionFlyout.Hide();
        }
        Refresh();
    }

    /// <summary>
    /// Resolves a theme brush role against this control through ThemeBrushes.
    /// </summary>
    private Brush B(string key) => ThemeBrushes.Get(this, key);

    /// <summary>
    /// Set and cleared by the chips' pointer handlers and read by ApplyChrome.
    /// </summary>
    private Button? _hoveredButton; // the chip under the pointer
    private void Refresh()
    {
        // Every input Refresh paints from, joined; for example id fr, flag locale fr-CA, speech
        // locale fr-FR, unlocked, regions fr-FR and fr-CA, dark theme gives
        // "fr|fr-CA|fr-FR|False|fr-FR,fr-CA|Dark".
        var key = $"{_selected.Id}|{_flagLocale}|{_speechLocale}|{_locked}|{string.Join(",", _regions.Select(r => r.Locale))}|{ActualTheme}";
        if (key == _appliedKey) return;
        _appliedKey = key;
        var help = LivePaneLogic.LanguageHelp(_locked);
        // The tooltip explains the lock only while locked and is removed otherwise.
        ToolTipService.SetToolTip(this, _locked ? help : null);
        // Disabling the chip also keeps its popover from opening by click.
        _languageButton.IsEnabled = !_locked;
        _languageButton.Value = LivePaneLogic.LanguageMenuLabel(_selected);
        AutomationProperties.SetHelpText(_languageButton, _locked ? help : "Opens a searchable list of languages");
        var languageRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The flag follows the flag locale, which can differ from the speech locale.
        languageRow.Children.Add(Flag(_flagLocale));
        languageRow.Children.Add(Text(LivePaneLogic.LanguageName(_selected), 12.5, FontWeights.Medium,
            _locked ? "TextTertiaryBrush" : "TextPrimaryBrush"));
        if (_selected.Beta)
            languageRow.Children.Add(BetaTag(this, "liveLanguageBetaTag"));
        languageRow.Children.Add(Chevron());
        _languageButton.Content = languageRow;

        // The region chip exists only for languages with at least one region option.
        _regionButton.Visibility = _regions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _regionButton.IsEnabled = !_locked;
        // The label is the region whose locale equals the flag locale, else the first region, else
        // empty; with regions fr-FR and fr-CA and flag locale de-DE, the first region's label is
        // shown.
        var region = _regions.FirstOrDefault(r => r.Locale == _flagLocale)?.Label ?? _regions.FirstOrDefault()?.Label ?? "";
        _regionButton.Value = region;
        AutomationProperties.SetHelpText(_regionButton, _locked ? help : "");
        var regionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        regionRow.Children.Add(Text(region, 12.5, FontWeights.Medium,
            _locked ? "TextTertiaryBrush" : "TextPrimaryBrush"));
        regionRow.Children.Add(Chevron());
        _regionButton.Content = regionRow;
        // Chip contents were just replaced, so the brushes are reapplied too.
        ApplyChrome();
    }

    /// <summary>Repaint the chip brushes from live state.</summary>
    private void ApplyChrome()
    {
        // Pairs each chip with its own popover so open state is judged per chip.
        foreach (var (button, flyout) in new[] { (_languageButton, _languageFlyout), (_regionButton, _regionFlyout) })
        {
            // A disabled chip never shows hover, so a locked picker stays flat under the pointer.
            var hover = ReferenceEquals(button, _hoveredButton) && button.IsEnabled;
            // An open popover keeps its chip in the hover fill even after the pointer leaves.
            button.Background = B(flyout.IsOpen || hover
                ? "SurfaceControlHoverBrush"
                : "SurfaceSegmentIdleBrush");
            // The border line marks only the chip whose popover is open.
            button.BorderBrush = B(flyout.IsOpen ? "SelectLineBrush" : "SurfaceInsetBorderBrush");
        }
    }

    private FontIcon Chevron()
    {
        var icon = new FontIcon
        {
            Glyph = "\uE70D",
            FontSize = 9,
            FontWeight = FontWeights.SemiBold,
            Foreground = B(_locked ? "TextTertiaryBrush" : "TextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Raw view keeps the icon out of the accessibility tree, so only the button's name and
        // value are read.
        AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
        return icon;
    }

    /// <summary>
    /// Builds a single-line label with the given size, weight and brush role.
    /// </summary>
    private TextBlock Text(string text, double size, FontWeight weight, string brush)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The shared text style applies only when the app resources define it; otherwise the block
        // keeps the values set above.
        if (Application.Current?.Resources.TryGetValue("ValneLioBaseTextStyle", out var style) == true)
            block.Style = (Style)style;
        block.TextWrapping = TextWrapping.NoWrap;
        block.Foreground = B(brush);
        return block;
    }

    // ---- the flag pictogram -------------------------------------------------

    private FrameworkElement Flag(string locale) => Flag(this, locale);

    /// <summary>
    /// Static so other code can draw the same flag cell with its own host for brush lookup.
    /// </summary>
    internal static FrameworkElement Flag(FrameworkElement host, string locale)
    {
        var cell = new Grid { Width = FlagWidth, VerticalAlignment = VerticalAlignment.Center };
        // The flag is decorative; assistive tech reads the surrounding row or button instead.
        AutomationProperties.SetAccessibilityView(cell, AccessibilityView.Raw);
        // FlagRegion turns the locale into the image name under Assets/Flags, or null when there
        // is none, which selects the fallback icon below.
        var region = LivePaneLogic.FlagRegion(locale);
        if (region is not null)
        {
            cell.Children.Add(new Border
            {
                Width = 16,
                Height = 12,
                CornerRadius = new CornerRadius(2),
                Background = new ImageBrush
                {
                    ImageSource = new BitmapImage(new Uri("ms-appx:///Assets/Flags/" + region + ".png")),
                    Stretch = Stretch.Fill,
                },
            });
            // A second border of the same size lays an outline over the image; it ignores hit
            // tests so clicks pass to the row.
            cell.Children.Add(new Border
            {
                Width = 16,
                Height = 12,
                CornerRadius = new CornerRadius(2),
                BorderThickness = new Thickness(1),
                BorderBrush = ThemeBrushes.Get(host, "SurfaceCardBorderBrush"),
                IsHitTestVisible = false,
            });
        }
        else
        {
            // Shown when the locale has no flag region.
            cell.Children.Add(new FontIcon
            {
                Glyph = "\uE774",
                FontSize = 12,
                Foreground = ThemeBrushes.Get(host, "TextTertiaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }
        return cell;
    }

    /// <summary>
    /// The default beta pill uses the inform colours and the standard help and spoken texts.
    /// </summary>
    internal static Border BetaTag(FrameworkElement host, string automationId)
        => BetaTag(host, automationId, "Beta languages are less accurate", "Beta, less accurate", true);

    /// <summary>
    /// Builds the beta pill; inform chooses the Inform brush roles, otherwise the Warning ones.
    /// </summary>
    internal static Border BetaTag(FrameworkElement host, string automationId,
        string help, string spoken, bool inform)
    {
        var label = new TextBlock
        {
            Text = "Beta",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.NoWrap,
        };
        if (Application.Current?.Resources.TryGetValue("ValneLioBaseTextStyle", out var style) == true)
            label.Style = (Style)style;
        label.TextWrapping = TextWrapping.NoWrap;
        label.Foreground = ThemeBrushes.Get(host, inform ? "InformTextBrush" : "WarningBrush");
        // The label is hidden from automation so the pill's own name is what gets spoken.
        AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
        var pill = new Border
        {
            Padding = new Thickness(6, 2, 6, 2),
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
        };
        pill.Background = ThemeBrushes.Get(host, inform ? "InformFillBrush" : "WarningBackgroundBrush");
        pill.BorderBrush = ThemeBrushes.Get(host, inform ? "InformBorderBrush" : "WarningBorderBrush");
        pill.VerticalAlignment = VerticalAlignment.Center;
        pill.Child = label;
        ToolTipService.SetToolTip(pill, help);
        // The spoken name can say more than the visible word.
        AutomationProperties.SetName(pill, spoken);
        AutomationProperties.SetAutomationId(pill, automationId);
        return pill;
    }

    // ---- the language popover -----------------------------------------------

    private void BuildLanguageFlyout()
    {
        // Styles the search box and builds the popover: search row, no-match note and list.
        if (Application.Current?.Resources.TryGetValue("ValneLioTextBoxStyle", out var style) == true)
            _search.Style = (Style)style;
        _search.CornerRadius = new CornerRadius(SearchCornerRadius);
        // The 26-pixel left padding keeps typed text clear of the magnifier placed 10 pixels in.
        _search.Padding = new Thickness(26, 6, 8, 6);
        _search.FontSize = 12.5;
        _search.HorizontalAlignment = HorizontalAlignment.Stretch;
        _search.HorizontalContentAlignment = HorizontalAlignment.Left;
        _search.TextAlignment = TextAlignment.Left;
        _search.PlaceholderText = "Search languages";
        _search.IsSpellCheckEnabled = false;
        _search.IsTextPredictionEnabled = false;
        AutomationProperties.SetName(_search, "Search languages");
        AutomationProperties.SetAutomationId(_search, "liveLanguageSearchField");
        _search.TextChanged += (_, _) => OnQueryChanged();
        // PreviewKeyDown lets the menu take Up, Down, Enter and Escape before the text box handles
        // them itself.
        _search.PreviewKeyDown += OnSearchKey;

        var magnifier = new FontIcon
        {
            Glyph = "\uE721",
            FontSize = 11,
            Margin = new Thickness(10, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        AutomationProperties.SetAccessibilityView(magnifier, AccessibilityView.Raw);
        // The magnifier sits over the box in one grid cell and ignores hit tests, so clicks still
        // reach the box.
        var searchRow = new Grid();
        searchRow.Children.Add(_search);
        searchRow.Children.Add(magnifier);

        // Shown in place of the list when no language matches.
        _noMatch.Text = "No matching language";
        _noMatch.FontSize = 12;
        _noMatch.MinHeight = RowHeight;
        _noMatch.TextAlignment = TextAlignment.Center;
        _noMatch.Padding = new Thickness(0, 9, 0, 0);
        _noMatch.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(_noMatch, "liveLanguageNoMatch");

        ConfigureList(_list, "Languages");
        _list.MaxHeight = ListMaxHeight;
        // Items are added as ListViewItems, so the clicked item is traced back to its id and then
        // to a language in the current matches; no match means no action.
        _list.ItemClick += (_, e) =>
        {
            if (ClickedKey(_rows, e.ClickedItem) is { } id
                && _matches.FirstOrDefault(l => l.Id == id) is { } language)
                Choose(language);
        };

        _languagePanel.Children.Add(searchRow);
        _languagePanel.Children.Add(_noMatch);
        _languagePanel.Children.Add(_list);
        _languagePanel.Width = 280;
        _languageFlyout.Content = _languagePanel;
        // The presenter style and brushes are rebuilt on each open so they follow the current
        // theme.
        _languageFlyout.Opening += (_, _) =>
        {
            _languageFlyout.FlyoutPresenterStyle = PresenterStyle(PopoverWidth);
            magnifier.Foreground = B("TextTertiaryBrush");
            _noMatch.Foreground = B("TextTertiaryBrush");
            ApplyListBrushes(_list);
            _search.Text = ""; // each open is a fresh look
            _matches = LiveLanguages.All;
            // Picks the starting highlight from the selected id among all ids.
            _highlighted = LivePaneLogic.InitialHighlight(_selected.Id, _matches.Select(l => l.Id).ToArray());
            ShowMatches();
        };
        // Focus only lands once the popup has its window.
        _languageFlyout.Opened += (_, _) =>
        {
            // The chip repaints now that IsOpen is true, then focus goes to the search box and the
            // list scrolls to the highlight.
            ApplyChrome();
            _search.Focus(FocusState.Programmatic);
            ScrollToHighlight();
        };
        // Cancels exactly one close after Escape cleared the query, then resets the flag.
        _languageFlyout.Closing += (_, e) => { if (_keepOpen) { e.Cancel = true; _keepOpen = false; } };
        // Repaints the chip and tells the host the list has closed.
        _languageFlyout.Closed += (_, _) => { ApplyChrome(); ListClosed?.Invoke(); };
    }

    /// <summary>The popovers' surface: the card brush, border, radius, and no
    /// vertical scroll bar.</summary>
    private Style PresenterStyle(double width)
    {
        // Equal min and max width fix the presenter at the given width.
        var style = new Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, width));
        style.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, width));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10)));
        style.Setters.Add(new Setter(Control.BackgroundProperty, B("SurfaceCardBrush")));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, B("SurfaceCardBorderBrush")));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(10)));
        style.Setters.Add(new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
        return style;
    }

    /// <summary>Which row a ListView click landed on.</summary>
    private static string? ClickedKey(Dictionary<string, (ListViewItem Row, Border Highlight)> rows, object clicked)
    {
        // Scans all rows and accepts either the item or its inner border as the clicked object;
        // returns null when neither matches.
        foreach (var (key, (row, highlight)) in rows)
            if (ReferenceEquals(clicked, row) || ReferenceEquals(clicked, highlight)) return key;
        return null;
    }

    private static void ConfigureList(ListView list, string name)
    {
        // No built-in selection; the tick and the Selected item status mark the current choice,
        // and clicks arrive through ItemClick.
        list.SelectionMode = ListViewSelectionMode.None;
        list.IsItemClickEnabled = true;
        list.Padding = new Thickness(0);
        AutomationProperties.SetName(list, name);
    }

    /// <summary>Point the list's own item backgrounds at the theme's live surface roles.</summary>
    private void ApplyListBrushes(ListView list)
    {
        // Pointer-over and pressed use the select fill, and the resting background is transparent
        // so only the painted highlight border shows.
        list.Resources["ListViewItemBackgroundPointerOver"] = B("SelectFillBrush");
        list.Resources["ListViewItemBackgroundPressed"] = B("SelectFillBrush");
        list.Resources["ListViewItemBackground"] = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
    }

    /// <summary>
    /// Wraps row content in a border, returned through row for highlight painting, inside a
    /// fixed-height item whose zero MinHeight lets RowHeight hold.
    /// </summary>
    private ListViewItem RowItem(string automationId, string name, bool isSelected, FrameworkElement content, out Border row)
    {
        row = new Border
        {
            Height = RowHeight,
            Padding = new Thickness(8, 0, 8, 0),
            CornerRadius = new CornerRadius(RowCornerRadius),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Child = content,
        };
        var item = new ListViewItem
        {
            Content = row,
            MinHeight = 0,
            Height = RowHeight,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 0, 2),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            CornerRadius = new CornerRadius(RowCornerRadius),
        };
        AutomationProperties.SetAutomationId(item, automationId);
        AutomationProperties.SetName(item, name);
        // Exposes the current choice to assistive tech, since the list has no selection of its
        // own.
        if (isSelected)
            AutomationProperties.SetItemStatus(item, "Selected");
        return item;
    }

    /// <summary>The row body both lists share: the flag, the name, an optional
    /// subtitle and beta tag, and the selection tick.</summary>
    private Grid RowContent(string locale, string title, string? subtitle, string? betaId, bool isSelected)
    {
        // Six columns: flag, name, subtitle, beta tag, a star spacer at index 4 and the tick, so
        // the tick sits at the right edge.
        var body = new Grid { ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Stretch };
        for (var i = 0; i < 6; i++)
            body.ColumnDefinitions.Add(i == 4 ? new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                                              : new ColumnDefinition { Width = GridLength.Auto });
        var flag = Flag(locale);
        Grid.SetColumn(flag, 0);
        body.Children.Add(flag);

        var name = Text(title, 12.5, FontWeights.Medium, "TextPrimaryBrush");
        AutomationProperties.SetAccessibilityView(name, AccessibilityView.Raw); // the row is ONE item
        Grid.SetColumn(name, 1);
        body.Children.Add(name);

        if (subtitle is not null)
        {
            var meta = Text(subtitle, 12, FontWeights.Normal, "TextSecondaryBrush");
            AutomationProperties.SetAccessibilityView(meta, AccessibilityView.Raw);
            Grid.SetColumn(meta, 2);
            body.Children.Add(meta);
        }
        if (betaId is not null)
        {
            var badge = BetaTag(this, betaId);
            Grid.SetColumn(badge, 3);
            body.Children.Add(badge);
        }
        if (isSelected)
        {
            var check = new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = B("AccentStatusTextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetAccessibilityView(check, AccessibilityView.Raw);
            Grid.SetColumn(check, 5);
            body.Children.Add(check);
        }
        return body;
    }

    /// <summary>
    /// Rebuilds every row from _matches; the dictionary and item list are cleared first so no stale
    /// id survives a new query.
    /// </summary>
    private void ShowMatches()
    {
        _rows.Clear();
        _list.Items.Clear();
        foreach (var language in _matches)
        {
            var selected = language.Id == _selected.Id;
            // A subtitle appears only when the native name differs from the English one.
            var subtitle = language.NativeName == language.EnglishName ? null : language.NativeName;
            var row = RowContent(language.DefaultLocale, language.EnglishName, subtitle,
                language.Beta ? "liveLanguageOptionBeta-" + language.Id : null,
                selected);
            var item = RowItem("liveLanguageOption-" + language.Id,
                                LivePaneLogic.LanguageMenuLabel(language),
                                selected, row, out var twin);
            item.Tag = language;
            _rows[language.Id] = (item, twin);
            _list.Items.Add(item);
        }
        // Exactly one of the list and the no-match note is visible.
        _list.Visibility = _matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _noMatch.Visibility = _matches.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // Rows are new, so the highlight is painted again.
        ShowHighlight(_rows, _highlighted);
    }

    /// <summary>
    /// Paints every row; only the key equal to highlighted gets the fill and line, and null leaves
    /// all transparent.
    /// </summary>
    private void ShowHighlight(Dictionary<string, (ListViewItem Row, Border Highlight)> rows, string? highlighted)
    {
        foreach (var (key, (_, border)) in rows)
        {
            var lit = key == highlighted;
            border.Background = lit ? B("SelectFillBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            border.BorderBrush = lit ? B("SelectLineBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }
    }

    private void ScrollToHighlight()
    {
        // Scrolls only when the highlighted id has a row in the current list.
        if (_highlighted is not null && _rows.TryGetValue(_highlighted, out var cell))
            _list.ScrollIntoView(cell.Row);
    }

    private void OnQueryChanged()
    {
        // Text changes while the popover is closed do not rebuild the list.
        if (!_languageFlyout.IsOpen) return;
        // Filters the languages by the typed query.
        _matches = LivePaneLogic.LanguageMatches(_search.Text, null);
        var ids = _matches.Select(l => l.Id).ToArray();
        // The highlight is recomputed from the selected id against the new match ids.
        _highlighted = LivePaneLogic.InitialHighlight(_selected.Id, ids);
        ShowMatches();
        ScrollToHighlight();
        // Announces the match count through the search box's automation peer.
        Announce(_search, LivePaneLogic.LanguageCountAnnouncement(ids.Length));
    }

    private void OnSearchKey(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Down:
            case VirtualKey.Up:
                // Down moves the highlight one row forward and Up one row back.
                Move(e.Key == VirtualKey.Down ? 1 : -1);
                e.Handled = true;
                break;
            case VirtualKey.Enter:
                // Enter commits only a highlighted language that is still among the matches; the
                // key is consumed either way.
                if (_highlighted is not null && _matches.FirstOrDefault(l => l.Id == _highlighted) is { } language)
                    Choose(language);
                e.Handled = true;
                break;
            case VirtualKey.Escape:
                // Two rungs: the query first, then the popover.
                if (LivePaneLogic.EscapeAction(_search.Text) == LanguageEscapeAction.ClearSearch)
                {
                    // Clearing the text refills the full list through TextChanged. The Escape may
                    // also start a close, so _keepOpen cancels it, and the queued reset clears the
                    // flag if no Closing came.
                    _search.Text = "";
                    _keepOpen = true;
                    DispatcherQueue.TryEnqueue(() => _keepOpen = false);
                }
                else _languageFlyout.Hide();
                e.Handled = true;
                break;
        }
    }

    private void Move(int step)
    {
        var ids = _matches.Select(l => l.Id).ToArray();
        // MovedHighlight returns null when no move is possible, and then nothing changes.
        if (LivePaneLogic.MovedHighlight(_highlighted, step, ids) is not { } next) return;
        _highlighted = next;
        ShowHighlight(_rows, next);
        ScrollToHighlight();
        // The announcement also says whether the highlighted language is the current selection.
        if (_matches.FirstOrDefault(l => l.Id == next) is { } language)
            Announce(_search, LivePaneLogic.LanguageHighlightAnnouncement(language, next == _selected.Id));
    }

    private void Choose(LiveLanguage language)
    {
        // Hides the popover, then raises LanguageChosen; _selected is left unchanged until the
        // host calls Apply.
        _languageFlyout.Hide();
        LanguageChosen?.Invoke(language);
    }

    // ---- the region popover -------------------------------------------------

    private void BuildRegionFlyout()
    {
        // Builds the region list; its rows are rebuilt on each open.
        ConfigureList(_regionList, "Regions");
        _regionList.ItemClick += (_, e) =>
        {
            if (ClickedKey(_regionRows, e.ClickedItem) is { } locale) ChooseRegion(locale);
        };
        _regionList.Width = 200;
        _regionFlyout.Content = _regionList;
        // Rows are rebuilt from _regions on every open, with the tick on the region whose locale
        // equals the flag locale.
        _regionFlyout.Opening += (_, _) =>
        {
            _regionFlyout.FlyoutPresenterStyle = PresenterStyle(RegionPopoverWidth);
            ApplyListBrushes(_regionList);
            _regionRows.Clear();
            _regionList.Items.Clear();
            foreach (var region in _regions)
            {
                var row = RowContent(region.Locale, region.Label, null, null, region.Locale == _flagLocale);
                var item = RowItem("liveLanguageRegionOption-" + region.Locale,
                                    region.Label, region.Locale == _flagLocale, row, out var twin);
                item.Tag = region.Locale;
                // The highlight follows keyboard focus: it lights a row when that row gets focus
                // and clears when the row loses it.
                RoutedEventHandler enter = (_, _) => ShowHighlight(_regionRows, region.Locale);
                RoutedEventHandler leave = (_, _) => ShowHighlight(_regionRows, null);
                item.GotFocus += enter;
                item.LostFocus += leave;
                // A duplicate locale overwrites the earlier dictionary entry while both items stay
                // in the list.
                _regionRows[region.Locale] = (item, twin);
                _regionList.Items.Add(item);
            }
        };
        _regionFlyout.Opened += (_, _) =>
        {
            ApplyChrome();
            // Focusing the initial row also fires its GotFocus, which paints the highlight.
            var initial = LivePaneLogic.InitialHighlight(_flagLocale, _regions.Select(r => r.Locale).ToArray());
            if (initial is not null && _regionRows.TryGetValue(initial, out var cell))
                cell.Row.Focus(FocusState.Keyboard);
        };
        _regionFlyout.Closed += (_, _) => ApplyChrome();
    }

    private void ChooseRegion(string locale)
    {
        // Hides the region popover, then raises RegionChosen with the locale.
        _regionFlyout.Hide();
        RegionChosen?.Invoke(locale);
    }

    private static void Announce(UIElement source, string text)
    {
        // Reuses the element's automation peer or creates one; with no peer nothing is announced.
        var peer = FrameworkElementAutomationPeer.FromElement(source) ?? FrameworkElementAutomationPeer.CreatePeerForElement(source);
        // MostRecent lets a newer notification replace a pending one from this menu.
        peer?.RaiseNotificationEvent(AutomationNotificationKind.Other, AutomationNotificationProcessing.MostRecent, text, "LiveLanguageMenu");
    }
}
