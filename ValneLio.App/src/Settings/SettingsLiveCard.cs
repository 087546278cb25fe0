using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.App.Account;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Auth;
using ValneLio.Live.Presentation;
using ValneLio.Windows.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace ValneLio.App.Settings;

/// <summary>
/// The Live pane's control card: one row whose content follows the session's phase. Off it
/// shows the settings (code capture, answers placement, speech language) and the Start button;
/// other phases swap the middle of the row for progress, statistics, a problem, setup or a
/// sign-in gate. Every value opens its choices over the card (flyout/menu).
/// </summary>
public sealed class SettingsLiveCard : StackPanel
{
    /// <summary>The card's height in every state.</summary>
    public const double CardHeight = 58;

    /// <summary>Identity band: state tile + wordmark + state word.</summary>
    public const double IdentityWidth = 150;

    /// <summary>Stop's reserved single-line width.</summary>
    public const double ButtonMinWidth = 104;

    /// <summary>The card's corner radius.</summary>
    public const double CardRadius = 12;

    /// <summary>
    /// Null until Attach and again after Detach. Apply returns early while _vm or _live is null,
    /// and click handlers go through _vm?, so presses while detached do nothing.
    /// </summary>
    private LiveCardViewModel? _vm;
    private LiveSettingsViewModel? _live;
    private TriggerViewModel? _trigger;

    // -- Structural tree (built once): card → band: identity | middle | Start ------------
    private readonly Border _card = new() { Height = CardHeight, CornerRadius = new(CardRadius), BorderThickness = new(1), Padding = new(14, 0, 10, 0) };
    private readonly ValueStackPanel _group = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// 56 tall: the card's 58 minus its 1-pixel border above and below, so the row fills the inside
    /// exactly.
    /// </summary>
    private readonly Grid _row = new() { ColumnSpacing = 6, Height = CardHeight - 2 };
    private readonly Border _tile = new() { Width = 30, Height = 30, CornerRadius = new(8) };
    private readonly FontIcon _icon = SettingsControls.Glyph("\uE720", 14, rtl: true);
    private readonly LiveCardSpinner _spinner = new();
    private readonly ValueStackPanel _stateHolder = new();
    private readonly TextBlock _liveTitle = SettingsControls.Text(14, FontWeights.SemiBold);
    private readonly TextBlock _stateWord = SettingsControls.Text(CardRadius, FontWeights.Medium);

    private readonly Grid _settingsRow = new() { ColumnSpacing = 2 };
    private readonly LiveCardSetting _captureSetting = new("Code capture", "liveCardScreenCapture");
    private readonly LiveCardSetting _answersSetting = new("Answers in", "liveCardAnswersIn");
    private readonly LiveCardSetting _languageSetting = new("Language", "liveCardLanguage");

