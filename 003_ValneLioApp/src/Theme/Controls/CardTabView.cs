using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using ValneLio.App.Settings;
using ValneLio.App.Theme.Controls;
using Thickness = Microsoft.UI.Xaml.Thickness;
using UI = Microsoft.UI.Colors;

namespace ValneLio.App.Theme.Controls;

// Panels that report themselves to automation as groups.
public sealed class GroupStackPanel : StackPanel
{
    /// <summary>
    /// The panel is exposed as a group so a screen reader announces its children together.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);
}

public sealed class GroupGrid : Grid
{
    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);
}

internal sealed class GroupPeer : FrameworkElementAutomationPeer
{
    public GroupPeer(FrameworkElement owner) : base(owner) { }

    protected override AutomationControlType GetAutomationControlTypeCore()
        => AutomationControlType.Group;

    /// <summary>
    /// The class name is the runtime type, for example "GroupGrid".
    /// </summary>
    protected override string GetClassNameCore() => Owner.GetType().Name;

    /// <summary>
    /// The group appears in the control view, so it is not skipped as a bare layout panel.
    /// </summary>
    protected override bool IsControlElementCore() => true;
}
