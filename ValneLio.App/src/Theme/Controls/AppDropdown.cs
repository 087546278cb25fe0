/*
 * A dropdown made from a button and a flyout: the button's face shows the current value and a
 * chevron, and the flyout holds a scrollable list with one button row per option. Setting Options,
 * SelectedId or ValueText refreshes only the face text. Rows are rebuilt every time the flyout
 * opens, from the current options and selection, and the starting highlight comes from
 * AppDropdownLogic.InitialHighlight. Focus, pointer hover and the arrow keys update the shared
 * _highlighted and _hovered ids, which ApplyRowColors paints across all rows. Choosing a row by
 * click or by a key result closes the flyout, stores the id, refreshes the face and raises Chosen;
 * ListClosed fires on every close.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using ValneLio.App.Settings;
using ValneLio.Windows.Presentation;
using Windows.System;

namespace ValneLio.App.Theme.Controls;

// A custom single-selection dropdown that owns its own list, rendered on the active theme.
// There is no Apply: the choice takes effect the instant a row is chosen.
public sealed class AppDropdown : UserControl
{
    /// <summary>
    /// Hosts the face and opens _flyout; the automation id, name and help text are set on it, and
    /// its Value mirrors the shown text.
    /// </summary>
    private readonly AutomationValueButton _button = new();
    private readonly TextBlock _value;
    private readonly FontIcon _chevron;
    private readonly Flyout _flyout;
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _list;
    /// <summary>
    /// Pairs each option with its button and border so colours and focus can be updated without
    /// walking the visual tree; it is refilled on every open.
    /// </summary>
    private readonly List<OptionRow> _rows = new();

    private IReadOnlyList<AppDropdownOption> _options = Array.Empty<AppDropdownOption>();
    private string _selectedId = "";
    private string? _valueText;
    /// <summary>
    /// Id of the keyboard-highlighted row, which gets both fill and border; _hovered only adds
    /// fill, and is reset on every rebuild and close.
    /// </summary>
    private string? _highlighted;
    private string? _hovered;

    public AppDropdown()
    {
        IsTabStop = false;                                       // the button is the tab stop
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Center;

        _value = SettingsControls.Text(14, null, false);
        _chevron = SettingsControls.Glyph("\uE70D", 10);         // ChevronDown

        var face = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Padding = new Thickness(0, 4, 0, 4),
        };
        face.Children.Add(_value);
        face.Children.Add(_chevron);

        _button.Content = face;
        _button.HorizontalAlignment = HorizontalAlignment.Right;
        // The flyout is attached to the button, so a click on the button opens the list below it,
        // right-aligned.
        _button.Flyout = _flyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        Content = _button;

        _list = new StackPanel { Spacing = 2, Padding = new Thickness(7) };
        _scroll = new ScrollViewer
        {
            Content = _list,
            MaxHeight = 300,                                     // the panel scrolls inside this
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Disabled,
        };
        _flyout.Content = _scroll;

        // Rows are built when the panel opens, so a value set any time beforehand shows in
        // the right state.
        _flyout.Opening += (_, _) => BuildRows();
        // Once open, the face takes its open colours and focus jumps to the highlighted row,
        // centred in the scroll area.
        _flyout.Opened += (_, _) => { ApplyValueColors(); FocusOption(_highlighted, centre: true); };
        // Hover is dropped and the face goes back to its closed colours before listeners hear of
        // the close.
        _flyout.Closed += (_, _) => { _hovered = null; ApplyValueColors(); ListClosed?.Invoke(this, EventArgs.Empty); };

        // Hands ApplyValueColors to SettingsControls.FollowTheme, tying the face colours to the
        // theme.
        SettingsControls.FollowTheme(this, ApplyValueColors);
    }

    // Fires with the chosen id once a row is chosen; SelectedId is set before it.
    public event EventHandler<string>? Chosen;

    public string Identifier
    {
        // Identifier also prefixes each row's automation id through OptionAutomationId, but only
        // when rows are built, so a change made while the list is open shows on the next open.
        get => AutomationProperties.GetAutomationId(_button);
        set
        {
            AutomationProperties.SetAutomationId(_button, value ?? "");
        }
    }

    public string Label
    {
        get => AutomationProperties.GetName(_button);
        set
        {
            AutomationProperties.SetName(_button, value ?? "");
            // The list itself carries the name too, so a screen reader announces what it is.
            AutomationProperties.SetName(_list, value ?? "");
        }
    }

    public IReadOnlyList<AppDropdownOption> Options
    {
        get => _options;
        // Null becomes an empty list; the face refreshes at once, but open rows keep the old
        // options until the next open.
        set { _options = value ?? Array.Empty<AppDropdownOption>(); Refresh(); }
    }

    public string SelectedId
    {
        get => _selectedId;
        // Null becomes an empty string; setting this never raises Chosen, only choosing a row
        // does.
        set { _selectedId = value ?? ""; Refresh(); }
    }

    public string? ValueText
    {
        get => _valueText;
        set { _valueText = value; Refresh(); }
    }

    public string ShownValue => AppDropdownLogic.ShownValue(_options, _selectedId, _valueText);

    public bool IsMenuEnabled
    {
        get => _button.IsEnabled;
        set
        {
            _button.IsEnabled = value;
            // Disabling closes an open list; the face then takes the tertiary colour.
            if (!value) Close();                                 // cannot be opened
            ApplyValueColors();
        }
    }

    public string Help
    {
        get => AutomationProperties.GetHelpText(_button);
        set
        {
            AutomationProperties.SetHelpText(_button, value ?? "");
            // An empty or null help text removes the tooltip instead of showing an empty one.
            ToolTipService.SetToolTip(this, string.IsNullOrEmpty(value) ? null : value);
        }
    }

    public bool IsOpen => _flyout.IsOpen;

    public void Open()
    {
        // Does nothing while disabled or already open.
        if (_button.IsEnabled && !_flyout.IsOpen) _flyout.ShowAt(_button);
    }

    public void Close()
    {
        if (_flyout.IsOpen) _flyout.Hide();
    }

    public void OpenAt(FrameworkElement anchor, FlyoutPlacementMode placement)
    {
        // Unlike Open, this does not check IsMenuEnabled, and the new Placement stays in force for
        // later calls to Open.
        if (_flyout.IsOpen) return;
        _flyout.Placement = placement;
        _flyout.ShowAt(anchor);
    }

    // Fires when the panel has closed, whichever way it closed.
    public event EventHandler? ListClosed;

    // The panel still opens; only the button hides, for a caller with its own trigger.
    public bool HidesButton
    {
        get => _button.Visibility == Visibility.Collapsed;
        set => _button.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- Rendering -------------------------------------------------------

    private void Refresh()
    {
        // Gives the text block and the button's automation value the same string.
        var shown = ShownValue;
        _value.Text = shown;
        _button.Value = shown;
    }

    private Brush B(string key) => ThemeBrushes.Get(this, key);

    private void ApplyValueColors()
    {
        var opened = _flyout.IsOpen;
        // Disabled takes precedence over open: disabled text is tertiary, open is primary, closed
        // is secondary; the chevron is accent only while open.
        _value.Foreground = B(!_button.IsEnabled ? "TextTertiaryBrush"
            : opened ? "TextPrimaryBrush" : "TextSecondaryBrush");
        _chevron.Foreground = B(opened ? "AccentFillBrush" : "TextTertiaryBrush");
    }

    // The flyout's presenter, styled like the theme's card and on the control's actual theme.
    private Style PresenterStyle()
    {
        // Built fresh on each open because the background and border are resolved to concrete
        // brushes now and RequestedTheme is pinned to ActualTheme; a reused style would keep the
        // old theme's colours.
        var s = new Style(typeof(FlyoutPresenter));
        // Equal min and max widths fix the panel at 220.
        s.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 220d));
        s.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 220d));
        s.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0d));
        s.Setters.Add(new Setter(FrameworkElement.RequestedThemeProperty, ActualTheme));
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        s.Setters.Add(new Setter(Control.BackgroundProperty, B("SurfaceCardBrush")));
        s.Setters.Add(new Setter(Control.BorderBrushProperty, B("SurfaceCardBorderBrush")));
        s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        s.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(10)));
        // Scrolling on the presenter is off so only _scroll, capped at 300 high, scrolls.
        s.Setters.Add(new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
        s.Setters.Add(new Setter(ScrollViewer.VerticalScrollModeProperty, ScrollMode.Disabled));
        s.Setters.Add(new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
        return s;
    }

    private void BuildRows()
    {
        _flyout.FlyoutPresenterStyle = PresenterStyle();
        // Matches the scroll area's theme to the presenter so row brushes agree with the panel.
        _scroll.RequestedTheme = ActualTheme;

        // Old buttons and their handlers are discarded, and hover resets because no pointer has
        // entered the new rows yet.
        _rows.Clear();
        _list.Children.Clear();
        _hovered = null;
        _highlighted = AppDropdownLogic.InitialHighlight(_selectedId, _options);

        for (int i = 0; i < _options.Count; i++)
        {
            var option = _options[i];
            // Exact id comparison; when no option matches _selectedId, no row gets the check or
            // the Selected status.
            bool selected = option.Id == _selectedId;

            var title = SettingsControls.Text(13, FontWeights.Medium, false);
            title.Text = option.Title;
            title.Foreground = B("TextPrimaryBrush");
            title.VerticalAlignment = VerticalAlignment.Center;
            // Hidden from the automation tree so a screen reader reads the button's Name once, not
            // the text again.
            AutomationProperties.SetAccessibilityView(title, AccessibilityView.Raw);

            // A star column for the title and an auto column for the check, so titles line up
            // whether or not a row is selected.
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(title);

            if (selected)
            {
                var check = SettingsControls.Glyph("\uE73E", 11);       // CheckMark
                check.Foreground = B("AccentStatusTextBrush");
                Grid.SetColumn(check, 1);
                line.Children.Add(check);
            }

            var row = new Border
            {
                Height = 30,
                Padding = new Thickness(9, 0, 9, 0),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Child = line,
            };

            // TabIndex = i keeps tab order equal to list order.
            var button = new Button
            {
                Style = SettingsControls.PlainButtonStyle,
                Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 30,
                UseSystemFocusVisuals = false,
                TabIndex = i,
            };
            AutomationProperties.SetAutomationId(button, AppDropdownLogic.OptionAutomationId(Identifier, option.Id));
            AutomationProperties.SetName(button, option.Title);
            // One-based: the third of five options announces as 3 of 5.
            AutomationProperties.SetPositionInSet(button, i + 1);
            AutomationProperties.SetSizeOfSet(button, _options.Count);
            if (selected) AutomationProperties.SetItemStatus(button, "Selected");

            // Copied to a local so each row's handlers hold their own option's id.
            string id = option.Id;
            button.Click += (_, _) => Choose(id);
            button.GotFocus += (_, _) => { _highlighted = id; ApplyRowColors(); };
            button.PointerEntered += (_, _) => { _hovered = id; ApplyRowColors(); };
            // Hover is cleared only if this row still owns it, so entering a new row before the
            // old one's exit keeps the new hover.
            button.PointerExited += (_, _) => { if (_hovered == id) _hovered = null; ApplyRowColors(); };
            button.PreviewKeyDown += OnOptionKey;

            _rows.Add(new OptionRow(option, button, row));
            _list.Children.Add(button);
        }

        ApplyRowColors();
    }

    private void ApplyRowColors()
    {
        // The highlighted row gets fill and border, a hovered row gets fill only, and all others
        // are cleared.
        foreach (var (option, button, row) in _rows)
        {
            bool lit = option.Id == _highlighted;
            row.Background = lit || option.Id == _hovered ? B("SelectFillBrush") : SettingsControls.Clear;
            row.BorderBrush = lit ? B("SelectLineBrush") : SettingsControls.Clear;
        }
    }

    // ---- Interaction -----------------------------------------------------

    private void OnOptionKey(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Only Up, Down, Enter and Escape are acted on; any other key, Tab included, passes
        // through unhandled.
        var action = e.Key switch
        {
            VirtualKey.Up => AppDropdownKey.Up,
            VirtualKey.Down => AppDropdownKey.Down,
            VirtualKey.Enter => AppDropdownKey.Enter,
            VirtualKey.Escape => AppDropdownKey.Escape,
            _ => (AppDropdownKey?)null,
        };
        if (action is not { } key) return;

        // Marked handled so these keys do not also trigger the default focus movement or
        // scrolling.
        e.Handled = true;
        // The result is read in order: close first, then choose, then a new highlight.
        var result = AppDropdownLogic.Key(key, _highlighted, _options);
        if (result.Close) { Close(); return; }
        if (result.Choose is { } id) { Choose(id); return; }
        // Not centred, so the list moves only as far as the default bring-into-view needs.
        if (result.Highlight != _highlighted) FocusOption(result.Highlight, centre: false);
    }

    // Focuses the row and brings it into view at once, centred when asked.
    private void FocusOption(string? id, bool centre)
    {
        // The highlight is set even when no row matches, such as a null id, which clears every
        // row's highlight.
        _highlighted = id;
        ApplyRowColors();
        var row = _rows.FirstOrDefault(r => r.Option.Id == id);
        if (row is null) return;
        row.Button.Focus(FocusState.Keyboard);
        row.Button.StartBringIntoView(new BringIntoViewOptions
        {
            AnimationDesired = false,
            VerticalAlignmentRatio = centre ? 0.5 : double.NaN,
        });
    }

    private void Choose(string id)
    {
        // Writes the field directly rather than through SelectedId, then refreshes the face by
        // hand; choosing the id that is already selected still raises Chosen.
        Close();
        _selectedId = id;
        Refresh();
        Chosen?.Invoke(this, id);
    }

    private sealed record OptionRow(AppDropdownOption Option, Button Button, Border Row);
}
