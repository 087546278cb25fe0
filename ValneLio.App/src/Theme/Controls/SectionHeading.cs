/*
 * Stacks a title and a subtitle with 4 pixels of spacing, and marks the title as a level-2 heading
 * for automation. Their brushes come from TextPrimaryBrush and TextSecondaryBrush through a
 * callback registered with SettingsControls.FollowTheme. Each setter turns null into an empty
 * string, and TitleBlock hands callers the title TextBlock itself.
 */
using ValneLio.Live.Presentation;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.Text;

namespace ValneLio.App.Theme.Controls;


public sealed class SectionHeading : StackPanel
{
    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;

    /// <summary>
    /// titleSize sets only the title's font size; the subtitle is fixed at 13.
    /// </summary>
    public SectionHeading(double titleSize = 16)
    {
        Spacing = 4;
        _title = SettingsControls.Text(titleSize, FontWeights.SemiBold);
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level2);
        _subtitle = SettingsControls.Text(13);
        Children.Add(_title);
        Children.Add(_subtitle);
        SettingsControls.FollowTheme(this, () =>
        {
            _title.Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush");
            _subtitle.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush");
        });
    }

    /// <summary>
    /// A null value becomes "", so the TextBlock never receives null.
    /// </summary>
    public string Title { get => _title.Text; set => _title.Text = value ?? ""; }
    public string Subtitle { get => _subtitle.Text; set => _subtitle.Text = value ?? ""; }
    /// <summary>
    /// Sets the automation id on the title element, not on the heading panel.
    /// </summary>
    public string TitleAutomationId { get => AutomationProperties.GetAutomationId(_title); set => AutomationProperties.SetAutomationId(_title, value ?? ""); }
    public TextBlock TitleBlock => _title;
}
