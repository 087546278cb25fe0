/*
 * Shows a countdown card with a one-line quote, Code and Ignore buttons, a seconds readout and a
 * bar that shrinks as time runs out. The button clicks are passed on as the CodeClicked and
 * IgnoreClicked events. Configure takes the quote and the theme brushes, and SetCountdown is
 * called on each tick to update the readout and the bar's fraction. When the card is resized or
 * the probe first loads, the quote is fitted to the width: an invisible probe TextBlock measures
 * candidate strings, and the oldest text is cut off behind a leading "…" until the rest fits on
 * one line.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using ValneLio.App.Theme;
using ValneLio.Core.Overlay;
using ValneLio.Windows.Overlay;

namespace ValneLio.App.Overlay.Panels;

/// <summary>The ~10 s confirm window: one sentence, Code / Ignore, and a thin bar tracking
/// the countdown.</summary>
public sealed partial class CodingConfirmCard : UserControl, IOverlayPanelBody
{
    /// <summary>
    /// The full text from the model; FitQuote always cuts from this, never from the text already on
    /// screen.
    /// </summary>
    private string _quote = "";
    /// <summary>
    /// Starts as NaN so the first real width never counts as already fitted; it is only set once
    /// the probe can actually measure.
    /// </summary>
    private double _fittedWidth = double.NaN;

    /// <summary>How much of the bar should be showing, 1 → 0.
    /// Kept as state so a resize redraws the same fraction.</summary>
    public double BarFraction { get; private set; } = 1;

    public event Action? CodeClicked;
    public event Action? IgnoreClicked;

    public CodingConfirmCard()
    {
        InitializeComponent();
        CodeButton.Content = "Code";
        IgnoreButton.Content = "Ignore";
        AutomationProperties.SetName(CodeButton, "Code");
        AutomationProperties.SetHelpText(CodeButton, "Shows the code ValneLio prepared");
        AutomationProperties.SetName(IgnoreButton, "Ignore");
        AutomationProperties.SetHelpText(IgnoreButton, "Keeps the spoken answer only");
        ToolTipService.SetToolTip(CodeButton, "Shows the code ValneLio prepared");
        ToolTipService.SetToolTip(IgnoreButton, "Ignore (Esc)");
        CodeButton.Click += (_, _) => CodeClicked?.Invoke();
        IgnoreButton.Click += (_, _) => IgnoreClicked?.Invoke();
        OverlayChrome.PressFeedback(CodeButton);
        OverlayChrome.PressFeedback(IgnoreButton);
        // The fill width is absolute, so a new track width needs the stored BarFraction applied
        // again; the quote is refitted on resize and once the probe is loaded, because before then
        // it cannot be measured.
        BarTrack.SizeChanged += (_, _) => UpdateBar();
        Root.SizeChanged += (_, _) => FitQuote();
        QuoteProbe.Loaded += (_, _) => FitQuote();
        // Starts with a full bar and ten seconds shown until the first real tick arrives.
        SetCountdown(10, 1);
    }

    // ----- IOverlayPanelBody --------------------------------------------------------------------
    public FrameworkElement? LiveRegion => AnnounceText;
    public FrameworkElement? ScrollStrip => null;
    public string DrawnQuote => QuoteText.Text;
    public string ReadoutText => Readout.Text;
    public FrameworkElement CodeControl => CodeButton;
    public FrameworkElement IgnoreControl => IgnoreButton;

    public void Configure(OverlayPanelModel model, Brush text, Brush secondary, bool lightControls)
    {
        ArgumentNullException.ThrowIfNull(model);
        bool dark = model.Dark;
        _quote = model.Text;
        QuoteText.Foreground = secondary;
        QuoteText.Text = _quote;
        AutomationProperties.SetName(QuoteText, _quote);
        QuoteText.Visibility = _quote.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        AutomationProperties.SetName(AnnounceText, model.Announcement);

        var transparent = new SolidColorBrush(Colors.Transparent);
        var accent = OverlayBrushes.Card(dark, "OverlayCardAccentFill");
        var accentText = OverlayBrushes.Card(dark, "OverlayCardAccentText");
        OverlayChrome.Paint(CodeButton, accent, OverlayBrushes.Card(dark, "OverlayCardOnAccent"), transparent);
        OverlayChrome.Paint(IgnoreButton, transparent, accentText, accentText);
        BarTrack.Background = OverlayBrushes.Card(dark, "OverlayCardPipInactive");
        BarFill.Background = accent;
        Readout.Foreground = secondary;
    }

    public void SetStatusText(string text, bool announce) { }

    public void Announce(string text, bool assertive)
    {
        AutomationProperties.SetName(AnnounceText, text);
        OverlayAnnouncer.Raise(AnnounceText);
    }

    public IEnumerable<FrameworkElement> InteractiveElements()
    {
        yield return CodeButton;
        yield return IgnoreButton;
    }

    /// <summary>One tick of the countdown; `fraction` is the share of the bar still showing.</summary>
    public void SetCountdown(int secondsLeft, double fraction)
    {
        Readout.Text = LiveCodingConfirmCopy.Remaining(secondsLeft);
        AutomationProperties.SetName(Readout, LiveCodingConfirmCopy.RemainingName(secondsLeft));
        // A fraction outside 0–1, such as 1.2, is pinned to a full bar, so the fill never overruns
        // the track.
        BarFraction = Math.Clamp(fraction, 0, 1);
        UpdateBar();
    }

    private void UpdateBar()
    {
        // For example, a 200-wide track at fraction 0.25 gives a 50-wide fill.
        BarFill.Width = Math.Max(0, BarTrack.ActualWidth * BarFraction);
    }

    private void FitQuote()
    {
        double width = Root.ActualWidth;
        // Skips the work when there is no layout width yet, no quote, or the width has moved less
        // than half a pixel since the last fit.
        if (width <= 0 || _quote.Length == 0 || Math.Abs(width - _fittedWidth) < 0.5) return;
        // _fittedWidth is left unchanged here, so a later Loaded or resize event tries again.
        if (!Measures())
        {
            QuoteProbe.Text = "";
            return;
        }
        _fittedWidth = width;
        if (Fits(_quote, width))
        {
            QuoteText.Text = _quote;
            QuoteProbe.Text = "";
            return;
        }

        // Drop the oldest text; a leading "…" is stripped first, so one is prepended
        // ahead of the tail rather than stacking two ellipses.
        string tail = _quote.StartsWith('…') ? _quote[1..] : _quote;
        // Each entry is the start index of a whole text element, so a cut never splits a surrogate
        // pair or a combining mark.
        int[] cuts = StringInfo.ParseCombiningCharacters(tail);
        // fit starts at the last element, so if no cut fits, the card shows "…" plus the final
        // text element.
        int low = 1, high = cuts.Length - 1, fit = cuts.Length - 1;
        while (low <= high)
        {
            int mid = (low + high) / 2;
            // A larger mid keeps a shorter suffix, so the search finds the smallest index that
            // fits, which keeps the most recent text. For example, with tail "one two" and a width
            // where "…two" fits but "… two" does not, fit ends on the "t".
            if (Fits("…" + tail[cuts[mid]..], width)) { fit = mid; high = mid - 1; }
            else low = mid + 1;
        }
        // An empty tail (a quote that was only "…") has no cuts, which leaves fit at -1 and falls
        // back to the raw quote. TrimStart only narrows the measured text, so the result still
        // fits.
        QuoteText.Text = fit >= 0 && fit < cuts.Length
            ? "…" + tail[cuts[fit]..].TrimStart()
            : _quote;
        QuoteProbe.Text = "";
    }

    // Measuring needs a composed probe, and on a panel that has not loaded yet there is none —
    // report that as "not measurable" rather than claiming everything fits.
    private bool Measures()
    {
        // Any composed probe gives a single "W" a positive width; zero means the probe has not
        // been laid out yet.
        QuoteProbe.Text = "W";
        QuoteProbe.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return QuoteProbe.DesiredSize.Width > 0;
    }

    private bool Fits(string text, double width)
    {
        QuoteProbe.Text = text;
        QuoteProbe.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        // The half-pixel allowance matches the width tolerance FitQuote uses, so rounding
        // differences don't reject a string that fits.
        return QuoteProbe.DesiredSize.Width <= width + 0.5;
    }
}
