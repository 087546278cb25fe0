using System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using ValneLio.Windows.Presentation;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// A left-rail page entry: an icon, a title and a status line, with paint-only hover
/// and selection. It is a real button, so the pointer and keyboard dispatch is the
/// button's own.
/// </summary>
public sealed class SettingsSidebarItem : AutomationValueButton
{
    private readonly Border _fill;
    private readonly FontIcon _icon;
    private readonly TextBlock _title;
    private readonly TextBlock _status;
    private bool _selected;
    private bool _hovering;

    public SettingsSidebarItem()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        CornerRadius = new CornerRadius(10);

        // 18px icon cell; pushing the glyph down 2px lines its vertical center up with
        // the two-line text beside it.
        _icon = SettingsControls.Glyph(LibraryIcons.Page, 14, false);
        _icon.FontWeight = FontWeights.Medium;
        _icon.Width = 18;
        _icon.VerticalAlignment = VerticalAlignment.Top;
        _icon.Margin = new Thickness(0, 2, 0, 0);
        _title = SettingsControls.Text(14, FontWeights.Medium);
        _status = SettingsControls.Text(12);

        // Overhang absorbs the fill's right padding (-10).
        StackPanel labels = new() { Spacing = 2, Margin = new Thickness(0, 0, -10, 0) };
        labels.Children.Add(_title);
        labels.Children.Add(_status);

        Grid rowGrid = new() { ColumnSpacing = 10 };
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(labels, 1);
        rowGrid.Children.Add(_icon);
        rowGrid.Children.Add(labels);

        _fill = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(10),
            Child = rowGrid,
        };
        // The button's own 10px corner radius matches the fill's, so the two outlines coincide.
        Content = _fill;

        PointerEntered += (_, _) => { _hovering = true; ApplyColors(); };
        PointerExited += (_, _) => { _hovering = false; ApplyColors(); };
        // Pressing the button captures the pointer, so losing capture also drops the hover fill;
        // the entry then paints as not hovered until the next PointerEntered.
        PointerCaptureLost += (_, _) => { _hovering = false; ApplyColors(); };
        SettingsControls.FollowTheme(this, ApplyColors);

        // Intrinsic selection value for UIA.
        Value = SettingsControlsText.SelectionValue(false);
    }

    /// <summary>The page this entry switches to.</summary>
    public string Title
    {
        get => _title.Text;
        set
        {
            // Null becomes "", and the automation name always matches the shown title.
            _title.Text = value ?? "";

            // The title is the entry's automation name.
            AutomationProperties.SetName(this, _title.Text);
        }
    }

    public string Status
    {
        get => _status.Text;
        set
        {
            _status.Text = value ?? "";
            // The status line doubles as the entry's UIA help text and is updated with every
            // change.
            AutomationProperties.SetHelpText(this, _status.Text);
        }
    }

    public string Glyph
    {
        get => _icon.Glyph;
        set => _icon.Glyph = value ?? "";
    }

    public bool IsSelected
    {
        get => _selected;
        set
        {
            _selected = value;
            // Value and ItemStatus carry the same localized selection string, so UIA sees the
            // state both as the value and as the item status.
            Value = SettingsControlsText.SelectionValue(value);
            AutomationProperties.SetItemStatus(this, Value);
            ApplyColors();
        }
    }

    private void ApplyColors()
    {
        // Selection takes precedence over hover: a selected entry keeps the control fill whether
        // or not the pointer is over it.
        _fill.Background = _selected ? ThemeBrushes.Get(this, "SurfaceControlBrush")
            : _hovering ? ThemeBrushes.Get(this, "SurfaceControlHoverBrush")
            : SettingsControls.Clear;
        // The title color never changes with state; only the fill, icon and status line show
        // selection.
        _icon.Foreground = ThemeBrushes.Get(this, _selected ? "AccentFillBrush" : "TextSecondaryBrush");
        _title.Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush");
        _status.Foreground = ThemeBrushes.Get(this, _selected ? "TextSecondaryBrush" : "TextTertiaryBrush");
    }
}

