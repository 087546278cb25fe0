/*
 * Shows a result in one of three layouts chosen by the model's kind. A choice appears as a large
 * glyph; answers or body text go into a scrolling area. Font sizes and line heights are the
 * point-size constants multiplied by the model's TextScale. The last model and brush are kept so
 * SetTextScale can run Configure again at a new scale.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using ValneLio.App.Theme;
using ValneLio.Core.Overlay;
using ValneLio.Windows.Overlay;

namespace ValneLio.App.Overlay.Panels;

/// <summary>The reading answers — a single choice glyph, a ranked answers block, or body
/// text that scrolls when it runs long.</summary>
public sealed partial class ResultPanel : UserControl, IOverlayPanelBody
{
    public const double ChoicePointSize = 52.0;
    public const double AnswersPointSize = 16.0;
    public const double BodyPointSize = 13.0;

    /// <summary>
    /// Set by Configure; it decides which text block is the live region and the answer text.
    /// </summary>
    private bool _choice;
    private OverlayPanelModel? _model;
    private Brush? _text;

    public ResultPanel()
    {
        InitializeComponent();
    }

    // ----- IOverlayPanelBody --------------------------------------------------------------------
    public FrameworkElement? LiveRegion => _choice ? ChoiceText : MainText;
    /// <summary>
    /// The strip marker is only offered when the body text actually overflows the scroller.
    /// </summary>
    public FrameworkElement? ScrollStrip => _choice || Scroller.ScrollableHeight <= 0 ? null : StripMarker;

    public TextBlock? AnswerText => _choice ? ChoiceText : MainText;

    public void Configure(OverlayPanelModel model, Brush text, Brush secondary, bool lightControls)
    {
        ArgumentNullException.ThrowIfNull(model);
        _model = model;
        _text = text;
        bool dark = model.Dark;
        double scale = model.TextScale;
        _choice = model.Kind == OverlayKind.Choice;

        if (_choice)
        {
            ChoiceBox.Visibility = Visibility.Visible;
            ChoiceText.Text = model.Text;
            ChoiceText.FontSize = ChoicePointSize * scale;
            ChoiceText.Foreground = OverlayBrushes.Card(dark, "OverlayCardAccentText");
            AutomationProperties.SetName(ChoiceText, model.Announcement);
            // A choice has no scroll area to set up, so the body settings below are skipped.
            return;
        }

        ScrollArea.Visibility = Visibility.Visible;
        MainText.Text = model.Text;
        if (model.Kind == OverlayKind.Answers)
        {
            MainText.FontSize = AnswersPointSize * scale;
            MainText.FontWeight = FontWeights.SemiBold;
            MainText.Foreground = text;
            // At scale 1.0 this gives 16 × 1.2 + 4 = 23.2; at scale 1.5 it gives 34.8.
            MainText.LineHeight = AnswersPointSize * scale * 1.2 + 4 * scale;
        }
        else
        {
            MainText.FontSize = BodyPointSize * scale;
            MainText.Foreground = OverlayBrushes.Card(dark, "OverlayCardBodyText");
            // At scale 1.0 this gives 13 × 1.4 = 18.2.
            MainText.LineHeight = BodyPointSize * scale * 1.4;
        }
        if (!string.IsNullOrEmpty(model.Announcement))
        {
            AutomationProperties.SetName(MainText, model.Announcement);
        }
    }

    public void SetTextScale(double scale)
    {
        // Before the first Configure there is no model or brush to scale.
        if (_model is not { } model || _text is not { } text) return;
        // Configure may reset the accessible name (always for a choice, and for body text when
        // there is an announcement), so the current name is saved and restored around it.
        // Configure reads neither the secondary brush nor lightControls, so the values passed for
        // them have no effect here.
        string name = AutomationProperties.GetName(LiveRegion);
        Configure(model with { TextScale = scale }, text, text, !model.Dark);
        AutomationProperties.SetName(LiveRegion, name);
    }

    public void SetStatusText(string text, bool announce) { }
}
