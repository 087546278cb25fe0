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
using ValneLio.Core.Paths;
using ValneLio.Core.Sources;
using ValneLio.Live.Calls;
using ValneLio.Live.Profile;
using ValneLio.Live.Screen;
using ValneLio.Live.Session;
using ValneLio.Windows.Services;
using System.Text.Json;
using ValneLio.Live.Domain;
using ValneLio.Live.Answers;
using ValneLio.Live.Display;
using ValneLio.Live.Presentation;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Settings;

/// <summary>
/// The Live settings pane — an area list beside the pages of each area.
/// </summary>
public sealed partial class LivePane : UserControl
{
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
    readonly GroupStackPanel _filesRow;

    readonly ProgressRing _filesSpinner;
    readonly TextBlock _filesCount;

    Grid? _attachMessageRow;
    TextBlock? _attachMessage;

    Grid? _legacyNoticeRow;
    TextBlock? _legacyNotice;

    readonly DrillInRow _personalContextRow;
    readonly DrillInRow _jobRow;
    readonly DrillInRow _preparedRow;
    readonly SwitchRow _aiNotesRow;

    readonly InfoButton _personalInfo;
    readonly Border _editedTag;
    readonly TextBlock _editedText;
    readonly ProgressRing _notesSpinner;
    readonly TextBlock _notesCounter;
    readonly Button _regenerateNotes;
    readonly Button _editNotes;
    readonly FontIcon _editGlyph;
    readonly TextBlock _editText;
    readonly TextBlock _notesHelper;

    readonly Grid _notesEditorHost;
    readonly TextBox _notesEditor;
    readonly TextBlock _notesPlaceholder;

    readonly ValueStackPanel _notesReadView;
    readonly TextBlock _notesError;

    string? _notesKey;

    readonly InfoButton _jobInfo;
    readonly ProgressRing _jobSpinner;
    readonly Button _regenerateJob;
    readonly TextBlock _jobSource;
    readonly Border _jobEmpty;
    readonly TextBlock _jobEmptyText;
    readonly GroupStackPanel _jobAnalysis;
    readonly TextBlock _jobError;

    /// <summary>
    /// Outlines the user opened or closed. Keyed by position because
    /// analysis.Sections holds labels the model wrote and can repeat.
    /// </summary>
    readonly Dictionary<int, bool> _sectionOverrides = [];

    string? _jobKey;
    string? _jobText;

    readonly ProgressRing _preparedSpinner;
    readonly Button _regeneratePrepared;
    readonly TextBlock _preparedStatus;
    readonly TextBlock _preparedMatching;
    readonly GroupStackPanel _preparedList;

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

    readonly LiveSettingRow _languageRow;
    readonly LiveLanguageMenu _languageMenu;
    LiveSetupBanner _answersSetupBanner = null!;

    readonly MenuRow _styleRow;
    readonly MenuRow _showInRow;
    readonly MenuRow _translationRow;
    readonly DrillInRow _answersAdvancedRow;

    /// <summary>The languages the current translation menu was built from.</summary>
    string? _translationKey;

    string _conflictsKey = null!;

    readonly RightNowCard _answeringNow;
    readonly TeleprompterSampleView _sample;
    readonly TextBlock _sampleCaption;
    readonly Segmented _advanceSegments, _sizeSegments, _linesSegments;
    readonly ValneLioToggle _transcriptToggle;
    readonly ChoiceCardGroup _answerWhen;
    readonly SwitchRow _holdRow;
    readonly StackPanel _answerNowHost;
    readonly GroupStackPanel _conflicts;
    readonly AutomationValueButton _rarelyButton;
    readonly FontIcon _rarelyChevron;
    readonly StackPanel _rarelyBody;
    bool _rarelyOpen;
    readonly SwitchRow _clickRow;
    readonly DrillInRow _hotkeysRow;
    readonly Button _restoreHotkeys;
    readonly TextBlock _hotkeyProblem;
    readonly StackPanel _teleprompterRows;

    const double OrderHeader = -1, OrderHint = 1000, OrderAdd = 2000;

    ElementTheme? _areaTheme;

    // ------------------------------------------------------------------
    // The files
    //
    // Every pre-call file shows here, grouped by where it lives, and each
    // group has a button that adds to it.

