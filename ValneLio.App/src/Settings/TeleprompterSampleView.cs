using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Live.Presentation;

namespace ValneLio.App.Settings;

/// <summary>
/// A still of the teleprompter for the settings page: the line being read with its amber word,
/// the faded lines around it, and the caption strip when the live transcript is on.
/// </summary>
public sealed class TeleprompterSampleView : UserControl
{
    private readonly StackPanel _lines = new() { Spacing = 4 };
    private readonly TextBlock _caption = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Border _plate = new() { CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1.5), Padding = new Thickness(18, 10, 18, 10) };
    private TeleprompterSample? _sample;
    private bool _transcript;

    public TeleprompterSampleView()
    {
        IsTabStop = false;
        AutomationProperties.SetAutomationId(this, "liveTeleprompterSample");
        AutomationProperties.SetName(this, "Teleprompter preview");
        _plate.Child = new StackPanel { Spacing = 6, Children = { _lines, _caption } };
        Content = _plate;
        // Render looks up every brush again each time it runs, which is why it is the callback
        // given here.
        SettingsControls.FollowTheme(this, Render);
    }

    public void Show(TeleprompterSample sample, bool transcript)
    {
        _sample = sample;
        _transcript = transcript;
        Render();
    }

    private void Render()
    {
        _plate.Background = ThemeBrushes.Get(this, "SurfaceWindowBrush");
        _plate.BorderBrush = ThemeBrushes.Get(this, "LiveSectionLeadBrush");
        // The lines are rebuilt from scratch on each render, so repeated renders never stack
        // duplicates.
        _lines.Children.Clear();
        // Until Show is called, only the plate's colours are set and the plate stays empty.
        if (_sample is not { } sample) return;
        foreach (var line in sample.Before) _lines.Children.Add(Faded(line));
        var reading = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
        var primary = ThemeBrushes.Get(this, "TextPrimaryBrush");
        // The spaces around the amber word keep it apart from the said and to-say text on either
        // side.
        reading.Inlines.Add(new Run { Text = sample.Said + " ", Foreground = primary });
        reading.Inlines.Add(new Run { Text = sample.Word, Foreground = ThemeBrushes.Get(this, "LiveSpokenWordBrush") });
        reading.Inlines.Add(new Run { Text = " " + sample.ToSay, Foreground = primary });
        _lines.Children.Add(reading);
        foreach (var line in sample.After) _lines.Children.Add(Faded(line));
        // The caption text is fixed, and only its visibility follows the transcript flag.
        _caption.Text = LiveCaption.SpeakerLabelFor(ValneLio.Live.Audio.SourceId.Others) + ": " + LivePaneLogic.TeleprompterSampleQuestion;
        _caption.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush");
        _caption.Visibility = _transcript ? Visibility.Visible : Visibility.Collapsed;
        // Screen readers get the whole still as one string: the lines before, the reading line,
        // then the lines after, joined by single spaces.
        AutomationProperties.SetHelpText(this, string.Join(" ", sample.Before.Append(sample.Said + " " + sample.Word + " " + sample.ToSay).Concat(sample.After)));
    }

    /// <summary>
    /// Lines around the reading one are smaller, 13 against 17, and drawn at 0.62 opacity.
    /// </summary>
    private TextBlock Faded(string text) => new()
    {
        Text = text, FontSize = 13, Opacity = 0.62, TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center, Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush"),
    };
}
