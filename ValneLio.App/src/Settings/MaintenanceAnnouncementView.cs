/*
 * Builds a fixed-width maintenance announcement card in code from a
 * MaintenanceAnnouncementContent: a brand line, a tile beside a label, a title, an optional body
 * and warning, and a footer with an optional reminder checkbox and a close button. Build sets
 * structure, text and automation names once, while ApplyTheme is the only place brushes are
 * assigned, and it is handed to SettingsControls.FollowTheme so colours are re-resolved by key.
 * The button, Enter and Escape all end in CloseRequested; Escape always reports false and the
 * other two report the checkbox state. The panel is created at opacity 0, FadeIn animates it to 1,
 * and FadeOut hands control back through a callback once its fade completes.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Account;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Notices;
using Windows.Foundation;
using Windows.System;
namespace ValneLio.App.Settings;

/// <summary>
/// The maintenance announcement panel.
///
/// It is composed and themed in code: every colour is read through <see cref="ThemeBrushes"/>
/// and re-applied whenever the theme changes.
/// </summary>
internal sealed class MaintenanceAnnouncementView : Grid
{
    /// <summary>
    /// Applied as the panel's Width in the constructor. With the plate's 1px border, the middle
    /// grid's 22px side padding, the 76px tile and 18px column spacing, the words column gets 480 -
    /// 2 - 44 - 76 - 18 = 340px.
    /// </summary>
    public const double PanelWidth = 480;

    /// <summary>Raised when the panel is dismissed; the bool is the reminder choice.</summary>
    public event Action<bool>? CloseRequested;

    /// <summary>What a drag starts on: the whole plate.</summary>
    public UIElement DragSurface => _plate;

    /// <summary>
    /// Read by Build for every string and by ApplyTheme for the Good flag, each time the theme is
    /// applied.
    /// </summary>
    private readonly MaintenanceAnnouncementContent _content;

    // Role colours, resolved through the theme (see FollowTheme).
    private readonly Border _plate = new Border { CornerRadius = new(14), BorderThickness = new(1) };
    private readonly GroupStackPanel _root = new GroupStackPanel();
    /// <summary>
    /// Exists even when OffersReminder is false; it is then never placed in the tree and stays
    /// unchecked, so every close reports false.
    /// </summary>
    private readonly CheckBox _remind = new CheckBox();
    /// <summary>
    /// Zero padding and the plain style leave the visible face to _primaryFace, which is why
    /// ApplyTheme colours the face and text rather than the button.
    /// </summary>
    private readonly Button _primary = new Button { MinWidth = 96, Height = 32, Padding = new(0) };
    /// <summary>
    /// Installed as the RenderTransform; FadeIn animates both axes from 0.94 to 1.
    /// </summary>
    private readonly ScaleTransform _scale = new ScaleTransform { ScaleX = 1, ScaleY = 1 };
    private readonly Image _mark = new Image { Width = 14, Height = 14 };
    private readonly TextBlock _brand = SettingsControls.Text(12, FontWeights.SemiBold);
    private readonly TextBlock _label = SettingsControls.Text(11, FontWeights.Bold);
    private readonly TextBlock _title = SettingsControls.Text(17, FontWeights.SemiBold, wrap: true);
    private readonly TextBlock _body = SettingsControls.Text(13, wrap: true);
    private readonly Border _warning = new Border { CornerRadius = new(10), BorderThickness = new(1), Padding = new(12, 10, 12, 10), Margin = new(0, 6, 0, 0) };
    private readonly FontIcon _warningGlyph = SettingsControls.Glyph("\uE7BA", 15, filled: true);
    private readonly TextBlock _warningText = SettingsControls.Text(13, FontWeights.SemiBold, wrap: true);
    private readonly Border _tile = new Border { Width = 76, CornerRadius = new(12), BorderThickness = new(1), VerticalAlignment = VerticalAlignment.Top };
    private readonly Border _tileTopBand = new Border { Padding = new Thickness(0, 4, 0, 4) };
    private readonly TextBlock _tileTop = SettingsControls.Text(10.5, FontWeights.Bold);
    private readonly TextBlock _tileBig = SettingsControls.Text(28, FontWeights.Bold);
    private readonly TextBlock _tileBottom = SettingsControls.Text(10.5, FontWeights.SemiBold);
    private readonly Rectangle _tileRule = new Rectangle { Height = 1 };
    private readonly TextBlock _tileTime = SettingsControls.Text(13, FontWeights.Bold);
    private readonly Rectangle _rule = new Rectangle { Height = 1 };
    private readonly Border _primaryFace = new Border { CornerRadius = new(8), MinWidth = 96, Height = 32, Padding = new Thickness(6, 0, 6, 0) };
    private readonly TextBlock _primaryText = SettingsControls.Text(13, FontWeights.SemiBold);

    public MaintenanceAnnouncementView(MaintenanceAnnouncementContent content)
    {
        _content = content;
        Width = PanelWidth;
        // A centre origin makes the scale-up grow from the middle of the card instead of its
        // top-left corner.
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = _scale;
        // Starts invisible; FadeIn raises it to 1, and FadeOut fades from whatever value it has
        // reached.
        Opacity = 0;

        _plate.Child = _root;
        Children.Add(_plate);
        Build();

        // The panel reads as one announcement, so name it after its title.
        AutomationProperties.SetAutomationId(_root, "maintenanceAnnouncement");
        AutomationProperties.SetName(_root, content.Title);

        KeyDown += OnKeyDown;
        // Brushes are resolved by key through ApplyTheme, so none of the fields above carries a
        // colour until it runs.
        SettingsControls.FollowTheme(this, ApplyTheme);
    }

    /// <summary>
    /// Looks a brush up by key with this element as context, so the result follows the panel's own
    /// theme.
    /// </summary>
    private Brush B(string key) => ThemeBrushes.Get(this, key);

    private void Build()
    {
        var content = _content;

        // ---- Mark + wordmark -------------------------------------------------
        var brandLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0, 12, 0, 6),
        };
        _brand.Text = "ValneLio";
        _brand.VerticalAlignment = VerticalAlignment.Center;
        brandLine.Children.Add(_mark);
        brandLine.Children.Add(_brand);
        // Raw view keeps the wordmark and its image out of the content and control views, so
        // screen readers skip it.
        AutomationProperties.SetAccessibilityView(brandLine, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_mark, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_brand, AccessibilityView.Raw);
        _root.Children.Add(brandLine);

        // ---- Tile -----------------------------------------------------------
        var tileStack = new GroupStackPanel();
        _tileTop.Text = content.TileTop;
        _tileTop.CharacterSpacing = 60; // 0.06em at 10.5px
        _tileTop.HorizontalAlignment = HorizontalAlignment.Center;
        _tileTopBand.Child = _tileTop;
        tileStack.Children.Add(_tileTopBand);

        _tileBig.Text = content.TileBig;
        // Values longer than three characters drop from 28 to 20 to fit the 76px tile; for a
        // four-character value the font is 20 and the top padding becomes 8 instead of 2, keeping
        // the smaller text lower within the 40px minimum height.
        _tileBig.FontSize = content.TileBig.Length > 3 ? 20 : 28;
        _tileBig.HorizontalAlignment = HorizontalAlignment.Center;
        // With no trimming, an overlong value is clipped rather than shown with an ellipsis.
        _tileBig.TextTrimming = TextTrimming.None;
        _tileBig.MinHeight = 40;
        _tileBig.Padding = new Thickness(4, content.TileBig.Length > 3 ? 8 : 2, 4, 0);
        tileStack.Children.Add(_tileBig);

        _tileBottom.Text = content.TileBottom;
        _tileBottom.CharacterSpacing = 50; // 0.05em at 10.5px
        _tileBottom.HorizontalAlignment = HorizontalAlignment.Center;
        _tileBottom.Margin = new Thickness(0, 0, 0, 6);
        tileStack.Children.Add(_tileBottom);

        // The rule and the time are added together, only when a time is given; ApplyTheme still
        // colours both either way.
        if (content.TileTime is { } tileTime)
        {
            tileStack.Children.Add(_tileRule);
            _tileTime.Text = tileTime;
            _tileTime.HorizontalAlignment = HorizontalAlignment.Center;
            _tileTime.Padding = new Thickness(0, 5, 0, 5);
            tileStack.Children.Add(_tileTime);
        }
        // Every piece of tile text is hidden from the automation tree, so the tile is announced
        // once through the SpokenWhen name set on its stack below.
        foreach (var tileText in new FrameworkElement[] { _tileTopBand, _tileTop, _tileBig, _tileBottom, _tileRule, _tileTime })
        {
            AutomationProperties.SetAccessibilityView(tileText, AccessibilityView.Raw);
        }

        _tile.Child = tileStack;
        AutomationProperties.SetAutomationId(tileStack, "maintenanceAnnouncementTile");
        AutomationProperties.SetName(tileStack, content.SpokenWhen);

        // ---- Label / title / body -------------------------------------------
        var words = new StackPanel { Spacing = 6 };
        // Invariant casing gives the same letters regardless of the user's culture.
        _label.Text = content.Label.ToUpperInvariant();
        _label.CharacterSpacing = 50; // 0.05em at 11px
        AutomationProperties.SetAutomationId(_label, "maintenanceAnnouncementLabel");
        words.Children.Add(_label);

        _title.Text = content.Title;
        AutomationProperties.SetAutomationId(_title, "maintenanceAnnouncementTitle");
        // The card's one heading: screen-reader users jump to it with H.
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level1);
        words.Children.Add(_title);

        // A null body is simply left out; the label and title are always shown.
        if (content.Body is { } body)
        {
            _body.Text = body;
            _body.Margin = new Thickness(0, 2, 0, 0);
            words.Children.Add(_body);
        }

        // ---- Caveat banner ---------------------------------------------------
        if (content.Warning is { } warning)
        {
            // The glyph stays in the default column 0 at its own width, and the text wraps in the
            // star column. The text is Raw and the row is named with the same warning, so it is
            // read once.
            var warningRow = new GroupGrid { ColumnSpacing = 10 };
            warningRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            warningRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _warningText.Text = warning;
            _warningText.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAccessibilityView(_warningText, AccessibilityView.Raw);
            Grid.SetColumn(_warningText, 1);
            warningRow.Children.Add(_warningGlyph);
            warningRow.Children.Add(_warningText);

            AutomationProperties.SetAutomationId(warningRow, "maintenanceAnnouncementWarning");
            AutomationProperties.SetName(warningRow, warning);

            _warning.Child = warningRow;
            words.Children.Add(_warning);
        }

        // Tile on the left, words on the right.
        var middle = new Grid { ColumnSpacing = 18, Padding = new Thickness(22, 8, 22, 18) };
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        middle.Children.Add(_tile);
        Grid.SetColumn(words, 1);
        middle.Children.Add(words);

        _root.Children.Add(middle);
        // The separator between the middle and the footer is decoration only.
        AutomationProperties.SetAccessibilityView(_rule, AccessibilityView.Raw);
        _root.Children.Add(_rule);

        // ---- Footer: reminder option + button ---------------------------------
        var footer = new Grid { ColumnSpacing = 10, Padding = new(22, 12, 18, 12) };
        // The checkbox takes the star column; when it is absent that column stays empty and the
        // button still sits at the right edge.
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (content.OffersReminder)
        {
            _remind.Content = "Remind me an hour before";
            _remind.FontSize = 12.5;
            _remind.MinWidth = 0;
            _remind.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(_remind, "maintenanceAnnouncementRemind");
            footer.Children.Add(_remind);
        }
        _primaryText.Text = content.Primary;
        _primaryText.HorizontalAlignment = HorizontalAlignment.Center;
        _primaryText.VerticalAlignment = VerticalAlignment.Center;
        _primaryFace.Child = _primaryText;
        _primary.Style = SettingsControls.PlainButtonStyle;
        _primary.Content = _primaryFace;
        // The content is a Border rather than a string, so the accessible name is set explicitly
        // from the same text.
        AutomationProperties.SetName(_primary, content.Primary);
        AutomationProperties.SetAutomationId(_primary, "maintenanceAnnouncementClose");
        // IsChecked is a nullable bool; comparing with true treats both unchecked and
        // indeterminate as no reminder.
        _primary.Click += (_, _) => CloseRequested?.Invoke(_remind.IsChecked == true);
        Grid.SetColumn(_primary, 1);
        footer.Children.Add(_primary);
        _root.Children.Add(footer);
    }

    /// <summary>
    /// Attached to the panel itself, so it sees keys that bubble up from any focused child.
    /// </summary>
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            CloseRequested?.Invoke(false);
        }
        else if (e.Key == VirtualKey.Enter)
        {
            CloseRequested?.Invoke(_remind.IsChecked == true);
        }
        else
        {
            // Other keys return before Handled is set, so they keep routing to parents.
            return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Good only switches the tile's palette between accent and warning; the warning banner always
    /// uses the warning brushes and the close button always uses the accent fill.
    /// </summary>
    private void ApplyTheme()
    {
        // Accent: the accent palette when good, the warning palette otherwise.
        var good = _content.Good;
        var accent = B(good ? "AccentFillBrush" : "WarningBrush");
        var surface = B(good ? "AccentStatusBackgroundBrush" : "WarningBackgroundBrush");
        var edge = B(good ? "AccentStatusBorderBrush" : "WarningBorderBrush");

        _plate.Background = B("SurfaceCardBrush");
        _plate.BorderBrush = B("SurfaceCardBorderBrush");
        // The brand image is chosen per theme, not by brush, so it has to be replaced here on
        // every change.
        _mark.Source = BrandMark.For(ActualTheme);
        _brand.Foreground = B("TextSecondaryBrush");
        _label.Foreground = B("InformTextBrush");
        _title.Foreground = B("TextPrimaryBrush");
        _body.Foreground = B("TextSecondaryBrush");
        _warning.Background = B("WarningBackgroundBrush");
        _warning.BorderBrush = B("WarningBorderBrush");
        // Glyph and text share one warning brush through the chained assignment.
        _warningGlyph.Foreground = _warningText.Foreground = B("WarningBrush");

        _tile.Background = surface;
        _tile.BorderBrush = edge;
        _tileTopBand.Background = accent;
        _tileTop.Foreground = B("AccentOnFillBrush");
        _tileBig.Foreground = B("TextPrimaryBrush");
        _tileBottom.Foreground = accent;
        _tileRule.Fill = edge;
        _tileTime.Foreground = B("TextPrimaryBrush");

        _rule.Fill = B("SurfaceCardBorderBrush");
        _remind.Foreground = B("TextSecondaryBrush");
        _primaryFace.Background = B("AccentFillBrush");
        _primaryText.Foreground = B("AccentOnFillBrush");
    }

    /// <summary>Fades the panel in; unless motion is reduced, it also scales up.</summary>
    public void FadeIn()
    {
        // Reduced motion shortens the fade from 300 to 160 ms and drops the scale animation
        // entirely.
        var reduce = ValneLioTheme.ReduceMotion;
        var duration = TimeSpan.FromMilliseconds(reduce ? 160 : 300);
        // An exponent of 5 with ease-out puts most of the change at the start, so the card arrives
        // quickly and settles slowly.
        var ease = new ExponentialEase { Exponent = 5, EasingMode = EasingMode.EaseOut };
        var storyboard = new Storyboard();
        storyboard.Children.Add(Animate(this, "Opacity", 0, 1, duration, ease));
        if (!reduce)
        {
            // The arrival pop.
            storyboard.Children.Add(Animate(_scale, "ScaleX", 0.94, 1, duration, ease));
            storyboard.Children.Add(Animate(_scale, "ScaleY", 0.94, 1, duration, ease));
        }
        storyboard.Begin();
    }

    /// <summary>Fades the panel out, then calls <paramref name="done"/>.</summary>
    public void FadeOut(Action done)
    {
        var storyboard = new Storyboard();
        // Starting from the current opacity means a fade-out begun mid-fade-in continues down from
        // where it is instead of jumping to 1 first.
        storyboard.Children.Add(Animate(this, "Opacity", Opacity, 0, TimeSpan.FromMilliseconds(180), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
        // The callback runs only after the storyboard finishes, never synchronously from this
        // call.
        storyboard.Completed += (_, _) => done();
        storyboard.Begin();
    }

    /// <summary>
    /// The property is named by string, so it must match a double dependency property on the
    /// target, such as Opacity or ScaleX; From is always set, so each run restarts from the given
    /// value.
    /// </summary>
    private static DoubleAnimation Animate(DependencyObject target, string property, double from, double to, TimeSpan duration, EasingFunctionBase ease)
    {
        var animation = new DoubleAnimation { From = from, To = to, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        return animation;
    }
}