    readonly Dictionary<string, FileCardView> _cardViews = [];
    readonly Dictionary<ContextFileKind, AreaParts> _areas = [];

    /// <summary>
    /// Fields marked null! are assigned while the pages are built, not in the constructor. Reading
    /// them before the build throws.
    /// </summary>
    GroupGrid _hint = null!;
    TextBlock _hintText = null!;
    Button _hintMove = null!;

    // ------------------------------------------------------------------
    // How you listen

    const double ModeGap = 12, CardRadius = 12;
    const double PointerWidth = 20, PointerHeight = 10;

    LivePageHeader _listeningHeader = null!;
    readonly WrappingPanel _tiles;

    readonly GroupGrid _noteRow;
    readonly FontIcon _noteIcon;
    readonly TextBlock _noteText;

    readonly GroupGrid _modeCards;
    readonly ModeCard[] _modes;

    readonly GroupGrid _callApps;
    readonly Border _callAppsFrame, _callAppsGlow;

    readonly Polygon _pointerFill;
    readonly Polyline _pointerEdge;
    readonly Rectangle _pointerCover;
    readonly Canvas _pointer;

    InfoLine _practiceNote = null!;

    readonly MenuRow _callStartRow;
    readonly MenuRow _echoRow;

    Grid _headphonesRow = null!;
    TextBlock _headphonesRowText = null!;

    readonly LiveRowLabel _speechLabel;
    readonly LiveRowChrome _speechRow;
    Grid _speechWarningRow = null!;
    TextBlock _speechWarning = null!;

    readonly SwitchRow _graphicsCardRow;

    readonly LiveRowChrome _lockedRow;
    readonly TextBlock _lockedNote;
    string? _tilesKey;

    ContentDialog? _sheet;
    LiveAudioSourceShown? _shownSource;

    // ------------------------------------------------------------------
    // Where answers go

    readonly RightNowCard _outputNow;
    readonly TextBlock _outputError;
    readonly GroupStackPanel _deviceHeadingHost;
    readonly SectionHeading _deviceHeading;
    readonly ChoiceCardGroup _outputTargets;
    ChoiceCard? _phoneCard;
    readonly OutputPreview _preview;
    readonly Button _resetPosition;
    readonly ValneLioToggle _closeToggle;
    readonly Slider _secondsSlider;
    readonly TextBlock _secondsValue, _secondsLabel;
    readonly Slider _opacitySlider;
    readonly TextBlock _opacityValue;
    readonly Slider _textScaleSlider;
    readonly TextBlock _textScaleValue;
    readonly TextBlock _contrastNote;
    readonly GroupStackPanel _phoneSummary;
    readonly TextBlock _phoneTitle;
    readonly TextBlock _phoneDetail;
    readonly SwitchRow _fallbackRow;
    readonly DrillInRow _screenAdvancedRow;

    readonly SwitchRow _copyRow;

    readonly SwitchRow _escapeRow;

    readonly SwitchRow _clickThroughRow;

    readonly TextBlock _advancedError;

    IReadOnlyList<OutputTarget> _shownTargets = [];

    const string ShortcutIdleHelp = "One modifier or more, plus a letter or number";
    const string ShortcutRecordingHelp = "Press the combination, or Esc to cancel";

    // ------------------------------------------------------------------
    // Screen reading

    readonly InfoButton _practiceInfo;
    readonly WarmUpRow _warmUpRow;

    readonly StackPanel _ocrBlock, _ocrLine;
    readonly Ellipse _ocrDot;
    readonly TextBlock _ocrStatus;

    readonly RightNowCard _captureNow;
    readonly ChoiceCardGroup _activation;
    readonly CornerPicker _cornerPicker;
    readonly ShortcutKeyCardsPanel _keyCards;
    readonly TextBlock _shortcutProblem;

    CaptureShortcutRecorder? _shortcutRecorder;
    readonly Slider _dwellSlider;
    readonly TextBlock _dwellValue, _triggerError;

    /// <summary>
    /// Both view models stay null until assigned. Handlers reach them through null checks, so early
    /// events are no-ops.
    /// </summary>
    SettingsViewModel? _settings;
    LiveSettingsViewModel? _vm;
    /// <summary>
    /// Set while view-model state is being copied into the controls. Handlers check it so that
    /// these programmatic changes are not treated as user edits.
    /// </summary>
    bool _applying;

