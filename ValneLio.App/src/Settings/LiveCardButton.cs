using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;

namespace ValneLio.App.Settings;

    /// <summary>
    /// The Live surface's own action button: an 8px-corner segment button with a 13px
    /// semibold label and an optional leading glyph, a hover-fade interaction, and the
    /// extra looks the Live surface needs — Outlined (transparent rest over a half-tint
    /// accent border), Busy and Unavailable (inert, neutral colours).
    /// </summary>
    internal sealed class LiveCardButton : AutomationValueButton
    {
        /// <summary>
        /// Busy and Unavailable always paint inert, even with enabled true; any value other than
        /// Destructive or Outlined paints as Primary.
        /// </summary>
        public enum Look { Primary, Destructive, Outlined, Busy, Unavailable }

        /// Style the host Button to the card-action look: chrome-free Transparent Button plus
        /// a template whose chrome corner tracks the CornerRadius property. Loaded once, on
        /// first use.
        public static Style CardButtonStyle => s_style ??= (Style)XamlReader.Load(
            """
            <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                   xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="Button">
                <Setter Property="Background" Value="Transparent" />
                <Setter Property="Padding" Value="0" />
                <Setter Property="BorderThickness" Value="0" />
                <Setter Property="HorizontalContentAlignment" Value="Stretch" />
                <Setter Property="VerticalContentAlignment" Value="Stretch" />
                <Setter Property="UseSystemFocusVisuals" Value="True" />
                <Setter Property="Template">
                    <Setter.Value>
                        <ControlTemplate TargetType="Button">
                            <Grid x:Name="Root" Background="{TemplateBinding Background}" Padding="{TemplateBinding Padding}"
                                  CornerRadius="{TemplateBinding CornerRadius}">
                                <ContentPresenter x:Name="Presenter"
                                                  HorizontalContentAlignment="{TemplateBinding HorizontalContentAlignment}"
                                                  VerticalContentAlignment="{TemplateBinding VerticalContentAlignment}"
                                                  Content="{TemplateBinding Content}"
                                                  ContentTemplate="{TemplateBinding ContentTemplate}" />
                            </Grid>
                        </ControlTemplate>
                    </Setter.Value>
                </Setter>
            </Style>
            """);

        /// <summary>
        /// One parsed Style is shared by every instance. XamlReader runs only on the first access
        /// of CardButtonStyle.
        /// </summary>
        private static Style? s_style;

        /// <summary>
        /// All visible colour lives on this Border. The host Button's style keeps the Button
        /// transparent, unpadded and borderless, so _chrome is what users see.
        /// </summary>
        private readonly Border _chrome = new() { CornerRadius = new CornerRadius(8), MinWidth = SettingsLiveCard.ButtonMinWidth, Height = 30, Padding = new Thickness(14, 0, 14, 0) };
        private readonly FontIcon _glyph = SettingsControls.Glyph(GlyphFont.Utility, 9.5, true);
        private readonly TextBlock _title = SettingsControls.Text(13, FontWeights.SemiBold, wrap: false);
        private Look _look;
        private bool _hovered;
        private bool _enabled = true;
        private Func<string, Microsoft.UI.Xaml.Media.Brush>? _brush;

        public LiveCardButton()
        {
            // The style strips the default Button chrome. Without it the theme's button background
            // and padding would show around _chrome.
            this.Style = CardButtonStyle;
            VerticalAlignment = VerticalAlignment.Center;
            _glyph.FontWeight = FontWeights.Bold;
            _title.TextTrimming = TextTrimming.None;
            StackPanel center = new() { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            center.Children.Add(_glyph);
            center.Children.Add(_title);
            _chrome.Child = center;
            Content = _chrome;
            // Hover is tracked by hand because Paint reads _hovered. Losing pointer capture also
            // clears it, so a hover tint is not left on after capture ends.
            PointerEntered += (_, _) => { _hovered = true; Paint(); };
            PointerExited += (_, _) => { _hovered = false; Paint(); };
            PointerCaptureLost += (_, _) => { _hovered = false; Paint(); };
        }

        /// Pin the UI-automation AutomationId to the given id.
        public void SetAutomationId(string id) => AutomationProperties.SetAutomationId(this, id);

        /// Configure the action for one render: its display title (also the accessible name),
        /// an optional glyph code (null hides the leading glyph), the visual Look, the enabled
        /// flag, and the brush resolver so colours track the theme.
        public void Show(string title, string? glyph, Look look, bool enabled, Func<string, Microsoft.UI.Xaml.Media.Brush>? brush)
        {
            _title.Text = title;
            // Glyph gets an empty string rather than null; the Visibility below is what hides the
            // icon.
            _glyph.Glyph = glyph ?? string.Empty;
            _glyph.Visibility = glyph is null ? Visibility.Collapsed : Visibility.Visible;
            _look = look;
            _enabled = enabled;
            _brush = brush;
            // _enabled is kept apart from IsEnabled because Paint reads the flag as passed to
            // Show.
            IsEnabled = enabled;
            // Explicit accessible name = the display title: the glyph is decorative.
            AutomationProperties.SetName(this, title);
            Paint();
        }

        private void Paint()
        {
            // Pointer events can arrive before the first Show. Until a resolver is supplied, Paint
            // leaves the current colours as they are.
            Func<string, Microsoft.UI.Xaml.Media.Brush>? brush = _brush;
            if (brush is null)
                return;
            Microsoft.UI.Xaml.Media.Brush background;
            Microsoft.UI.Xaml.Media.Brush? border;
            Microsoft.UI.Xaml.Media.Brush content;
            // A disabled, busy or unavailable button is inert: the idle segment fill, an inset
            // border, and tertiary ink (secondary while an unavailable button is hovered).
            if (!_enabled || _look is Look.Busy or Look.Unavailable)
            {
                background = brush("SurfaceSegmentIdleBrush");
                border = brush("SurfaceInsetBorderBrush");
                // Only Unavailable answers hover in the inert group, moving tertiary ink to
                // secondary. Busy and disabled buttons stay tertiary.
                content = brush(_look == Look.Unavailable && _hovered ? "TextSecondaryBrush" : "TextTertiaryBrush");
            }
            else
            {
                switch (_look)
                {
                    case Look.Destructive:
                        background = Faded(brush("DestructiveFillBrush"));
                        border = null;
                        content = brush("DestructiveOnFillBrush");
                        break;
                    case Look.Outlined:
                        // Outlined rests fully clear, so its half-tint accent border is the only
                        // edge until hover brings in the select fill.
                        background = _hovered ? brush("SelectFillBrush") : SettingsControls.Clear;
                        border = HalfAccent(brush("AccentFillBrush"));
                        content = brush("AccentFillBrush");
                        break;
                    default:
                        background = Faded(brush("AccentFillBrush"));
                        border = null;
                        content = brush("AccentOnFillBrush");
                        break;
                }
            }
            _chrome.Background = background;
            _chrome.BorderBrush = border;
            // A zero thickness when there is no border keeps Primary and Destructive from
            // reserving a 1px edge.
            _chrome.BorderThickness = new Thickness(border is null ? 0 : 1);
            _title.Foreground = content;
            _glyph.Foreground = content;
        }

        /// <summary>
        /// Hover fades solid fills to 88% opacity on a new brush, so the resolved brush itself is
        /// left unchanged. Non-solid brushes pass through, so they get no hover cue.
        /// </summary>
        private Microsoft.UI.Xaml.Media.Brush Faded(Microsoft.UI.Xaml.Media.Brush brush)
            => _hovered && brush is Microsoft.UI.Xaml.Media.SolidColorBrush solid
                ? new Microsoft.UI.Xaml.Media.SolidColorBrush(solid.Color) { Opacity = 0.88 }
                : brush;

        /// <summary>
        /// The border is always 50% of the accent, hovered or not. Non-solid brushes pass through
        /// at full strength.
        /// </summary>
        private static Microsoft.UI.Xaml.Media.Brush HalfAccent(Microsoft.UI.Xaml.Media.Brush brush)
            => brush is Microsoft.UI.Xaml.Media.SolidColorBrush solid
                ? new Microsoft.UI.Xaml.Media.SolidColorBrush(solid.Color) { Opacity = 0.5 }
                : brush;
    }
