using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using ValneLio.Windows.Presentation;
using Size = global::Windows.Foundation.Size;
using Rect = global::Windows.Foundation.Rect;

namespace ValneLio.App.Theme.Controls;

/// <summary>A Live-page row that opens a sub-page: label, a summary of what is inside, a chevron.</summary>
public sealed class DrillInRow : LiveRowChrome
{
    /// <summary>
    /// Both alignments stretch, so the grid fills the whole button and the summary and chevron
    /// reach its right edge.
    /// </summary>
    private readonly Button _button = new() { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly LiveRowLabel _label = new();
    private readonly TextBlock _summary = SettingsControls.Text(13, secondary: true);

    public DrillInRow()
    {
        _button.Style = SettingsControls.PlainButtonStyle;
        _summary.VerticalAlignment = VerticalAlignment.Center;
        var chevron = SettingsControls.Glyph("\uE76C", 11, rtl: true);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        var grid = new Grid { ColumnSpacing = 10 };
        // This star column takes the leftover width, which pushes the summary and chevron to the
        // right edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_summary, 1);
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(_label);
        grid.Children.Add(_summary);
        grid.Children.Add(chevron);
        _button.Content = grid;
        // Invoked is raised with the row as sender, so handlers see the DrillInRow and not the
        // inner button.
        _button.Click += (_, _) => Invoked?.Invoke(this, EventArgs.Empty);
        Body = _button;
    }

    public event EventHandler? Invoked;

    /// <summary>
    /// The button is the element that takes focus, so the label also becomes its automation name.
    /// </summary>
    public string Label { get => _label.Label; set { _label.Label = value; AutomationProperties.SetName(_button, value); } }

    public string? Summary
    {
        get => _summary.Text;
        // Null shows as empty text, and the same summary becomes the button's help text.
        set { _summary.Text = value ?? ""; AutomationProperties.SetHelpText(_button, value ?? ""); }
    }

    /// <summary>
    /// The automation id goes on the inner button, the element that can be clicked. Null is stored
    /// as empty.
    /// </summary>
    public string Identifier { get => AutomationProperties.GetAutomationId(_button); set => AutomationProperties.SetAutomationId(_button, value ?? ""); }
}

/// <summary>A Live-page row with a switch. <see cref="Help"/>, when set, says why the switch is
/// off limits and stands in for the description.</summary>
public sealed class SwitchRow : LiveRowChrome
{
    private readonly LiveRowLabel _label = new();
    /// <summary>
    /// With empty On and Off content and no minimum width, the switch takes only its own width in
    /// the Auto column.
    /// </summary>
    private readonly ToggleSwitch _switch = new() { OnContent = "", OffContent = "", MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Right };
    private string? _description;
    private string? _help;
    /// <summary>
    /// True only while IsOn writes the switch, so the Toggled handler can tell a change made in
    /// code from one made by the user.
    /// </summary>
    private bool _setting;

    public SwitchRow()
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_switch, 1);
        grid.Children.Add(_label);
        grid.Children.Add(_switch);
        // A user toggle passes the new state on. A write through IsOn raises nothing because
        // _setting is true.
        _switch.Toggled += (_, _) => { if (!_setting) Toggled?.Invoke(this, _switch.IsOn); };
        // The chrome's HasDescription follows whether the label actually shows a description,
        // whether it comes from Help or Description.
        _label.DescriptionShownChanged += shown => HasDescription = shown;
        Body = grid;
    }

    public event EventHandler<bool>? Toggled;

    public string Label { get => _label.Label; set { _label.Label = value; AutomationProperties.SetName(_switch, value); } }

    public string? Description { get => _description; set { _description = value; ShowDescription(); } }

    /// <summary>
    /// Help is also the switch's help text, so assistive tools announce why the switch is off
    /// limits.
    /// </summary>
    public string? Help { get => _help; set { _help = value; ShowDescription(); AutomationProperties.SetHelpText(_switch, value ?? ""); } }

    public string SwitchId { get => AutomationProperties.GetAutomationId(_switch); set => AutomationProperties.SetAutomationId(_switch, value ?? ""); }

    /// <summary>Set from code; raises no <see cref="Toggled"/>.</summary>
    public bool IsOn
    {
        get => _switch.IsOn;
        set { _setting = true; _switch.IsOn = value; _setting = false; }
    }

    public bool RowEnabled { get => _switch.IsEnabled; set => _switch.IsEnabled = value; }

    /// <summary>
    /// When Help is set it replaces Description. Setting Help back to null brings the Description
    /// back.
    /// </summary>
    private void ShowDescription() => _label.Description = _help ?? _description;
}

/// <summary>A Live-page row choosing one of several options from a dropdown.</summary>
public sealed class MenuRow : LiveRowChrome
{
    private readonly LiveRowLabel _label = new();

    public MenuRow()
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(Dropdown, 1);
        grid.Children.Add(_label);
        grid.Children.Add(Dropdown);
        // Chosen is raised again with the row as sender. The id is passed on unchanged.
        Dropdown.Chosen += (_, id) => Chosen?.Invoke(this, id);
        _label.DescriptionShownChanged += shown => HasDescription = shown;
        Body = grid;
    }

    public AppDropdown Dropdown { get; } = new();

    public event EventHandler<string>? Chosen;

    public string Label { get => _label.Label; set { _label.Label = value; Dropdown.Label = value; } }

    public string? Description { get => _label.Description; set => _label.Description = value; }

    public string Identifier { get => Dropdown.Identifier; set => Dropdown.Identifier = value; }

    public IReadOnlyList<AppDropdownOption> Options { get => Dropdown.Options; set => Dropdown.Options = value; }

    public string SelectedId { get => Dropdown.SelectedId; set => Dropdown.SelectedId = value; }

    public bool IsMenuEnabled { get => Dropdown.IsMenuEnabled; set => Dropdown.IsMenuEnabled = value; }

    /// <summary>
    /// Null is stored as empty before it reaches the dropdown.
    /// </summary>
    public string? Help { get => Dropdown.Help; set => Dropdown.Help = value ?? ""; }
}

