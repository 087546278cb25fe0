using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Globalization;
using System.Linq;

namespace ValneLio.App.Theme.Controls;

/// <summary>A reusable 12×12 chevron that rotates to point down when <see cref="IsOpen"/>.</summary>
/// <remarks>
/// Raw in the accessibility tree and not a tab stop: this glyph is the visual affordance of its
/// parent control, never a second tab stop for the same control.
/// </remarks>
public sealed class LiveListChevron : UserControl
{
    private static readonly TimeSpan RotateDuration = TimeSpan.FromMilliseconds(200);

    private readonly FontIcon _icon;
    /// <summary>
    /// The pivot sits at half the 12×12 size, so the glyph turns about its own centre instead of
    /// its top-left corner.
    /// </summary>
    private readonly RotateTransform _rotation = new() { CenterX = 6, CenterY = 6 };
    private bool _open;
    private Storyboard? _running;

    public LiveListChevron()
    {
        IsTabStop = false;
        Width = 12;
        Height = 12;
        VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        _icon = SettingsControls.Glyph("\uE76C", 11, true);
        _icon.Width = 12;
        _icon.Height = 12;
        _icon.RenderTransform = _rotation;
        Content = _icon;

        SettingsControls.FollowTheme(this, ApplyColors);
    }

    public bool IsOpen
    {
        get => _open;
        // Before the control is loaded the chevron snaps to the new angle; only a loaded control
        // animates.
        set => SetOpen(value, IsLoaded);
    }

    /// <summary>Set the state, rotating with a 200 ms cubic ease-out when animated and motion is not reduced.</summary>
    internal void SetOpen(bool open, bool animate)
    {
        // Returning here needs both an unchanged state and no storyboard in flight. Colours are
        // still reapplied on this path.
        if (_open == open && _running is null)
        {
            ApplyColors();
            return;
        }

        _open = open;
        ApplyColors();
        // Setting the same state again while a rotation runs stops it here. The angle then finds
        // from == target and settles at the end angle at once.
        _running?.Stop();
        _running = null;

        double target = open ? 90 : 0;
        // Read before the overwrite below. After an interrupted storyboard is stopped, this is the
        // previous target (0 or 90), not the mid-turn angle.
        double from = _rotation.Angle;
        // The local value is set to the target first. Stopping the storyboard drops its animated
        // value, and the angle must then rest here, e.g. 90 when open.
        _rotation.Angle = target;
        if (!animate || ValneLioTheme.ReduceMotion || from == target) return;

        var animation = new DoubleAnimation
        {
            From = from,
            To = target,
            Duration = new Duration(RotateDuration),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(animation, _rotation);
        Storyboard.SetTargetProperty(animation, nameof(RotateTransform.Angle));
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        // Only the storyboard still recorded clears the field, so a late Completed from a replaced
        // storyboard cannot clear a newer one.
        storyboard.Completed += (_, _) => { storyboard.Stop(); if (_running == storyboard) _running = null; };
        _running = storyboard;
        storyboard.Begin();
    }

    /// <summary>Open glyph uses the accent fill, closed glyph stays muted.</summary>
    private void ApplyColors()
    {
        _icon.Foreground = ThemeBrushes.Get(this, _open ? "AccentFillBrush" : "TextTertiaryBrush");
    }
}

/// <summary>
/// A tappable row that owns its open/closed state: tapping toggles it, rotates the chevron and
/// reveals the body with a fade.
/// </summary>
public sealed class CollapsibleListRow : StackPanel
{
    private readonly HeaderRow _header;
    private readonly Border _bodyHost;
    private bool _open;

    public CollapsibleListRow()
    {
        _header = new HeaderRow();
        _header.Button.Click += (_, _) =>
        {
            // The event fires only on a user click and passes the new state. Setting IsOpen in
            // code raises nothing.
            IsOpen = !IsOpen;
            IsOpenChanged?.Invoke(this, _open);
        };

        _bodyHost = new Border
        {
            Margin = new Thickness(20, 0, 0, 18),
            Visibility = Visibility.Collapsed
        };

        Children.Add(_header);
        Children.Add(_bodyHost);
        // Starts closed and unanimated: body collapsed, chevron at 0 degrees.
        ApplyOpen(animate: false);
    }

    /// <summary>Raised when the user toggles the row.</summary>
    public event EventHandler<bool>? IsOpenChanged;