    // ------------------------------------------------------------------
    // Navigation

    LiveSubPage? _subPage;

    bool _slideForward;

    string? _pageKey;

    readonly GroupStackPanel _areaList;
    readonly Dictionary<LiveSubTab, SettingsSidebarItem> _areaItems = [];
    readonly Dictionary<LiveSubTabGroup, FrameworkElement> _groupHeadings = [];
    readonly StackPanel _privacyFoot;
    readonly InfoButton _privacyInfo;
    readonly Dictionary<string, FrameworkElement> _pages = [];
    readonly Grid _pageStack;

    readonly GroupStackPanel _setupPage;
    readonly LivePageHeader _setupHeader;
    LiveSetupBanner _firstSetupBanner = null!;

    readonly TextBlock _errorLine;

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
        // The overview is built first and the three pages it opens after it. The rows only
        // reference those pages by LiveSubPage, so nothing is opened during the build.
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
        var page = AddPage(PageKey(LiveSubTab.AboutYou), "liveModeProfileGroup",
            LiveSubTabs.AreaTitle(LiveSubTab.AboutYou));

        // Centering the spinner and the count keeps both on one line with the header text.
        _filesSpinner.VerticalAlignment = VerticalAlignment.Center;
        _filesCount.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(_filesCount, "liveModeFilesCount");

        _filesRow.Children.Add(_filesSpinner);
        _filesRow.Children.Add(_filesCount);
        AutomationProperties.SetAutomationId(_filesRow, "liveModeFilesRow");
        // The files row gets its own automation name, so screen readers announce it as "Files"
        // rather than by its children.
        AutomationProperties.SetName(_filesRow, "Files");

        page.Children.Add(Header(LiveSubTabs.AreaTitle(LiveSubTab.AboutYou), "liveAboutYouTitle",
            null, null, _filesRow));

        // The warning rows are built empty and kept in fields, so their text can be set later
        // without rebuilding the page.
        _attachMessageRow = WarningRow("liveModeAttachMessage", out var attachMsg, 12);
        _attachMessage = attachMsg;
        // A 14 top margin separates each warning from the header above it.
        _attachMessageRow.Margin = new Thickness(0, 14, 0, 0);
        page.Children.Add(_attachMessageRow);

        _legacyNoticeRow = WarningRow("liveModeLegacyResumeNotice", out var legacy, 12);
        _legacyNotice = legacy;
        _legacyNoticeRow.Margin = new Thickness(0, 14, 0, 0);
        page.Children.Add(_legacyNoticeRow);

        page.Children.Add(FileAreas);

        // A 26 top margin sets the drill-in rows apart from the file areas.
        var rows = new StackPanel { Margin = new Thickness(0, 26, 0, 0) };
        // Handlers are attached with +=, so each build method must run only once per pane. A
        // second call would open the page twice per click.
        _personalContextRow.Invoked += (_, _) => Open(LiveSubPage.PersonalContext);
        _jobRow.Invoked += (_, _) => Open(LiveSubPage.DescribeJob);
        _preparedRow.Invoked += (_, _) => Open(LiveSubPage.Prepared);
        // Switch events raised while _applying is set are ignored, so setting the switch from the
        // view model doesn't write the value straight back. Before a view model is attached,
        // toggling does nothing.
        _aiNotesRow.Toggled += (_, on) => { if (!_applying && _vm is { } v) v.UseAINotes = on; };
        rows.Children.Add(_personalContextRow);
        rows.Children.Add(_jobRow);
        rows.Children.Add(_preparedRow);
        rows.Children.Add(_aiNotesRow);
        page.Children.Add(rows);

        // Colors are taken from the page's theme brushes inside FollowTheme rather than fixed
        // here. The spinner and the count share TextSecondaryBrush so the status row reads as one
        // tone.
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
        var page = AddPage(PageKey(LiveSubPage.PersonalContext), "liveModePersonalContext",
            "Personal context");

        _personalInfo.OpensOnHover = true;
        _personalInfo.Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight;
        _personalInfo.TextMaxWidth = 320;
        _personalInfo.TextAutomationId = "liveModePersonalContextInfoText";
        _personalInfo.Text = LiveSettingsViewModel.PersonalContextInfo;
        AutomationProperties.SetAutomationId(_personalInfo, "liveModePersonalContextInfo");
        AutomationProperties.SetName(_personalInfo, "About the Personal context");

