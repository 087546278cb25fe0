using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Notices;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Settings;

/// <summary>
/// The notifications bell: a bell glyph with a dot coloured by the most pressing notice while
/// any are waiting. Its automation value and help come from <see cref="NotificationsViewModel"/>.
/// Each rise in notices pops the glyph once.
/// </summary>
public sealed class NotificationBell : UserControl
{
    private readonly AutomationValueButton _button = new() { Padding = new Thickness(0) };
    private readonly FontIcon _glyph = SettingsControls.Glyph("\uEA8F", 13);
    private readonly Ellipse _dot = new() { Width = 6, Height = 6, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };
    private readonly ScaleTransform _glyphScale = new();
    private Storyboard? _pop;
    private string _background = "SurfaceWindowBrush";
    private NotificationsViewModel? _vm;

    public NotificationBell()
    {
        _button.Style = SettingsControls.PlainButtonStyle;
        _glyph.RenderTransformOrigin = new global::Windows.Foundation.Point(0.5, 0.5);
        _glyph.RenderTransform = _glyphScale;
        _button.Content = new Grid { Children = { _glyph, _dot } };
        Content = _button;
        SettingsControls.FollowTheme(this, Paint);
    }

    /// <summary>Sizes the bell for the popover's icon row and routes its click.</summary>
    public void UseInPopover(double size, string backgroundBrushKey, string automationId, Action clicked)
    {
        _button.Width = size;
        _button.Height = size;
        _background = backgroundBrushKey;
        AutomationProperties.SetAutomationId(_button, automationId);
        _button.Click += (_, _) => clicked();
        Paint();
    }

    public void Attach(NotificationsViewModel vm)
    {
        Detach();
        _vm = vm;
        vm.PropertyChanged += OnChanged;
        vm.Arrived += OnArrived;
        Apply();
    }

    public void Detach()
    {
        if (_vm is null) return;
        _vm.PropertyChanged -= OnChanged;
        _vm.Arrived -= OnArrived;
        _vm = null;
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Apply();

    /// <summary>The one short draw per rise: the glyph grows and settles back. None under Reduce
    /// Motion, where the dot alone shows the arrival.</summary>
    private void OnArrived()
    {
        if (ValneLioTheme.ReduceMotion) return;
        // Stops an earlier pop so a quick second rise restarts it rather than fighting it.
        _pop?.Stop();
        _glyphScale.ScaleX = _glyphScale.ScaleY = 1.3;
        var settle = TimeSpan.FromMilliseconds(280);
        _pop = new Storyboard
        {
            Children =
            {
                Motion.Ease(_glyphScale, nameof(ScaleTransform.ScaleX), 1, settle, WebsiteMark.House),
                Motion.Ease(_glyphScale, nameof(ScaleTransform.ScaleY), 1, settle, WebsiteMark.House),
            },
        };
        _pop.Begin();
    }

    private void Apply()
    {
        if (_vm is not { } vm) return;
        _button.Value = vm.BellValue;
        AutomationProperties.SetName(_button, "Notifications");
        AutomationProperties.SetHelpText(_button, vm.BellHelp);
        ToolTipService.SetToolTip(_button, vm.BellHelp);
        _dot.Visibility = vm.HasNotices ? Visibility.Visible : Visibility.Collapsed;
        Paint();
    }

    private void Paint()
    {
        _button.Background = ThemeBrushes.Get(this, _background);
        _glyph.Foreground = ThemeBrushes.Get(this, "TextTertiaryBrush");
        _dot.Fill = ThemeBrushes.Get(this, _vm?.Tone switch
        {
            NoticeTone.Blocking => "DestructiveTextBrush",
            NoticeTone.Warning => "WarningBrush",
            _ => "AccentFillBrush",
        });
    }
}
