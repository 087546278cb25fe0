using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace ValneLio.App.Theme.Controls;

/// <summary>A <see cref="StackPanel"/> whose automation peer also supports the value pattern that describes the group.</summary>
/// <remarks>Read-only: the value pattern reports <see cref="Value"/> and refuses to set it.</remarks>
public class ValueStackPanel : StackPanel
{
    private string _value = "";

    /// <summary>The wording the group's value pattern reports; a change raises a value-changed automation event.</summary>
    public string Value
    {
        get => _value;
        set
        {
            string previous = _value;
            // Null is stored as the empty string, so the value pattern never reports null.
            _value = value ?? "";
            // Only a real change raises the automation event; setting the same text again stays
            // silent.
            if (previous != _value)
            {
                // FromElement gives no peer until one has been created, so nothing is raised
                // before a client has asked for it.
                AutomationPeer? peer = FrameworkElementAutomationPeer.FromElement(this);
                peer?.RaisePropertyChangedEvent(ValuePatternIdentifiers.ValueProperty, previous, _value);
            }
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new ValueGroupPeer(this);

    /// <summary>A group peer that reports the owning panel's <see cref="ValueStackPanel.Value"/> through the value pattern.</summary>
    private sealed class ValueGroupPeer : FrameworkElementAutomationPeer, IValueProvider
    {
        private readonly ValueStackPanel _owner;

        public ValueGroupPeer(ValueStackPanel owner) : base(owner) { _owner = owner; }

        public bool IsReadOnly => true;
        public string Value => _owner.Value;

        /// <summary>
        /// IsReadOnly reports true, so any attempt to set the value is refused.
        /// </summary>
        public void SetValue(string value) =>
            throw new InvalidOperationException("The value is read-only.");

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override string GetClassNameCore() => Owner.GetType().Name;
        protected override bool IsControlElementCore() => true;

        /// <summary>
        /// Only the value pattern is answered here; every other pattern comes from the base peer.
        /// </summary>
        protected override object GetPatternCore(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Value ? this : base.GetPatternCore(patternInterface);
    }
}
