/*
 * Builds the Live pane's Answers page and its two subpages, the advanced answer settings and the
 * teleprompter hotkeys editor, and wires each control's events to the view model held in `_vm`.
 * The controls are fields shared across the partial class. The handlers here do nothing while
 * `_vm` is null, and several also skip while `_applying` is set, so values written into controls
 * during that time are not sent back as edits. Prepared topic previews are rebuilt through
 * `Apply`, which reads `_expandedTopics` to decide how many questions each topic shows. Hotkey
 * rows are created once and kept in `_hotkeyRows` by action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Live.Answer;
using ValneLio.Live.Config;
using ValneLio.Live.Presentation;
using ValneLio.Live.Session;
using ValneLio.Windows.Presentation;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Settings;

/// <summary>
/// The Live pane's Answers page: responses, the advanced subpage and the teleprompter hotkeys editor.
/// </summary>
public sealed partial class LivePane
{
    /// <summary>Prepared topics' q/a preview: a few at a time, a Show more revealing the rest.</summary>
    private StackPanel TopicQuestions(PreparedPoint point)
    {
        // Expansion is tracked by point id in `_expandedTopics`, outside the rebuilt controls, so
        // a topic that was expanded shows every question on the next rebuild too.
        var expanded = _expandedTopics.Contains(point.Id);
        // An unexpanded topic shows at most its first four questions. For example, with 7
        // questions it shows 4, and `remaining` below becomes 3.
        IReadOnlyList<PreparedQA> shown = expanded ? point.Qa : [.. point.Qa.Take(4)];
        // This is 0 when the topic is expanded or has four or fewer questions, so no Show more
        // button is added.
        var remaining = point.Qa.Count - shown.Count;
        var stack = new StackPanel();
        foreach (var answer in shown)
        {
            var row = new Grid { ColumnSpacing = 8, Padding = new Thickness(0, 7, 0, 7) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var question = SettingsControls.Text(14, null, true);
            question.Text = answer.Question;
            question.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush");
            // The question text is the row's label, and its summary is shown only as a tooltip.
            ToolTipService.SetToolTip(question, answer.Summary);
            row.Children.Add(question);

            var trash = SettingsControls.Glyph("\uE711", PointerHeight, true);
            trash.Foreground = ThemeBrushes.Get(this, "TextTertiaryBrush");
            var remove = new Button
            {
                Width = PointerWidth, Height = PointerWidth, MinWidth = 0, MinHeight = 0,
                Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0),
                Style = SettingsControls.PlainButtonStyle, Background = SettingsControls.Clear,
                Content = trash,
            };
            // The answer id is appended so each remove button has its own automation id within the
            // list.
            AutomationProperties.SetAutomationId(remove, "liveModePreparedRemove-" + answer.Id);
            AutomationProperties.SetName(remove, LivePaneLogic.PreparedRemoveName(answer.Question));
            ToolTipService.SetToolTip(remove, LivePaneLogic.PreparedRemoveName(answer.Question));
            // The id is copied into a local so each click handler captures the id of its own row.
            var id = answer.Id;
            remove.Click += (_, _) => _vm?.RemovePreparedQuestion(id);
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
            stack.Children.Add(row);
        }
        // The button's label counts only the hidden questions.
        if (remaining > 0)
        {
            var showMore = new Button
            {
                Content = LivePaneLogic.PreparedShowMore(remaining),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(-4, 4, 0, 0),
            };
            // The text button style is applied only if the app resources define it; otherwise the
            // button keeps its default style.
            if (Application.Current.Resources.TryGetValue("SettingsTextButtonStyle", out var textStyle))
            {
                showMore.Style = (Style)textStyle;
            }
            AutomationProperties.SetAutomationId(showMore, "liveModePreparedShowMore_" + point.Id);
            var pointId = point.Id;
            showMore.Click += (_, _) =>
            {
                // The id is recorded before `Apply()` so the rebuild sees the topic as expanded
                // and lists all of its questions.
                _expandedTopics.Add(pointId);
                Apply();
            };
            stack.Children.Add(showMore);
        }
        return stack;
    }

    /// <summary>The Notes card's Edit toggle.</summary>
    private void OnEditNotes(object sender, RoutedEventArgs e)
    {
        var vm = _vm;
        if (vm is null)
        {
            return;
        }
        // The state is read before toggling, so focus moves to the editor only when the toggle
        // turns editing on.
        var wasEditing = vm.NotesEditing;
        vm.ToggleNotesEditing();
        if (!wasEditing)
        {
            _notesEditor.Focus(FocusState.Programmatic);
        }
    }

    private void OnNotesChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder follows the editor text on every change, including changes made while
        // `_applying` is set or while the editor is unfocused.
        _notesPlaceholder.Visibility = Shown(_notesEditor.Text.Length == 0);
        // Text set while applying, with no view model, or while the editor has no focus is not
        // treated as a user edit and is not passed to `EditNotes`.
        if (_applying || _vm is not { } vm || _notesEditor.FocusState == FocusState.Unfocused)
        {
            return;
        }
        // `EditNotes` returns the text the view model keeps. When it differs from what was typed,
        // that text is written back into the editor.
        var edited = vm.EditNotes(_notesEditor.Text);
        if (!string.Equals(edited, _notesEditor.Text, StringComparison.Ordinal))
        {
            // The caret is clamped to the new length. For example, a caret at 120 with 100
            // characters kept ends up at 100.
            var caret = Math.Min(_notesEditor.SelectionStart, edited.Length);
            _notesEditor.Text = edited;
            _notesEditor.SelectionStart = caret;
        }
    }

    /// <summary>
    /// Cuts a name to max characters with the ellipsis in the middle.
    /// </summary>
    internal static string MiddleTruncated(string name, int max)
    {
        // Names that already fit are returned unchanged.
        if (name.Length <= max)
        {
            return name;
        }
        // One character is reserved for the ellipsis, and the rest is split with any odd character
        // going to the end. For example, max 10 gives front 4 and back 5, so 4 + 1 + 5 = 10
        // characters. This expects max to be at least 1.
        var front = (max - 1) / 2;
        var back = max - 1 - front;
        return name[..front] + "…" + name[^back..];
    }
    /// <summary>Marks Enter as handled so it goes no further.</summary>
    private static void SwallowEnter(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Only Enter is marked handled; every other key keeps routing.
        if (e.Key == global::Windows.System.VirtualKey.Enter)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// The Answers page, with the advanced subpage and the teleprompter hotkeys editor.
    /// </summary>
    private void BuildAnswers()
    {
        var main = AddPage(PageKey(LiveSubTab.Responses), "liveModeResponsesGroup", LiveSubTabs.AreaTitle(LiveSubTab.Responses));
        _answersHeader = Header(LiveSubTabs.AreaTitle(LiveSubTab.Responses), "liveAnswersTitle");
        main.Children.Add(_answersHeader);
        var content = new StackPanel { Margin = new Thickness(0, 26, 0, 0) };
        // The language menu serves as the trailing control of the language row, and its two events
        // pick the language and the region.
        _languageMenu.LanguageChosen += ChooseLanguage;
        _languageMenu.RegionChosen += ChooseRegion;
        _languageRow.Trailing = _languageMenu;
        content.Children.Add(_languageRow);
        // The setup notice sits under the language choice, above Answer style.
        _answersSetupBanner = new LiveSetupBanner(this, false);
        _answersSetupBanner.Root.Margin = new Thickness(0, 0, 0, 16);
        content.Children.Add(_answersSetupBanner.Root);
        // The option ids come from `AnswerStyleIds`, and a choice is mapped back to its position
        // in that list with `IndexOf` to set the view model index.
        _styleRow.Options = Options(LiveSettingsViewModel.AnswerStyleIds, ["Technical", "Business"]);
        _styleRow.Chosen += (_, id) =>
        {
            if (_vm is { } vm)
            {
                vm.AnswerStyleIndex = IndexOf(LiveSettingsViewModel.AnswerStyleIds, id);
            }
        };
        content.Children.Add(_styleRow);
        _showInRow.Options = LivePaneLogic.ShowAnswersInOptions
            .Select(choice => new AppDropdownOption(LivePaneLogic.OptionId(choice), LivePaneLogic.Label(choice))).ToList();
        // The chosen id is matched against each option's `OptionId`. An id with no match leaves
        // `ShowAnswersIn` unchanged.
        _showInRow.Chosen += (_, id) =>
        {
            foreach (var choice in LivePaneLogic.ShowAnswersInOptions)
            {
                if (LivePaneLogic.OptionId(choice) == id && _vm is { } vm)
                {
                    vm.ShowAnswersIn = choice;
                }
            }
        };
        content.Children.Add(_showInRow);
        _translationRow.Chosen += (_, id) => _vm?.ChooseTranslation(id);
        content.Children.Add(_translationRow);
        // This row only navigates to the advanced subpage built below.
        _answersAdvancedRow.Invoked += (_, _) => Open(LiveSubPage.AnswersAdvanced);
        content.Children.Add(_answersAdvancedRow);
        main.Children.Add(content);

        var advanced = AddPage(PageKey(LiveSubPage.AnswersAdvanced), "liveModeResponsesAdvancedGroup", LiveSubPages.Title(LiveSubPage.AnswersAdvanced));
        advanced.Children.Add(Header(LiveSubPages.Title(LiveSubPage.AnswersAdvanced), LiveSubPages.TitleAutomationId(LiveSubPage.AnswersAdvanced),
            "When Live answers a question, and how the teleprompter shows the answer for you to read.", LiveSubPages.BackTitle(LiveSubPage.AnswersAdvanced)));
        // The status card, above the teleprompter settings.
        _answeringNow.Root.Margin = new Thickness(0, 26, 0, 0);
        advanced.Children.Add(_answeringNow.Root);
        advanced.Children.Add(TeleprompterBlock());
        advanced.Children.Add(AnswerWhenBlock());
        AutomationProperties.SetAutomationId(_conflicts, "liveModeHotkeyConflicts");
        AutomationProperties.SetName(_conflicts, "Hotkey problems");
        advanced.Children.Add(_conflicts);
        advanced.Children.Add(RarelyChangedBlock());

        // The Teleprompter Hotkeys editor, with Reset to Defaults in its header.
        var hotkeys = AddPage(PageKey(LiveSubPage.TeleprompterHotkeys), "liveModeTeleprompterHotkeysEditor", LiveSubPages.Title(LiveSubPage.TeleprompterHotkeys));
        // Any hotkey recorders are cancelled first, then the restore is started without being
        // awaited.
        _restoreHotkeys.Click += (_, _) =>
        {
            CancelRecorders();
            _vm?.RestoreTeleprompterHotkeysAsync();
        };
        hotkeys.Children.Add(Header(LiveSubPages.Title(LiveSubPage.TeleprompterHotkeys), LiveSubPages.TitleAutomationId(LiveSubPage.TeleprompterHotkeys),
            "Active while answers are showing. Esc cancels recording.", LiveSubPages.BackTitle(LiveSubPage.TeleprompterHotkeys), _restoreHotkeys));
        var hotkeysContent = new StackPanel { Margin = new Thickness(0, 26, 0, 0) };
        _hotkeyProblem.Margin = new Thickness(0, 0, 0, 12);
        AutomationProperties.SetAutomationId(_hotkeyProblem, "liveModeTeleprompterHotkeyProblem");
        // A polite live setting lets screen readers announce changes to the problem text without
        // interrupting current speech.
        AutomationProperties.SetLiveSetting(_hotkeyProblem, AutomationLiveSetting.Polite);
        hotkeysContent.Children.Add(_hotkeyProblem);
        hotkeysContent.Children.Add(_teleprompterRows);
        hotkeys.Children.Add(hotkeysContent);
    }

    /// <summary>
    /// Builds the hotkey rows once: Answer now in its own host, then one row per teleprompter action.
    /// </summary>
    private void EnsureHotkeyRows()
    {
        // A non-empty dictionary means the rows already exist. Later calls return at once, so no
        // duplicate rows are added to either host.
        if (_hotkeyRows.Count > 0)
        {
            return;
        }
        // The Answer now row is placed in `_answerNowHost`, apart from the teleprompter list, but
        // it is still keyed in the same dictionary as the others.
        var fixedRow = new HotkeyRowView(LiveHotkeyAction.AnswerNow, this);
        _hotkeyRows[LiveHotkeyAction.AnswerNow] = fixedRow;
        _answerNowHost.Children.Add(fixedRow.Root);
        foreach (var action in LiveHotkeyActions.Teleprompter)
        {
            var row = new HotkeyRowView(action, this);
            _hotkeyRows[action] = row;
            _teleprompterRows.Children.Add(row.Root);
        }
    }

    /// <summary>The teleprompter block on the advanced page: the sample and its settings.</summary>
    private StackPanel TeleprompterBlock()
    {
        var block = new StackPanel { Spacing = 14, Margin = new Thickness(0, 22, 0, 0) };
        block.Children.Add(_sample);
        block.Children.Add(_sampleCaption);
        // Each option gets an automation id made from the picker prefix and that option's id.
        _advanceSegments.OptionAutomationIds = LiveSettingsViewModel.AdvanceIds.Select(id => "liveModeAdvancePicker_" + id).ToList();
        _advanceSegments.SelectionChanged += (_, index) => { if (!_applying && _vm is { } vm) { vm.AdvanceIndex = index; } };
        _sizeSegments.OptionAutomationIds = LiveSettingsViewModel.PhraseSizeIds.Select(id => "liveModePhraseSizePicker_" + id).ToList();
        _sizeSegments.SelectionChanged += (_, index) => { if (!_applying && _vm is { } vm) { vm.PhraseSizeIndex = index; } };
        _linesSegments.OptionAutomationIds = LiveSettingsViewModel.ContextLineIds.Select(id => "liveModeContextLinesPicker_" + id).ToList();
        _linesSegments.Items = LiveSettingsViewModel.ContextLineOptions.ToList();
        // The segment index is zero-based, and the view model stores a line count. For example,
        // picking the first option sets `ContextLines` to 1.
        _linesSegments.SelectionChanged += (_, index) => { if (!_applying && _vm is { } vm) { vm.ContextLines = index + 1; } };
        _transcriptToggle.Toggled += (_, on) => { if (!_applying && _vm is { } vm) { vm.ShowLiveTranscript = on; } };
        var transcriptToggle = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 22, 0, 0) };
        transcriptToggle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        transcriptToggle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var questionLabel = SettingsControls.Text(14, null, false);
        questionLabel.Text = "Show the question";
        questionLabel.VerticalAlignment = VerticalAlignment.Center;
        // The label is hidden from the accessibility tree, and the toggle carries the help text,
        // so screen readers do not read the label as a separate element.
        AutomationProperties.SetAccessibilityView(questionLabel, AccessibilityView.Raw);
        Grid.SetColumn(_transcriptToggle, 1);
        transcriptToggle.Children.Add(questionLabel);
        transcriptToggle.Children.Add(_transcriptToggle);
        ToolTipService.SetToolTip(transcriptToggle, "Live captions in the panels, and the question on the teleprompter; never saved");
        AutomationProperties.SetHelpText(_transcriptToggle, "Live captions in the panels, and the question on the teleprompter; never saved");
        block.Children.Add(TwoUp(
            AnsweringSetting("How it moves", "liveModeAdvancePicker", "How the teleprompter moves", _advanceSegments),
            AnsweringSetting("Phrase size", "liveModePhraseSizePicker", "Phrase size", _sizeSegments)));
        block.Children.Add(TwoUp(
            AnsweringSetting("Lines around it", "liveModeContextLinesPicker", "Lines around the current line", _linesSegments),
            transcriptToggle));
        // The callback re-reads the theme brushes, so the caption and the label use the current
        // theme's colors instead of ones fixed when the block was built.
        SettingsControls.FollowTheme(block, () =>
        {
            _sampleCaption.Foreground = ThemeBrushes.Get(block, "TextSecondaryBrush");
            questionLabel.Foreground = ThemeBrushes.Get(block, "TextPrimaryBrush");
        });
        return block;
    }

    /// <summary>
    /// Both columns take equal star widths, so each element gets half the row minus the 24-pixel
    /// gap.
    /// </summary>
    private static Grid TwoUp(FrameworkElement left, FrameworkElement right)
    {
        var grid = new Grid { ColumnSpacing = 24 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// The group carries the automation id and accessible name, and its visible label is hidden
    /// from the accessibility tree, so assistive tools identify the setting by the group name.
    /// </summary>
    private static GroupStackPanel AnsweringSetting(string label, string automationId, string name, Segmented control)
    {
        var group = new GroupStackPanel { Spacing = 8 };
        AutomationProperties.SetAutomationId(group, automationId);
        AutomationProperties.SetName(group, name);
        var text = SettingsControls.Text(14, null, false);
        text.Text = label;
        AutomationProperties.SetAccessibilityView(text, AccessibilityView.Raw);
        group.Children.Add(text);
        group.Children.Add(control);
        SettingsControls.FollowTheme(group, () => text.Foreground = ThemeBrushes.Get(group, "TextPrimaryBrush"));
        return group;
    }
}
