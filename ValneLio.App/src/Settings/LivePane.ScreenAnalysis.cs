using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Theme.Controls;
using ValneLio.Live.Presentation;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Settings;

/// <summary>The Live analysis pane — the on-screen text recognition status, what sets a capture
/// off, and the Right now block. Built in code like the rest of the settings editors.</summary>
public sealed partial class LivePane : UserControl
{
    /// <summary>
    /// Builds the dwell row: a heading with the current value, a description, and the slider above
    /// its min and max scale labels.
    /// </summary>
    private StackPanel WaitRow()
    {
        var label = SettingsControls.Text(14, null, strong: false);
        label.Text = "Wait before capturing";       // not a multi-line slider header label — screen readers read it out of context
        // Hidden from the automation tree because the slider carries the same name itself, so
        // screen readers hear it once, on the control.
        AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
        _dwellValue.FontFamily = SettingsControls.CodeFont;
        _dwellValue.VerticalAlignment = VerticalAlignment.Bottom;
        AutomationProperties.SetAutomationId(_dwellValue, "dwellValue");
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_dwellValue, 1);
        head.Children.Add(label); head.Children.Add(_dwellValue);
        var description = SettingsControls.Text(12.5, null, strong: true);
        description.Text = "How long the pointer rests in the corner first. A little longer avoids captures you didn’t mean.";
        AutomationProperties.SetAutomationId(_dwellSlider, "dwellSlider");
        AutomationProperties.SetName(_dwellSlider, "Wait before capturing");
        AutomationProperties.SetHelpText(_dwellSlider, "How long the pointer rests in the corner first. A little longer avoids captures you didn’t mean.");
        // Setting Value from code also raises ValueChanged, so while _applying is set nothing is
        // sent back to the view-model as a preview.
        _dwellSlider.ValueChanged += (_, e) => { if (!_applying) _settings?.Analyse.Trigger.PreviewDwell(e.NewValue); };
        // Committed once when the slider gesture ends; ValueChanged only previews.
        SliderGesture.OnEnd(_dwellSlider, () => _settings?.Analyse.Trigger.CommitDwellAsync());
        var scaleRow = new Grid();
        var scaleMin = SettingsControls.Text(11, null, strong: false);
        scaleMin.Text = LivePaneLogic.DwellLabel(0);
        var scaleMax = SettingsControls.Text(11, null, strong: false);
        scaleMax.Text = "2 s";
        scaleMax.HorizontalAlignment = HorizontalAlignment.Right;
        scaleRow.Children.Add(scaleMin);
        scaleRow.Children.Add(scaleMax);
        // The slider names the control; these tick labels are visual scale hints only.
        AutomationProperties.SetAccessibilityView(scaleRow, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(scaleMin, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(scaleMax, AccessibilityView.Raw);
        var sliderStack = new StackPanel { Spacing = 4 };
        sliderStack.Children.Add(_dwellSlider);
        sliderStack.Children.Add(scaleRow);
        var row = new StackPanel { Spacing = 8, Padding = new Thickness(0, 0, 4, 0) };  // 4 px off the right so the slider cap clears the "2 s" label
        row.Children.Add(head); row.Children.Add(description); row.Children.Add(sliderStack);
        SettingsControls.FollowTheme(row, () =>
        {
            label.Foreground = ValneLio.App.Theme.ThemeBrushes.Get(row, "TextPrimaryBrush");
            _dwellValue.Foreground = ValneLio.App.Theme.ThemeBrushes.Get(row, "AccentFillBrush");
            description.Foreground = ValneLio.App.Theme.ThemeBrushes.Get(row, "TextSecondaryBrush");
            scaleMin.Foreground = ValneLio.App.Theme.ThemeBrushes.Get(row, "TextTertiaryBrush");
            scaleMax.Foreground = ValneLio.App.Theme.ThemeBrushes.Get(row, "TextTertiaryBrush");
        });
        return row;
    }

    /// <summary>
    /// Copies the view-model state onto every control in the pane, so it can be called again after
    /// any change.
    /// </summary>
    private void ApplyScreenAnalysis(SettingsViewModel settings)
    {
        var analyse = settings.Analyse;
        var trigger = analyse.Trigger;
        // The OCR status line: a colour dot + the plain-words sentence from the view-model,
        // and — only when there's something to show — the warm-up row.
        _ocrStatus.Text = analyse.OcrStatusText;
        _ocrStatus.Foreground = ValneLio.App.Theme.ThemeBrushes.Get(this, "TextSecondaryBrush");
        _ocrLine.Visibility = Shown(analyse.OcrStatusVisible);
        // This must be set before the margin below reads _ocrBlock.Visibility. The block stays
        // visible for the warm-up row alone, even when the status line is hidden.
        _ocrBlock.Visibility = Shown(analyse.OcrStatusVisible || analyse.WarmUpRow.IsVisible);
        _ocrDot.Fill = ValneLio.App.Theme.ThemeBrushes.Get(this, analyse.OcrUnavailable ? "WarningBrush" : "AccentDotBrush");
        // The "Right now" block sits 18px below the OCR block when there is one, 26px
        // otherwise — so it never crowds a status line that isn't there.
        _captureNow.Root.Margin = new Thickness(0, _ocrBlock.Visibility == Visibility.Visible ? 18 : 26, 0, 0);
        // Read once so the visible labels, the spoken text and the slider all show the same value.
        var dwell = trigger.DwellSeconds;
        _captureNow.Show(
            LivePaneLogic.ScreenCaptureRightNow(trigger.Mode, trigger.Corner, dwell, trigger.HotKey),
            LivePaneLogic.ScreenCaptureTypingKey(trigger.Mode, trigger.Corner, trigger.HotKey),
            LivePaneLogic.ScreenCaptureFlashKey(dwell),
            LivePaneLogic.ScreenCaptureRightNowSpoken(trigger.Mode, trigger.Corner, dwell, trigger.HotKey));
        // These ids have to match the ids the activation selector was given for its two choices.
        _activation.SelectedId = trigger.IsShortcut ? "hotkey" : "corner";
        _activation.Value = LivePaneLogic.ScreenAnalysisStatus(trigger.Mode);
        _cornerPicker.Corner = trigger.Corner;
        // Redraw the capture keys only when no recording is in flight — a redraw
        // mid-recording must never blow away a combination being captured.
        if (_shortcutRecorder is null || !_shortcutRecorder.IsRecording)
            _keyCards.KeyCards.HotKey = trigger.HotKey;
        // The helper text follows the same recording state as the guard above, so it changes to
        // the recording hint as soon as capture starts.
        _keyCards.Helper = _shortcutRecorder is not null && _shortcutRecorder.IsRecording ? ShortcutRecordingHelp : ShortcutIdleHelp;
        _dwellSlider.Value = dwell;
        _dwellValue.Text = LivePaneLogic.DwellLabel(dwell);
        AutomationProperties.SetItemStatus(_dwellSlider, LivePaneLogic.DwellLabel(dwell));   // not a bare number
        _triggerError.Text = trigger.ErrorText ?? "";
        // Visibility follows HasError rather than whether the text is empty.
        _triggerError.Visibility = Shown(trigger.HasError);
        _triggerError.Foreground = ValneLio.App.Theme.ThemeBrushes.Get(this, "WarningBrush");
    }

    private void ShowShortcutProblem(string? message)
    {
        _shortcutProblem.Text = message ?? "";
        // Only null hides the line; an empty message still shows it and is announced.
        _shortcutProblem.Visibility = Shown(message != null);
        _shortcutProblem.Foreground = ValneLio.App.Theme.ThemeBrushes.Get(this, "WarningBrush");
        if (message is null) return;
        // An element may have no automation peer yet, so one is created to make the announcement
        // possible.
        var peer = FrameworkElementAutomationPeer.FromElement(_shortcutProblem) ?? FrameworkElementAutomationPeer.CreatePeerForElement(_shortcutProblem);
        // ImportantMostRecent with a fixed activity id lets a newer problem replace an earlier one
        // still waiting to be read.
        peer?.RaiseNotificationEvent(AutomationNotificationKind.Other, AutomationNotificationProcessing.ImportantMostRecent,
            message, "ShortcutRecorderProblem");
    }
}
