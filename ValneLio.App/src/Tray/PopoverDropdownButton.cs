using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using ValneLio.App.Theme.Controls;

namespace ValneLio.App.Tray;

/// <summary>The popover's trigger picker: a button that reads as a collapsed or expanded
/// combo box, with the current choice as its automation value.</summary>
public sealed class PopoverDropdownButton : AutomationValueButton
{
    private bool _expanded;

    public bool IsExpanded
    {
        get => _expanded;
        set
        {
            // This early return means every event below reports a real change, so the old state is
            // always the opposite of the new one.
            if (_expanded == value) return;
            _expanded = value;
            // Without a peer no automation client is listening, so nothing is raised.
            if (FrameworkElementAutomationPeer.FromElement(this) is { } peer)
                peer.RaisePropertyChangedEvent(ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty,
                    value ? ExpandCollapseState.Collapsed : ExpandCollapseState.Expanded,
                    value ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed);
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private sealed class Peer(PopoverDropdownButton owner) : ValueButtonPeer(owner), IExpandCollapseProvider
    {
        public ExpandCollapseState ExpandCollapseState => owner.IsExpanded ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;
        /// <summary>
        /// Both go through Invoke, the same path as a click. Each one is a no-op when the button is
        /// already in the requested state.
        /// </summary>
        public void Expand() { if (!owner.IsExpanded) Invoke(); }
        public void Collapse() { if (owner.IsExpanded) Invoke(); }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.ComboBox;

        /// <summary>
        /// Only ExpandCollapse is added here. The value pattern and all others come from the base
        /// peer.
        /// </summary>
        protected override object GetPatternCore(PatternInterface patternInterface)
            => patternInterface == PatternInterface.ExpandCollapse ? this : base.GetPatternCore(patternInterface);
    }
}
