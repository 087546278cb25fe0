/*
 * Shows a short text label inside a rounded pill with a 1-pixel border, left-aligned and
 * vertically centered in its parent. The border and text brushes come from the InformBorderBrush
 * and InformTextBrush resources, set by a callback registered with SettingsControls.FollowTheme.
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


public sealed class InformTag : Grid
{
    private readonly Border _border = new() { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), Padding = new Thickness(6, 1, 6, 1) };
    /// <summary>
    /// Same 11-point SemiBold styling as the tag inside RightNowCard.
    /// </summary>
    private readonly TextBlock _text = SettingsControls.Text(11, FontWeights.SemiBold, false);

    public InformTag(string text)
    {
        _text.Text = text;
        _border.Child = _text;
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalAlignment = HorizontalAlignment.Left;
        Children.Add(_border);
        SettingsControls.FollowTheme(this, () =>
        {
            _border.BorderBrush = ThemeBrushes.Get(this, "InformBorderBrush");
            _text.Foreground = ThemeBrushes.Get(this, "InformTextBrush");
        });
    }
}
