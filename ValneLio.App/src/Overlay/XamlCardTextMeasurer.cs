using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ValneLio.Core.Overlay;
using Windows.Foundation;

namespace ValneLio.App.Overlay;

/// Measures card text with a hidden TextBlock on the current card's measure strip, so a card sizes against the same fonts, sizes and weights
/// its rendering uses.
public sealed class XamlCardTextMeasurer : ICardTextMeasurer
{
    private TextBlock _probe = NewProbe();
    private readonly FontFamily _ui = Font("ValneLioUiFontFamily", "Segoe UI Variable Text, Segoe UI");
    private readonly FontFamily _code = Font("ValneLioCodeFontFamily", "Cascadia Mono, Consolas, Courier New");

    public double TextHeight(string text, CardTextStyle style, double size, double width)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }
        Apply(style, size, wrap: true);
        // The width is at least 1, so a zero or negative width is measured as 1.
        Size desired = Measure(text, new Size(Math.Max(1, width), double.PositiveInfinity));
        return desired.Height;
    }

    public double TextWidth(string text, CardTextStyle style, double size)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }
        Apply(style, size, wrap: false);
        Size desired = Measure(text, new Size(double.PositiveInfinity, double.PositiveInfinity));
        return desired.Width;
    }

    public double LineHeight(CardTextStyle style, double size)
    {
        Apply(style, size, wrap: false);
        // A sample with a capital and a descender gives the height of one full line.
        Size desired = Measure("Ag", new Size(double.PositiveInfinity, double.PositiveInfinity));
        return desired.Height;
    }

    public Panel? Host { get; set; }

    private Size Measure(string text, Size available)
    {
        // A fresh probe joins the host whenever the host has changed.
        Panel? host = Host;
        // A TextBlock can have only one parent, so a new host gets a new probe and the old one
        // stays in the old host's children. With no host, the probe is measured unattached.
        if (host != null && _probe.Parent != host)
        {
            var probe = NewProbe();
            probe.FontSize = _probe.FontSize;
            probe.FontFamily = _probe.FontFamily;
            probe.FontWeight = _probe.FontWeight;
            probe.TextWrapping = _probe.TextWrapping;
            probe.LineHeight = _probe.LineHeight;
            probe.LineStackingStrategy = _probe.LineStackingStrategy;
            host.Children.Add(probe);
            _probe = probe;
        }
        _probe.Text = text;
        try
        {
            _probe.Measure(available);
            Size desired = _probe.DesiredSize;
            // Sizes are rounded up so a card never falls short by a fraction of a pixel. For
            // example, 14.2 becomes 15.
            return new Size(Math.Ceiling(desired.Width), Math.Ceiling(desired.Height));
        }
        finally
        {
            // The text is cleared even when Measure throws, so the probe never keeps card text
            // between measurements.
            _probe.Text = "";
        }
    }

    private static TextBlock NewProbe() => new()
    {
        // The card applies its own text scale, so system text scaling stays off.
        IsTextScaleFactorEnabled = false,
        // A measurement wants the natural line, never ellipses.
        TextTrimming = TextTrimming.None
    };

    private void Apply(CardTextStyle style, double size, bool wrap)
    {
        _probe.FontSize = Math.Max(1, size);
        _probe.FontFamily = style == CardTextStyle.Code ? _code : _ui;
        _probe.FontWeight = style switch
        {
            CardTextStyle.Title => FontWeights.SemiBold,
            CardTextStyle.Highlight => FontWeights.ExtraBold,
            CardTextStyle.Button => FontWeights.Bold,
            _ => FontWeights.Normal
        };
        _probe.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        // Fixed line heights per style; other styles keep the natural line height.
        double lineHeight = style switch
        {
            CardTextStyle.Title => size * 1.2 + size / 4,
            CardTextStyle.Body => size * 1.4,
            CardTextStyle.Code => size * 1.6,
            CardTextStyle.Caption => size * 1.55,
            _ => 0
        };
        _probe.LineHeight = lineHeight;
        // BlockLineHeight makes every line exactly the fixed height. With 0, the natural height
        // applies.
        _probe.LineStackingStrategy = lineHeight > 0 ? LineStackingStrategy.BlockLineHeight : LineStackingStrategy.MaxHeight;
    }

    /// <summary>
    /// A font set in the app resources takes precedence. Otherwise the listed families are tried in
    /// order.
    /// </summary>
    private static FontFamily Font(string key, string fallback) =>
        Application.Current?.Resources.TryGetValue(key, out object? value) == true && value is FontFamily family
            ? family : new FontFamily(fallback);
}
