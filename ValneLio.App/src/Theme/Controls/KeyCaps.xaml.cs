using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using ValneLio.Core.Models;
using ValneLio.Live.Session;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// A shortcut rendered as one small bordered cap per modifier and key.
/// </summary>
public sealed partial class KeyCaps : UserControl
{
    /// <summary>
    /// The dependency backing <see cref="HotKey"/>.
    /// </summary>
    public static readonly DependencyProperty HotKeyProperty =
        DependencyProperty.Register(
            "HotKey",
            typeof(HotKey),
            typeof(KeyCaps),
            new PropertyMetadata(null, static (d, _) => ((KeyCaps)d).Refresh()));

    /// <summary>
    /// Initializes a new instance of the <see cref="KeyCaps"/> class.
    /// </summary>
    public KeyCaps()
    {
        // The named Caps element exists only after InitializeComponent.
        InitializeComponent();

        // A decorative glyph row read as one control by assistive technology.
        AutomationProperties.SetName(this, "Current shortcut");
        // The row of caps is hidden from assistive technology; the help text set with the caps
        // carries their labels.
        AutomationProperties.SetAccessibilityView(Caps, AccessibilityView.Raw);
    }

    /// <summary>
    /// Gets or sets a value indicating whether caps render in the short compact size.
    /// </summary>
    public bool Compact
    {
        // True only while the item template is the compact resource instance itself.
        get => ReferenceEquals(Caps.ItemTemplate, Resources["CompactCapTemplate"]);
        set
        {
            if (value)
            {
                Caps.ItemTemplate = (DataTemplate)Resources["CompactCapTemplate"];
            }
        }
    }

    /// <summary>
    /// Gets or sets the shortcut to render, captured as a unit so a concurrent settings
    /// reload can never mix halves of two shortcuts.
    /// </summary>
    public HotKey HotKey
    {
        get => (HotKey)GetValue(HotKeyProperty);
        set => SetValue(HotKeyProperty, value);
    }

    /// <summary>
    /// Caps for a shortcut, modifiers first in Ctrl, Alt, Shift, Win order and the key last
    /// and uppercase. A null shortcut yields no caps.
    /// </summary>
    /// <param name="hotKey">The shortcut.</param>
    /// <returns>The ordered cap labels.</returns>
    [SuppressMessage(
        "StyleCop",
        "SA1202:Elements must be ordered by access",
        Justification = "xamlgen-managed *.xaml.cs member-ordering: publics run alphabetically ahead of the DependencyProperty fields, then helpers.")]
    public static IReadOnlyList<string> CapsFor(HotKey? hotKey)
    {
        if (hotKey is null)
        {
            // With no shortcut nothing is rendered and the help text becomes empty.
            return Array.Empty<string>();
        }
        // Capacity five covers the four modifiers plus the key.
        var caps = new List<string>(5);
        if (hotKey.Control)
        {
            caps.Add("Ctrl");
        }
        if (hotKey.Alt)
        {
            caps.Add("Alt");
        }
        if (hotKey.Shift)
        {
            caps.Add("Shift");
        }
        if (hotKey.Win)
        {
            caps.Add("Win");
        }
        // The key cap is always added, as an empty label when the key is null; e.g. Control and
        // Shift with key "k" give Ctrl, Shift, K.
        caps.Add((hotKey.Key ?? "").ToUpperInvariant());
        return caps;
    }

    /// <summary>
    /// Shows a live recorder combo and exposes its spoken form as the help text.
    /// </summary>
    /// <param name="combo">The live combo.</param>
    public void ShowCombo(LiveKeyCombo combo)
    {
        // These caps bypass HotKey; the next HotKey change replaces them through Refresh.
        Caps.ItemsSource = combo.Caps;
        AutomationProperties.SetHelpText(this, combo.Spoken);
    }

    /// <summary>
    /// Rebuilds the caps from the shortcut.
    /// </summary>
    private void Refresh()
    {
        IReadOnlyList<string> caps = CapsFor(HotKey);
        Caps.ItemsSource = caps;
        // The help text is the labels joined by spaces, e.g. "Ctrl Shift K".
        AutomationProperties.SetHelpText(this, string.Join(' ', caps));
    }
}
