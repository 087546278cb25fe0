using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using ValneLio.Core.Models;
using ValneLio.Windows.Presentation;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// The shortcut's current keys as a horizontal row of key caps
/// (design/components-windows.md §6.1): one capability, not a control. Key names stay
/// literal ("Left Ctrl", "Print Screen"). Each cap takes its width from its own label --
/// <see cref="KeyCardLogic.SidePadding"/> widens the long names.
/// </summary>
public sealed class ShortcutKeyCards : ValueStackPanel
{
    private HotKey? _hotKey;
    private IReadOnlyList<string> _caps = Array.Empty<string>();

    public ShortcutKeyCards()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 8;
        // Centres inside whatever height it is given rather than stretching to meet taller neighbours.
        VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(this, "shortcutKeyCaps");
        AutomationProperties.SetName(this, "Current shortcut");
        SettingsControls.FollowTheme(this, ApplyColors);
    }

    /// <summary>The shortcut to draw; setting it replaces <see cref="Caps"/>.</summary>
    public HotKey? HotKey
    {
        get => _hotKey;
        set
        {
            _hotKey = value;
            // A null shortcut is passed to CapsFor as it is; the Caps setter then rebuilds the
            // row.
            Caps = KeyCaps.CapsFor(value);
        }
    }

    /// <summary>One cap per key label, in order; the automation Value is the spoken shortcut.</summary>
    public IReadOnlyList<string> Caps
    {
        get => _caps;
        set
        {
            // Null is treated as no keys, and an empty list clears the row.
            var next = value ?? Array.Empty<string>();
            // Unchanged labels keep the existing caps and Value.
            if (next.SequenceEqual(_caps)) return;
            // The labels are copied so that later changes to the caller's list don't alter the
            // comparison above.
            _caps = [.. next];

            Children.Clear();
            foreach (var cap in _caps)
            {
                // Each label sizes its own cap, so long names such as Print Screen don't widen
                // every cap to the widest key's footprint.
                var label = SettingsControls.Text(17, FontWeights.SemiBold);
                label.FontFamily = SettingsControls.CodeFont;
                label.Text = cap;
                // There is no trimming, so long key names show in full.
                label.TextTrimming = TextTrimming.None;
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.VerticalAlignment = VerticalAlignment.Center;

                var border = new Border
                {
                    MinWidth = 44,
                    MinHeight = 44,
                    Padding = new Thickness(KeyCardLogic.SidePadding(cap), 0, KeyCardLogic.SidePadding(cap), 0),
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1),
                    Child = label,
                };
                // The aggregate peer carries the shortcut; the caps add nothing.
                AutomationProperties.SetAccessibilityView(border, AccessibilityView.Raw);
                AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
                Children.Add(border);
            }

            // Value is set once the row matches _caps.
            Value = KeyCardLogic.Spoken(_caps);
            // The new borders have no brushes until ApplyColors runs.
            ApplyColors();
        }
    }

    private void ApplyColors()
    {
        foreach (var child in Children)
        {
            // Children that aren't a border around a text block are skipped.
            if (child is not Border { Child: TextBlock } border) continue;
            border.Background = ThemeBrushes.Get(this, "SurfaceCardBrush");
            border.BorderBrush = ThemeBrushes.Get(this, "SurfaceControlBorderBrush");
            ((TextBlock)border.Child).Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush");
        }
    }
}
