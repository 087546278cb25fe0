/*
 * Renders a status capsule whose label, accessible name, colors and glyph all follow the Mood and
 * Text properties. A change to either property, a theme switch and loading each call Refresh,
 * which rebuilds the whole look from the current values. Refresh maps the mood to four brush keys
 * and resolves them through ThemeBrushes.Get.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// A capsule status readout: a dot, or a pause glyph while paused, next to the text, colored by <see cref="Mood"/>.
/// </summary>
public sealed partial class StatusPill : UserControl
{
    public static readonly DependencyProperty MoodProperty = DependencyProperty.Register(
        nameof(Mood), typeof(StatusPillMood), typeof(StatusPill),
        new PropertyMetadata(StatusPillMood.Ready, (d, _) => ((StatusPill)d).Refresh()));

    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(StatusPill), new PropertyMetadata("", (d, _) => ((StatusPill)d).Refresh()));

    public StatusPill()
    {
        InitializeComponent();
        // Brushes are resolved only inside Refresh, so a theme switch must refresh again to pick
        // up the new theme's brushes.
        ActualThemeChanged += (_, _) => Refresh();
        Loaded += (_, _) => Refresh();
    }

    public StatusPillMood Mood
    {
        get => (StatusPillMood)GetValue(MoodProperty);
        set => SetValue(MoodProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private void Refresh()
    {
        Label.Text = Text ?? "";
        AutomationProperties.SetName(this, Text ?? "");
        // With no running Application, the text and accessible name still update but the brushes
        // are left as they are.
        if (Application.Current is null) return;
        // Ready, the default, and any other unlisted mood take the last arm; Live differs from it
        // only in the dot brush.
        var (background, border, foreground, icon) = Mood switch
        {
            StatusPillMood.Paused =>
                ("SurfaceSegmentIdleBrush", "SurfaceControlBorderBrush", "TextSecondaryBrush", "TextTertiaryBrush"),
            StatusPillMood.NeedsAttention =>
                ("WarningBackgroundBrush", "WarningBorderBrush", "WarningBrush", "WarningBrush"),
            StatusPillMood.Live =>
                ("AccentStatusBackgroundBrush", "AccentStatusBorderBrush", "AccentStatusTextBrush", "LiveDotBrush"),
            _ => ("AccentStatusBackgroundBrush", "AccentStatusBorderBrush", "AccentStatusTextBrush", "AccentDotBrush")
        };
        Pill.Background = ThemeBrushes.Get(this, background);
        Pill.BorderBrush = ThemeBrushes.Get(this, border);
        Label.Foreground = ThemeBrushes.Get(this, foreground);
        // One fill serves the dot and both pause bars, so whichever glyph shows uses the icon
        // color.
        var fill = ThemeBrushes.Get(this, icon);
        Dot.Fill = fill;
        PauseBarLeft.Fill = fill;
        PauseBarRight.Fill = fill;
        // Exactly one glyph is visible: Paused shows the pause bars, every other mood shows the
        // dot.
        var paused = Mood == StatusPillMood.Paused;
        Dot.Visibility = paused ? Visibility.Collapsed : Visibility.Visible;
        PauseGlyph.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;
    }
}
