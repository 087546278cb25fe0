/*
 * Spells out a failure as a title plus an optional hint. Configure copies the model into the two
 * text blocks, and Announce replaces the title's accessible name and raises the announcement on
 * it, so the title also serves as the live region.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using ValneLio.App.Theme;
using ValneLio.Windows.Overlay;

namespace ValneLio.App.Overlay.Panels;

/// <summary>A failure, or "nothing to do", spelled out. Wraps to several lines and scrolls rather
/// than truncating, because a clipped failure is no better than a guess.</summary>
public sealed partial class ErrorCard : UserControl, IOverlayPanelBody
{
    public ErrorCard()
    {
        InitializeComponent();
    }

    // ----- IOverlayPanelBody --------------------------------------------------------------------
    public FrameworkElement? LiveRegion => TitleText;
    public FrameworkElement? ScrollStrip => null;
    public string Title => TitleText.Text;
    /// <summary>
    /// Returns null while the hint is hidden, so callers can tell a missing hint from an empty one.
    /// </summary>
    public string? Hint => HintText.Visibility == Visibility.Visible ? HintText.Text : null;

    public void Configure(OverlayPanelModel model, Brush text, Brush secondary, bool lightControls)
    {
        ArgumentNullException.ThrowIfNull(model);
        TitleText.Text = model.Text;
        TitleText.Foreground = text;
        // The accessible name uses the announcement when it has text and falls back to the title
        // text when it is empty.
        AutomationProperties.SetName(TitleText, model.Announcement.Length > 0 ? model.Announcement : model.Text);
        // The hint is only made visible when Detail is non-null, and it is drawn in the body-text
        // brush for the model's theme.
        if (model.Detail is { } detail)
        {
            HintText.Visibility = Visibility.Visible;
            HintText.Text = detail;
            HintText.Foreground = OverlayBrushes.Card(model.Dark, "OverlayCardBodyText");
        }
    }

    public void SetStatusText(string text, bool announce) { }

    public void Announce(string text, bool assertive)
    {
        AutomationProperties.SetName(TitleText, text);
        OverlayAnnouncer.Raise(TitleText);
    }
}