/// <summary>A Live-page row with a slider under its label and the value shown at the right.</summary>
public sealed class SliderRow : LiveRowChrome
{
    private readonly LiveRowLabel _label = new();
    private readonly TextBlock _value = SettingsControls.Text(14, secondary: true);

    public SliderRow()
    {
        Hoverable = false;
        var top = new Grid { ColumnSpacing = 12 };
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _value.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_value, 1);
        top.Children.Add(_label);
        top.Children.Add(_value);
        // The slider sits on its own line under the label and value, and stretches to the full
        // width.
        Body = new StackPanel { Spacing = LivePageMetrics.SliderRowGap, Children = { top, Slider } };
    }

    public Slider Slider { get; } = new() { HorizontalAlignment = HorizontalAlignment.Stretch };

    public string Label { get => _label.Label; set { _label.Label = value; AutomationProperties.SetName(Slider, value); } }

    public string ValueText { get => _value.Text; set => _value.Text = value ?? ""; }

    public string SliderAutomationId { get => AutomationProperties.GetAutomationId(Slider); set => AutomationProperties.SetAutomationId(Slider, value ?? ""); }

    public string ValueAutomationId { get => AutomationProperties.GetAutomationId(_value); set => AutomationProperties.SetAutomationId(_value, value ?? ""); }
}

/// <summary>A Live-page row: label and description at the left, any control at the right.</summary>
public sealed class LiveSettingRow : LiveRowChrome
{
    private readonly LiveRowLabel _label = new();
    private readonly Grid _grid = new() { ColumnSpacing = 12 };
    private UIElement? _trailing;

    public LiveSettingRow()
    {
        _grid.ColumnDefinitions.Add(new ColumnDefinition());
        _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _grid.Children.Add(_label);
        _label.DescriptionShownChanged += shown => HasDescription = shown;
        Body = _grid;
    }

    public string Label { get => _label.Label; set => _label.Label = value; }

    public string? Description { get => _label.Description; set => _label.Description = value; }

    public bool DescriptionIsWarning { get => _label.DescriptionIsWarning; set => _label.DescriptionIsWarning = value; }

    /// <summary>
    /// Unlike the other rows, this id goes on the row itself and not on an inner control.
    /// </summary>
    public string Identifier { get => AutomationProperties.GetAutomationId(this); set => AutomationProperties.SetAutomationId(this, value ?? ""); }

    public UIElement? Trailing
    {
        get => _trailing;
        set
        {
            // The old element is removed first, so column 1 never holds more than one element.
            // Setting the same element again removes it and adds it back.
            if (_trailing is not null) _grid.Children.Remove(_trailing);
            _trailing = value;
            // Null only clears the slot.
            if (value is null) return;
            if (value is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn((FrameworkElement)value, 1);
            _grid.Children.Add(value);
        }
    }
}

/// <summary>Lays its children out in lines, left to right, wrapping to a new line when the next
/// child would not fit.</summary>
public sealed class WrappingPanel : Panel
{
    public double Spacing { get; set; } = LivePageMetrics.WrapSpacing;

    public double LineSpacing { get; set; } = LivePageMetrics.WrapSpacing;

    protected override Size MeasureOverride(Size availableSize)
    {
        double x = 0, y = 0, line = 0, width = 0;
        foreach (var child in Children)
        {
            // The width is capped at what is available and the height is unbounded, so each child
            // reports its natural height.
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            var size = child.DesiredSize;
            // A child with zero size, such as a collapsed one, takes no room and no spacing, so it
            // leaves no gap.
            if (size.Width == 0 && size.Height == 0) continue;
            // A line wraps only when it already holds a child. A child wider than the panel
            // therefore gets a line of its own and no empty line comes before it. For example,
            // with width 100 and spacing 8, children of 60 and 50 wrap because 68 + 50 > 100.
            if (x > 0 && x + size.Width > availableSize.Width) { y += line + LineSpacing; x = 0; line = 0; }
            x += size.Width + Spacing;
            line = Math.Max(line, size.Height);
            // Subtracting Spacing drops the spacing after the last child on the line.
            width = Math.Max(width, x - Spacing);
        }
        // The height is every finished line plus its line spacing, plus the tallest child on the
        // last line.
        return new Size(width, y + line);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0, y = 0, line = 0;
        foreach (var child in Children)
        {
            var size = child.DesiredSize;
            // Zero-size children still get an empty arrange, so every child that was measured is
            // also arranged.
            if (size.Width == 0 && size.Height == 0) { child.Arrange(new Rect(0, 0, 0, 0)); continue; }
            // This must use the same wrap test as MeasureOverride. Otherwise the lines would not
            // match the measured size.
            if (x > 0 && x + size.Width > finalSize.Width) { y += line + LineSpacing; x = 0; line = 0; }
            child.Arrange(new Rect(x, y, size.Width, size.Height));
            x += size.Width + Spacing;
            line = Math.Max(line, size.Height);
        }
        return finalSize;
    }
}