/// <summary>
/// The 1px hairline between the sidebar and page. Hit-test hidden.
/// </summary>
public sealed class SettingsSidebarRule : Grid
{
    public SettingsSidebarRule()
    {
        Width = 1;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Stretch;
        IsHitTestVisible = false;
        SettingsControls.FollowTheme(this,
            () => Background = ThemeBrushes.Get(this, "SurfaceCardBorderBrush"));
    }
}

/// <summary>
/// The live pages' top header: an optional back link, the 22px title and the page's
/// actions on one row, and a one-line caption beneath.
/// </summary>
public sealed class LivePageHeader : StackPanel
{
    private readonly Button _back;
    private readonly TextBlock _backText;
    private readonly FontIcon _backChevron;
    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;
    private readonly ContentPresenter _trailing;

    public LivePageHeader()
    {
        Spacing = 4;
        // The 26px bottom margin is the gap between the header and the first section.
        Margin = new Thickness(0, 0, 0, 26);

        _backChevron = SettingsControls.Glyph("\uE76B", 11, true);
        _backText = SettingsControls.Text(13);
        StackPanel backContent = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
        backContent.Children.Add(_backChevron);
        backContent.Children.Add(_backText);
        _back = new Button
        {
            Style = SettingsControls.PlainButtonStyle,
            Content = backContent,
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_back, "liveBackButton");
        // Raised only through the button, which is collapsed until BackTitle is non-empty.
        _back.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);

