/*
 * Builds three parts of the Live settings pane in code and redraws them from the view model: the
 * "When should Live answer?" radio group, the collapsible "Rarely changed" group, and the two file
 * areas. User edits flow back through event handlers into LiveSettingsViewModel; the toggle
 * handlers skip their write while _applying is set. ApplyAnswers pushes every value the other way,
 * and it rebuilds the translation options and conflict rows only when a joined key string changes.
 * InitFileAreas registers each area's parts with FileAreas by column and order. Clicks, drops,
 * moves and hovers on the file areas are routed to the view model or to the card views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Theme.Controls;
using ValneLio.Live.Config;
using ValneLio.Live.Presentation;
using ValneLio.Live.Profile;
using ValneLio.Live.Session;
using ValneLio.Windows.Presentation;
using ValneLio.Windows.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace ValneLio.App.Settings;

/// <summary>The Live settings pane.</summary>
public sealed partial class LivePane
{
    /// <summary>"When should Live answer?" — the radios Live listens by, with its Hold control
    /// opening in place under "By itself".</summary>
    private ValneLio.App.Theme.Controls.GroupStackPanel AnswerWhenBlock()
    {
        var block = new ValneLio.App.Theme.Controls.GroupStackPanel { Spacing = 12, Margin = new Thickness(0, 26, 0, 0) };
        AutomationProperties.SetAutomationId(block, "liveModeAnswerWhen");
        AutomationProperties.SetName(block, "When should Live answer?");
        block.Children.Add(new SectionHeading(16) { Title = "When should Live answer?", Subtitle = "Live listens for the other person’s questions. The line above updates as you choose." });
        // Hold writes HoldHalfFinished only when no redraw is applying values and a view model
        // exists, so setting IsOn from ApplyAnswers does not write the value back.
        _holdRow.Toggled += (_, on) => { if (!_applying && _vm is { } vm) vm.HoldHalfFinished = on; };
        // Each option carries its own extra control: the hold row sits under "auto" and
        // _answerNowHost sits under "key".
        _answerWhen.Add("auto", "liveModeAnswerWhen_auto", "By itself",
            "Live answers as soon as it hears a question. You don’t press anything.", "\uE945", _holdRow);
        _answerWhen.Add("key", "liveModeAnswerWhen_key", "Only when I press a key",
            "Live stays quiet until you ask it to answer what was just said.", "\uE765", _answerNowHost);
        // Has no _applying guard, unlike the toggle handlers; the only check is that a view model
        // exists.
        _answerWhen.SelectionChanged += (_, id) =>
        {
            if (_vm is not { } vm) return;
            // Moving to any option other than "key" cancels a key recording that may be in
            // progress, before AutoAnswer changes.
            if (id != "key") vm.CancelRecording();
            vm.AutoAnswer = id == "auto";
        };
        block.Children.Add(_answerWhen);
        return block;
    }

    /// <summary>The collapsed group at the bottom of the pane — options most people
    /// set once and forget.</summary>
    private StackPanel RarelyChangedBlock()
    {
        var block = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
        var label = new LiveRowLabel { Label = "Rarely changed", Description = "Click-through, teleprompter hotkeys" };
        label.HideFromAutomation(); // the button is the row
        var body = new Grid { ColumnSpacing = 8 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The chevron turns about its centre. SetRarelyChangedOpen casts RenderTransform back to
        // RotateTransform, so it must stay that type.
        _rarelyChevron.RenderTransformOrigin = new Point(0.5, 0.5);
        _rarelyChevron.RenderTransform = new RotateTransform();
        Grid.SetColumn(_rarelyChevron, 1);
        body.Children.Add(label);
        body.Children.Add(_rarelyChevron);
        _rarelyButton.Content = body;
        _rarelyButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        _rarelyButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _rarelyButton.Background = ValneLio.App.Theme.Controls.SettingsControls.Clear;
        _rarelyButton.Padding = new Thickness(0, 13, 0, 13);
        AutomationProperties.SetAutomationId(_rarelyButton, "liveModeRarelyChangedRow");
        AutomationProperties.SetName(_rarelyButton, "Rarely changed");
        AutomationProperties.SetHelpText(_rarelyButton, "Click-through, teleprompter hotkeys");
        // Each click flips the current _rarelyOpen state and animates only the opening.
        _rarelyButton.Click += (_, _) => SetRarelyChangedOpen(!_rarelyOpen, animate: true);
        var chrome = new ValneLio.App.Theme.Controls.LiveRowChrome { Body = _rarelyButton };
        block.Children.Add(chrome);
        _clickRow.Toggled += (_, on) => { if (!_applying && _vm is { } vm) vm.ClickThrough = on; };
        _rarelyBody.Children.Add(_clickRow);
        // The hotkeys row does not expand anything here; it navigates to the teleprompter hotkeys
        // sub-page.
        _hotkeysRow.Invoked += (_, _) => Open(LiveSubPage.TeleprompterHotkeys);
        _rarelyBody.Children.Add(_hotkeysRow);
        block.Children.Add(_rarelyBody);
        // The chevron brush is looked up from theme resources relative to block through
        // FollowTheme, rather than set once as a fixed colour.
        SettingsControls.FollowTheme(block, () =>
            _rarelyChevron.Foreground = ValneLio.App.Theme.ThemeBrushes.Get(block, "TextTertiaryBrush"));
        // Starts collapsed without animation. This also sets the button's Value and automation
        // item status to "Collapsed" from the start.
        SetRarelyChangedOpen(false, animate: false);
        return block;
    }

    /// <summary>
    /// Lets tests expand the group at once, without waiting on a storyboard.
    /// </summary>
    internal void OpenRarelyChangedForTesting() => SetRarelyChangedOpen(true, animate: false);

    /// <summary>
    /// Sets state, the spoken "Expanded"/"Collapsed" status, the chevron angle (90 when open, 0
    /// when closed) and body visibility before any animation, so the pane is correct even when no
    /// animation runs.
    /// </summary>
    private void SetRarelyChangedOpen(bool open, bool animate)
    {
        _rarelyOpen = open;
        _rarelyButton.Value = open ? "Expanded" : "Collapsed";
        AutomationProperties.SetItemStatus(_rarelyButton, _rarelyButton.Value);
        ((RotateTransform)_rarelyChevron.RenderTransform).Angle = open ? 90 : 0;
        _rarelyBody.Visibility = Shown(open);
        // Closing, a call with animate false, or a pane that isn't loaded yet ends here with only
        // the visibility change.
        if (!open || !animate || !IsLoaded) return;
        var opacity = new DoubleAnimation { From = 0, To = 1 };
        Storyboard.SetTarget(opacity, _rarelyBody);
        Storyboard.SetTargetProperty(opacity, "Opacity");
        var board = new Storyboard();
        opacity.Duration = new Duration(ChoiceCardLogic.Duration);
        // With reduce-motion on, the same fade runs for the shorter
        // ChoiceCardLogic.ReducedDuration.
        if (ValneLio.App.Theme.ValneLioTheme.ReduceMotion) opacity.Duration = new Duration(ChoiceCardLogic.ReducedDuration);
        board.Children.Add(opacity);
        // Stopping a storyboard returns Opacity to its base value, so it is pinned at 1 afterwards
        // to keep the body visible.
        board.Completed += (_, _) =>
        {
            board.Stop();
            _rarelyBody.Opacity = 1;
        };
        board.Begin();
    }

    /// <summary>Redraws every setting from the live <see cref="LiveSettingsViewModel"/>.</summary>
    private void ApplyAnswers(LiveSettingsViewModel vm)
    {
        _answersHeader.Subtitle = vm.AreaSubtitle(LiveSubTab.Responses);
        _languageMenu.Apply(vm.SpeechLanguage, vm.SpeechLocale, vm.SpeechFlagLocale, vm.SpeechRegions, vm.LanguageLocked);
        // The row description appears only while the language is locked; null clears it again when
        // it unlocks.
        _languageRow.Description = vm.LanguageLocked ? LivePaneLogic.LanguageHelp(true) : null;
        ToolTipService.SetToolTip(_languageRow, vm.LanguageLocked ? vm.LanguageHelp : null);
        _answersSetupBanner.Root.Visibility = Shown(vm.SetupBannerInSettings);
        // The banner is filled only while it is visible.
        if (vm.SetupBannerInSettings) _answersSetupBanner.Apply(vm);

        _styleRow.Description = vm.AnswerStyleHelper;
        // The style index is mapped to its id through AnswerStyleIds before selection.
        _styleRow.SelectedId = IdAt(LiveSettingsViewModel.AnswerStyleIds, vm.AnswerStyleIndex);
        _showInRow.SelectedId = LivePaneLogic.OptionId(vm.ShowAnswersIn);

        var translation = vm.TranslationMenu;
        // The key is built from option ids only, e.g. ids "off" and "es" give "off|es". The
        // Options list is replaced only when this key changes, so label-only changes keep the
        // existing list.
        var translationKey = string.Join("|", translation.Select(o => o.Item1));
        if (translationKey != _translationKey)
        {
            _translationKey = translationKey;
            _translationRow.Options = new List<AppDropdownOption>(translation.Select(o => new AppDropdownOption(o.Item1, o.Item2)));
        }
        // Selection and helper text are reapplied on every redraw, whether or not the list was
        // rebuilt.
        _translationRow.SelectedId = vm.TranslationId;
        _translationRow.Description = vm.TranslationHelper;

        _answersAdvancedRow.Summary = vm.AdvancedSummary;

        // ── Teleprompter.
        var live = vm.CurrentLive;
        _answeringNow.Show(
            LivePaneLogic.AnsweringRightNow(live),
            LivePaneLogic.AnsweringTypingKey(live),
            LivePaneLogic.AnsweringFlashKey(live),
            LivePaneLogic.AnsweringRightNowSpoken(live));
        _sample.Show(LivePaneLogic.SampleTeleprompter(live.PhraseSize, live.ContextLines), live.ShowLiveTranscript);
        _sampleCaption.Text = LivePaneLogic.TeleprompterSampleText(live.Advance);
        // ??= fills the segment items only on the first apply; later redraws only move the
        // selection.
        _advanceSegments.Items ??= vm.AdvanceOptions.ToList();
        _advanceSegments.SelectedIndex = vm.AdvanceIndex;
        _sizeSegments.Items ??= vm.PhraseSizeOptions.ToList();
        _sizeSegments.SelectedIndex = vm.PhraseSizeIndex;
        // ContextLines counts from 1 and the segments index from 0, so 2 context lines selects
        // index 1.
        _linesSegments.SelectedIndex = vm.ContextLines - 1;
        _transcriptToggle.IsOn = vm.ShowLiveTranscript;

        // ── Rarely changed.
        _answerWhen.SelectedId = vm.AutoAnswer ? "auto" : "key";
        _holdRow.IsOn = vm.HoldHalfFinished;

        _clickRow.IsOn = vm.ClickThrough;

        _hotkeysRow.Summary = vm.TeleprompterHotkeysSummary;
        // Hotkey rows whose action has no view in _hotkeyRows are skipped.
        foreach (var row in vm.HotkeyRows)
            if (_hotkeyRows.TryGetValue(row.Action, out var view)) view.Show(vm, row);

        var conflicts = vm.HotkeyConflicts;
        // Visibility follows the count on every redraw, but the rows are rebuilt only when the
        // newline-joined conflict text differs from the previous key.
        _conflicts.Visibility = Shown(conflicts.Count > 0);
        var conflictsKey = string.Join("\n", conflicts);
        if (conflictsKey != _conflictsKey)
        {
            _conflictsKey = conflictsKey;
            _conflicts.Children.Clear();
            foreach (var line in conflicts)
            {
                var row = WarningRow(LibraryIcons.Warning, out var text, 12);
                text.Text = line;
                _conflicts.Children.Add(row);
            }
            // Screen readers get all conflict lines as one space-joined help text.
            AutomationProperties.SetHelpText(_conflicts, string.Join(" ", conflicts));
        }
        var refusal = vm.TeleprompterRefusal;
        _hotkeyProblem.Visibility = Shown(refusal != null);
        // A null refusal hides the line and clears its text.
        _hotkeyProblem.Text = refusal ?? "";
        _hotkeyProblem.Foreground = ValneLio.App.Theme.ThemeBrushes.Get(this, "WarningBrush");
        // Restore is available only while the hotkeys differ from their defaults.
        _restoreHotkeys.IsEnabled = !vm.TeleprompterHotkeysAreDefaults;
    }

    /// <summary>Which area owns a drop — About-me on the left, role-specific on the right.</summary>
    private static int ColumnOf(ContextFileKind kind) => kind == ContextFileKind.Role ? 1 : 0;
    /// <summary>
    /// These helpers return theme resource keys, not brushes. Role gets the Role keys and any other
    /// kind gets the About/accent keys.
    /// </summary>
    private static string Tint(ContextFileKind kind) => kind == ContextFileKind.Role ? "MarkStemBrush" : "AccentFillBrush";

    private static string TileFill(ContextFileKind kind) => kind == ContextFileKind.Role ? "FileRoleTileBrush" : "FileAboutTileBrush";
    private static string AreaFill(ContextFileKind kind) => kind == ContextFileKind.Role ? "FileRoleAreaBrush" : "FileAboutAreaBrush";
    private static string AreaBorder(ContextFileKind kind) => kind == ContextFileKind.Role ? "FileRoleBorderBrush" : "FileAboutBorderBrush";

    /// <summary>
    /// Builds the AboutMe and Role areas in that order and stores them in _areas. Each area adds
    /// its ground, header and add button to FileAreas in its column, with the ground alone passed
    /// true and order 0. The hint then goes into column 0.
    /// </summary>
    private void InitFileAreas()
    {
        foreach (var kind in new[] { ContextFileKind.AboutMe, ContextFileKind.Role })
        {
            var area = BuildArea(kind);
            _areas[kind] = area;
            var column = ColumnOf(kind);
            FileAreas.Add(area.Ground, new FileAreasPanel.Slot(column, true, 0, null));
            FileAreas.Add(area.Header, new FileAreasPanel.Slot(column, false, OrderHeader, null));
            FileAreas.Add(area.Add, new FileAreasPanel.Slot(column, false, OrderAdd, null));
        }
        BuildHint();
        FileAreas.Add(_hint, new FileAreasPanel.Slot(0, false, OrderHint, null));

        // Move requests are dropped while no view model is attached.
        FileAreas.MoveRequested += id => _vm?.MoveFile(id);
        FileAreas.HoverChanged += hovered =>
        {
            // Only the hovered card's highlight is shown; every other card's Hot opacity is set to
            // 0.
            foreach (var (id, card) in _cardViews) card.Hot.Opacity = id == hovered ? 1 : 0;
        };
    }

    /// <summary>
    /// Assembles one file area and returns its parts for InitFileAreas and later theming. panel is
    /// true only for the Role kind, and pointer (10) serves as both the corner radius and the add
    /// card's vertical padding.
    /// </summary>
    private AreaParts BuildArea(ContextFileKind kind)
    {
        const double pointer = 10;
        var panel = kind == ContextFileKind.Role;

        // The ground takes no hit tests.
        var ground = new GroupGrid
        {
            CornerRadius = new CornerRadius(pointer),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
        };
        AutomationProperties.SetAutomationId(ground, panel ? "liveModeRoleFiles" : "liveModeAboutFiles");
        AutomationProperties.SetName(ground, LiveSettingsViewModel.FileKindTitle(kind));

        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = new FontIcon { Glyph = panel ? "\uE821" : "\uE77B", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var tile = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(7), VerticalAlignment = VerticalAlignment.Top, Child = icon };
        AutomationProperties.SetAccessibilityView(tile, AccessibilityView.Raw);
        header.Children.Add(tile);

        var text = new StackPanel { Spacing = 2 };
        var title = new TextBlock { Text = LiveSettingsViewModel.FileKindTitle(kind), FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level4);
        var helper = new TextBlock { Text = LiveSettingsViewModel.FileAreaHelper(kind), FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        text.Children.Add(title);
        text.Children.Add(helper);
        Grid.SetColumn(text, 1);
        header.Children.Add(text);

        // Dash lengths are in multiples of the stroke thickness, so with 1.5 thickness the dashes
        // are 5 and the gaps 4 pixels.
        var addCard = new Rectangle
        {
            RadiusX = 9, RadiusY = 9,
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 10.0 / 3, 8.0 / 3 },
            IsHitTestVisible = false,      // taps pass through to the button below
        };

        var plus = new FontIcon { Glyph = "\uE710", FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAccessibilityView(plus, AccessibilityView.Raw);
        var lead = new TextBlock { Text = LiveSettingsViewModel.AddFilesTitleFor(kind), FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.Medium };
        var signInLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        signInLine.Children.Add(plus);
        signInLine.Children.Add(lead);
        var hintLine = new TextBlock
        {
            Text = LiveSettingsViewModel.DropHint, FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var body = new StackPanel { Spacing = 2, Padding = new Thickness(12, pointer, 12, pointer), HorizontalAlignment = HorizontalAlignment.Stretch };
        body.Children.Add(signInLine);
        body.Children.Add(hintLine);

        // A transparent background, unlike none, makes the whole grid take pointer input, not just
        // its text.
        var addContent = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        addContent.Children.Add(addCard);
        addContent.Children.Add(body);

        // AllowDrop lets files dragged from outside land on the add button itself.
        var add = new Button { Style = (Style)Application.Current.Resources["ValneLioBareButtonStyle"], Content = addContent, AllowDrop = true, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetAutomationId(add, panel ? "liveModeAddRoleFilesButton" : "liveModeAddFilesButton");
        AutomationProperties.SetName(add, LiveSettingsViewModel.AddFilesTitleFor(kind));

        add.Click += async (_, _) => await PickFilesAsync(kind);
        // Every drag over the button is offered Copy; the Drop handler decides whether anything is
        // added.
        add.DragOver += (_, e) => e.AcceptedOperation = DataPackageOperation.Copy;
        // A drop does nothing without a view model or while CanAddFiles is false. Otherwise the
        // storage item paths are added to this area's kind inside WithApplyingAsync.
        add.Drop += async (_, e) => { if (_vm is not { CanAddFiles: true } vm) return; var items = await e.DataView.GetStorageItemsAsync(); await WithApplyingAsync(() => vm.AddFilesAsync(items.Select(i => i.Path).ToArray(), kind)); };

        // The argument order must match AreaParts' parameters; several share a type, so swapping
        // them would still compile.
        return new AreaParts(ground, header, tile, icon, add, addCard, lead, plus, hintLine, title, helper);
    }
}
