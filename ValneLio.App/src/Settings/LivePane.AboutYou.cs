/*
 * Builds the job description and prepared answers settings pages and keeps the pane in step with a
 * LiveSettingsViewModel. The two Build*Page methods create the page chrome and place the
 * long-lived controls held in fields. ApplyAboutYou pushes the view model into those fields and
 * then calls ApplyPersonalContext, ApplyJob and ApplyPrepared in turn. The notes, job and prepared
 * builders rebuild their child controls only when a cache key made of the content and ActualTheme
 * changes. Open or closed states of collapsible rows are kept in _sectionOverrides and
 * _topicOverrides, so they are restored after a rebuild.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core;
using ValneLio.Live;
using ValneLio.Live.Answer;
using ValneLio.Live.Presentation;
using ValneLio.Windows;
using ValneLio.Windows.ViewModels;
using Windows.Storage.Pickers;

namespace ValneLio.App.Settings;

public sealed partial class LivePane : UserControl
{
    /// <summary>
    /// Builds the header from a horizontal strip that holds the info flyout, the spinner and the
    /// regenerate button. Below it come the source line, the empty card, the analysis panel and the
    /// error text, added in that order.
    /// </summary>
    void BuildJobPage()
    {
        var page = AddPage(PageKey(LiveSubPage.JobDescription), "liveModeJobDescription", "Job description");

        // The info text opens on hover, not on click, and is aligned to the bottom right edge of
        // its anchor.
        _jobInfo.OpensOnHover = true;
        _jobInfo.Placement = FlyoutPlacementMode.BottomEdgeAlignedRight;
        _jobInfo.TextMaxWidth = 320;
        _jobInfo.TextAutomationId = "liveModeJobDescriptionInfoText";
        _jobInfo.Text = LiveSettingsViewModel.JobDescriptionInfo;
        AutomationProperties.SetAutomationId(_jobInfo, "liveModeJobDescriptionInfo");
        AutomationProperties.SetName(_jobInfo, "About the Job description");
        _jobSpinner.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(_regenerateJob, "Analyse the job or thesis description again");
        // The null-conditional call means a click before a view model is attached does nothing.
        _regenerateJob.Click += (_, _) => _vm?.RegenerateJob();
        // PointerHeight is used as the strip spacing here and as the top margin of the error text
        // below.
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = PointerHeight };
        trailing.Children.Add(_jobInfo);
        trailing.Children.Add(_jobSpinner);
        trailing.Children.Add(_regenerateJob);
        page.Children.Add(Header(LiveSubPages.Title(LiveSubPage.JobDescription),
            LiveSubPages.TitleAutomationId(LiveSubPage.JobDescription), null, LiveSubPages.BackTitle(LiveSubPage.JobDescription),
            trailing));

        _jobSource.Margin = new Thickness(0, 6, 0, 0);
        AutomationProperties.SetAutomationId(_jobSource, "liveModeJobSource");
        page.Children.Add(_jobSource);

        // The empty card and the analysis panel are siblings whose visibility ApplyJob keeps
        // opposite to each other.
        _jobEmpty.Child = _jobEmptyText;
        AutomationProperties.SetAutomationId(_jobEmptyText, "liveModeJobEmpty");
        page.Children.Add(_jobEmpty);
        AutomationProperties.SetAutomationId(_jobAnalysis, "liveModeJobAnalysis");
        AutomationProperties.SetName(_jobAnalysis, "Job description analysis");
        page.Children.Add(_jobAnalysis);

        _jobError.Margin = new Thickness(0, PointerHeight, 0, 0);
        AutomationProperties.SetAutomationId(_jobError, "liveModeJobError");
        // The Polite live setting lets screen readers announce a new error without interrupting
        // current speech.
        AutomationProperties.SetLiveSetting(_jobError, AutomationLiveSetting.Polite);
        page.Children.Add(_jobError);

        // Only brushes for controls whose colour does not depend on view model state are set in
        // this callback. ApplyJob leaves these colours alone.
        SettingsControls.FollowTheme(page, () =>
        {
            _jobSpinner.Foreground = ThemeBrushes.Get(page, "TextSecondaryBrush");
            _jobSource.Foreground = ThemeBrushes.Get(page, "TextSecondaryBrush");
            _jobEmpty.Background = ThemeBrushes.Get(page, "SurfaceWindowBrush");
            _jobEmpty.BorderBrush = ThemeBrushes.Get(page, "SurfaceInsetBorderBrush");
            _jobEmptyText.Foreground = ThemeBrushes.Get(page, "TextTertiaryBrush");
            _jobError.Foreground = ThemeBrushes.Get(page, "WarningBrush");
        });
    }

    /// <summary>
    /// Mirrors BuildJobPage without an info flyout. The status line and the questions list are
    /// filled later by ApplyPrepared and BuildPreparedList.
    /// </summary>
    void BuildPreparedPage()
    {
        var page = AddPage(PageKey(LiveSubPage.PreparedAnswers), "liveModePreparedAnswers", "Prepared answers");

        _preparedSpinner.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(_regeneratePrepared, "Prepare the answers from my files again");
        _regeneratePrepared.Click += (_, _) => _vm?.RegeneratePreparedAnswers();
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = PointerHeight };
        trailing.Children.Add(_preparedSpinner);
        trailing.Children.Add(_regeneratePrepared);
        page.Children.Add(Header(LiveSubPages.Title(LiveSubPage.PreparedAnswers),
            LiveSubPages.TitleAutomationId(LiveSubPage.PreparedAnswers), null, LiveSubPages.BackTitle(LiveSubPage.PreparedAnswers),
            trailing));

        _preparedStatus.Margin = new Thickness(0, 6, 0, 0);
        AutomationProperties.SetAutomationId(_preparedStatus, "liveModePreparedAnswersStatus");
        AutomationProperties.SetLiveSetting(_preparedStatus, AutomationLiveSetting.Polite);
        page.Children.Add(_preparedStatus);

        _preparedMatching.Margin = new Thickness(0, 6, 0, 0);
        // The matching note text is set once here. ApplyPrepared only toggles whether it is
        // visible.
        _preparedMatching.Text = LiveSettingsViewModel.PreparedMatchingNote;
        AutomationProperties.SetAutomationId(_preparedMatching, "liveModePreparedMatchingNote");
        page.Children.Add(_preparedMatching);

        AutomationProperties.SetAutomationId(_preparedList, "liveModePreparedQuestionsList");
        AutomationProperties.SetName(_preparedList, "Prepared questions");
        page.Children.Add(_preparedList);

        SettingsControls.FollowTheme(page, () =>
        {
            _preparedSpinner.Foreground = ThemeBrushes.Get(page, "TextSecondaryBrush");
            _preparedMatching.Foreground = ThemeBrushes.Get(page, "TextTertiaryBrush");
        });
    }

    /// <summary>
    /// Updates the About you rows and their sub-pages from the view model. It can be called many
    /// times, so every assignment is written to be repeatable.
    /// </summary>
    void ApplyAboutYou(LiveSettingsViewModel vm)
    {
        var has = vm.HasProfile;
        _filesRow.Visibility = Shown(has);
        // When AddFilesTooltip is null, the count gets a suffix: a FilesCount of "3" shows "3
        // files". Otherwise the value is shown as it is.
        _filesCount.Text = vm.AddFilesTooltip == null ? $"{vm.FilesCount} files" : vm.FilesCount;
        // The local _picking flag keeps the spinner running while a file pick is in progress, even
        // if the view model does not report work.
        var showFilesSpinner = vm.ShowsFilesSpinner || _picking;
        _filesSpinner.Visibility = Shown(showFilesSpinner);
        _filesSpinner.IsActive = showFilesSpinner;

        _attachMessageRow.Visibility = Shown(vm.AttachMessage != null);
        _attachMessage.Text = vm.AttachMessage ?? "";
        _legacyNoticeRow.Visibility = Shown(vm.LegacyNotice != null);
        _legacyNotice.Text = vm.LegacyNotice ?? "";

        BuildAreas(vm);

        _personalContextRow.Summary = vm.PersonalContextSummary;
        _jobRow.Visibility = Shown(vm.ShowsJobDescription);
        _jobRow.Summary = vm.JobDescriptionSummary;
        _preparedRow.Visibility = Shown(vm.ShowsPreparedRow);
        _preparedRow.Summary = vm.PreparedSummary;
        _aiNotesRow.IsOn = vm.UseAINotes;

        // The row summaries are set before the sub-page contents are refreshed.
        ApplyPersonalContext(vm);
        ApplyJob(vm);
        ApplyPrepared(vm);

        // The dialog task is discarded, so Apply does not wait for it. It starts only when a
        // confirmation is pending, _confirm is null and the pane has a XamlRoot.
        if (vm.Confirmation is { } confirmation && _confirm == null && XamlRoot != null)
            _ = ConfirmAndUseSharedAsync(vm, confirmation);
    }

    void ApplyPersonalContext(LiveSettingsViewModel vm)
    {
        var preparing = vm.IsPreparingNotes;
        var over = vm.NotesOverCap;

        _editedTag.Visibility = Shown(vm.ShowsEditedTag);
        _notesSpinner.Visibility = Shown(preparing);
        _notesSpinner.IsActive = preparing;

        _notesCounter.Text = vm.NotesCountText;
        AutomationProperties.SetName(_notesCounter, vm.NotesCountName);
        // When the notes are over the cap, both the counter and the helper text switch to the
        // warning brush.
        _notesCounter.Foreground = ThemeBrushes.Get(this, over ? "WarningBrush" : "TextTertiaryBrush");

        _regenerateNotes.IsEnabled = vm.CanRegenerate;
        AutomationProperties.SetName(_regenerateNotes, vm.RegenerateName);

        _editNotes.Visibility = Shown(vm.ShowsEditButton);
        _editText.Text = vm.EditButtonTitle;
        _editGlyph.Glyph = vm.NotesEditing ? "\uE73E" : "\uE70F";
        AutomationProperties.SetName(_editNotes, vm.EditButtonName);

        _notesHelper.Text = vm.NotesHelper;
        _notesHelper.Foreground = ThemeBrushes.Get(this, over ? "WarningBrush" : "TextSecondaryBrush");

        var editing = vm.ShowsNotesEditor;
        _notesEditorHost.Visibility = Shown(editing);
        _notesReadView.Visibility = Shown(!editing);
        // The editor text is replaced only while the editor is unfocused and different from the
        // view model, so a refresh never overwrites what the user is typing.
        if (_notesEditor.FocusState == FocusState.Unfocused && _notesEditor.Text != vm.NotesText)
            _notesEditor.Text = vm.NotesText;
        _notesEditor.IsReadOnly = preparing;
        // The placeholder follows the editor's own text rather than NotesText, so it hides as soon
        // as the user types.
        _notesPlaceholder.Visibility = Shown(_notesEditor.Text.Length == 0);
        _notesReadView.Value = preparing ? "Preparing notes…" : vm.NotesText;
        BuildNotesReadView(vm, preparing);

        _notesError.Text = vm.NotesError ?? "";
        _notesError.Visibility = Shown(vm.NotesError != null);
    }

    /// <summary>
    /// Skips the rebuild when the cache key matches _notesKey. Otherwise it clears the read view
    /// and fills it with a "Preparing notes…" label or with one block per notes section.
    /// </summary>
    void BuildNotesReadView(LiveSettingsViewModel vm, bool preparing)
    {
        // The control character stands in for the preparing state so that this key differs from
        // one built from notes text. Notes "abc" in the Dark theme give the key "abc|Dark". Adding
        // the theme makes a theme switch rebuild the view with newly resolved brushes.
        var key = (preparing ? "\u0001" : vm.NotesText) + "|" + ActualTheme;
        if (key == _notesKey) return;
        _notesKey = key;
        _notesReadView.Children.Clear();

        if (preparing)
        {
            var label = SettingsControls.Text(14, wrap: true);
            label.Text = "Preparing notes…";
            label.Margin = new Thickness(0, 18, 0, 0);
            label.Foreground = ThemeBrushes.Get(this, "TextTertiaryBrush");
            _notesReadView.Children.Add(label);
            return;
        }

        // The sections are the stored notes contract itself — there is no second pass deciding
        // what a heading would have been.
        foreach (var section in vm.NotesSections)
        {
            // A labelled section gets an accent label. An unlabelled one gets a 14-high spacer, so
            // sections stay visually separated.
            if (section.Label is { } label)
                _notesReadView.Children.Add(new ValneLio.App.Theme.Controls.LiveSectionLabel { Text = label, Accent = true });
            else
                _notesReadView.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Height = 14 });

            // Chip sections lay out all items in one wrapping panel, while other sections give
            // each item its own row.
            if (section.Chips)
            {
                var panel = new ValneLio.App.Theme.Controls.WrappingPanel { Spacing = 6, LineSpacing = 6 };
                foreach (var chip in section.Items)
                    panel.Children.Add(new ValneLio.App.Theme.Controls.LiveChip { Text = chip });
                _notesReadView.Children.Add(panel);
            }
            else
            {
                foreach (var item in section.Items)
                {
                    var text = SettingsControls.Text(14, wrap: true);
                    text.Text = item;
                    text.LineHeight = 19;
                    text.Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush");
                    // The text and a 1-high border share the grid's single cell. The border's -9
                    // top margin cancels the top padding, which puts a divider line at the top
                    // edge of each item row.
                    var row = new Microsoft.UI.Xaml.Controls.Grid { Padding = new Thickness(0, 9, 0, 9) };
                    row.Children.Add(text);
                    row.Children.Add(new Microsoft.UI.Xaml.Controls.Border
                    {
                        Height = 1,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, -9, 0, 0),
                        Background = ThemeBrushes.Get(this, "SurfaceCardBorderBrush")
                    });
                    _notesReadView.Children.Add(row);
                }
            }
        }
    }

    void ApplyJob(LiveSettingsViewModel vm)
    {
        var preparing = vm.IsPreparingJob;
        _jobSpinner.Visibility = Shown(preparing);
        _jobSpinner.IsActive = preparing;
        _regenerateJob.IsEnabled = vm.CanRegenerateJob;

        // A missing source hides the row rather than leaving an empty card.
        _jobSource.Text = vm.JobSource ?? "";
        _jobSource.Visibility = Shown(vm.JobSource != null);

        // The analysis shows only when nothing is being prepared and the view model allows it.
        // Otherwise the empty card shows JobAnalysisEmpty.
        var showAnalysis = !preparing && vm.ShowsJobAnalysis;
        _jobEmpty.Visibility = Shown(!showAnalysis);
        _jobEmptyText.Text = vm.JobAnalysisEmpty;
        _jobAnalysis.Visibility = Shown(showAnalysis);
        // When the analysis is hidden, an empty list and empty text are passed in. The key becomes
        // "|" plus the theme, and the panel is cleared once.
        BuildJobAnalysis(showAnalysis ? vm.JobSections : [], showAnalysis ? vm.JobAnalysis : "");
        _jobError.Text = vm.JobError ?? "";
        _jobError.Visibility = Shown(vm.JobError != null);
    }

    /// <summary>
    /// Rebuilds the analysis panel only when the text or the theme changes. Headed sections become
    /// collapsible rows, and headless ones become plain text blocks.
    /// </summary>
    void BuildJobAnalysis(IReadOnlyList<AnalysisSection> sections, string text)
    {
        var key = text + "|" + ActualTheme;
        if (key == _jobKey) return;
        // Saved open states are dropped only when the analysis text itself changes. A theme-only
        // rebuild keeps the sections the user opened.
        if (text != _jobText) _sectionOverrides.Clear();
        _jobText = text;
        _jobKey = key;
        _jobAnalysis.Children.Clear();
        for (var index = 0; index < sections.Count; index++)
        {
            var section = sections[index];
            var body = new StackPanel { Spacing = PointerHeight };
            foreach (var l in section.Lines)
            {
                var line = SettingsControls.Text(14, wrap: true);
                line.Text = l;
                line.LineHeight = 19;
                line.IsTextSelectionEnabled = true;
                line.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush");
                body.Children.Add(line);
            }

            // A headless section gets an 18 bottom margin in place of a row frame.
            if (section.Heading == null)
            {
                body.Margin = new Thickness(0, 0, 0, 18);
                _jobAnalysis.Children.Add(body);
            }
            else
            {
                // The loop index is copied because a for-loop variable is shared across
                // iterations. Without the copy, every handler would write to the final index.
                var i = index;
                // The default is open only for the section at index 0. If that section has no
                // heading, no row starts open.
                var group = new ValneLio.App.Theme.Controls.CollapsibleListRow
                {
                    Title = section.Heading,
                    Identifier = $"liveModeJobSection_{index}",
                    IsOpen = _sectionOverrides.TryGetValue(index, out var open) ? open : index == 0,
                    Body = body
                };
                // The user's toggle is stored by section index and reused on the next rebuild of
                // the same text.
                group.IsOpenChanged += (_, isOpen) => _sectionOverrides[i] = isOpen;
                _jobAnalysis.Children.Add(group);
            }
        }
    }

    void ApplyPrepared(LiveSettingsViewModel vm)
    {
        var preparing = vm.IsPreparingAnswers;
        _preparedSpinner.Visibility = Shown(preparing);
        _preparedSpinner.IsActive = preparing;
        _regeneratePrepared.IsEnabled = vm.CanRegeneratePrepared;

        _preparedStatus.Text = vm.PreparedStatus;
        _preparedStatus.Foreground = ThemeBrushes.Get(this, vm.PreparedStatusIsWarning ? "WarningBrush" : "TextSecondaryBrush");

        _preparedMatching.Visibility = Shown(vm.ShowsPreparedMatchingNote);
        _preparedList.Visibility = Shown(vm.ShowsPreparedList);
        // Passing null when the list is hidden makes BuildPreparedList clear the list and stop.
        BuildPreparedList(vm.ShowsPreparedList ? vm.Prepared : null);
    }

    /// <summary>
    /// The key combines FilesHash, every question Id in order, the show-all flag, the sorted
    /// expanded topics and the theme. Any change in these rebuilds the list. Sorting with Ordinal
    /// keeps the key the same whatever order the set returns.
    /// </summary>
    void BuildPreparedList(PreparedBankFile? file)
    {
        var key = file == null ? "" : file.FilesHash + "|" + string.Join(";", file.Points.SelectMany(p => p.Qa.Select(q => q.Id))) +
            "|" + _showingAllTopics + "|" + string.Join(",", _expandedTopics.Order(StringComparer.Ordinal)) +
            "|" + ActualTheme;
        if (key == _preparedKey) return;
        _preparedKey = key;
        _preparedList.Children.Clear();
        if (file == null) return;
        // Only the first two topics are shown until the user asks for more. The spread turns the
        // Take result into a list that can be indexed.
        var points = _showingAllTopics ? file.Points : [.. file.Points.Take(2)];

        for (var index = 0; index < points.Count; index++)
        {
            var point = points[index];
            var pointId = point.Id;
            var topic = new ValneLio.App.Theme.Controls.CollapsibleListRow
            {
                Title = point.Header,
                Count = point.Qa.Count,
                Identifier = $"liveModePreparedTopic_{index}",
                IsOpen = _topicOverrides.TryGetValue(pointId, out var open) ? open : index == 0,
                Body = TopicQuestions(point)
            };
            topic.IsOpenChanged += (_, isOpen) => _topicOverrides[pointId] = isOpen;
            _preparedList.Children.Add(topic);
        }

        // For a file with 5 points while 2 are shown, remaining is 3 and the button text comes
        // from PreparedMoreTopics(3).
        var remaining = file.Points.Count - points.Count;
        if (remaining > 0)
        {
            var label = SettingsControls.Text(15);
            label.Text = LivePaneLogic.PreparedMoreTopics(remaining);
            label.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush");
            var more = new Button { Style = SettingsControls.PlainButtonStyle, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Content = label, Background = SettingsControls.Clear };
            AutomationProperties.SetAutomationId(more, "liveModePreparedMoreTopics");
            AutomationProperties.SetName(more, label.Text);
            // Setting the flag changes the key, so the Apply call rebuilds the list with all
            // topics. Nothing here sets the flag back to false.
            more.Click += (_, _) => { _showingAllTopics = true; Apply(); };
            _preparedList.Children.Add(new ValneLio.App.Theme.Controls.LiveRowChrome { Body = more });
        }
    }
}
