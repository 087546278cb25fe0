/*
 * Builds one selectable card: a full-width header button holding a radio ring, an icon tile and
 * title and detail text, stacked above a collapsible body. The card never selects itself. A header
 * click, or a tap anywhere while the card is unselected, raises Chosen, and the owning group
 * answers by calling SetSelected. SetSelected updates the header's automation value and item
 * status, the border width, the body's open state and the colours. ApplyColors reads the same
 * selection flag again whenever the theme changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.Windows.Presentation;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// One card in a <see cref="ChoiceCardGroup"/>: a header button with a radio ring, an icon, a title and a detail line, and a body that
/// opens only while the card is selected.
/// </summary>
public sealed class ChoiceCard : Grid
{
    /// <summary>
    /// Header button whose Value carries the selection wording, so assistive tools hear the state
    /// on the same element that is named after the title.
    /// </summary>
    private readonly AutomationValueButton _header;
    private readonly Ellipse _radio;
    private readonly Border _iconBox;
    private readonly FontIcon _icon;
    private readonly TextBlock _title, _detail;
    private readonly ChoiceCardBody _body;
    private bool _selected;

    /// <summary>
    /// ChoiceCardGroup subscribes to this and turns it into a selection, ignoring a repeat for the
    /// id that is already selected.
    /// </summary>
    internal event EventHandler? Chosen;

    internal ChoiceCard(string id, string title, string detail, string glyph, UIElement body)
    {
        Id = id;
        CornerRadius = new CornerRadius(14);
        Padding = new Thickness(14);
        HorizontalAlignment = HorizontalAlignment.Stretch;

        _radio = new Ellipse { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        // Hidden from automation because the selected state is announced through the header's
        // value instead.
        AutomationProperties.SetAccessibilityView(_radio, AccessibilityView.Raw);

        _icon = SettingsControls.Glyph(glyph, 14);
        _icon.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        _icon.HorizontalAlignment = HorizontalAlignment.Center;
        _iconBox = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Child = _icon,
        };

        _title = SettingsControls.Text(15, Microsoft.UI.Text.FontWeights.SemiBold);
        _title.Text = title;
        _detail = SettingsControls.Text(13, wrap: true);
        _detail.Text = detail;

        StackPanel labels = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(_title);
        labels.Children.Add(_detail);
        // Narrator reads the peer's own name, not the text of whatever happens to be drawn above it.
        AutomationProperties.SetAccessibilityView(labels, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_title, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_detail, AccessibilityView.Raw);

        Grid head = new() { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_iconBox, 1);
        Grid.SetColumn(labels, 2);
        head.Children.Add(_radio);
        head.Children.Add(_iconBox);
        head.Children.Add(labels);

        _header = new AutomationValueButton
        {
            Content = head,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = SettingsControls.Clear,
        };

        // The header's automation name and help text come from the title and detail, matching the
        // text labels hidden from automation above.
        AutomationProperties.SetName(_header, title);
        AutomationProperties.SetHelpText(_header, detail);
        _header.Click += (_, _) => Chosen?.Invoke(this, EventArgs.Empty);

        _body = new ChoiceCardBody(body);
        StackPanel stack = new();
        stack.Children.Add(_header);
        stack.Children.Add(_body);
        Children.Add(stack);

        // Tapping anywhere on an unselected card chooses it; once selected, taps are left to the body.
        Tapped += (_, e) =>
        {
            // Once the card is selected it no longer handles taps, so controls inside the open
            // body receive them normally.
            if (_selected) return;
            e.Handled = true;
            Chosen?.Invoke(this, EventArgs.Empty);
        };

        SettingsControls.FollowTheme(this, ApplyColors);
        // Starts deselected and closed without animation; the group applies the real state right
        // after creating the card.
        SetSelected(false, animate: false);
    }

    public string Id { get; }
    public string Title => _title.Text;
    public bool IsSelected => _selected;
    public Button Header => _header;
    public string HeaderAutomationId
    {
        get => AutomationProperties.GetAutomationId(_header);
        // A null id is stored as an empty string.
        set => AutomationProperties.SetAutomationId(_header, value ?? "");
    }
    public bool IsOpen => _body.IsOpen;

    internal void SetSelected(bool selected, bool animate)
    {
        _selected = selected;
        _header.Value = SettingsControlsText.SelectionValue(selected);
        // Item status mirrors the same selection wording.
        AutomationProperties.SetItemStatus(_header, _header.Value);

        // The selected border is half a pixel thicker, to go with the accent border brush.
        BorderThickness = new Thickness(selected ? 1.5 : 1);
        _body.SetOpen(selected, animate);
        ApplyColors();
    }

    private void ApplyColors()
    {
        Background = _selected ? ThemeBrushes.Get(this, "SelectFillBrush") : SettingsControls.Clear;
        BorderBrush = ThemeBrushes.Get(this, _selected ? "AccentFillBrush" : "SurfaceControlBorderBrush");
        _radio.Stroke = ThemeBrushes.Get(this, _selected ? "AccentFillBrush" : "SurfaceControlBorderBrush");
        // On the 18 px ring a 5 px stroke leaves an 8 px hole, which reads as a filled radio;
        // unselected, it is a thin 1.5 px outline.
        _radio.StrokeThickness = _selected ? 5 : 1.5;
        _iconBox.Background = ThemeBrushes.Get(this, _selected ? "SurfaceCardBrush" : "SurfaceControlBrush");
        _icon.Foreground = ThemeBrushes.Get(this, _selected ? "AccentFillBrush" : "TextSecondaryBrush");
        _title.Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush");
        _detail.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush");
    }
}
