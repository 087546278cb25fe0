using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ValneLio.App.Theme;
using ValneLio.Windows.Overlay;

namespace ValneLio.App.Overlay.Panels;

/// <summary>A non-destructive session or authentication notice.</summary>
public sealed partial class AccountNoticePanel : UserControl, IOverlayPanelBody
{
    /// <summary>Creates an account notice.</summary>
    public AccountNoticePanel()
    {
        InitializeComponent();
    }

    /// <summary>The assertive title.</summary>
    public FrameworkElement? LiveRegion => TitleText;

    /// <summary>No scroll strip.</summary>
    public FrameworkElement? ScrollStrip => null;

    /// <summary>The rendered title.</summary>
    public string Title => TitleText.Text;

    /// <summary>The rendered body.</summary>
    public string? Message => MessageText.Visibility == Visibility.Visible ? MessageText.Text : null;

    /// <summary>Renders one service event.</summary>
    public void Configure(OverlayPanelModel model, Brush text, Brush secondary, bool lightControls)
    {
        // Checked before any text changes, so a null model leaves the panel as it was.
        ArgumentNullException.ThrowIfNull(model);
        TitleText.Text = model.Text;
        TitleText.Foreground = text;
        if (model.Message is { } message)
        {
            MessageText.Text = message;
            MessageText.Foreground = OverlayBrushes.Card(model.Dark, "OverlayCardBodyText");
            MessageText.Visibility = Visibility.Visible;
        }

        // An empty announcement falls back to the title, so screen readers always get a name.
        AutomationProperties.SetName(TitleText, model.Announcement.Length > 0 ? model.Announcement : model.Text);
        // Any kind other than the two listed is identified as a sign-out notice.
        AutomationProperties.SetAutomationId(
            this,
            model.Kind switch
            {
                Core.Overlay.OverlayKind.AuthNotice => "authenticationRequiredPopup",
                Core.Overlay.OverlayKind.EvictedNotice => "deviceEvictedPopup",
                _ => "signedOutNotice"
            });
    }

    /// <summary>The notice controls no local drawing status.</summary>
    public void SetStatusText(string text, bool announce)
    {
    }

    /// <summary>Applies a changed title as the accessible name and raises an announcement.</summary>
    public void Announce(string text, bool assertive)
    {
        // The name is set before raising so the announcement reads the new text; the visible title
        // is not changed.
        AutomationProperties.SetName(TitleText, text);
        OverlayAnnouncer.Raise(TitleText);
    }
}