    public string Title
    {
        get => _header.Title.Text;
        set
        {
            _header.Title.Text = value ?? "";
            // The title TextBlock is hidden from automation, so the button carries the title as
            // its name.
            AutomationProperties.SetName(_header.Button, value ?? "");
        }
    }

    /// <summary>The mono count label; hidden while null.</summary>
    public int? Count
    {
        // Parsed back from the label text; the empty text of a hidden count reads as null.
        get => int.TryParse(_header.Count.Text, out int value) ? value : null;
        set
        {
            _header.Count.Text = value?.ToString(CultureInfo.InvariantCulture) ?? "";
            _header.Count.Visibility = value.HasValue ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Stable automation handle for the header.</summary>
    public string Identifier
    {
        get => AutomationProperties.GetAutomationId(_header.Button);
        set => AutomationProperties.SetAutomationId(_header.Button, value ?? "");
    }

    public bool IsOpen
    {
        get => _open;
        set
        {
            // An unchanged value does not rerun ApplyOpen, so no fade or chevron turn replays.
            if (_open == value) return;
            _open = value;
            // Only a loaded row animates; before load the state applies instantly.
            ApplyOpen(IsLoaded);
        }
    }

    /// <summary>The content revealed while the row is open.</summary>
    public UIElement? Body
    {
        get => _bodyHost.Child;
        set => _bodyHost.Child = value;
    }

    private void ApplyOpen(bool animate)
    {
        _header.Chevron.SetOpen(_open, animate);
        _header.Button.Value = ValneLio.Windows.Presentation.SettingsControlsText.ExpansionValue(_open);
        _bodyHost.Visibility = _open ? Visibility.Visible : Visibility.Collapsed;

        // Closing is never animated: the body collapses at once and opacity is reset to 1.
        if (!_open || !animate)
        {
            _bodyHost.Opacity = 1;
            return;
        }

        // Reveal: opacity 0→1 over 200 ms, or the reduced crossfade when motion is reduced;
        // the opacity is settled at 1 once the storyboard completes.
        var animation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(ValneLioTheme.ReduceMotion ? ValneLioTheme.ReducedCrossFade : TimeSpan.FromMilliseconds(200))
        };
        Storyboard.SetTarget(animation, _bodyHost);
        Storyboard.SetTargetProperty(animation, nameof(UIElement.Opacity));
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        // Stop removes the animated opacity, so 1 is set locally to keep the body fully shown.
        storyboard.Completed += (_, _) => { storyboard.Stop(); _bodyHost.Opacity = 1; };
        storyboard.Begin();
    }

    /// <summary>
    /// The list header: 12 pt chevron, 15 medium title, mono 12 medium count, 10 pt column gap.
    /// </summary>
    private sealed class HeaderRow : LiveRowChrome
    {
        public HeaderRow()
        {
            Chevron = new LiveListChevron();

            Title = SettingsControls.Text(15, Microsoft.UI.Text.FontWeights.Medium, wrap: true);
            Title.VerticalAlignment = VerticalAlignment.Center;
            // Raw so the title is not read separately from the button that already holds it as its
            // name.
            AutomationProperties.SetAccessibilityView(Title, AccessibilityView.Raw);

            Count = SettingsControls.Text(12, Microsoft.UI.Text.FontWeights.Medium, wrap: false);
            Count.FontFamily = SettingsControls.CodeFont;
            Count.VerticalAlignment = VerticalAlignment.Center;
            Count.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAccessibilityView(Count, AccessibilityView.Raw);

            var content = new Grid { ColumnSpacing = 10 };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The star column gives the title the remaining width, which pushes the count to the
            // right edge.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(Title, 1);
            Grid.SetColumn(Count, 2);
            // The chevron stays in column 0, the default column.
            content.Children.Add(Chevron);
            content.Children.Add(Title);
            content.Children.Add(Count);

            Button = new AutomationValueButton { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch };
            PadsInsideBody = true;
            Body = Button;

            SettingsControls.FollowTheme(this, () =>
            {
                Title.Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush");
                Count.Foreground = ThemeBrushes.Get(this, "TextTertiaryBrush");
            });
        }

        public AutomationValueButton Button { get; }

        public LiveListChevron Chevron { get; }

        public TextBlock Title { get; }

        public TextBlock Count { get; }
    }
}