        _editedText.Text = "Edited";
        AutomationProperties.SetAutomationId(_editedText, "liveModeResumeNotesEditedTag");
        _editedTag.Child = _editedText;

        _notesSpinner.VerticalAlignment = VerticalAlignment.Center;
        _notesCounter.FontFamily = SettingsControls.CodeFont;
        _notesCounter.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(_notesCounter, "liveModeResumeNotesCount");

        // Does nothing until a view model is attached.
        _regenerateNotes.Click += (_, _) => _vm?.Regenerate();

        var editLabel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _editGlyph.VerticalAlignment = VerticalAlignment.Center;
        editLabel.Children.Add(_editGlyph);
        editLabel.Children.Add(_editText);
        _editNotes.Content = editLabel;
        _editNotes.Click += OnEditNotes;

        // Spacing reuses PointerHeight, so the trailing controls sit 10 apart.
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = PointerHeight };
        // The order of this array is the left-to-right order of the header's trailing controls,
        // ending with the two buttons.
        foreach (var child in new FrameworkElement[] { _personalInfo, _editedTag,
            _notesSpinner, _notesCounter, _regenerateNotes, _editNotes })
            trailing.Children.Add(child);

        page.Children.Add(Header(LiveSubPages.Title(LiveSubPage.PersonalContext),
            LiveSubPages.TitleAutomationId(LiveSubPage.PersonalContext),
            null,
            LiveSubPages.BackTitle(LiveSubPage.PersonalContext),
            trailing));
        _notesHelper.Margin = new Thickness(0, 6, 0, 0);
        AutomationProperties.SetAutomationId(_notesHelper, "liveModeResumeNotesHelper");
        page.Children.Add(_notesHelper);

        // The shared multiline style is applied only if the app resources define it; otherwise the
        // TextBox keeps its default look. A resource under this key that isn't a Style makes the
        // cast throw.
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("ValneLioMultilineTextBoxStyle",
            out var style))
            _notesEditor.Style = (Style)style;
        ScrollViewer.SetVerticalScrollBarVisibility(_notesEditor, ScrollBarVisibility.Auto);
        AutomationProperties.SetAutomationId(_notesEditor, "liveModeResumeNotesEditor");
        AutomationProperties.SetName(_notesEditor, "Notes");
        _notesEditor.TextChanged += OnNotesChanged;
        // Edits reach the view model as the user types (via OnNotesChanged). Leaving the editor
        // calls FlushNotes so that whatever is pending is committed.
        _notesEditor.LostFocus += (_, _) => _vm?.FlushNotes();
        _notesPlaceholder.Text = "Nothing yet. Add files, or write a few lines about your work.";
        _notesPlaceholder.Margin = new Thickness(11, 7, 11, 0);
        // The placeholder shares the editor's grid cell and is added after it, so it draws on top.
        // Turning off hit testing lets clicks and taps reach the TextBox underneath.
        _notesPlaceholder.IsHitTestVisible = false;
        // Raw view keeps screen readers from announcing the placeholder as a separate element. The
        // editor already carries the accessible name "Notes".
        AutomationProperties.SetAccessibilityView(_notesPlaceholder, AccessibilityView.Raw);
        // The editor and the read view are both added to the page. Which one shows is decided
        // elsewhere, not here.
        _notesEditorHost.Children.Add(_notesEditor);
        _notesEditorHost.Children.Add(_notesPlaceholder);
        page.Children.Add(_notesEditorHost);
        AutomationProperties.SetAutomationId(_notesReadView, "liveModeNotesReadView");
        AutomationProperties.SetName(_notesReadView, "Personal context");
        page.Children.Add(_notesReadView);

        // PointerHeight gives a 10 gap above the error text.
        _notesError.Margin = new Thickness(0, PointerHeight, 0, 0);
        AutomationProperties.SetAutomationId(_notesError, "liveModeNotesError");
        // Polite lets screen readers announce a new error message after their current speech,
        // without interrupting it.
        AutomationProperties.SetLiveSetting(_notesError, AutomationLiveSetting.Polite);
        page.Children.Add(_notesError);

        // The same theme-following applies to the tag, spinner, placeholder and error colors on
        // this page.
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
