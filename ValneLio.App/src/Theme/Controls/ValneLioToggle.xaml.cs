/*
 * Keeps an inner switch's on state, automation name and automation id in step with three
 * dependency properties. Setting IsOn pushes the value down to the switch while a guard flag is
 * set. When the toggle handler runs outside that guard, it copies the switch's value back into
 * IsOn and raises Toggled.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// On/off switch whose <see cref="Label"/> is exposed as the switch's automation name.
/// </summary>
public sealed partial class ValneLioToggle : UserControl
{
    public ValneLioToggle()
    {
        InitializeComponent();
    }

    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(ValneLioToggle),
            new PropertyMetadata(false, (d, e) => ((ValneLioToggle)d).PushToSwitch((bool)e.NewValue)));

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(ValneLioToggle),
            new PropertyMetadata("", (d, e) =>
                AutomationProperties.SetName(((ValneLioToggle)d).Switch, e.NewValue as string ?? "")));

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public static readonly DependencyProperty SwitchAutomationIdProperty =
        DependencyProperty.Register(nameof(SwitchAutomationId), typeof(string), typeof(ValneLioToggle),
            new PropertyMetadata("", (d, e) =>
                AutomationProperties.SetAutomationId(((ValneLioToggle)d).Switch, e.NewValue as string ?? "")));

    public string SwitchAutomationId
    {
        get => (string)GetValue(SwitchAutomationIdProperty);
        set => SetValue(SwitchAutomationIdProperty, value);
    }

    /// <summary>
    /// Fired when the switch is flipped, carrying the new value.
    /// </summary>
    public event EventHandler<bool>? Toggled;

    /// <summary>
    /// True only while PushToSwitch runs, so the toggle handler can tell a pushed change from a
    /// flip of the switch.
    /// </summary>
    private bool _pushing;

    private void PushToSwitch(bool value)
    {
        // Returning on an equal value skips a redundant set on the switch.
        if (Switch.IsOn == value) return;
        _pushing = true;
        try { Switch.IsOn = value; }
        finally { _pushing = false; }
    }

    private void OnSwitchToggled(object sender, RoutedEventArgs e)
    {
        if (_pushing) return;   // programmatic — don't re-fire
        // Writing IsOn reaches PushToSwitch, which returns at once because the switch already
        // holds this value.
        IsOn = Switch.IsOn;
        Toggled?.Invoke(this, Switch.IsOn);
    }
}
