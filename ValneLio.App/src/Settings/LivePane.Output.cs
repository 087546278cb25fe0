/*
 * Builds the output and Ask Screen sections of the live settings pane in code and copies
 * view-model state into them. OnThisComputer and OnYourPhone assemble the cards and wire each
 * control to a setter on _settings?.Output, so nothing is saved while no settings object is
 * attached. ApplyOutput then pushes the current SettingsViewModel into those same fields; the
 * toggle, slider and corner handlers skip their saves while the shared _applying flag is set.
 * Slider moves only preview a value, and the end of a drag commits it. BuildScreenAnalysis adds
 * the Ask Screen page with its trigger choices and shortcut recorder.
 */
using System.Linq;
using ValneLio.Core.Models;
using ValneLio.Live.Presentation;
using ValneLio.Windows.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Thickness = Microsoft.UI.Xaml.Thickness;
using ValneLio.App.Theme.Controls;
using static ValneLio.App.Theme.Controls.SettingsControls;
using static ValneLio.App.Theme.ThemeBrushes;

namespace ValneLio.App.Settings;
/// <summary>Show answers and Ask Screen. One page; the settings it owns live here.</summary>
public sealed partial class LivePane
{
    /// <summary>
    /// Builds the on-this-computer column from top to bottom: the preview, the position grid with
    /// its reset button, the timing and appearance cards side by side, and a ruled block of
    /// footnotes.
    /// </summary>
    StackPanel OnThisComputer()
    {
        var body = new StackPanel { Spacing = 16, Padding = new Thickness(0, 0, 4, 0) };

        body.Children.Add(_preview);
        // The grid place the next card opens at. Setting Selected from ApplyOutput raises no
        // SelectionChanged, so only a pick saves.
        AutomationProperties.SetAutomationId(_position, "outputPositionGrid");
        // The returned task is discarded, so the handler does not wait for the save to finish.
        _position.SelectionChanged += (_, position) => _ = _settings?.Output.SetPositionAsync(position);
        body.Children.Add(_position);
        // Starts collapsed. ApplyOutput shows it only while output.ShowsResetPosition is true.
        _resetPosition.Visibility = Visibility.Collapsed;
        _resetPosition.Click += (_, __) => _settings?.Output.ResetCardPosition();
        body.Children.Add(_resetPosition);

        // Timing and appearance are two cards — answering for a while, and how it looks.
        var timing = new GroupStackPanel { Spacing = 16 };
        AutomationProperties.SetAutomationId(timing, "outputPlacementCard");
        AutomationProperties.SetName(timing, "Timing");
        var closeLabel = new LiveRowLabel { Label = "Close by itself", Description = "Off keeps each answer until you close it" };
        closeLabel.HideFromAutomation();
        // A star column for the label and an auto column for the toggle keep the toggle at its
        // natural width against the right edge.
        var closeRow = new Grid { ColumnSpacing = 8 };
        closeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        closeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_closeToggle, 1);
        closeRow.Children.Add(closeLabel);
        closeRow.Children.Add(_closeToggle);
        // The _applying check stops a programmatic IsOn change in ApplyOutput from being saved
        // back as if the user had flipped it.
        _closeToggle.Toggled += (_, on) => { if (!_applying) _ = _settings?.Output.SetCloseAutomaticallyAsync(on); };
        timing.Children.Add(closeRow);
        // This label is a field rather than a local because ApplyOutput dims it along with the
        // value when the slider is disabled.
        _secondsLabel.Text = "Stay for";
        timing.Children.Add(SliderBlock(_secondsLabel, "Stay for", _secondsValue, _secondsSlider, "resultSecondsSlider"));

        var look = new GroupStackPanel { Spacing = 16 };
        AutomationProperties.SetAutomationId(look, "outputAppearanceCard");
        AutomationProperties.SetName(look, "Appearance");
        var opacityLabel = Text();
        opacityLabel.Text = "Background opacity";
        look.Children.Add(SliderBlock(opacityLabel, "Background opacity",
            _opacityValue, _opacitySlider, "backgroundOpacitySlider"));
        var scaleLabel = Text();
        scaleLabel.Text = "Text size";
        look.Children.Add(SliderBlock(scaleLabel, "Text size",
            _textScaleValue, _textScaleSlider, "overlayTextScaleSlider"));

