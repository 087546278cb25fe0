/*
 * Builds a notice card's visual tree once in the constructor, then fills its text, icon, meter and
 * visibility from a notice through Update. A notice that needs the user is wrapped in a clickable
 * button with hover tracking; any other notice sits in a plain group. Update can run again with
 * fresh notice data, while UpdateAge only rewrites the age label. ApplyTheme picks every brush
 * from the notice style, the hover flag and the meter value, and reruns on theme changes and
 * pointer moves. Arrive and Leave run storyboards on opacity and one shared translate transform,
 * and Leave reports completion through a callback.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Notices;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Settings;

/// <summary>A surface plate with a style stripe and one action per card. Dismissals slide right.</summary>
internal sealed class NoticeCardView : Grid
{
    /// <summary>
    /// Either the button or the group, chosen once in the constructor; every automation property is
    /// written on it.
    /// </summary>
    private readonly FrameworkElement _root;
    private readonly Border _chrome = new() { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
    /// <summary>
    /// The 9 radius on the left corners fits inside the chrome's 10 radius minus its 1 border, so
    /// the stripe follows the card's curve.
    /// </summary>
    private readonly Border _stripe = new() { Width = 3, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(9, 0, 0, 9) };
    private readonly Border _tile = new() { Width = 28, Height = 28, CornerRadius = new CornerRadius(8), VerticalAlignment = VerticalAlignment.Top };
    private readonly FontIcon _icon = SettingsControls.Glyph("", 13, filled: true);
    private readonly TextBlock _byline = SettingsControls.Text(10.5, FontWeights.SemiBold);
    private readonly TextBlock _title = SettingsControls.Text(13, FontWeights.SemiBold, wrap: true);
    private readonly TextBlock _age = SettingsControls.Text(11);
    private readonly TextBlock _body = SettingsControls.Text(12, wrap: true);
    private readonly Grid _meter = new() { Height = 5, Margin = new Thickness(0, 6, 0, 0) };
    private readonly Border _meterTrack = new() { CornerRadius = new CornerRadius(2.5) };
    /// <summary>
    /// Shares the meter grid's cell with the track and overlays it from the left; SizeMeter sets
    /// its width.
    /// </summary>
    private readonly Border _meterFill = new() { CornerRadius = new CornerRadius(2.5), HorizontalAlignment = HorizontalAlignment.Left };
    private readonly StackPanel _action = new() { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 5, 0, 0) };
    private readonly TextBlock _actionText = SettingsControls.Text(12, FontWeights.SemiBold);
    private readonly FontIcon _chevron = SettingsControls.Glyph("\uE76C", 9.5, filled: true);
    /// <summary>
    /// Shared by both motions: Arrive animates its Y and Leave animates its X.
    /// </summary>
    private readonly TranslateTransform _shift = new();
    /// <summary>
    /// Only the button's pointer handlers change this, so a card without an action never shows
    /// hover colours.
    /// </summary>
    private bool _hovered;

    /// <summary>
    /// select runs on click, and only cards whose notice needs the user are clickable.
    /// </summary>
    public NoticeCardView(Notice notice, DateTimeOffset now, Action select)
    {
        Notice = notice;
        RenderTransform = _shift;
        Grid matter = new() { ColumnSpacing = 11, Padding = new Thickness(15, 11, 12, 11) };
        matter.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        matter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _icon.HorizontalAlignment = HorizontalAlignment.Center;
        _tile.Child = _icon;
        matter.Children.Add(_tile);
        StackPanel words = new() { Spacing = 2 };
        _byline.CharacterSpacing = 40;
        words.Children.Add(_byline);
        Grid head = new() { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _age.VerticalAlignment = VerticalAlignment.Top;
        _age.Margin = new Thickness(0, 1.5, 0, 0);
        _age.TextTrimming = TextTrimming.None;
        Grid.SetColumn(_age, 1);
        head.Children.Add(_title);
        head.Children.Add(_age);
        words.Children.Add(head);
        _body.LineHeight = 16.5;
        words.Children.Add(_body);
        _meter.Children.Add(_meterTrack);
        _meter.Children.Add(_meterFill);
        // ActualWidth is zero until layout, so the fill width is recomputed whenever the meter is
        // resized.
        _meter.SizeChanged += (_, _) => SizeMeter();
        words.Children.Add(_meter);
        _action.Children.Add(_actionText);
        _action.Children.Add(_chevron);
        words.Children.Add(_action);
        Grid.SetColumn(words, 1);
        matter.Children.Add(words);
        Grid card = new();
        card.Children.Add(matter);
        // Added after the content so the stripe draws on top along the left edge.
        card.Children.Add(_stripe);
        _chrome.Child = card;
        // The title reads once, on the island.
        foreach (FrameworkElement child in new FrameworkElement[] { _tile, _byline, _title, _age, _body, _meter, _action })
            AutomationProperties.SetAccessibilityView(child, AccessibilityView.Raw);

        if (notice.NeedsYou)
        {
            AutomationValueButton button = new()
            {
                Content = _chrome,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0),
            };
            // The card only forwards the click; what selecting does is up to the caller.
            button.Click += (_, _) => select();
            // Hovering repaints at once, since background and border brushes depend on _hovered.
            button.PointerEntered += (_, _) => { _hovered = true; ApplyTheme(); };
            button.PointerExited += (_, _) => { _hovered = false; ApplyTheme(); };
            _root = button;
        }
        else
        {
            GroupGrid group = new();
            group.Children.Add(_chrome);
            _root = group;
        }

        Children.Add(_root);
        // Update runs before FollowTheme, so text, meter and colours are already set before any
        // theme callback arrives.
        Update(notice, now);
        SettingsControls.FollowTheme(this, ApplyTheme);
    }

    public Notice Notice { get; private set; }
    public bool Leaving { get; private set; }

    /// <summary>A refetch rebuild or the slide's own tick.</summary>
    public void Update(Notice notice, DateTimeOffset now)
    {
        Notice = notice;
        _root.SetValue(AutomationProperties.AutomationIdProperty, notice.AutomationId);
        // Title and body are joined into one name, because the child text elements are hidden from
        // the automation tree above.
        _root.SetValue(AutomationProperties.NameProperty, notice.Title + ". " + notice.Body);
        // No action title gives empty help text rather than null.
        _root.SetValue(AutomationProperties.HelpTextProperty, notice.ActionTitle ?? "");
        _icon.Glyph = Symbol(notice.Kind);
        // Shown uppercased; a null byline collapses the line so it takes no space.
        _byline.Text = notice.Byline?.ToUpperInvariant() ?? "";
        _byline.Visibility = notice.Byline == null ? Visibility.Collapsed : Visibility.Visible;
        _title.Text = notice.Title;
        _body.Text = notice.Body;
        _meter.Visibility = notice.Meter.HasValue ? Visibility.Visible : Visibility.Collapsed;
        _actionText.Text = notice.ActionTitle ?? "";
        // The action row shows only for notices that need the user, matching the button wrapping.
        _action.Visibility = notice.NeedsYou ? Visibility.Visible : Visibility.Collapsed;
        UpdateAge(now);
        SizeMeter();
        ApplyTheme();
    }

    /// <summary>The dismissal tick: the island's clock moved, this card's words change without a refetch.</summary>
    public void UpdateAge(DateTimeOffset now) => _age.Text = NoticeLogic.AgeText(Notice.Date, now);

    private void SizeMeter()
    {
        // Example: fraction 0.4 on a 200-wide meter gives 80; 1.3 is clamped to 1 and gives 200;
        // before layout the width is 0. Without a meter value the fill width is left as it was.
        if (Notice.Meter is { } fraction)
            _meterFill.Width = Math.Max(0, _meter.ActualWidth * Math.Clamp(fraction, 0, 1));
    }

    private Brush B(string key) => ThemeBrushes.Get(this, key);
    public void ApplyTheme()
    {
        // Blocking, warning-like and update styles colour the stripe; any other style gets a
        // neutral border colour.
        _stripe.Background = B(Notice.Style switch
        {
            NoticeStyle.Blocking => "DestructiveFillBrush",
            NoticeStyle.Warning or NoticeStyle.Maintenance => "WarningBrush",
            NoticeStyle.Update => "AccentFillBrush",
            _ => "SurfaceControlBorderBrush",
        });
        _icon.Foreground = B(Notice.Style switch
        {
            NoticeStyle.Blocking => "DestructiveTextBrush",
            NoticeStyle.Warning or NoticeStyle.Maintenance => "WarningBrush",
            NoticeStyle.Update => "AccentFillBrush",
            _ => "TextSecondaryBrush",
        });
        _tile.Background = B(Notice.Style switch
        {
            NoticeStyle.Blocking => "DestructiveBackgroundBrush",
            NoticeStyle.Warning or NoticeStyle.Maintenance => "WarningBackgroundBrush",
            NoticeStyle.Update => "AccentStatusBackgroundBrush",
            _ => "SurfaceControlBrush",
        });
        // Update and Maintenance keep their tinted backgrounds even under hover; only other styles
        // switch to the hover surface.
        _chrome.Background = B(Notice.Style switch
        {
            NoticeStyle.Update => "AccentStatusBackgroundBrush",
            NoticeStyle.Maintenance => "WarningBackgroundBrush",
            _ => _hovered ? "SurfaceControlHoverBrush" : "SurfaceControlBrush",
        });
        // A hovered actionable card always takes the accent border, whatever its style.
        _chrome.BorderBrush = B(_hovered && Notice.NeedsYou ? "AccentStatusBorderBrush" : Notice.Style switch
        {
            NoticeStyle.Update => "AccentStatusBorderBrush",
            NoticeStyle.Maintenance => "WarningBorderBrush",
            _ => "SurfaceControlBorderBrush",
        });
        _byline.Foreground = B("WarningBrush");
        _title.Foreground = B(Notice.Style == NoticeStyle.Information ? "TextSecondaryBrush" : "TextPrimaryBrush");
        _age.Foreground = B("TextTertiaryBrush");
        _body.Foreground = B("TextSecondaryBrush");
        _meterTrack.Background = B("SurfaceSliderTrackBrush");
        // A meter at or above 1 turns destructive; a null meter compares false and stays on the
        // warning colour.
        _meterFill.Background = B(Notice.Meter >= 1 ? "DestructiveFillBrush" : "WarningBrush");
        _actionText.Foreground = _chevron.Foreground = B("AccentFillBrush");
    }

    // MARK: Motion — a sheet's manners

    /// <summary>A new card fades in and, unless motion is reduced, settles down from above.</summary>
    public void Arrive(bool reduce)
    {
        Storyboard show = new();
        show.Children.Add(Animate(this, "Opacity", 0, 1, NotificationsMotion.Card));
        // Reduced motion drops only the downward settle; the fade still runs.
        if (!reduce) show.Children.Add(Animate(_shift, "Y", -24, 0, NotificationsMotion.Card));
        show.Begin();
    }

    /// <summary>The card fades and slides right as it dismisses, then <paramref name="removed"/> runs.</summary>
    public void Leave(Action removed)
    {
        // Leaving is set and hit testing is turned off before the slide, so the card takes no more
        // clicks while it fades.
        Leaving = true;
        IsHitTestVisible = false;
        Storyboard leave = new();
        leave.Children.Add(Animate(this, "Opacity", 1, 0, NotificationsMotion.Card));
        // Slides at least 340 to the right, or the card's full width if that is larger: a 300-wide
        // card moves 340, a 420-wide card moves 420.
        leave.Children.Add(Animate(_shift, "X", 0, Math.Max(ActualWidth, 340), NotificationsMotion.Card));
        // The removal callback waits for the storyboard to finish, so the card is not taken away
        // mid-slide.
        leave.Completed += (_, _) => removed();
        leave.Begin();
    }

    private static DoubleAnimation Animate(DependencyObject target, string property, double from, double to, TimeSpan duration)
    {
        // Both motions use the same eased in-out curve, with the duration supplied by the caller.
        DoubleAnimation animation = new() { From = from, To = to, Duration = duration, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        return animation;
    }

    /// <summary>
    /// Maps the notice kind to a glyph; both voice kinds share one glyph, and any kind not listed
    /// gets the last fallback.
    /// </summary>
    internal static string Symbol(NoticeId id) => id switch
    {
        NoticeId.SignedOut => "\uE77B",
        NoticeId.ClipboardAccess => "\uE8C7",
        NoticeId.Microphone => "\uEC54",
        NoticeId.ModelDownload => "\uE896",
        NoticeId.Paused => "\uE769",
        NoticeId.VoicesSomeAreLarge or NoticeId.VoicesRareLanguage => "\uEC4A",
        NoticeId.RepairNeeded => "\uE90F",
        NoticeId.MaintenanceScheduled => "\uE787",
        NoticeId.Update => "\uF384",
        _ => "\uE8EA",
    };
}