    private readonly GroupStackPanel _progress = new() { Spacing = 7, Padding = new(CardRadius, 0, CardRadius, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _progressTitle = SettingsControls.Text(13, FontWeights.Medium);
    private readonly TextBlock _progressNote = SettingsControls.Text(CardRadius);
    private readonly LiveCardProgressBar _bar = new();

    private readonly GroupGrid _stats = new() { ColumnSpacing = 2, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Filled once in BuildCard, one entry per stats column, and reused by ApplyStats.
    /// </summary>
    private readonly (TextBlock Label, TextBlock Value, GroupStackPanel Column)[] _statColumns = new (TextBlock, TextBlock, GroupStackPanel)[3];

    private readonly StackPanel _twoLines = new() { Spacing = 3, Padding = new(CardRadius, 0, CardRadius, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _twoTitle = SettingsControls.Text(13, FontWeights.Medium);
    private readonly TextBlock _twoNote = SettingsControls.Text(CardRadius);

    private readonly Grid _problem = new() { ColumnSpacing = 10, Padding = new(CardRadius, 0, CardRadius, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _problemText = SettingsControls.Text(12.5, FontWeights.Medium, wrap: false);
    private readonly Button _fixIt = new() { VerticalAlignment = VerticalAlignment.Center };

    private readonly Grid _setup = new() { ColumnSpacing = 14, Padding = new(CardRadius, 0, CardRadius, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _setupTitle = SettingsControls.Text(13, FontWeights.Medium);
    private readonly TextBlock _setupNote = SettingsControls.Text(CardRadius);
    private readonly AutomationValueButton _languageChip = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Border _chipChrome = new() { CornerRadius = new(7), BorderThickness = new(1), Padding = new(10, 5, 10, 5) };
    private readonly TextBlock _chipLabel = SettingsControls.Text(12.5, FontWeights.Medium);
    private readonly TextBlock _chipValue = SettingsControls.Text(12.5, FontWeights.Medium);
    private readonly FontIcon _chipChevron = SettingsControls.Glyph("\uE70D", 9, rtl: true);

    private readonly GroupGrid _gate = new() { ColumnSpacing = 10, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _gateTitle = SettingsControls.Text(13.5, FontWeights.SemiBold);
    private readonly TextBlock _gateLine = SettingsControls.Text(CardRadius);
    private readonly StackPanel _gateProviders = new() { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
    private readonly LiveCardButton _gateAction = new();
    private readonly Button _gateClose = new() { Width = 28, Height = 28, VerticalAlignment = VerticalAlignment.Center };
    private readonly FontIcon _gateCloseGlyph = SettingsControls.Glyph("\uE711", 11, rtl: true);
    /// <summary>
    /// Holds the provider set last built, as "providers|theme". It starts empty and every built key
    /// contains a "|", so the first gate always builds its buttons.
    /// </summary>
    private string _providersKey = "";
    /// <summary>A sign-in/setup spinner in the buttons' slot.</summary>
    private readonly GroupGrid _gateSpinner = new() { Width = 34, Height = 34, VerticalAlignment = VerticalAlignment.Center };
    private readonly ProgressRing _gateRing = new() { Width = 16, Height = 16, IsActive = false };
    /// <summary>
    /// True while the gate action reloads the login providers instead of performing the gate's own
    /// action.
    /// </summary>
    private bool _gateActionReloads;

    private readonly LiveCardButton _button = new();
    private readonly LiveCardButton _practice = new();
    private readonly GroupGrid _headphones = new() { ColumnSpacing = 6, Padding = new(4, 6, 4, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _headphonesText = SettingsControls.Text(CardRadius, wrap: false);
    private readonly FontIcon _headphonesGlyph = SettingsControls.Glyph("\uE7F6", 11, rtl: false);
    private readonly GroupGrid _stopNotice = new() { ColumnSpacing = 6, Padding = new(4, 6, 4, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _stopText = SettingsControls.Text(CardRadius, wrap: false);
    private readonly FontIcon _stopGlyph = SettingsControls.Glyph("\uE946", 11, rtl: false);
    private readonly GroupGrid _notices = new() { ColumnSpacing = 6, Padding = new(4, 6, 4, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _noticesText = SettingsControls.Text(CardRadius, wrap: false);
    private readonly FontIcon _noticesGlyph = SettingsControls.Glyph("\uE7BA", 11, rtl: false);

    // -- Value selections: open in place over the card, one at a time (none stack) -------
    // -- Code capture: the capture settings in a flyout under its tile.
    private readonly Microsoft.UI.Xaml.Controls.Flyout _captureFlyout = new() { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft };
    private readonly LiveCardCaptureSettings _capture;
    // -- Answer placement: the shared dropdown picker, anchored to its tile.
    private readonly AppDropdown _answers = new() { HidesButton = true, Identifier = "liveCardAnswersIn", Label = "Answers in" };
    // -- Speech language: the shared LiveLanguageMenu.
    private readonly LiveLanguageMenu _language = new() { HidesButtons = true, PickerAutomationId = "liveCardLanguageList" };

    /// <summary>Which anchor tile owns the language flyout, or null while Setup's own chip does.</summary>
    private LiveCardSetting? _languageAnchor;

    /// <summary>
    /// The menu that just closed and when: the same tile's press right after it (toggling the
    /// open anchor closed) must not reopen it. Only menus the user closed are remembered;
    /// closes made in code (<c>_closingByCode</c>) are not.
    /// </summary>
    private (string Menu, DateTimeOffset At)? _justClosed;

    /// <summary>True while we close a list ourselves—picking a choice or closing all lists.
    /// Those closes are not remembered as the user's.</summary>
    private bool _closingByCode;

    /// <summary>The capture flyout is mid-close: an open request waits until it has closed.</summary>
    private bool _captureClosing;

    /// <summary>A menu asked to open while it was still closing: it reopens at this anchor once
    /// the close has finished.</summary>
    private (string Menu, LiveCardSetting Anchor)? _reopen;

    public SettingsLiveCard()
    {
        // Must come before BuildLists, which hosts _capture.Root in the capture flyout.
        _capture = new LiveCardCaptureSettings(this);

        BuildCard();
        BuildUnder();
        BuildLists();

        Padding = new(16, 10, 16, 4);
        Children.Add(_card);
        Children.Add(_headphones);
        Children.Add(_stopNotice);
        Children.Add(_notices);
        Children.Add(_answers);
        Children.Add(_language);

        // The card's fill slides between states instead of snapping.
        if (!ValneLioTheme.ReduceMotion)
        {
            // Only the card's background eases; the other brushes set in Apply change at once.
            _card.BackgroundTransition = new BrushTransition { Duration = TimeSpan.FromSeconds(0.2) };
        }

        // A theme change re-runs Apply, because every brush is looked up by key when applied
        // rather than bound.
        SettingsControls.FollowTheme(this, Apply);
    }

    public void Attach(LiveCardViewModel vm, LiveSettingsViewModel live, TriggerViewModel trigger)
    {
        // A second Attach first drops the previous handler, so the card never listens to two view
        // models, or to one twice.
        Detach();
        _vm = vm;
        _live = live;
        _trigger = trigger;
        vm.PropertyChanged += OnChanged;
        Apply();
    }

    public void Detach()
    {
        if (_vm is not null) _vm.PropertyChanged -= OnChanged;
        _capture.Cancel();
        _vm = null;
        _live = null;
        _trigger = null;
    }

    internal LiveCardViewModel? ViewModel => _vm;

    internal TriggerViewModel? Trigger => _trigger;

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // PropertyChanged may be raised off the UI thread. Apply touches UI elements, so it runs
        // on this card's dispatcher queue.
        if (DispatcherQueue.HasThreadAccess) Apply();
        else DispatcherQueue.TryEnqueue(Apply);
    }

    private Brush B(string key) => ThemeBrushes.Get(this, key);

    private static Microsoft.UI.Xaml.Visibility Shown(bool shown)
        => shown ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    private void BuildCard()
    {
        // Columns: 0 is identity at a fixed 150, 1 the rule, 2 the middle tracks taking the rest,
        // 3 the button and 4 Practice, each at its own width.
        _row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(IdentityWidth) });
        _row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Identity: tile, then the name stacked over the state word.
        var tileGlyphs = new Grid();
        _icon.HorizontalAlignment = HorizontalAlignment.Center;
        tileGlyphs.Children.Add(_icon);
        tileGlyphs.Children.Add(_spinner);
        _tile.Child = tileGlyphs;
        // Decoration: the state holder says the word, so the tile is not spoken.
        AutomationProperties.SetAccessibilityView(_tile, AccessibilityView.Raw);
        _liveTitle.Text = "Live";
        // Raw because the group is already named "Live".
        AutomationProperties.SetAccessibilityView(_liveTitle, AccessibilityView.Raw);
        _stateHolder.Children.Add(_stateWord);
        // The holder carries the state word; its text leaf is not spoken a second time.
        AutomationProperties.SetAccessibilityView(_stateWord, AccessibilityView.Raw);
        // Polite: a change of state word is announced without interrupting other speech.
        AutomationProperties.SetLiveSetting(_stateHolder, AutomationLiveSetting.Polite);
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        texts.Children.Add(_liveTitle);
        texts.Children.Add(_stateHolder);
        var identity = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 10 };
        identity.Children.Add(_tile);
        identity.Children.Add(texts);
        _row.Children.Add(identity);

        // The rule between identity and the middle of the band.
        var rule = new Rectangle { Width = 1, Height = 40, VerticalAlignment = VerticalAlignment.Center };
        SettingsControls.FollowTheme(rule, () => rule.Fill = B("SurfaceCardBorderBrush"));
        AutomationProperties.SetAccessibilityView(rule, AccessibilityView.Raw);
        Grid.SetColumn(rule, 1);
        _row.Children.Add(rule);

        // Settings strip: equal columns; values open their own menu.
        foreach (var (setting, column) in new (LiveCardSetting Tile, int Column)[]
                 { (_captureSetting, 0), (_answersSetting, 1), (_languageSetting, 2) })
        {
            _settingsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(setting, column);
            _settingsRow.Children.Add(setting);
        }
        // Each tile passes itself as the anchor. The menu key links the click to its list in
        // OpenList and Closed.
        _captureSetting.Click += (_, _) => OpenList("capture", _captureSetting);
        _answersSetting.Click += (_, _) => OpenList("answers", _answersSetting);
        _languageSetting.Click += (_, _) => OpenList("language", _languageSetting);
        AddMiddle(_settingsRow);

        // Progress: the two lines over the progress bar.
        var progressHead = new Grid { ColumnSpacing = CardRadius };
        progressHead.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        progressHead.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_progressNote, 1);
        progressHead.Children.Add(_progressTitle);
        progressHead.Children.Add(_progressNote);
        _progress.Children.Add(progressHead);
        _progress.Children.Add(_bar);
        AutomationProperties.SetAutomationId(_progress, "liveCardProgress");
        AddMiddle(_progress);

        // Live stats: a three-column strip of label/value cells.
        AutomationProperties.SetAutomationId(_stats, "liveCardStats");
        for (var i = 0; i < 3; i++)
        {
            _stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var label = SettingsControls.Text(11);
            var value = SettingsControls.Text(13, FontWeights.SemiBold);
            // Decoration—the cell's own accessible name (set in ApplyStats) reads the pair,
            // so its two texts must not be spoken a second time.
            AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
            AutomationProperties.SetAccessibilityView(value, AccessibilityView.Raw);
            var column = new GroupStackPanel { Spacing = 3, Padding = new(CardRadius, 7, CardRadius, 7) };
            column.Children.Add(label);
            column.Children.Add(value);
            Grid.SetColumn(column, i);
            _stats.Children.Add(column);
            _statColumns[i] = (label, value, column);
        }
        AddMiddle(_stats);

        _twoLines.Children.Add(_twoTitle);
        _twoLines.Children.Add(_twoNote);
        AddMiddle(_twoLines);

        _problem.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _problem.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _problemText.MaxLines = 2;
        _problemText.TextTrimming = TextTrimming.CharacterEllipsis;
        _problemText.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(_problemText, "liveModeStatusText");
        // The live setting stays on the announcing text.
        AutomationProperties.SetLiveSetting(_problemText, AutomationLiveSetting.Polite);
        // The secondary style applies only if the app defines it; otherwise the button keeps its
        // default style.
        if (Application.Current.Resources.TryGetValue("ValneLioSecondaryButtonStyle", out var style)) _fixIt.Style = (Microsoft.UI.Xaml.Style)style;
        AutomationProperties.SetAutomationId(_fixIt, "liveModeFixItButton");
        _fixIt.Click += (_, _) => _vm?.PerformFixIt();
        Grid.SetColumn(_fixIt, 1);
        _problem.Children.Add(_problemText);
        _problem.Children.Add(_fixIt);
        AddMiddle(_problem);

        _setup.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _setup.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var setupText = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 3 };
        setupText.Children.Add(_setupTitle);
        setupText.Children.Add(_setupNote);
        _setup.Children.Add(setupText);
        _chipLabel.Text = "Language";
        var chipBody = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        chipBody.Children.Add(_chipLabel);
        chipBody.Children.Add(_chipValue);
        chipBody.Children.Add(_chipChevron);
        _chipChrome.Child = chipBody;
        // The chip opens the language list itself.
        _languageChip.Content = _chipChrome;
        _languageChip.Style = LiveCardButton.CardButtonStyle;
        AutomationProperties.SetName(_languageChip, "Language");
        AutomationProperties.SetAutomationId(_languageChip, "liveCardSetupLanguage");
        // A null anchor opens the language menu at the chip itself, and no tile shows it as open.
        _languageChip.Click += (_, _) => OpenList("language", null);
        Grid.SetColumn(_languageChip, 1);
        _setup.Children.Add(_languageChip);
        AddMiddle(_setup);

        // Gate: title line over caption line; the buttons take the second column at their
        // natural width, the close button the third.
        _gate.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _gate.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _gate.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AutomationProperties.SetAutomationId(_gate, "liveCardGate");
        var gateText = new GroupStackPanel { VerticalAlignment = VerticalAlignment.Center, Padding = new(CardRadius, 0, 0, 0), Spacing = 3 };
        gateText.Children.Add(_gateTitle);
        gateText.Children.Add(_gateLine);
        _gate.Children.Add(gateText);
        var gateRight = new Grid { VerticalAlignment = VerticalAlignment.Center };
        gateRight.Children.Add(_gateProviders);
        gateRight.Children.Add(_gateAction);
        _gateSpinner.Children.Add(_gateRing);
        gateRight.Children.Add(_gateSpinner);
        _gateAction.SetAutomationId("liveCardGateAction");
        // One button with two meanings; ApplyGate sets _gateActionReloads together with the title
        // shown.
        _gateAction.Click += (_, _) => { if (_gateActionReloads) _vm?.ReloadProviders(); else _vm?.PerformGateAction(); };
        Grid.SetColumn(gateRight, 1);
        _gate.Children.Add(gateRight);
        _gateCloseGlyph.HorizontalAlignment = HorizontalAlignment.Center;
        _gateClose.Content = _gateCloseGlyph;
        _gateClose.Style = LiveCardButton.CardButtonStyle;
        AutomationProperties.SetName(_gateClose, "Close");
        AutomationProperties.SetAutomationId(_gateClose, "liveCardGateClose");
        ToolTipService.SetToolTip(_gateClose, "Close");
        _gateClose.Click += (_, _) => _vm?.CloseGate();
        Grid.SetColumn(_gateClose, 2);
        _gate.Children.Add(_gateClose);
        // Columns 2 to 4: while a gate shows, the buttons are collapsed and the gate takes their
        // space.
        Grid.SetColumnSpan(_gate, 3);
        AddMiddle(_gate);

        // Lists close before the press, so none stays open over the phase the press leads to.
        _button.Click += (_, _) => { CloseLists(); _vm?.Press(); };
        Grid.SetColumn(_button, 3);
        _row.Children.Add(_button);
        // Practice starts a mock interview; it shows only beside Start.
        _practice.Click += (_, _) => { CloseLists(); _live?.Practice(); };
        _practice.SetAutomationId("liveCardPractice");
        Grid.SetColumn(_practice, 4);
        _row.Children.Add(_practice);

        _group.Children.Add(_row);
        AutomationProperties.SetAutomationId(_group, "liveCard");
        AutomationProperties.SetName(_group, "Live");
        _card.Child = _group;
    }

    /// <summary>The band's middle track: held Collapsed until its state shows it.</summary>
    private void AddMiddle(FrameworkElement middle)
    {
        // Starts Collapsed so only the track Apply picks becomes visible. Every middle track
        // shares column 2.
        middle.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        Grid.SetColumn(middle, 2);
        _row.Children.Add(middle);
    }

    private void BuildUnder()
    {
        Line(_headphones, _headphonesGlyph, _headphonesText, "liveModeHeadphonesWarning");
        Line(_stopNotice, _stopGlyph, _stopText, "liveModeStatusText");
        Line(_notices, _noticesGlyph, _noticesText, "liveSetupNotices");
    }

    private static void Line(GroupGrid row, FontIcon glyph, TextBlock text, string automationId)
    {
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Anchored to the first line when the text wraps—the notices may run to several lines.
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new(0, 2, 0, 0);
        AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
        // The row already carries the text as its name, so the text leaf is not spoken twice.
        AutomationProperties.SetAccessibilityView(text, AccessibilityView.Raw);
        Grid.SetColumn(text, 1);
        row.Children.Add(glyph);
        row.Children.Add(text);
        AutomationProperties.SetAutomationId(row, automationId);
    }

    private void BuildLists()
    {
        // The capture settings flyout.
        _captureFlyout.Content = _capture.Root;
        _captureFlyout.Opening += (_, _) =>
        {
            // Rebuilt on every opening, so the presenter's brushes come from the theme current at
            // that moment.
            _captureFlyout.FlyoutPresenterStyle = PresenterStyle();
            _capture.Apply(false);
        };
        // While a close is in flight, an open request is deferred until Closed.
        _captureFlyout.Closing += (_, _) => _captureClosing = true;
        // Closing set _captureClosing. Closed clears it and may run a deferred reopen.
        _captureFlyout.Closed += (_, _) => { _capture.Cancel(); Closed("capture"); };

        // Answers placement: the shared dropdown picker.
        _answers.Options = LivePaneLogic.ShowAnswersInOptions.Select(o => new Windows.Presentation.AppDropdownOption(LivePaneLogic.OptionId(o), LivePaneLogic.Label(o))).ToArray();
        _answers.Chosen += (_, id) =>
        {
            // A pick is not the user closing the list. Drop the memory and flag the coming close
            // as made in code, so the next press on the tile opens the list at once.
            _justClosed = null;
            _closingByCode = true;
            foreach (var o in LivePaneLogic.ShowAnswersInOptions)
                if (LivePaneLogic.OptionId(o) == id) _vm?.ChooseAnswersIn(o);
        };
        _answers.ListClosed += (_, _) => Closed("answers");

        // Speech language: the shared language menu, opened beside its anchor.
        _language.LanguageChosen += language =>
        {
            // As with answers, the close that follows a pick is not remembered.
            _closingByCode = true;
            _live?.ChooseLanguage(language);
        };
        _language.RegionChosen += locale => _live?.ChooseRegion(locale);
        _language.ListClosed += () => Closed("language");
    }

    /// <summary>The capture flyout's presenter: this card's own surface and corners.</summary>
    private Style PresenterStyle()
    {
        var style = new Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Microsoft.UI.Xaml.FrameworkElement.MaxWidthProperty, 400d));
        style.Setters.Add(new Setter(Control.BackgroundProperty, B("SurfaceCardBrush")));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, B("SurfaceCardBorderBrush")));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(10)));
        // No vertical scrolling inside the presenter.
        style.Setters.Add(new Setter(Microsoft.UI.Xaml.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty,
            Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled));
        return style;
    }

    /// <param name="deferred">A reopen that waited for a close in flight: run right now,
    /// without the just-closed check.</param>
    private void OpenList(string menu, LiveCardSetting? anchor, bool deferred = false)
    {
        // The same tile's press right after its menu closed: swallow it.
        if (!deferred && _justClosed is { } closed && closed.Menu == menu
            && DateTimeOffset.UtcNow - closed.At < TimeSpan.FromMilliseconds(400))
        {
            // Within 400 ms of the user closing this same menu, the press is taken as the one that
            // closed it and is swallowed. The memory is cleared on both paths, so a second press
            // opens the menu.
            _justClosed = null;
            return;
        }
        // Any older memory, or one for another menu, is dropped here.
        _justClosed = null;

        // If this menu is still open or closing, reopen it once the close has finished.
        if (menu switch
        {
            "capture" => _captureClosing,
            "answers" => _answers.IsOpen,
            _ => _language.IsOpen
        })
        {
            // Capture waits only while its close is in flight; answers and language wait whenever
            // their list still reports open. A null anchor from the Setup chip is kept as it is
            // and reopens at the chip. Only one reopen is held, so a later request replaces an
            // earlier one.
            _reopen = (menu, anchor!);
            return;
        }
        switch (menu)
        {
            case "capture":
                // The tile lights and turns its chevron before the flyout shows; Closed turns both
                // back.
                _captureSetting.IsOpen = true;
                _captureFlyout.ShowAt(_captureSetting);
                break;
            case "answers":
                _answersSetting.IsOpen = true;
                // The picker's mark follows the live setting, falling back to Overlay when
                // detached.
                _answers.SelectedId = LivePaneLogic.OptionId(_live?.ShowAnswersIn ?? ShowAnswersIn.Teleprompter);
                _answers.OpenAt(_answersSetting, Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft);
                break;
            default:
                // Null while the Setup chip owns the menu, so Closed has no tile to reset.
                _languageAnchor = anchor;
                if (anchor is not null) anchor.IsOpen = true;
                _language.OpenListAt(anchor ?? _languageChip, Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft);
                break;
        }
    }

    private void Closed(string menu)
    {
        // Cleared before the reopen check, so a deferred OpenList for capture sees it as closed
        // and shows it.
        if (menu == "capture") _captureClosing = false;
        // A press that arrived while this menu was still closing reopens it now.
        if (_reopen is { } again && again.Menu == menu)
        {
            // Queued rather than called, so the reopen runs after this close handler has returned.
            // The tile's IsOpen stays set across the gap and this close is not remembered, so the
            // deferred OpenList is neither swallowed nor left with an unlit tile.
            _reopen = null;
            _closingByCode = false;
            DispatcherQueue.TryEnqueue(() => OpenList(again.Menu, again.Anchor, deferred: true));
            return;
        }
        // Only a close the user made is remembered. The code-close flag is spent on every close,
        // so it never carries over to the next one.
        _justClosed = _closingByCode ? null : (menu, DateTimeOffset.UtcNow);
        _closingByCode = false;
        switch (menu)
        {
            case "capture": _captureSetting.IsOpen = false; break;
            case "answers": _answersSetting.IsOpen = false; break;
            // The anchor is cleared so a later chip-opened menu does not reset a stale tile.
            default: if (_languageAnchor is { } a) a.IsOpen = false; _languageAnchor = null; break;
        }
    }

    /// <summary>The pane closes these menus before navigating away.</summary>
    internal void CloseLists()
    {
        // With nothing open, return before setting _closingByCode. A flag set with no close to
        // spend it would stay set, and the user's next close would then not be remembered.
        if (!_captureFlyout.IsOpen && !_answers.IsOpen && !_language.IsOpen) return;
        _closingByCode = true;
        if (_captureFlyout.IsOpen) _captureFlyout.Hide();
        _answers.Close();
        _language.CloseLists();
    }

    /// <summary>Gear click: the Settings page, jumped to this capture subsection.</summary>
    internal void OpenScreenCapturePage()
    {
        _closingByCode = true;
        if (_captureFlyout.IsOpen) _captureFlyout.Hide();
        _vm?.OpenScreenCapture();
    }

    // -- Test drivers: open a real menu (flyout or menu) like a click does. ---------------
    internal void OpenCaptureForTesting() => OpenList("capture", _captureSetting);
    internal void OpenAnswersForTesting() => OpenList("answers", _answersSetting);
    internal void OpenLanguageForTesting() => OpenList("language", _languageSetting);

    // ----------------------------------------------------------------- apply everything --

    /// <summary>
    /// Applies the whole card from the view model, in order: identity first, then the
    /// middle tracks, the button and the lines under the card.
    /// </summary>
    private void Apply()
    {
        // Nothing is shown until Attach has supplied both view models.
        if (_vm is not { } vm || _live is not { } live) return;

        var phase = vm.Phase;
        // A non-null gate outranks every phase. It picks the card's brushes, replaces every middle
        // track and hides the button. Any phase but Off closes the settings menus.
        var asking = vm.AskingGate;

        // The settings menus only belong to the Off phase.
        if (phase is not LiveCardPhase.Off) CloseLists();

        // Identity: the whole card's fill and border follow the gate and phase.
        _card.Background = B(asking switch
        {
            LiveStartGate.SignedOut => "SelectFillBrush",
            not null => "WarningBackgroundBrush",
            _ when phase is LiveCardPhase.Listening => "SelectFillBrush",
            _ => "SurfaceCardBrush"
        });
        // Same order as the background: the signed-out gate before any other gate, and any gate
        // before the Listening phase.
        _card.BorderBrush = B(asking switch
        {
            LiveStartGate.SignedOut => "AccentStatusBorderBrush",
            not null => "WarningBorderBrush",
            _ when phase is LiveCardPhase.Listening => "AccentStatusBorderBrush",
            _ => "SurfaceCardBorderBrush"
        });
        ApplyIdentity(vm, phase);

        // Track visibility: a gate replaces every other middle track and the button.
        _settingsRow.Visibility = Shown(asking is null && phase is LiveCardPhase.Off);
        // Progress shows only when there is no gate. When progress is absent, the bar is reset to
        // 0 and made inactive.
        var progress = asking is null ? vm.ProgressLine : null;
        _progress.Visibility = Shown(progress is not null);
        _stats.Visibility = Shown(asking is null && (phase is LiveCardPhase.Listening or LiveCardPhase.Ended));
        // Stopping and a failed download share the two-line track; their texts are filled further
        // down.
        _twoLines.Visibility = Shown(asking is null && (phase is LiveCardPhase.Stopping or LiveCardPhase.Setup { State: LiveCardSetup.Failed }));
        _problem.Visibility = Shown(asking is null && phase is LiveCardPhase.Problem);
        _setup.Visibility = Shown(asking is null && phase is LiveCardPhase.Setup { State: LiveCardSetup.NotInstalled });
        _gate.Visibility = Shown(asking is not null);
        _button.Visibility = Shown(asking is null);
        _practice.Visibility = Shown(asking is null && vm.ButtonKind == LiveCardButtonKind.Start);
        // The gate spans the middle and the buttons' columns.
        Grid.SetColumnSpan(_gate, 3);

        // Contents. Off only: the settings strip matches the live selections.
        if (phase is LiveCardPhase.Off && asking is null) ApplySettings(vm, live);

        // Progress: the two lines and the bar.
        if (progress is not null)
        {
            // A null fraction means no measured amount. The bar is made active instead of filled,
            // and the caption keeps the secondary colour.
            var (title, caption, fraction) = progress.Value;
            _progressTitle.Text = title;
            _progressTitle.Foreground = B("TextPrimaryBrush");
            _progressNote.Text = caption;
            _progressNote.Foreground = B(fraction is null ? "TextSecondaryBrush" : "InformTextBrush");
            // An empty caption hides the note and drops out of the spoken name. Title "A" with
            // caption "B" is read as "A, B"; with an empty caption it is read as "A".
            _progressNote.Visibility = Shown(caption.Length > 0);
            _bar.Progress = fraction;
            AutomationProperties.SetName(_progress, caption.Length > 0 ? $"{title}, {caption}" : title);
        }
        else _bar.Progress = 0;
        // Active only for progress that has no fraction. With no progress line at all, it is off.
        _bar.IsActive = progress is { Item3: null };

        // Live stats: three cells while a session runs or once it has ended.
        if (_stats.Visibility == Microsoft.UI.Xaml.Visibility.Visible) ApplyStats(vm);

        // Two lines: the session ending, or a failed download.
        if (phase is LiveCardPhase.Stopping)
        {
            TwoLines("Ending the session", "Clearing everything Live held in memory", "TextSecondaryBrush");
        }
        else if (phase is LiveCardPhase.Setup { State: LiveCardSetup.Failed failed })
        {
            TwoLines("The download didn\u2019t finish", LiveCardLogic.FailedNote(failed.Message), "WarningBrush");
        }

        if (phase is LiveCardPhase.Problem)
        {
            // A null problem text shows as empty, and the tooltip is cleared along with it.
            _problemText.Text = vm.ProblemText ?? "";
            _problemText.Foreground = B("WarningBrush");
            // The full text travels with the tooltip while the ellipsis does the fitting.
            ToolTipService.SetToolTip(_problemText, vm.ProblemText);
            _fixIt.Content = vm.FixItTitle ?? "";
            // With no fix-it title, there is no fix-it button.
            _fixIt.Visibility = Shown(vm.FixItTitle is not null);
        }

        // Visible here means Setup, not installed, with no gate, as set above.
        if (_setup.Visibility == Microsoft.UI.Xaml.Visibility.Visible) ApplySetup(vm, live);
        if (asking is not null) ApplyGate(vm, asking);

        // Skipped under a gate, whose visibility rule has already hidden the button.
        if (asking is null) ApplyButton(vm);

        // The whole card is one group: its value is the gate title or the state word.
        _group.Value = asking is not null ? vm.GateTitleText(asking) : vm.StateText;

        // Lines below the row: the headphones warning, the stop summary and setup notices.
        ShowLine(_headphones, _headphonesText, _headphonesGlyph, vm.HeadphonesWarning, "WarningBrush");
        // Each line below the card hides when its message is null or empty.
        ShowLine(_stopNotice, _stopText, _stopGlyph, vm.StopNotice, "TextSecondaryBrush");
        // All notices share one line, joined by newlines, which is why the glyph is anchored to
        // the top.
        ShowLine(_notices, _noticesText, _noticesGlyph,
            vm.SetupNotices.Count > 0 ? string.Join("\n", vm.SetupNotices) : null, "WarningBrush");

        _capture.Apply(true);
    }

    private void ApplyIdentity(LiveCardViewModel vm, LiveCardPhase phase)
    {
        _tile.Background = B(phase switch
        {
            LiveCardPhase.Listening => "SelectFillBrush",
            LiveCardPhase.Ended => "InformFillBrush",
            _ => "SurfaceControlBrush"
        });
        // While working, the tile shows the spinner instead of the icon. The icon's glyph is still
        // set below but stays collapsed.
        var working = phase is LiveCardPhase.Starting or LiveCardPhase.Stopping
                          or LiveCardPhase.Setup { State: LiveCardSetup.Verifying or LiveCardSetup.PreparingSpeech };
        _spinner.Visibility = Shown(working);
        _spinner.IsActive = working;
        _icon.Visibility = Shown(!working);
        (_icon.Glyph, _icon.FontSize) = phase switch
        {
            LiveCardPhase.Ended => ("\uE73E", 13),
            LiveCardPhase.Setup { State: LiveCardSetup.Failed } or LiveCardPhase.Problem => ("\uE7BA", 13),
            LiveCardPhase.Setup => ("\uE896", 14),
            _ => ("\uE720", 14)
        };
        _icon.Foreground = B(phase switch
        {
            LiveCardPhase.Setup { State: LiveCardSetup.Failed } or LiveCardPhase.Problem => "WarningBrush",
            LiveCardPhase.Setup { State: LiveCardSetup.NotInstalled } => "TextSecondaryBrush",
            LiveCardPhase.Setup => "InformTextBrush",
            LiveCardPhase.Ended => "InformTextBrush",
            LiveCardPhase.Listening => "AccentStatusTextBrush",
            _ => "TextSecondaryBrush"
        });

        var stateText = vm.StateText;
        _stateWord.Text = stateText;
        _stateWord.Foreground = B(phase switch
        {
            LiveCardPhase.Listening => "AccentStatusTextBrush",
            LiveCardPhase.Ended => "InformTextBrush",
            LiveCardPhase.Problem => "WarningBrush",
            LiveCardPhase.Setup { State: LiveCardSetup.Failed } => "WarningBrush",
            _ => "TextSecondaryBrush"
        });

        // Only real statuses carry the status identity and are exposed; transient words
        // stay out of the accessibility tree.
        if (vm.StateIsStatus)
        {
            AutomationProperties.SetAutomationId(_stateHolder, "liveModeStatus");
            AutomationProperties.SetName(_stateHolder, "Live status");
            AutomationProperties.SetAccessibilityView(_stateHolder, AccessibilityView.Control);
        }
        else
        {
            // Cleared so a transient word keeps no status id or name left over from an earlier
            // real status.
            AutomationProperties.SetAutomationId(_stateHolder, "");
            AutomationProperties.SetName(_stateHolder, "");
            AutomationProperties.SetAccessibilityView(_stateHolder, AccessibilityView.Raw);
        }
        // Set in both cases; only the accessibility view decides whether it is exposed.
        _stateHolder.Value = stateText;

        _liveTitle.Foreground = B("TextPrimaryBrush");
    }

    private void ApplySettings(LiveCardViewModel vm, LiveSettingsViewModel live)
    {
        _captureSetting.Show(vm.CaptureValue, vm.CaptureSpoken);
        _answersSetting.Show(vm.AnswersValue, vm.AnswersValue);
        _languageSetting.Show(vm.LanguageValue, vm.LanguageSpoken);
        // The menu is locked only when the view model locks the language outside Setup. Setup's
        // chip locks it from LanguageChipEnabled instead.
        _language.Apply(live.SpeechLanguage, live.SpeechLocale, live.SpeechFlagLocale, [], vm.LanguageLocked && vm.Phase is not LiveCardPhase.Setup);
    }

    /// <summary>
    /// Three columns: each cell's texts, spoken name and status come from the view model;
    /// missing stats leave a cell blank.
    /// </summary>
    private void ApplyStats(LiveCardViewModel vm)
    {
        var stats = vm.Stats;
        for (var i = 0; i < _statColumns.Length; i++)
        {
            var (label, value, column) = _statColumns[i];
            // Fewer than three stats leave the remaining cells blank; any beyond three are not
            // shown.
            var stat = i < stats.Count ? stats[i] : new LiveCardStat("", "");
            label.Text = stat.Label;
            label.Foreground = B("TextSecondaryBrush");
            value.Text = stat.Value;
            value.Foreground = B("InformTextBrush");
            ToolTipService.SetToolTip(value, stat.Value);
            // The cell is read as its label, with the value as status and help text. Its two texts
            // are Raw.
            AutomationProperties.SetName(column, stat.Label);
            AutomationProperties.SetItemStatus(column, stat.Value);
            AutomationProperties.SetHelpText(column, stat.Value);
        }
    }

    private void TwoLines(string title, string note, string noteBrush)
    {
        _twoTitle.Text = title;
        _twoTitle.Foreground = B("TextPrimaryBrush");
        _twoNote.Text = note;
        _twoNote.Foreground = B(noteBrush);
        // Only the title names the track; the note is left out of the name.
        AutomationProperties.SetName(_twoLines, title);
    }

    private void ApplySetup(LiveCardViewModel vm, LiveSettingsViewModel live)
    {
        _setupTitle.Text = "Live needs a one-time download";
        _setupTitle.Foreground = B("TextPrimaryBrush");
        _setupNote.Text = vm.SetupNote;
        _setupNote.Foreground = B("TextSecondaryBrush");

        _chipValue.Text = LivePaneLogic.LanguageName(live.SpeechLanguage);
        _chipLabel.Foreground = B("TextSecondaryBrush");
        _chipValue.Foreground = B("TextPrimaryBrush");
        _chipChevron.Foreground = B("AccentFillBrush");
        _chipChrome.Background = B("SurfaceControlBrush");
        _chipChrome.BorderBrush = B("SurfaceControlBorderBrush");
        _languageChip.IsEnabled = vm.LanguageChipEnabled;
        _languageChip.Value = LivePaneLogic.LanguageMenuLabel(live.SpeechLanguage);
        // The menu's lock follows the chip: a disabled chip means a locked list.
        _language.Apply(live.SpeechLanguage, live.SpeechLocale, live.SpeechFlagLocale, [], !vm.LanguageChipEnabled);
    }

    private void ApplyGate(LiveCardViewModel vm, LiveStartGate asking)
    {
        var title = vm.GateTitleText(asking);
        _gateTitle.Text = title;
        _gateTitle.Foreground = B("TextPrimaryBrush");
        var line = vm.GateLineText(asking);
        // The status line rides along as a tooltip so its full text stays readable.
        _gateLine.Text = line;
        _gateLine.Foreground = B("TextSecondaryBrush");
        ToolTipService.SetToolTip(_gateLine, line);
        // The spoken name comes from LiveCardLogic.GateTitle, while the shown title comes from the
        // view model. The status line becomes the help text.
        AutomationProperties.SetName(_gate, LiveCardLogic.GateTitle(asking));
        AutomationProperties.SetHelpText(_gate, line);
        _gateCloseGlyph.Foreground = B("TextSecondaryBrush");

        // The sign-in slot only applies to the signed-out gate.
        LiveCardSignInSlot? slot = asking is LiveStartGate.SignedOut ? vm.SignInSlot : null;

        // The spinner: while login providers load or a sign-in is in progress.
        var loading = slot is LiveCardSignInSlot.Loading or LiveCardSignInSlot.SigningIn;
        // The spinner shows only at the signed-out gate, while providers load or a sign-in runs.
        _gateSpinner.Visibility = Shown(loading);
        _gateRing.IsActive = loading;
        _gateRing.Foreground = B("AccentControlBrush");
        if (loading)
        {
            var signingIn = slot == LiveCardSignInSlot.SigningIn;
            // The id and name tell the two waits apart.
            AutomationProperties.SetAutomationId(_gateSpinner, signingIn ? "liveCardSigningIn" : "liveCardSignInLoading");
            AutomationProperties.SetName(_gateSpinner, signingIn ? "Signing in" : "Loading login providers");
        }

        // Its own buttons: the provider choices, the reload actions, else the gate's action.
        IReadOnlyList<AuthProvider> providers = slot == LiveCardSignInSlot.Logos ? vm.SignInProviders : [];
        // Provider buttons appear only when the slot asks for a choice; otherwise the list is
        // empty and the row collapses.
        _gateProviders.Visibility = Shown(providers.Count > 0);
        // Loading, SigningIn and ChooseProvider give no title, which hides the action. The two
        // reload slots retitle it and make a click reload the providers. With no slot, meaning any
        // gate other than signed-out, it performs the gate's own action.
        var action = slot switch
        {
            LiveCardSignInSlot.CheckAgain => ("Check again", "liveCardRecheckProviders", true),
            LiveCardSignInSlot.Retry => ("Retry", "liveCardRetryProviders", true),
            null => (LiveCardLogic.GateAction(asking), "liveCardGateAction", false),
            _ => (null, "liveCardGateAction", false)
        };
        // Read by the click handler wired in BuildCard, so it must change together with the title.
        _gateActionReloads = action.Item3;
        _gateAction.Visibility = Shown(action.Item1 is not null);
        _gateAction.SetAutomationId(action.Item2);
        if (action.Item1 is { } actionTitle)
            _gateAction.Show(actionTitle, null, LiveCardButton.Look.Primary, true, B);

        // Rebuilt only when the provider set or the theme changes.
        var key = $"{string.Join(",", providers)}|{ActualTheme}";
        // Each button's chrome brushes and logo are fixed when it is made, so a theme change must
        // rebuild them. Otherwise the same buttons stay in place from one Apply to the next.
        if (key == _providersKey) return;
        _providersKey = key;
        _gateProviders.Children.Clear();
        foreach (var provider in providers) _gateProviders.Children.Add(ProviderButton(provider));
    }

    private Button ProviderButton(AuthProvider provider)
    {
        var name = LiveCardLogic.SignInWith(LiveCardViewModel.ProviderTitle(provider));
        var chrome = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new(9),
            BorderThickness = new(1),
            Background = B("SurfaceControlBrush"),
            BorderBrush = B("SurfaceControlBorderBrush"),
            Child = new Microsoft.UI.Xaml.Controls.Image { Width = 22, Height = 22, Source = ProviderLogo.For(provider, ActualTheme) }
        };
        var button = new Button
        {
            Content = chrome, Style = LiveCardButton.CardButtonStyle,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(button, name);
        AutomationProperties.SetHelpText(button, "Opens your browser for a secure login");
        // For example, "liveCardSignIn_" followed by the provider's name in lower case.
        AutomationProperties.SetAutomationId(button, $"liveCardSignIn_{provider.ToString().ToLowerInvariant()}");
        ToolTipService.SetToolTip(button, name);
        // Hover lights only the chrome's border.
        button.PointerEntered += (_, _) => chrome.BorderBrush = B("AccentFillBrush");
        button.PointerExited += (_, _) => chrome.BorderBrush = B("SurfaceControlBorderBrush");
        button.Click += (_, _) => _vm?.SignInAsync(provider);
        return button;
    }

    private void ApplyButton(LiveCardViewModel vm)
    {
        // A disabled Start shows the unavailable look with no glyph. Kinds not listed fall back to
        // the busy look.
        var (look, glyph) = vm.ButtonKind switch
        {
            LiveCardButtonKind.Start => (vm.ButtonEnabled ? LiveCardButton.Look.Primary : LiveCardButton.Look.Unavailable, vm.ButtonEnabled ? "\uE768" : null),
            LiveCardButtonKind.Stop => (LiveCardButton.Look.Destructive, "\uE71A"),
            LiveCardButtonKind.End => (LiveCardButton.Look.Primary, "\uE896"),
            LiveCardButtonKind.Retry => (LiveCardButton.Look.Primary, "\uE72C"),
            LiveCardButtonKind.Switch => (LiveCardButton.Look.Outlined, null),
            LiveCardButtonKind.PickALanguage => (LiveCardButton.Look.Unavailable, "\uE768"),
            _ => (LiveCardButton.Look.Busy, null)
        };
        _button.Show(vm.ButtonTitle, glyph, look, vm.ButtonEnabled, B);
        _button.SetAutomationId(vm.ButtonAutomationId);
        _practice.Show("Practice", null, LiveCardButton.Look.Outlined, vm.ButtonEnabled, B);

        // Every Start degradation says why and what to do in words.
        var help = vm.ButtonHelp;
        // A null or empty help sets no tooltip rather than an empty one. The help text gets "" for
        // null.
        ToolTipService.SetToolTip(_button, string.IsNullOrEmpty(help) ? null : help);
        AutomationProperties.SetHelpText(_button, help ?? "");

        _button.Value = vm.ButtonValue ?? "";
    }

    private void ShowLine(GroupGrid row, TextBlock text, FontIcon glyph, string? message, string brush)
    {
        row.Visibility = Shown(!string.IsNullOrEmpty(message));
        text.Text = message ?? "";
        AutomationProperties.SetName(row, message ?? "");
        text.Foreground = B(brush);
        glyph.Foreground = B(brush);
    }

    /// <summary>
    /// A settings-strip value: label over value and chevron. Its accessible name is the
    /// setting's label and its value the current choice; hover or an open menu lights it.
    /// </summary>
    private sealed class LiveCardSetting : AutomationValueButton
    {
        private readonly TextBlock _label = SettingsControls.Text(11);
        private readonly TextBlock _value = SettingsControls.Text(13, FontWeights.Medium);
        private readonly FontIcon _chevron = SettingsControls.Glyph("\uE70D", 9, rtl: true);
        private readonly RotateTransform _turn = new();
        private readonly Border _chrome = new() { CornerRadius = new(8), Padding = new(12, 7, 12, 7) };
        /// <summary>
        /// Hover and open both light the tile; Paint reads the two together.
        /// </summary>
        private bool _hovered;
        private bool _open;

        public LiveCardSetting(string label, string automationId)
        {
            Style = LiveCardButton.CardButtonStyle;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Center;

            _label.Text = label;
            _chevron.RenderTransform = _turn;
            _chevron.RenderTransformOrigin = new(0.5, 0.5);
            var value = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 5 };
            value.Children.Add(_value);
            value.Children.Add(_chevron);
            var column = new StackPanel { Spacing = 3 };
            column.Children.Add(_label);
            column.Children.Add(value);
            _chrome.Child = column;
            Content = _chrome;

            AutomationProperties.SetName(this, label);
            AutomationProperties.SetHelpText(this, "Opens to change it here");
            AutomationProperties.SetAutomationId(this, automationId);
            PointerEntered += (_, _) => { _hovered = true; Paint(); };
            PointerExited += (_, _) => { _hovered = false; Paint(); };
            // A lost pointer capture also ends the hover. In the MaxWidth below, 24 is the
            // chrome's 12 + 12 side padding and 14 the room kept for the chevron: a 150-wide tile
            // caps the value at 112.
            PointerCaptureLost += (_, _) => { _hovered = false; Paint(); };
            // The value leaves room for the padding and chevron; never a negative MaxWidth.
            SizeChanged += (_, e) => _value.MaxWidth = Math.Max(0, e.NewSize.Width - 24 - 14);
            // Repaints on a theme change, since its brushes are looked up by key.
            SettingsControls.FollowTheme(this, Paint);
        }

        /// <summary>
        /// Open/closed feedback: the tile's own chrome plus the chevron turn.
        /// </summary>
        public bool IsOpen
        {
            get => _open;
            set
            {
                _open = value;
                // The chevron flips 180° about its centre while open.
                _turn.Angle = value ? 180 : 0;
                Paint();
            }
        }

        /// <summary>Fills the value and its spoken name.</summary>
        public void Show(string value, string spoken)
        {
            _value.Text = value;
            ToolTipService.SetToolTip(_value, value);
            // Value is what is spoken, and it can differ from the shown text (answers passes the
            // same string for both).
            Value = spoken;
        }

        private void Paint()
        {
            var lit = _hovered || _open;
            _chrome.Background = lit ? ThemeBrushes.Get(this, "SurfaceControlBrush") : SettingsControls.Clear;
            _label.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush");
            var fg = ThemeBrushes.Get(this, lit ? "AccentFillBrush" : "TextPrimaryBrush");
            _value.Foreground = fg;
            _chevron.Foreground = fg;
        }
    }
}
