namespace ValneLio.Windows.ViewModels;

/// <summary>
/// State of the 30-day USED/INCLUDED usage gauge.
/// Pure data; the view maps Percent to the meter fill width and the two
/// booleans to accent bands.
/// </summary>
public sealed record UsageGaugeState(
    double Percent,
    bool Warning,
    bool Limited,
    /// <summary>Footer text shown under the gauge.</summary>
    string Footer,
    /// <summary>A11y sentence for the whole gauge.</summary>
    string AccessibilityText);