        // The two cards sit side by side on the page rather than one above the other.
        var grid = new Grid { ColumnSpacing = 24 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Only the look card needs a column set, because timing stays in column 0 by default. With
        // two equal star columns, each card gets half the width.
        Grid.SetColumn(look, 1);
        grid.Children.Add(timing);
        grid.Children.Add(look);
        body.Children.Add(grid);

        // Each drag step previews the value without saving it. The _applying guard keeps
        // ApplyOutput's own Value assignments from starting previews.
        _secondsSlider.ValueChanged += (_, e) => { if (!_applying) _settings?.Output.PreviewResultSeconds(e.NewValue); };
        _opacitySlider.ValueChanged += (_, e) => { if (!_applying) _settings?.Output.PreviewOpacity(e.NewValue); };
        _textScaleSlider.ValueChanged += (_, e) => { if (!_applying) _settings?.Output.PreviewTextScale(e.NewValue); };
        // The save happens once, when the slider gesture ends, so a drag writes a single final
        // value instead of one value per step.
        SliderGesture.OnEnd(_secondsSlider, () => _settings?.Output.CommitResultSecondsAsync());
        SliderGesture.OnEnd(_opacitySlider, () => _settings?.Output.CommitOpacityAsync());
        SliderGesture.OnEnd(_textScaleSlider, () => _settings?.Output.CommitTextScaleAsync());

        var footnotes = new StackPanel { Spacing = 6 };
        // The note is a field because ApplyOutput shows it only when output.ShowsContrastNote is
        // true.
        _contrastNote.Text = OutputViewModel.ContrastNote;
        AutomationProperties.SetAutomationId(_contrastNote, "overlayContrastNote");
        var follows = Text(12, secondary: true);
        follows.Text = "Answers follow ValneLio’s light or dark appearance.";
        AutomationProperties.SetAutomationId(follows, "overlayAppearanceFootnote");
        var opaque = Text(12, secondary: true);
        opaque.Text = "Stays opaque when transparency effects are off.";
        footnotes.Children.Add(_contrastNote);
        footnotes.Children.Add(follows);
        footnotes.Children.Add(opaque);
        // A Border with only a top thickness draws one line above the footnotes. Its brush is set
        // in the theme callback below.
        var rule = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 12, 0, 12),
            Child = footnotes };
        body.Children.Add(rule);
        // The brushes are looked up by key from body inside the callback, so the colours follow
        // the theme instead of being fixed when the page is built.
        FollowTheme(body, () =>
        {
            _contrastNote.Foreground = Get(body, "WarningBrush");
            follows.Foreground = Get(body, "TextTertiaryBrush");
            opaque.Foreground = Get(body, "TextTertiaryBrush");
            rule.BorderBrush = Get(body, "SurfaceCardBorderBrush");
        });
        return body;
    }

    /// <summary>A labelled slider with its value at the right.</summary>
    /// <remarks>The name is spoken by the SLIDER — and the label is hidden from
    /// automation, or a screen reader says it twice.</remarks>
    static StackPanel SliderBlock(TextBlock label, string name, TextBlock value, Slider slider, string sliderId)
    {
        // Raw view takes the label out of the control view, so the slider's own name is the only
        // one announced.
        AutomationProperties.SetAccessibilityView(label, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        AutomationProperties.SetAutomationId(slider, sliderId);
        AutomationProperties.SetName(slider, name);
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The value sits in the auto column, so a longer value text takes width from the label
        // column, not from itself.
        Grid.SetColumn(value, 1);
        head.Children.Add(label);
        head.Children.Add(value);
        // The gap between the header row and the slider uses the shared PointerHeight value.
        var block = new StackPanel { Spacing = PointerHeight };
        block.Children.Add(head);
        block.Children.Add(slider);
        FollowTheme(block, () =>
        {
            label.Foreground = Get(block, "TextPrimaryBrush");
            value.Foreground = Get(block, "AccentFillBrush");
        });
        return block;
    }

    /// <summary>
    /// Builds the output device card: a summary row holding the phone title and detail, followed by
    /// the fallback-to-screen toggle.
    /// </summary>
    GroupStackPanel OnYourPhone()
    {
        var body = new GroupStackPanel();
        AutomationProperties.SetAutomationId(body, "outputDeliveryCard");
        AutomationProperties.SetName(body, "Output device");

        AutomationProperties.SetAutomationId(_phoneSummary, "companionOutputSummary");
        // Spoken once by the summary's automation name: Raw keeps the two TextBlocks'
        // text out of the peer tree instead of repeating it.
        AutomationProperties.SetAccessibilityView(_phoneTitle, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_phoneDetail, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        _phoneSummary.Children.Add(_phoneTitle);
        _phoneSummary.Children.Add(_phoneDetail);
        // The row has a description and no hover state, because the summary is read-only text.
        var phoneRow = new LiveRowChrome { HasDescription = true, Hoverable = false, Body = _phoneSummary };
        body.Children.Add(phoneRow);

        // The same _applying guard as the close toggle, so a programmatic IsOn change is not saved
        // again.
        _fallbackRow.Toggled += (_, on) => { if (!_applying) _ = _settings?.Output.SetFallbackToScreenAsync(on); };
        body.Children.Add(_fallbackRow);
        FollowTheme(body, () =>
        {
            _phoneTitle.Foreground = Get(body, "TextPrimaryBrush");
            _phoneDetail.Foreground = Get(body, "TextSecondaryBrush");
        });
        return body;
    }

    /// <summary>
    /// Copies the whole output state into the controls. It reads settings.Output,
    /// settings.OutputDevice and the Analyse trigger, and it derives every device-related line from
    /// EffectiveTarget rather than the stored choice.
    /// </summary>
    void ApplyOutput(SettingsViewModel settings)
    {
        var output = settings.Output;
        var delivery = settings.OutputDevice;
        var trigger = settings.Analyse.Trigger;
        var target = output.EffectiveTarget;
        // keepUntilDismissed is the inverse of CloseAutomatically. With automatic closing off, it
        // is passed as true, and resultSeconds is still handed over.
        var parts = LivePaneLogic.OutputRightNow(target, keepUntilDismissed: !output.CloseAutomatically,
            resultSeconds: output.ResultSeconds, fallbackToScreen: output.FallbackToScreen);
        // What the page reads for device — never the stored target, which loses on a
        // phone-only computer.
        _outputNow.Show(parts, LivePaneLogic.OutputTypingKey(target, output.FallbackToScreen),
            LivePaneLogic.OutputFlashKey(output.ResultSeconds, !output.CloseAutomatically),
            LivePaneLogic.Text(parts));

        // An output error wins over a delivery error. When both are null, the text is empty and
        // the line is collapsed.
        var problem = output.ErrorText ?? delivery.ErrorText;
        _outputError.Text = problem ?? "";
        _outputError.Visibility = Shown(problem != null);
        _outputError.Foreground = Get(this, "WarningBrush");

        // The heading sub-line, automation id and name follow whether the device choice is shown.
        _deviceHeading.Subtitle = delivery.IsVisible
            ? delivery.Helper
            : "The line above updates as you change things.";
        // When the device choice is hidden, an empty id and name leave the heading host without an
        // automation identity.
        AutomationProperties.SetAutomationId(_deviceHeadingHost, delivery.IsVisible ? "outputDeviceCard" : "");
        AutomationProperties.SetName(_deviceHeadingHost, delivery.IsVisible ? "Output device" : "");
        // With the choice hidden, only Mac is offered. That list lacks IPhone, so the phone card
        // below is collapsed.
        _shownTargets = delivery.IsVisible ? delivery.Options : new[] { OutputTarget.Mac };
        // The phone card may not exist yet, so its visibility is only set once it has been
        // created.
        if (_phoneCard != null)
            _phoneCard.Visibility = Shown(_shownTargets.Contains(OutputTarget.IPhone));
        _outputTargets.SelectedId = target.ToString();

        // Assigning Selected here raises no SelectionChanged, so reloading the state does not save
        // the position again.
        _position.Selected = output.Position;
        _resetPosition.Visibility = Shown(output.ShowsResetPosition);
        _closeToggle.IsOn = output.CloseAutomatically;
        _secondsSlider.Value = output.ResultSeconds;
        // When staying visible does not apply, the slider is disabled and its label and value are
        // dimmed to 0.55 opacity instead of being hidden.
        _secondsSlider.IsEnabled = output.StayVisibleEnabled;
        _secondsLabel.Opacity = output.StayVisibleEnabled ? 1d : 0.55;
        _secondsValue.Opacity = output.StayVisibleEnabled ? 1d : 0.55;
        _secondsValue.Text = output.StayVisibleText;
        // ItemStatus gives assistive technology the formatted value text alongside the raw slider
        // number.
        AutomationProperties.SetItemStatus(_secondsSlider, output.StayVisibleText);
        // Minimum is set before Value so that a value below the old minimum is not clamped before
        // the new range takes effect.
        _opacitySlider.Minimum = output.OpacityMinimum;
        _opacitySlider.Value = output.Opacity;
        _opacityValue.Text = output.OpacityText;
        AutomationProperties.SetItemStatus(_opacitySlider, output.OpacityText);
        _textScaleSlider.Value = output.TextScale;
        _textScaleValue.Text = output.TextScaleText;
        AutomationProperties.SetItemStatus(_textScaleSlider, output.TextScaleText);
        _contrastNote.Visibility = Shown(output.ShowsContrastNote);

        // The preview shows an answer under the trigger and output settings as they stand now.
        var effective = AppSettings.Defaults with
        {
            ActivationMode = trigger.Mode,
            Corner = trigger.Corner,
            DwellSeconds = trigger.DwellSeconds,
            HotKey = trigger.HotKey,
            BackgroundOpacity = output.Opacity,
            OverlayTextScale = output.TextScale,
        };
        // The preview takes the trigger and output values directly. The effective settings built
        // above are used only to produce the spoken line.
        _preview.Show(new OutputPreviewState(
            Mode: trigger.Mode,
            Corner: trigger.Corner,
            DwellSeconds: trigger.DwellSeconds,
            HotKey: trigger.HotKey,
            Dark: output.PreviewDark,
            Plate: output.PreviewPlate,
            TextScale: output.TextScale,
            KeepUntilDismissed: !output.CloseAutomatically,
            ResultSeconds: output.ResultSeconds,
            Spoken: LivePaneLogic.PreviewSpoken(effective)));

        _phoneTitle.Text = output.PhoneSummaryTitle;
        _phoneDetail.Text = output.PhoneSummaryDetail;
        // The automation name joins title and detail with ". ", so one announcement carries both
        // Raw text blocks.
        AutomationProperties.SetName(_phoneSummary, output.PhoneSummaryTitle + ". " + output.PhoneSummaryDetail);
        _fallbackRow.IsOn = output.FallbackToScreen;

        // Clipboard copy, press escape and click-through belong to Ask Screen; their row
        // only shows when the analysis offers it.
        _screenAdvancedRow.Visibility = Shown(settings.Analyse.ShowsAdvanced);
        var advanced = settings.Analyse.Advanced;
        _copyRow.IsOn = advanced.CopiesToClipboard;
        _escapeRow.IsOn = advanced.DismissWithEscape;
        _clickThroughRow.IsOn = advanced.ClickThrough;
        // The visibility follows advanced.HasError rather than whether ErrorText is empty.
        _advancedError.Text = advanced.ErrorText ?? "";
        _advancedError.Visibility = Shown(advanced.HasError);
        _advancedError.Foreground = Get(this, "WarningBrush");
    }
    /// <summary>Ask Screen — how a question is read off the screen and how a read is
    /// triggered.</summary>
    void BuildScreenAnalysis()
    {
        // Registers the Ask Screen page under its sub-tab key. Every element below is appended to
        // it in display order.
        var analyse = AddPage(PageKey(LiveSubTab.Analyse), "analysePane", LiveSubTabs.AreaTitle(LiveSubTab.Analyse));

        // The info button opens its bubble when hovered, without needing a click.
        _practiceInfo.OpensOnHover = true;
        // Below the mark, aligned to its right edge.
        _practiceInfo.Placement = FlyoutPlacementMode.BottomEdgeAlignedRight;

        // The text is long, so the bubble wraps it at a fixed width.
        _practiceInfo.TextMaxWidth = 320;
        _practiceInfo.TextAutomationId = "leetCodePrivacyDisclosure";
        _practiceInfo.Text = "For practice and mock interviews. Don’t use ValneLio during a real test or assessment, including on coding platforms like HackerRank or CodeChef. Each trigger sends the screenshot and the text read on this computer.";
        AutomationProperties.SetAutomationId(_practiceInfo, "analysePracticeWarningInfoButton");
        AutomationProperties.SetName(_practiceInfo, "Practice use and what is sent");
        analyse.Children.Add(Header(LiveSubTabs.AreaTitle(LiveSubTab.Analyse), "liveScreenAnalysisTitle",
            "Stuck on a practice question? ValneLio reads it off your screen and shows you the answer.",
            null, _practiceInfo));
        // The dot is Raw, so only the status text is read. The Polite live setting announces
        // status changes without interrupting current speech.
        AutomationProperties.SetAccessibilityView(_ocrDot, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        AutomationProperties.SetAutomationId(_ocrStatus, "ocrStatusRow");
        AutomationProperties.SetLiveSetting(_ocrStatus, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        _ocrLine.Children.Add(_ocrDot);
        _ocrLine.Children.Add(_ocrStatus);
        _ocrBlock.Children.Add(_warmUpRow);
        _ocrBlock.Children.Add(_ocrLine);
        analyse.Children.Add(_ocrBlock);
        _captureNow.Root.Margin = new Thickness(0, 26, 0, 0);
        analyse.Children.Add(_captureNow.Root);

        analyse.Children.Add(new SectionHeading(16)
        {
            Title = "How do you want to ask?",
            Subtitle = "Pick the way that suits you. The line above updates as you choose.",
            Margin = new Thickness(0, 26, 0, 0),
        });
        // The _applying guard stops a corner set while the state is being applied from being saved
        // back.
        _cornerPicker.CornerChosen += (_, corner) => { if (!_applying) _ = _settings?.Analyse.Trigger.SetCornerAsync(corner); };

        var corner = new StackPanel { Spacing = 18 };
        corner.Children.Add(_cornerPicker);
        corner.Children.Add(WaitRow());

        var record = Secondary("Record", "recordShortcut", "Record shortcut");
        // The button must take focus on a click, or the keys pressed next reach nobody.
        record.AllowFocusOnInteraction = true;
        // The recorder receives a getter for the trigger rather than the trigger itself, so it
        // reads _settings when it is used. The getter returns null until settings are attached.
        _shortcutRecorder = new CaptureShortcutRecorder(record,
            () => _settings?.Analyse.Trigger, _keyCards, ShowShortcutProblem, Apply);
        _keyCards.Trailing = record;
        // The shortcut problem line starts collapsed and lives inside the key cards, below the
        // recorded keys.
        _shortcutProblem.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(_shortcutProblem, "shortcutProblem");
        AutomationProperties.SetLiveSetting(_shortcutProblem, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        _keyCards.Children.Add(_shortcutProblem);

        _activation.Add("corner", "activationMode_corner", "Hot corner",
            "Move the pointer into a corner of the screen and leave it there. No keys, no clicks.",
            "\uE740", corner);
        _activation.Add("hotkey", "activationMode_hotkey", "Keyboard shortcut",
            "Press a few keys together. Nothing happens by accident.",
            "\uE765", _keyCards);
        // Leaving the shortcut mode cancels any recording in progress.
        _activation.SelectionChanged += (_, id) =>
        {
            // With no settings attached, a mode change is neither saved nor allowed to cancel a
            // recording.
            if (_settings is not { } s) return;
            // Any id other than "hotkey" is treated as the hot corner. For example, "corner"
            // cancels a running recording and saves HotCorner.
            if (id != "hotkey") _shortcutRecorder?.Cancel();
            _ = s.Analyse.Trigger.SetModeAsync(
                id == "hotkey" ? ActivationMode.Hotkey : ActivationMode.HotCorner);
        };
        _activation.Margin = new Thickness(0, 12, 0, 0);
        analyse.Children.Add(_activation);
        _triggerError.Margin = new Thickness(0, 12, 0, 0);
        AutomationProperties.SetAutomationId(_triggerError, "triggerError");
        // Assertive announces trigger errors right away, unlike the Polite status lines.
        AutomationProperties.SetLiveSetting(_triggerError, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Assertive);
        analyse.Children.Add(_triggerError);
        // The closing info line repeats the practice-only notice at the foot of the page, below
        // the trigger error.
        var foot = new InfoLine(new[]
        {
            "Only the display under the pointer is ever read",
            "For practice and mock interviews only. Don’t use ValneLio during a real test or assessment.",
        }) { Margin = new Thickness(0, 22, 0, 0) };
        AutomationProperties.SetAutomationId(foot, "screenCaptureFootLine");
        analyse.Children.Add(foot);
    }
}
