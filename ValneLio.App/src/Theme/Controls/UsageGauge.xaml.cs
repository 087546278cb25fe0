/*
 * Draws a 270° ring gauge from six dependency properties and keeps its child elements, automation
 * name and help text in step with them. Every property change, the Loaded event and every theme
 * change lead into Refresh, which rebuilds both arc geometries, resizes and fills the centre text,
 * and re-resolves brushes. The static helpers turn a percentage into a fraction of a full turn,
 * that fraction into a point on the ring, and a fraction into an open arc path. Refresh feeds them
 * Diameter and a line width derived from it. A NaN Percent, which is the default, is shown as
 * unknown rather than as zero.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// Single-metric 270° usage gauge with a percentage in the centre and a reset label below.
/// </summary>
public sealed partial class UsageGauge : UserControl
{
    /// <summary>
    /// Fraction of a full turn that the gauge covers: 0.75 × 360 = 270°, which leaves a 90° gap.
    /// </summary>
    public const double Sweep = 0.75;
    /// <summary>
    /// The zero point's angle, measured clockwise from the positive x axis with y pointing down, so
    /// 135° is bottom-left. The full sweep ends at 135 + 270 = 405°, which is 45° (bottom-right),
    /// so the gap sits at the bottom.
    /// </summary>
    private const double StartDegrees = 135;
    /// <summary>
    /// Stroke width as a share of the diameter, for example 120 × 0.085 = 10.2.
    /// </summary>
    private const double LineWidthRatio = 0.085;
    private const double MinimumLineWidth = 4;

    /// <summary>
    /// NaN means unknown: the centre shows a dash, and the percent sign and the fill arc are
    /// hidden.
    /// </summary>
    public static readonly DependencyProperty PercentProperty =
        DependencyProperty.Register(nameof(Percent), typeof(double), typeof(UsageGauge),
            new PropertyMetadata(double.NaN, Changed));
    public static readonly DependencyProperty WarningProperty =
        DependencyProperty.Register(nameof(Warning), typeof(bool), typeof(UsageGauge),
            new PropertyMetadata(false, Changed));
    public static readonly DependencyProperty LimitedProperty =
        DependencyProperty.Register(nameof(Limited), typeof(bool), typeof(UsageGauge),
            new PropertyMetadata(false, Changed));
    public static readonly DependencyProperty ResetTextProperty =
        DependencyProperty.Register(nameof(ResetText), typeof(string), typeof(UsageGauge),
            new PropertyMetadata(string.Empty, Changed));
    public static readonly DependencyProperty AccessibilityTextProperty =
        DependencyProperty.Register(nameof(AccessibilityText), typeof(string), typeof(UsageGauge),
            new PropertyMetadata(string.Empty, Changed));
    public static readonly DependencyProperty DiameterProperty =
        DependencyProperty.Register(nameof(Diameter), typeof(double), typeof(UsageGauge),
            new PropertyMetadata(120.0, Changed));

    public UsageGauge()
    {
        InitializeComponent();
        // Default property values fire no change callback, so Loaded does the first refresh. A
        // theme switch must also refresh so that the brushes are looked up again.
        ActualThemeChanged += (_, _) => Refresh();
        Loaded += (_, _) => Refresh();
    }

    public double Percent
    {
        get => (double)GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }

    public bool Warning
    {
        get => (bool)GetValue(WarningProperty);
        set => SetValue(WarningProperty, value);
    }

    public bool Limited
    {
        get => (bool)GetValue(LimitedProperty);
        set => SetValue(LimitedProperty, value);
    }

    public string ResetText
    {
        get => (string)GetValue(ResetTextProperty);
        set => SetValue(ResetTextProperty, value);
    }

    public double Diameter
    {
        get => (double)GetValue(DiameterProperty);
        set => SetValue(DiameterProperty, value);
    }

    public string AccessibilityText
    {
        get => (string)GetValue(AccessibilityTextProperty);
        set => SetValue(AccessibilityTextProperty, value);
    }

    /// <summary>4 pt of padding above the footer plus the footer's height, at least one line.</summary>
    public double FooterBlockHeight => 4 + Math.Max(Footer.ActualHeight, Footer.FontSize * 1.34);

    /// <summary>
    /// Clamps to 0–100 and scales to the sweep, so the result is a fraction of a full turn. For
    /// example, 50 gives 0.5 × 0.75 = 0.375, 150 gives 0.75, −5 gives 0 and NaN gives 0.
    /// </summary>
    public static double FillFraction(double percent) =>
        double.IsNaN(percent) ? 0 : Math.Clamp(percent, 0, 100) / 100 * Sweep;

    /// <summary>
    /// The fraction is of a full 360° turn, not of the sweep. For example, 0.375 gives 135 + 135 =
    /// 270°, which is the top centre of the ring.
    /// </summary>
    public static Point ArcPoint(Point centre, double radius, double fraction)
    {
        double angle = StartDegrees + fraction * 360;
        double radians = angle * Math.PI / 180.0;
        return new Point(
            centre.X + radius * Math.Cos(radians),
            centre.Y + radius * Math.Sin(radians));
    }

    public static PathGeometry ArcGeometry(double diameter, double lineWidth, double fraction)
    {
        // The radius is pulled in by half the stroke so that the stroke stays inside the diameter
        // square; 120 and 10.2 give 54.9. It is clamped at zero when the stroke is wider than the
        // diameter.
        double radius = Math.Max(0, (diameter - lineWidth) / 2.0);
        var centre = new Point(diameter / 2.0, diameter / 2.0);
        var figure = new PathFigure { StartPoint = ArcPoint(centre, radius, 0), IsClosed = false, IsFilled = false };
        // IsLargeArc is needed once the arc passes half a turn (a fraction above 0.5, which is
        // about 66.7 %). Without it, the shorter of the two arcs between the same end points would
        // be drawn.
        figure.Segments.Add(new ArcSegment
        {
            Point = ArcPoint(centre, radius, fraction),
            Size = new Size(radius, radius),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = fraction > 0.5,
        });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// One callback serves all six properties, and any change rebuilds everything, not just the
    /// part it affects.
    /// </summary>
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((UsageGauge)d).Refresh();

    private void Refresh()
    {
        // Raises a zero or negative Diameter to 16 so that the geometry and the font sizes stay
        // positive.
        double diameter = Math.Max(16, Diameter);
        // The line width has a floor of 4; a diameter of 40 gives 3.4, which is raised to 4.
        double lineWidth = Math.Max(MinimumLineWidth, diameter * LineWidthRatio);
        double fraction = FillFraction(Percent);
        bool unknown = double.IsNaN(Percent);
        bool alert = Warning || Limited;

        TrackArc.StrokeThickness = lineWidth;
        TrackArc.Data = ArcGeometry(diameter, lineWidth, Sweep);
        FillArc.StrokeThickness = lineWidth;
        // A tiny minimum fraction keeps the arc's end point apart from its start point. When the
        // fraction is truly zero, the fill is collapsed instead.
        FillArc.Data = ArcGeometry(diameter, lineWidth, Math.Max(fraction, 0.0001));
        FillArc.Visibility = fraction > 0 ? Visibility.Visible : Visibility.Collapsed;

        // At the default diameter of 120, the number is 36, the sign is 15.6 and the sign is moved
        // down by 6.
        Number.FontSize = diameter * 0.30;
        PercentSign.FontSize = diameter * 0.13;
        PercentSign.Margin = new Thickness(0, diameter * 0.05, 0, 0);
        PercentSign.VerticalAlignment = VerticalAlignment.Top;
        // The value is clamped and then rounded by Math.Round's default round-to-even rule, so
        // 42.5 shows 42 and 43.5 shows 44. It is formatted in the user's culture.
        Number.Text = unknown ? "—" :
            Math.Round(Math.Clamp(Percent, 0, 100)).ToString("0", System.Globalization.CultureInfo.CurrentCulture);
        PercentSign.Visibility = unknown ? Visibility.Collapsed : Visibility.Visible;

        Footer.Text = ResetText ?? string.Empty;
        AutomationProperties.SetName(this, string.IsNullOrEmpty(AccessibilityText) ? "Usage" : AccessibilityText);
        // For example, Percent 80 with Limited set and an empty ResetText gives "80 percent used,
        // limit reached".
        AutomationProperties.SetHelpText(this,
            (unknown ? "Usage unknown" : Number.Text + " percent used") +
            (Limited ? ", limit reached" : string.Empty) +
            (string.IsNullOrEmpty(ResetText) ? string.Empty : ", " + ResetText));

        if (Application.Current == null) return; // theme brushes unavailable outside the app
        Number.Foreground = ThemeBrushes.Get(this, unknown ? "TextTertiaryBrush" : "TextPrimaryBrush");
        // Warning colours only the arc, while Limited also colours the footer.
        Footer.Foreground = ThemeBrushes.Get(this, Limited ? "WarningBrush" : "TextTertiaryBrush");
        // A new gradient brush is built on every refresh from the accent colours of the current
        // theme.
        FillArc.Stroke = alert ? ThemeBrushes.Get(this, "WarningBrush") : MintGradient();
    }

    /// <summary>Accent gradient from bottom-left to top-right.</summary>
    private LinearGradientBrush MintGradient()
    {
        // Both resources must be a SolidColorBrush, because the cast throws otherwise.
        var accent = ((SolidColorBrush)ThemeBrushes.Get(this, "AccentFillBrush")).Color;
        var secondary = ((SolidColorBrush)ThemeBrushes.Get(this, "AccentFillHoverBrush")).Color;
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 1),
            EndPoint = new Point(1, 0),
        };
        brush.GradientStops.Add(new GradientStop { Color = accent, Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = secondary, Offset = 1 });
        return brush;
    }
}
