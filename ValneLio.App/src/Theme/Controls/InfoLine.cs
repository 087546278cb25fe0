/*
 * Builds an informational block: a glyph in an auto-width column beside a stack of text lines in a
 * star-width column, with an optional rounded dashed frame drawn around it. Each line's TextBlock
 * is hidden from the automation tree, and the whole control is exposed as a single Text element
 * whose name is the lines joined with spaces. Brushes are applied by ApplyColors, which is
 * registered with SettingsControls.FollowTheme.
 */
using System.Collections.Generic;
using ValneLio.Live.Presentation;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.Text;

namespace ValneLio.App.Theme.Controls;


public sealed class InfoLine : Grid
{
    private readonly FontIcon _icon;
    private readonly StackPanel _lines = new() { Spacing = 3 };
    /// <summary>
    /// Null unless the constructor was called with dashed set to true; ApplyColors checks for that
    /// before setting the stroke.
    /// </summary>
    private readonly Rectangle? _dash;
    /// <summary>
    /// Resource key looked up by ApplyColors for both the icon and every text line.
    /// </summary>
    private readonly string _brush;

    public InfoLine(IReadOnlyList<string> lines, double size = 12, string brushKey = "TextTertiaryBrush", bool dashed = false)
    {
        _brush = brushKey;
        _icon = SettingsControls.Glyph("\uE946", size, false);
        // The icon is top-aligned and offset 2 pixels down so it lines up with the first line of a
        // multi-line block instead of centering against all of it.
        _icon.VerticalAlignment = VerticalAlignment.Top;
        _icon.Margin = new Thickness(0, 2, 0, 0);
        foreach (var line in lines)
        {
            var text = SettingsControls.Text(size);
            text.Text = line;
            // Raw view keeps each line out of the automation tree, so a screen reader reads the
            // text once, through the control's Name.
            AutomationProperties.SetAccessibilityView(text, AccessibilityView.Raw);
            _lines.Children.Add(text);
        }
        var body = new Grid { ColumnSpacing = dashed ? 10 : 8 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_lines, 1);
        body.Children.Add(_icon);
        body.Children.Add(_lines);
        if (dashed)
        {
            // Added to this Grid before body and given no row or column, so it sits underneath the
            // content and spans the whole control; body's 16/14 margin keeps the text inside the
            // frame.
            _dash = new Rectangle { StrokeThickness = 1, RadiusX = 12, RadiusY = 12 };
            _dash.StrokeDashArray = new DoubleCollection { 4, 3 };
            // Not hit-testable, so the decoration never takes pointer input.
            _dash.IsHitTestVisible = false;
            AutomationProperties.SetAccessibilityView(_dash, AccessibilityView.Raw);
            Children.Add(_dash);
            body.Margin = new Thickness(16, 14, 16, 14);
        }
        Children.Add(body);
        // For lines "A" and "B" the accessible name is "A B".
        AutomationProperties.SetName(this, string.Join(" ", lines));
        SettingsControls.FollowTheme(this, ApplyColors);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new InfoLinePeer(this);

    private void ApplyColors()
    {
        var brush = ThemeBrushes.Get(this, _brush);
        _icon.Foreground = brush;
        foreach (var child in _lines.Children)
        {
            if (child is TextBlock block) block.Foreground = brush;
        }
        // The dashed stroke always uses SurfaceInsetBorderBrush, independent of the brush key
        // passed in.
        if (_dash is not null) _dash.Stroke = ThemeBrushes.Get(this, "SurfaceInsetBorderBrush");
    }

    /// <summary>
    /// Reports a Text control with class name "InfoLine" and no children, so assistive tools see
    /// one leaf element.
    /// </summary>
    private sealed class InfoLinePeer : FrameworkElementAutomationPeer
    {
        public InfoLinePeer(InfoLine owner) : base(owner) { }
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
        protected override string GetClassNameCore() => "InfoLine";
        protected override bool IsControlElementCore() => true;
        protected override System.Collections.Generic.IList<AutomationPeer> GetChildrenCore() => new System.Collections.Generic.List<AutomationPeer>();
    }
}