        _title = SettingsControls.Text(22, FontWeights.SemiBold, true);
        // Slightly tightened tracking for the large title.
        _title.CharacterSpacing = -10;
        _title.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level1);
        // The actions take an Auto column; the title's star column gets the remaining width.
        _trailing = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };

        // Title and actions on one row; actions right-aligned.
        Grid titleRow = new() { ColumnSpacing = 10 };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_trailing, 1);
        titleRow.Children.Add(_title);
        titleRow.Children.Add(_trailing);

        // The caption tucks 2px up under the title.
        _subtitle = SettingsControls.Text(14, wrap: true);
        _subtitle.Margin = new Thickness(0, -2, 0, 0);
        _subtitle.Visibility = Visibility.Collapsed;

        Children.Add(_back);
        Children.Add(titleRow);
        Children.Add(_subtitle);

        SettingsControls.FollowTheme(this, () =>
        {
            Brush secondary = ThemeBrushes.Get(this, "TextSecondaryBrush");
            _backChevron.Foreground = secondary;
            _backText.Foreground = secondary;
            _title.Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush");
            _subtitle.Foreground = secondary;
        });
    }

    public event EventHandler? BackRequested;

    public string Title
    {
        get => _title.Text;
        set => _title.Text = value ?? "";
    }

    public string? TitleAutomationId
    {
        get => AutomationProperties.GetAutomationId(_title);
        set => AutomationProperties.SetAutomationId(_title, value ?? "");
    }

    public string? Subtitle
    {
        get => _subtitle.Text;
        set
        {
            _subtitle.Text = value ?? "";
            // Tested on the incoming value, so null and "" both collapse the caption; the getter
            // then returns "", not null.
            _subtitle.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public string? BackTitle
    {
        // A hidden back link reads as null even if text was assigned; null and "" both hide it, so
        // both read back as null.
        get => _back.Visibility == Visibility.Visible ? _backText.Text : null;
        set
        {
            _backText.Text = value ?? "";
            _back.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;

            // The button's automation name is the localized back name.
            AutomationProperties.SetName(_back, string.IsNullOrEmpty(value) ? "" : SettingsControlsText.BackName(value!));
        }
    }

    public UIElement? Trailing
    {
        get => _trailing.Content as UIElement;
        set => _trailing.Content = value;
    }
}

/// <summary>
/// A tiny tracked label introducing a card on a Live page. Accent paints it in the
/// inform color instead of the muted one.
/// </summary>
public sealed class LiveSectionLabel : UserControl
{
    private readonly TextBlock _text;
    private bool _accent;

    public LiveSectionLabel()
    {
        IsTabStop = false;
        _text = SettingsControls.Text(11, FontWeights.SemiBold);
        _text.FontFamily = SettingsControls.CodeFont;
        _text.CharacterSpacing = LivePageMetrics.CharacterSpacing(1.32, 11);

        // Extra space below opens the gap to the card the label introduces.
        _text.Margin = new Thickness(0, 24, 0, 10);

        // A real heading for automation.
        AutomationProperties.SetHeadingLevel(_text, AutomationHeadingLevel.Level2);
        Content = _text;
        SettingsControls.FollowTheme(this, ApplyColors);
    }

    public string Text
    {
        get => _text.Text;
        // The assigned value is stored after SectionLabel formats it, so the getter returns the
        // formatted string, which need not equal what was set.
        set => _text.Text = SettingsControlsText.SectionLabel(value);
    }

    public bool Accent
    {
        get => _accent;
        set
        {
            _accent = value;
            ApplyColors();
        }
    }

    public string? TextAutomationId
    {
        get => AutomationProperties.GetAutomationId(_text);
        set => AutomationProperties.SetAutomationId(_text, value ?? "");
    }

    private void ApplyColors()
    {
        // Only Accent changes the color; the theme callback and the setter both repaint through
        // here.
        _text.Foreground = ThemeBrushes.Get(this, _accent ? "InformTextBrush" : "TextTertiaryBrush");
    }
}

/// <summary>
/// A Live-page row: a hover fill, a 1px top rule and a host for the row's body.
/// The transparent background keeps the whole row a hit target.
/// </summary>
public class LiveRowChrome : Grid
{
    private readonly Border _hover;
    private readonly Border _rule;
    private readonly Border _host;
    private bool _hasDescription;
    private bool _hovering;
    private bool _padsInside;
    private bool _hoverable = true;

    public LiveRowChrome()
    {
        Background = SettingsControls.Clear;

        // A touch past the host content edges, so the fill's corners clear the label's
        // first glyph.
        _hover = new Border
        {
            Margin = new Thickness(-8, 1, -8, 1),
            CornerRadius = new CornerRadius(8),
            IsHitTestVisible = false,
        };
        _rule = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        _host = new Border();

        // Order is paint order: the hover fill sits behind the body and the rule sits on top of
        // both. The fill's 1px vertical inset keeps it off the rule's row.
        Children.Add(_hover);
        Children.Add(_host);
        Children.Add(_rule);

        PointerEntered += (_, _) => SetHover(true);
        PointerExited += (_, _) => SetHover(false);
        // A cancelled pointer clears hover too, so the fill does not stay lit when the pointer is
        // taken away without an exit.
        PointerCanceled += (_, _) => SetHover(false);
        SettingsControls.FollowTheme(this, ApplyChromeColors);
        // Runs before any body exists, so the host gets the default vertical padding from the
        // start.
        ApplyPadding();
    }

    public UIElement? Body
    {
        get => _host.Child;
        set
        {
            _host.Child = value;
            // Padding is reapplied so a new body picks up the inside padding when PadsInsideBody
            // is set.
            ApplyPadding();
        }
    }

    /// <summary>Whether the row has a description line; the vertical padding follows it.</summary>
    public bool HasDescription
    {
        get => _hasDescription;
        set
        {
            _hasDescription = value;
            ApplyPadding();
        }
    }

    /// <summary>
    /// Whether pointer hover paints the fill; turning it off clears any hover.
    /// </summary>
    public bool Hoverable
    {
        get => _hoverable;
        set
        {
            _hoverable = value;
            if (!value) SetHover(false);
        }
    }

    /// <summary>One padding recipe for every row variant, with or without a description.</summary>
    protected double VerticalPadding => LivePageMetrics.RowVerticalPadding(_hasDescription);

    /// <summary>
    /// Puts the vertical padding on the body (true) instead of the host; <see cref="Body"/>
    /// must be a <see cref="Control"/> in this mode.
    /// </summary>
    protected bool PadsInsideBody
    {
        get => _padsInside;
        set
        {
            _padsInside = value;
            ApplyPadding();
        }
    }

    private void ApplyPadding()
    {
        Thickness vertical = new(0, VerticalPadding, 0, VerticalPadding);
        if (_padsInside)
        {
            _host.Padding = new Thickness(0);
            // Only a Control has Padding; any other body gets no vertical padding in this mode,
            // because the host's padding is zeroed.
            if (_host.Child is Control control) control.Padding = vertical;
        }
        else
        {
            _host.Padding = vertical;
        }
    }

    private void SetHover(bool on)
    {
        // Hover only paints while Hoverable is true; entering a non-hoverable row leaves the fill
        // clear.
        _hovering = on && _hoverable;
        ApplyChromeColors();
    }

    private void ApplyChromeColors()
    {
        _rule.Background = ThemeBrushes.Get(this, "SurfaceCardBorderBrush");
        _hover.Background = _hovering ? ThemeBrushes.Get(this, "SurfaceControlHoverBrush") : SettingsControls.Clear;
    }
}

/// <summary>
/// A Live-page row label: primary text, with an optional wrapping description under it.
/// </summary>
public sealed class LiveRowLabel : StackPanel
{
    private readonly TextBlock _label;
    private readonly TextBlock _description;
    private bool _warning;

    public LiveRowLabel()
    {
        Spacing = 2;
        VerticalAlignment = VerticalAlignment.Center;
        _label = SettingsControls.Text(15, wrap: true);
        _description = SettingsControls.Text(13, wrap: true);
        _description.Visibility = Visibility.Collapsed;
        Children.Add(_label);
        Children.Add(_description);
        SettingsControls.FollowTheme(this, ApplyColors);
    }

    internal event Action<bool>? DescriptionShownChanged;

    public string Label
    {
        get => _label.Text;
        set => _label.Text = value ?? "";
    }

    /// <summary>A null or empty value collapses the line (label-only rows).</summary>
    public string? Description
    {
        // An empty description reads back as null, matching the collapsed line.
        get => string.IsNullOrEmpty(_description.Text) ? null : _description.Text;
        set
        {
            _description.Text = value ?? "";
            bool shown = !string.IsNullOrEmpty(value);
            _description.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            // Raised on every assignment, including ones that leave the shown state unchanged.
            DescriptionShownChanged?.Invoke(shown);
        }
    }

    public bool DescriptionIsWarning
    {
        get => _warning;
        set
        {
            _warning = value;
            ApplyColors();
        }
    }

    /// <summary>
    /// The description run's own automation id.
    /// </summary>
    public string? DescriptionAutomationId
    {
        get => AutomationProperties.GetAutomationId(_description);
        set => AutomationProperties.SetAutomationId(_description, value ?? "");
    }

    /// <summary>
    /// Hides the label run from UIA, and the description run too unless it carries
    /// its own automation id.
    /// </summary>
    internal void HideFromAutomation()
    {
        AutomationProperties.SetAccessibilityView(_label, AccessibilityView.Raw);
        // A description with its own automation id stays in the Content view, so it can still be
        // reached by that id.
        AutomationProperties.SetAccessibilityView(_description,
            string.IsNullOrEmpty(DescriptionAutomationId) ? AccessibilityView.Raw : AccessibilityView.Content);
    }

    private void ApplyColors()
    {
        _label.Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush");
        _description.Foreground = ThemeBrushes.Get(this, _warning ? "WarningBrush" : "TextSecondaryBrush");
    }
}

/// <summary>
/// A tag chip: the inform fill and border around a body-small label.
/// </summary>
public sealed class LiveChip : Grid
{
    private readonly TextBlock _text;

    public LiveChip()
    {
        Padding = new Thickness(11, 6, 11, 6);
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        _text = SettingsControls.Text(13);
        // Overrides whatever trimming the shared text factory sets, so the chip never shows an
        // ellipsis.
        _text.TextTrimming = TextTrimming.None;
        Children.Add(_text);
        SettingsControls.FollowTheme(this, () =>
        {
            Background = ThemeBrushes.Get(this, "InformFillBrush");
            BorderBrush = ThemeBrushes.Get(this, "InformBorderBrush");
            _text.Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush");
        });
    }

    public string Text
    {
        get => _text.Text;
        set => _text.Text = value ?? "";
    }
}
