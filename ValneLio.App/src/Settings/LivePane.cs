/*
 * Holds the state of the Live settings pane and builds its About you area: an overview page and a
 * Personal context page. The fields are the controls and state for all the Live pages, created up
 * front so the builders only arrange them, wire events and set automation ids. BuildAboutYou calls
 * four builders; the overview's drill-in rows call Open to reach the sub-pages. Event handlers
 * write to the LiveSettingsViewModel in _vm only when one is attached, and the AI notes switch
 * also checks _applying first. Colours are set in SettingsControls.FollowTheme callbacks that read
 * brushes from the page through ThemeBrushes.Get.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using System.Runtime.InteropServices;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Models;
using ValneLio.Live.Profile;
using ValneLio.Live.Session;
using System.Text.Json;
using ValneLio.Live.Presentation;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Settings;

/// <summary>
/// The Live settings pane — an area list beside the pages of each area.
/// </summary>
public sealed partial class LivePane : UserControl
{
    /// <summary>
    /// BuildOverview adds this panel to the About you overview, below the two warning rows and
    /// above the drill-in rows.
    /// </summary>
    private readonly FileAreasPanel FileAreas = new();

    bool _picking;

    /// <summary>
    /// The confirmation currently on screen, if any. A ContentDialog throws if
    /// another is already open, so the pane must know whether one is showing
    /// before it asks.
    /// </summary>
    ContentDialog? _confirm;

    /// <summary>
    /// The grouped panel that draws the files status row.
    /// </summary>
    readonly GroupStackPanel _filesRow = new() { Orientation = Orientation.Horizontal, Spacing = 8 };

    /// <summary>
    /// BuildOverview places the spinner and the count inside _filesRow, and the header shows that
    /// row as trailing content. Both are tinted with the secondary text brush whenever the theme
    /// callback runs.
    /// </summary>
    readonly ProgressRing _filesSpinner = new() { Width = 14, Height = 14 };
    readonly TextBlock _filesCount = new();

    /// <summary>
    /// Stays null until BuildOverview creates the row with WarningRow; the out parameter of that
    /// call fills the message field below it.
    /// </summary>
    Grid? _attachMessageRow;
    TextBlock? _attachMessage;

    /// <summary>
    /// Built the same way as the attach message row and stacked right under it, with the same top
    /// margin of 14.
    /// </summary>
    Grid? _legacyNoticeRow;
    TextBlock? _legacyNotice;

    /// <summary>
    /// The three drill-in rows take their labels from LiveSubPages.Title, so the row text matches
    /// each sub-page's own title. Invoking a row calls Open with its sub-page.
    /// </summary>
    readonly DrillInRow _personalContextRow = new() { Label = LiveSubPages.Title(LiveSubPage.PersonalContext), Identifier = "liveModePersonalContextRow" };
    readonly DrillInRow _jobRow = new() { Label = LiveSubPages.Title(LiveSubPage.JobDescription), Identifier = "liveModeJobRow" };
    readonly DrillInRow _preparedRow = new() { Label = LiveSubPages.Title(LiveSubPage.PreparedAnswers), Identifier = "liveModePreparedRow" };
    /// <summary>
    /// Turning this switch writes UseAINotes to the view model, but only when _applying is false
    /// and _vm is set.
    /// </summary>
    readonly SwitchRow _aiNotesRow = new() { Label = "Let AI write notes from my files", SwitchId = "liveModeUseAINotesToggle" };

    /// <summary>
    /// The controls from here to _editText make up the trailing area of the Personal context
    /// header, in the order BuildPersonalContextPage adds them.
    /// </summary>
    readonly InfoButton _personalInfo = new();
    readonly Border _editedTag = new() { CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _editedText = new() { FontSize = 11 };
    readonly ProgressRing _notesSpinner = new() { Width = 14, Height = 14 };
    readonly TextBlock _notesCounter = new() { FontSize = 12 };
    readonly Button _regenerateNotes = Secondary("Regenerate", "liveModeRegenerateNotes");
    /// <summary>
    /// Created with an empty label because BuildPersonalContextPage replaces its Content with a
    /// horizontal stack of _editGlyph and _editText.
    /// </summary>
    readonly Button _editNotes = Secondary("", "liveModeEditNotes");
    readonly FontIcon _editGlyph = SettingsControls.Glyph("\uE70F", 12);
    readonly TextBlock _editText = new();
    readonly TextBlock _notesHelper = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// The editor and its placeholder share this grid's single cell. The placeholder is added
    /// second, so it draws on top of the editor.
    /// </summary>
    readonly Grid _notesEditorHost = new();
    readonly TextBox _notesEditor = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 180 };
    readonly TextBlock _notesPlaceholder = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Added to the Personal context page as its own element after the editor host, with a top
    /// margin of 14.
    /// </summary>
    readonly ValueStackPanel _notesReadView = new() { Spacing = 10, Margin = new Thickness(0, 14, 0, 0) };
    readonly TextBlock _notesError = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };

    string? _notesKey;

    readonly InfoButton _jobInfo = new();
    readonly ProgressRing _jobSpinner = new() { Width = 14, Height = 14 };
    readonly Button _regenerateJob = Secondary("Regenerate", "liveModeRegenerateJob");
    readonly TextBlock _jobSource = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    readonly Border _jobEmpty = new() { CornerRadius = new CornerRadius(CardRadius), BorderThickness = new Thickness(1), Padding = new Thickness(16), Margin = new Thickness(0, 18, 0, 0) };
    readonly TextBlock _jobEmptyText = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap };
    readonly GroupStackPanel _jobAnalysis = new() { Spacing = 8, Margin = new Thickness(0, 14, 0, 0) };
    readonly TextBlock _jobError = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Outlines the user opened or closed. Keyed by position because
    /// analysis.Sections holds labels the model wrote and can repeat.
    /// </summary>
    readonly Dictionary<int, bool> _sectionOverrides = [];

    string? _jobKey;
    string? _jobText;

    readonly ProgressRing _preparedSpinner = new() { Width = 14, Height = 14 };
    readonly Button _regeneratePrepared = Secondary("Regenerate", "liveModeRegeneratePrepared");
    readonly TextBlock _preparedStatus = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _preparedMatching = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    readonly GroupStackPanel _preparedList = new() { Spacing = 8, Margin = new Thickness(0, 14, 0, 0) };

    /// <summary>Per-topic expanded / collapsed overrides the user has clicked.</summary>
    readonly Dictionary<string, bool> _topicOverrides = [];

    /// <summary>IDs the user has chosen to see beyond the per-topic cap.</summary>
    readonly HashSet<string> _expandedTopics = [];

    bool _showingAllTopics;
    string? _preparedKey;

    // ── Answers page ──────────────────────────────────────────────

    /// <summary>
    /// One row per bindable action, kept so the list can repaint without
    /// rebuilding and so the recorder can restore a row's own text when its
    /// recording ends.
    /// </summary>
    readonly Dictionary<LiveHotkeyAction, HotkeyRowView> _hotkeyRows = [];

    /// <summary>
    /// Everything about Answers itself.
    /// </summary>
    LivePageHeader _answersHeader = null!;

    readonly LiveSettingRow _languageRow = new() { Label = "Language", Identifier = "liveModeLanguageRow" };
    readonly LiveLanguageMenu _languageMenu = new() { PickerAutomationId = "liveModeLanguagePicker" };
    LiveSetupBanner _answersSetupBanner = null!;

    readonly MenuRow _styleRow = new() { Label = "Answer style", Identifier = "liveModeAnswerStylePicker" };
    readonly MenuRow _showInRow = new() { Label = "Show answers in", Identifier = "liveModeShowAnswersInPicker" };
    readonly MenuRow _translationRow = new() { Label = "Translate answers", Identifier = "liveModeTranslationPicker" };
    readonly DrillInRow _answersAdvancedRow = new() { Label = LiveSubPages.Title(LiveSubPage.AnswersAdvanced), Identifier = "liveModeAnswersAdvancedRow" };

    /// <summary>The languages the current translation menu was built from.</summary>
    string? _translationKey;

    string _conflictsKey = null!;

    readonly RightNowCard _answeringNow = new("liveModeAnsweringNow");
    readonly TeleprompterSampleView _sample = new();
    readonly TextBlock _sampleCaption = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// One declaration creates three separate Segmented controls.
    /// </summary>
    readonly Segmented _advanceSegments = new(), _sizeSegments = new(), _linesSegments = new();
    readonly ValneLioToggle _transcriptToggle = new();
    readonly ChoiceCardGroup _answerWhen = new();
    readonly SwitchRow _holdRow = new() { Label = "Hold half-finished answers", SwitchId = "liveModeHoldToggle" };
    readonly StackPanel _answerNowHost = new() { Spacing = 8 };
    readonly GroupStackPanel _conflicts = new() { Spacing = 6 };
    readonly AutomationValueButton _rarelyButton = new() { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    readonly FontIcon _rarelyChevron = SettingsControls.Glyph("\uE76C", 10, rtl: true);
    readonly StackPanel _rarelyBody = new() { Visibility = Visibility.Collapsed };
    bool _rarelyOpen;
    readonly SwitchRow _clickRow = new() { Label = "Click through answers", SwitchId = "liveModeClickThroughToggle" };
    readonly DrillInRow _hotkeysRow = new() { Label = LiveSubPages.Title(LiveSubPage.TeleprompterHotkeys), Identifier = "liveModeTeleprompterHotkeysRow" };
    readonly Button _restoreHotkeys = Secondary("Restore defaults", "liveModeRestoreTeleprompterHotkeys");
    readonly TextBlock _hotkeyProblem = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    readonly StackPanel _teleprompterRows = new();

    const double OrderHeader = -1, OrderHint = 1000, OrderAdd = 2000;

    ElementTheme? _areaTheme;

    // ------------------------------------------------------------------
    // The files
    //
    // Every pre-call file shows here, grouped by where it lives, and each
    // group has a button that adds to it.

    readonly Dictionary<string, FileCardView> _cardViews = [];
    readonly Dictionary<ContextFileKind, AreaParts> _areas = [];

    GroupGrid _hint = null!;
    TextBlock _hintText = null!;
    Button _hintMove = null!;

    // ------------------------------------------------------------------
    // How you listen

    const double ModeGap = 12, CardRadius = 12;
    /// <summary>
    /// PointerHeight is also used as the spacing of the Personal context header's trailing controls
    /// and as the top margin of _notesError, so changing it moves those too.
    /// </summary>
    const double PointerWidth = 20, PointerHeight = 10;

    LivePageHeader _listeningHeader = null!;
    readonly WrappingPanel _tiles = new();

    readonly GroupGrid _noteRow = new() { ColumnSpacing = 6 };
    readonly FontIcon _noteIcon = SettingsControls.Glyph("\uE946", 12);
    readonly TextBlock _noteText = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };

    readonly GroupGrid _modeCards = new() { ColumnSpacing = ModeGap };
    /// <summary>
    /// Has room for exactly two mode cards; the array starts with both slots null.
    /// </summary>
    readonly ModeCard[] _modes = new ModeCard[2];

    readonly GroupGrid _callApps = new();
    /// <summary>
    /// One declaration creates two borders with the same corner radius. The glow starts fully
    /// transparent and ignores hit testing, so pointer input reaches whatever lies under it.
    /// </summary>
    readonly Border _callAppsFrame = new() { CornerRadius = new CornerRadius(CardRadius), BorderThickness = new Thickness(1) }, _callAppsGlow = new() { CornerRadius = new CornerRadius(CardRadius), BorderThickness = new Thickness(1.5), IsHitTestVisible = false, Opacity = 0 };

    /// <summary>
    /// The fill, edge and cover shapes belong with the _pointer canvas, which is PointerWidth by
    /// PointerHeight (20 by 10).
    /// </summary>
    readonly Polygon _pointerFill = new();
    readonly Polyline _pointerEdge = new() { StrokeThickness = 1 };
    readonly Rectangle _pointerCover = new() { Height = 2 };
    readonly Canvas _pointer = new() { Width = PointerWidth, Height = PointerHeight };

    InfoLine _practiceNote = null!;

    readonly MenuRow _callStartRow = new() { Label = "When a call starts", Identifier = "liveModeOnCallStartPicker" };
    readonly MenuRow _echoRow = new() { Label = "Echo protection", Identifier = "liveModeEchoPicker" };

    Grid _headphonesRow = null!;
    TextBlock _headphonesRowText = null!;

    readonly LiveRowLabel _speechLabel = new() { Label = "Speech engine" };
    readonly LiveRowChrome _speechRow = new() { HasDescription = true };
    Grid _speechWarningRow = null!;
    TextBlock _speechWarning = null!;

    readonly SwitchRow _graphicsCardRow = new() { Label = "Use the graphics card", SwitchId = "liveModeGraphicsCardToggle" };

    readonly LiveRowChrome _lockedRow = new() { Hoverable = false };
    readonly TextBlock _lockedNote = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap };
    string? _tilesKey;

    ContentDialog? _sheet;
    LiveAudioSourceShown? _shownSource;

    // ------------------------------------------------------------------
    // Where answers go

    readonly RightNowCard _outputNow = new("liveModeOutputNow");
    /// <summary>
    /// The text blocks from here through _advancedError use FontSize 12 to 14 with wrapping,
    /// matching the error and note lines on the other pages.
    /// </summary>
    readonly TextBlock _outputError = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    readonly GroupStackPanel _deviceHeadingHost = new();
    readonly SectionHeading _deviceHeading = new();
    readonly ChoiceCardGroup _outputTargets = new();
    ChoiceCard? _phoneCard;
    readonly OutputPreview _preview = new();
    readonly Grid3x3 _position = new() { Width = 96, Height = 66, HorizontalAlignment = HorizontalAlignment.Left };
    readonly Button _resetPosition = Secondary("Reset card position", "outputResetCardPosition");
    readonly ValneLioToggle _closeToggle = new();
    readonly Slider _secondsSlider = OutputSlider(OutputViewModel.MinimumSeconds, OutputViewModel.MaximumSeconds, 1, 5);
    readonly TextBlock _secondsValue = OutputValue("resultSecondsValue"), _secondsLabel = new() { FontSize = 14 };
    readonly Slider _opacitySlider = OutputSlider(OutputViewModel.MinimumOpacity, 100, OutputViewModel.OpacityStep, 10);
    readonly TextBlock _opacityValue = OutputValue("backgroundOpacityValue");
    readonly Slider _textScaleSlider = OutputSlider(80, 150, 5, 10);
    readonly TextBlock _textScaleValue = OutputValue("overlayTextScaleValue");
    readonly TextBlock _contrastNote = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    readonly GroupStackPanel _phoneSummary = new() { Spacing = 2 };
    readonly TextBlock _phoneTitle = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _phoneDetail = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap };
    readonly SwitchRow _fallbackRow = new() { Label = OutputViewModel.FallbackLabel, SwitchId = "outputFallbackToScreenToggle" };
    readonly DrillInRow _screenAdvancedRow = new() { Label = LiveSubPages.Title(LiveSubPage.ScreenAdvanced), Identifier = "outputAdvancedRow" };

    readonly SwitchRow _copyRow = new() { Label = AdvancedViewModel.CopyToClipboardLabel, Description = AdvancedViewModel.CopyToClipboardHelp, SwitchId = "copyToClipboardToggle" };

    readonly SwitchRow _escapeRow = new() { Label = "Close with Esc", SwitchId = "dismissWithEscapeToggle" };

    readonly SwitchRow _clickThroughRow = new() { Label = "Click through", Description = AdvancedViewModel.ClickThroughHelp, SwitchId = "clickThroughToggle" };

    readonly TextBlock _advancedError = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };

    IReadOnlyList<OutputTarget> _shownTargets = [];

    /// <summary>
    /// Helper text for the shortcut recorder: the first line shows while idle and the second while
    /// a combination is being recorded.
    /// </summary>
    const string ShortcutIdleHelp = "One modifier or more, plus a letter or number";
    const string ShortcutRecordingHelp = "Press the combination, or Esc to cancel";

    // ------------------------------------------------------------------
    // Screen reading

    readonly InfoButton _practiceInfo = new();
    /// <summary>
    /// Screen reading controls start here; like the rest, they are created with the pane and only
    /// arranged by their builders.
    /// </summary>
    readonly WarmUpRow _warmUpRow = new();

    readonly StackPanel _ocrBlock = new() { Spacing = 6 }, _ocrLine = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    readonly Ellipse _ocrDot = new() { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _ocrStatus = new() { FontSize = 13 };

    readonly RightNowCard _captureNow = new("liveModeCaptureNow");
    readonly ChoiceCardGroup _activation = new();
    readonly CornerPicker _cornerPicker = new();
    readonly ShortcutKeyCardsPanel _keyCards = new();
    readonly TextBlock _shortcutProblem = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };

    CaptureShortcutRecorder? _shortcutRecorder;
    readonly Slider _dwellSlider = OutputSlider(TriggerViewModel.DwellMinimum, TriggerViewModel.DwellMaximum, TriggerViewModel.DwellStep, 0.5);
    readonly TextBlock _dwellValue = OutputValue("dwellValue"), _triggerError = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// _vm is null until a view model is attached. The handlers in this file use ?. or a pattern
    /// match on it, so a click or toggle before then does nothing.
    /// </summary>
    SettingsViewModel? _settings;
    LiveSettingsViewModel? _vm;
    /// <summary>
    /// While true, the AI notes switch handler does not write its new state back to the view model.
    /// </summary>
    bool _applying;

    // ------------------------------------------------------------------
    // Navigation

    LiveSubPage? _subPage;

    bool _slideForward;

    string? _pageKey;

    readonly GroupStackPanel _areaList = new() { Spacing = 2 };
    readonly Dictionary<LiveSubTab, SettingsSidebarItem> _areaItems = [];
    readonly Dictionary<LiveSubTabGroup, FrameworkElement> _groupHeadings = [];
    readonly StackPanel _privacyFoot = new() { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 18, 0, 0) };
    readonly InfoButton _privacyInfo = new();
    readonly Dictionary<string, FrameworkElement> _pages = [];
    readonly Grid _pageStack = new();

    readonly GroupStackPanel _setupPage = new() { Visibility = Visibility.Collapsed };
    readonly LivePageHeader _setupHeader = new();
    LiveSetupBanner _firstSetupBanner = null!;

    /// <summary>
    /// Starts collapsed, so it takes no space until its Visibility is changed.
    /// </summary>
    readonly TextBlock _errorLine = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };

    // ------------------------------------------------------------------
    // About you
    //
    // What AI Answers reads about the work ahead: the files, the job and the
    // prepared material.

    /// <summary>
    /// Builds the About you overview and the three pages it opens.
    /// </summary>
    void BuildAboutYou()
    {
        // The overview comes first. Its rows lead to the three pages built next: personal context,
        // job description and prepared answers.
        BuildOverview();
        BuildPersonalContextPage();
        BuildJobPage();
        BuildPreparedPage();
    }

    /// <summary>
    /// "About you" — the overview: the personal context file, the job file,
    /// your materials, and whether the AI may summarize any of it.
    /// </summary>
    void BuildOverview()
    {
        // The page is keyed by the PersonalContext tab and titled with the area title. The same
        // title is passed to the header below.
        var page = AddPage(PageKey(LiveSubTab.PersonalContext), "liveModeProfileGroup",
            LiveSubTabs.AreaTitle(LiveSubTab.PersonalContext));

        // Centring both controls vertically keeps the spinner level with the count text in the
        // horizontal _filesRow.
        _filesSpinner.VerticalAlignment = VerticalAlignment.Center;
        _filesCount.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(_filesCount, "liveModeFilesCount");

        // Spinner first, then count, with the 8-pixel spacing set on _filesRow.
        _filesRow.Children.Add(_filesSpinner);
        _filesRow.Children.Add(_filesCount);
        // The group gets its own automation id and the name "Files", so UI automation can find the
        // status row as one unit apart from its parts.
        AutomationProperties.SetAutomationId(_filesRow, "liveModeFilesRow");
        AutomationProperties.SetName(_filesRow, "Files");

        // The header takes the area title and its automation id. The next two arguments are null,
        // and _filesRow is passed as the last argument.
        page.Children.Add(Header(LiveSubTabs.AreaTitle(LiveSubTab.PersonalContext), "liveAboutYouTitle",
            null, null, _filesRow));

        // WarningRow returns the grid and hands back its text block through the out parameter.
        // Both are kept in fields so the message text and the row can be reached separately.
        _attachMessageRow = WarningRow("liveModeAttachMessage", out var attachMsg, 12);
        _attachMessage = attachMsg;
        _attachMessageRow.Margin = new Thickness(0, 14, 0, 0);
        page.Children.Add(_attachMessageRow);

        _legacyNoticeRow = WarningRow("liveModeLegacyResumeNotice", out var legacy, 12);
        _legacyNotice = legacy;
        _legacyNoticeRow.Margin = new Thickness(0, 14, 0, 0);
        page.Children.Add(_legacyNoticeRow);

        // The file areas panel sits after both warning rows, so any warning appears above the
        // files.
        page.Children.Add(FileAreas);

        // A top margin of 26 separates the drill-in rows from the file areas above.
        var rows = new StackPanel { Margin = new Thickness(0, 26, 0, 0) };
        // Each drill-in row opens its matching sub-page. These are the only routes from the
        // overview into those pages that are wired in this file.
        _personalContextRow.Invoked += (_, _) => Open(LiveSubPage.PersonalContext);
        _jobRow.Invoked += (_, _) => Open(LiveSubPage.JobDescription);
        _preparedRow.Invoked += (_, _) => Open(LiveSubPage.PreparedAnswers);
        // The _applying check keeps the switch from writing UseAINotes back while it is off; with
        // no view model attached, the toggle is ignored.
        _aiNotesRow.Toggled += (_, on) => { if (!_applying && _vm is { } v) v.UseAINotes = on; };
        rows.Children.Add(_personalContextRow);
        rows.Children.Add(_jobRow);
        rows.Children.Add(_preparedRow);
        rows.Children.Add(_aiNotesRow);
        page.Children.Add(rows);

        // The callback reads the brushes through the page, so the count and spinner take their
        // colour from the theme that applies to this page.
        SettingsControls.FollowTheme(page, () =>
        {
            _filesCount.Foreground = ThemeBrushes.Get(page, "TextSecondaryBrush");
            _filesSpinner.Foreground = ThemeBrushes.Get(page, "TextSecondaryBrush");
        });
    }

    /// <summary>
    /// "Personal context" — the notes drawn from your files, which you can
    /// edit or regenerate.
    /// </summary>
    void BuildPersonalContextPage()
    {
        // This page's key comes from the PersonalContext sub-page, while the overview's key came
        // from the PersonalContext tab, so the two keys are built separately.
        var page = AddPage(PageKey(LiveSubPage.PersonalContext), "liveModePersonalContext",
            "Personal context");

        // The info button opens on hover, below the button and aligned to its right edge, with
        // text wrapped at 320 pixels.
        _personalInfo.OpensOnHover = true;
        _personalInfo.Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight;
        _personalInfo.TextMaxWidth = 320;
        _personalInfo.TextAutomationId = "liveModePersonalContextInfoText";
        _personalInfo.Text = LiveSettingsViewModel.PersonalContextInfo;
        AutomationProperties.SetAutomationId(_personalInfo, "liveModePersonalContextInfo");
        AutomationProperties.SetName(_personalInfo, "About the Personal context");

        // The "Edited" tag is a small rounded border around one text block. Its fill and text
        // colour come from the theme callback.
        _editedText.Text = "Edited";
        AutomationProperties.SetAutomationId(_editedText, "liveModeResumeNotesEditedTag");
        _editedTag.Child = _editedText;

        _notesSpinner.VerticalAlignment = VerticalAlignment.Center;
        // The counter uses the code font.
        _notesCounter.FontFamily = SettingsControls.CodeFont;
        _notesCounter.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(_notesCounter, "liveModeResumeNotesCount");

        // Regenerate calls the view model's Regenerate, and does nothing when no view model is
        // attached.
        _regenerateNotes.Click += (_, _) => _vm?.Regenerate();

        var editLabel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _editGlyph.VerticalAlignment = VerticalAlignment.Center;
        editLabel.Children.Add(_editGlyph);
        editLabel.Children.Add(_editText);
        _editNotes.Content = editLabel;
        _editNotes.Click += OnEditNotes;

        // The spacing between the trailing controls reuses PointerHeight, so it is 10 pixels.
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = PointerHeight };
        // Left to right the header shows: info, Edited tag, spinner, counter, Regenerate, then
        // Edit.
        foreach (var child in new FrameworkElement[] { _personalInfo, _editedTag,
            _notesSpinner, _notesCounter, _regenerateNotes, _editNotes })
            trailing.Children.Add(child);

        // The title, its automation id and the back title all come from LiveSubPages for the same
        // sub-page, so this header matches the overview row that opens it.
        page.Children.Add(Header(LiveSubPages.Title(LiveSubPage.PersonalContext),
            LiveSubPages.TitleAutomationId(LiveSubPage.PersonalContext),
            null,
            LiveSubPages.BackTitle(LiveSubPage.PersonalContext),
            trailing));
        // The helper line sits 6 pixels under the header.
        _notesHelper.Margin = new Thickness(0, 6, 0, 0);
        AutomationProperties.SetAutomationId(_notesHelper, "liveModeResumeNotesHelper");
        page.Children.Add(_notesHelper);

        // The app-wide multiline style is applied only if the resource exists; otherwise the
        // editor keeps the default TextBox style.
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("ValneLioMultilineTextBoxStyle",
            out var style))
            _notesEditor.Style = (Style)style;
        // The vertical scroll bar shows only when the text is taller than the editor, which is at
        // least 180 pixels high.
        ScrollViewer.SetVerticalScrollBarVisibility(_notesEditor, ScrollBarVisibility.Auto);
        AutomationProperties.SetAutomationId(_notesEditor, "liveModeResumeNotesEditor");
        AutomationProperties.SetName(_notesEditor, "Notes");
        // Every edit goes to OnNotesChanged. Losing focus then calls FlushNotes on the view model,
        // so whatever the handler has not yet passed on is flushed when the user leaves the box.
        _notesEditor.TextChanged += OnNotesChanged;
        _notesEditor.LostFocus += (_, _) => _vm?.FlushNotes();
        // The placeholder's 11 by 7 margin places its text inside the editor's box. Hit testing is
        // off, so clicks pass through to the editor underneath.
        _notesPlaceholder.Text = "Nothing yet. Add files, or write a few lines about your work.";
        _notesPlaceholder.Margin = new Thickness(11, 7, 11, 0);
        _notesPlaceholder.IsHitTestVisible = false;
        // The Raw accessibility view keeps screen readers from announcing the placeholder as a
        // separate element; the editor carries the name "Notes".
        AutomationProperties.SetAccessibilityView(_notesPlaceholder, AccessibilityView.Raw);
        // The order matters: the editor goes in first and the placeholder second, so the
        // placeholder is drawn over the empty editor.
        _notesEditorHost.Children.Add(_notesEditor);
        _notesEditorHost.Children.Add(_notesPlaceholder);
        page.Children.Add(_notesEditorHost);
        // The read view has its own automation id and the name "Personal context", separate from
        // the editor's.
        AutomationProperties.SetAutomationId(_notesReadView, "liveModeNotesReadView");
        AutomationProperties.SetName(_notesReadView, "Personal context");
        page.Children.Add(_notesReadView);

        // The error line sits PointerHeight (10) pixels below the content above it.
        _notesError.Margin = new Thickness(0, PointerHeight, 0, 0);
        AutomationProperties.SetAutomationId(_notesError, "liveModeNotesError");
        // Polite live setting makes screen readers announce a changed error message once the
        // current speech ends, without interrupting it.
        AutomationProperties.SetLiveSetting(_notesError, AutomationLiveSetting.Polite);
        page.Children.Add(_notesError);

        // The Edited tag, spinner, placeholder and error line are recoloured from the page's theme
        // brushes. The error uses the warning brush, and the placeholder uses the tertiary text
        // brush so it reads as a hint.
        SettingsControls.FollowTheme(page, () =>
        {
            _editedTag.Background = ThemeBrushes.Get(page, "SelectFillBrush");
            _editedText.Foreground = ThemeBrushes.Get(page, "AccentStatusTextBrush");
            _notesSpinner.Foreground = ThemeBrushes.Get(page, "TextSecondaryBrush");
            _notesPlaceholder.Foreground = ThemeBrushes.Get(page, "TextTertiaryBrush");
            _notesError.Foreground = ThemeBrushes.Get(page, "WarningBrush");
        });
    }
}
