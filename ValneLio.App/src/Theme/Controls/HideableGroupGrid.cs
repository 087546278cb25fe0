using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// A <see cref="Grid"/> whose whole accessibility subtree can be switched off at once while the element itself stays visible.
/// </summary>
/// <remarks>
/// While <see cref="HidesContent"/> is set, the grid is moved to the raw accessibility view and its peer reports no children and neither
/// a control nor a content element.
/// </remarks>
public sealed class HideableGroupGrid : Grid
{
    public bool HidesContent
    {
        get => _hides;
        set
        {
            // Skips rewriting the attached property when nothing changed.
            if (_hides == value) return;
            _hides = value;
            // Clearing the flag always sets Content, so any other accessibility view set on this
            // grid elsewhere is overwritten.
            AutomationProperties.SetAccessibilityView(this, value ? AccessibilityView.Raw : AccessibilityView.Content);
        }
    }

    private bool _hides;

    protected override AutomationPeer OnCreateAutomationPeer() => new HideablePeer(this);

    /// <summary>A group peer whose subtree vanishes from the automation tree while the owner hides its content.</summary>
    private sealed class HideablePeer : FrameworkElementAutomationPeer
    {
        private readonly HideableGroupGrid _owner;

        public HideablePeer(HideableGroupGrid owner) : base(owner) { _owner = owner; }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override string GetClassNameCore() => Owner.GetType().Name;
        /// <summary>
        /// The peer agrees with the raw view, so neither view counts the group while it is hidden.
        /// </summary>
        protected override bool IsControlElementCore() => !_owner.HidesContent;
        protected override bool IsContentElementCore() => !_owner.HidesContent;

        /// <summary>
        /// An empty list keeps descendants unreachable through this peer even from the raw view.
        /// </summary>
        protected override IList<AutomationPeer> GetChildrenCore() => _owner.HidesContent ? [] : base.GetChildrenCore();
    }
}
