using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using ValneLio.App.Theme;
using ValneLio.Core;
using ValneLio.Windows;

using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media.Animation;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// The external maintenance banner: a one-line explanation, the operator's wording when there is
/// one, and a detail line.
/// </summary>
public sealed partial class MaintenanceBanner : UserControl
{
    public MaintenanceBanner()
    {
        InitializeComponent();
        TitleText.Text = "ValneLio is down for maintenance";
        DetailText.Text = "Analysis and Live are paused until it’s back. You can still change settings, update and sign in or out.";
        // With no operator wording the message line starts collapsed.
        SetMessage(null);
    }

    /// <summary>Stable automation handle for the banner.</summary>
    public string AutomationIdValue
    {
        get => AutomationProperties.GetAutomationId(Root);
        set => AutomationProperties.SetAutomationId(Root, value);
    }

    /// <summary>Refresh the operator wording without rebuilding the banner.</summary>
    public void SetMessage(string? maintenanceMessage)
    {
        string? message = ValneLio.Windows.ViewModels.MaintenanceBanner.Message(maintenanceMessage);
        MessageText.Text = message ?? "";
        // A null result collapses the message line, so no empty gap shows between title and
        // detail.
        MessageText.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetName(Root,
            ValneLio.Windows.ViewModels.MaintenanceBanner.AccessibleName(maintenanceMessage));
    }
}

/// <summary>
/// A section heading: shows its text in upper case while the automation name keeps the
/// original wording, and reports itself as a level-2 heading.
/// </summary>
public sealed partial class SectionEyebrow : UserControl
{
    public static readonly Microsoft.UI.Xaml.DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text),
            typeof(string),
            typeof(SectionEyebrow),
            new Microsoft.UI.Xaml.PropertyMetadata("", OnTextChanged));

    public SectionEyebrow()
    {
        InitializeComponent();
        // The heading level goes on Label because the automation name is also set there.
        AutomationProperties.SetHeadingLevel(Label, AutomationHeadingLevel.Level2);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private static void OnTextChanged(DependencyObject d, Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
    {
        var eyebrow = (SectionEyebrow)d;
        // A null value becomes empty text.
        var text = e.NewValue as string ?? "";
        // Invariant upper-casing keeps the displayed text independent of the user's culture.
        eyebrow.Label.Text = text.ToUpperInvariant();
        AutomationProperties.SetName(eyebrow.Label, text);
    }
}
