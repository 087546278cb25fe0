/*
 * Overlay panel body that shows either a one-line status or a warm-up body with a title, time
 * left, an explanation and a fill bar. Configure sets the texts, the card brushes and the
 * accessible names from an OverlayPanelModel, then calls SetKind last to choose the body.
 * SetWarmUpProgress and SetStatusText update the panel later. The bar width is worked out again
 * from the stored progress whenever the progress changes or the track is resized.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ValneLio.App.Theme;
using ValneLio.Core.Overlay;
using ValneLio.Windows.Overlay;

namespace ValneLio.App.Overlay.Panels;

/// <summary>The working panel, in two bodies: a status line, and a warm-up
/// body with a progress bar for the one-time setup.</summary>
public sealed partial class WorkingPanel : UserControl, IOverlayPanelBody
{
    public WorkingPanel()
    {
        InitializeComponent();
        WarmUpTrack.SizeChanged += (_, _) => UpdateBar();
    }

    public OverlayKind Kind { get; private set; }
    /// <summary>
    /// Points at the element of the body being shown, so announcements come from visible text.
    /// </summary>
    public FrameworkElement LiveRegion => Kind == OverlayKind.WarmingUp ? WarmUpTitle : StatusText;
    /// <summary>The working panel scrolls nothing.</summary>
    public FrameworkElement? ScrollStrip => null;
    public string Status => StatusText.Text;
    public string TimeLeft => WarmUpTimeLeft.Text;
    /// <summary>
    /// Always between 0 and 1, because SetWarmUpProgress clamps it before storing.
    /// </summary>
    public double Progress => _progress;

    private double _progress;

    public void Configure(OverlayPanelModel model, Brush text, Brush secondary,
        bool lightControls)
    {
        ArgumentNullException.ThrowIfNull(model);
        bool dark = model.Dark;

        StatusText.Foreground = text;
        StatusText.Text = model.Text;

        WarmUpTitle.Foreground = text;
        WarmUpTitle.Text = "Getting ValneLio ready";
        WarmUpTimeLeft.Foreground = OverlayBrushes.Card(dark, "OverlayCardAccentText");
        WarmUpExplanation.Foreground = OverlayBrushes.Card(dark, "OverlayCardBodyText");
        WarmUpExplanation.Text = "Setting up text reading on this computer. "
            + "This happens once after installing or updating.";
        WarmUpTrack.Background = OverlayBrushes.Card(dark, "OverlayCardPipInactive");
        WarmUpFill.Background = OverlayBrushes.Card(dark, "OverlayCardPip");
        // A null time left is shown as empty text.
        SetWarmUpProgress(model.WarmUpTimeLeft ?? "", model.WarmUpProgress);

        AutomationProperties.SetName(StatusText,
            "ValneLio is analyzing. " + model.Text);
        AutomationProperties.SetName(WarmUpTitle,
            "ValneLio is analyzing. Getting ValneLio ready. "
            + "Setting up text reading on this computer. "
            + "This happens once after installing or updating.");

        // Runs after all texts are set, so visibility matches the model's kind.
        SetKind(model.Kind);
    }

    public void SetKind(OverlayKind kind)
    {
        // Any kind other than WarmingUp is stored as Working.
        Kind = kind == OverlayKind.WarmingUp ? OverlayKind.WarmingUp : OverlayKind.Working;
        bool warmUp = Kind == OverlayKind.WarmingUp;
        WarmUpBody.Visibility = warmUp ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Visibility = warmUp ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Shows the time left and moves the bar; the progress is
    /// clamped to the range 0 to 1.</summary>
    public void SetWarmUpProgress(string timeLeft, double progress)
    {
        WarmUpTimeLeft.Text = timeLeft;
        _progress = Math.Clamp(progress, 0d, 1d);
        UpdateBar();
    }

    public void SetStatusText(string text, bool announce)
    {
        StatusText.Text = text;
        // The accessible name is replaced by the plain text, without the "ValneLio is analyzing."
        // prefix that Configure gave it.
        AutomationProperties.SetName(StatusText, text);
        // Announces only in the working body, because during warm-up the status line is collapsed.
        if (announce && Kind == OverlayKind.Working)
            OverlayAnnouncer.Raise(StatusText);
    }

    public void Announce(string text, bool assertive)
    {
        // Overwrites the name of the current live region, including the warm-up title's longer
        // name, then announces it.
        AutomationProperties.SetName(LiveRegion, text);
        OverlayAnnouncer.Raise(LiveRegion);
    }

    /// <summary>
    /// For example, a track 200 wide with progress 0.35 gives a fill 70 wide. Before layout the
    /// track width is 0, so the fill is 0 until SizeChanged recalculates it.
    /// </summary>
    private void UpdateBar() =>
        WarmUpFill.Width = Math.Max(0, WarmUpTrack.ActualWidth * _progress);
}
