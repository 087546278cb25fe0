using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace ValneLio.App.Theme.Controls;

/// <summary>A button whose UI Automation Value is the choice it shows, read from
/// <see cref="Value"/> rather than its content children.</summary>
public class AutomationValueButton : Button
{
    public string Value { get; set; } = "";

    protected override AutomationPeer OnCreateAutomationPeer() => new ValueButtonPeer(this);

    protected class ValueButtonPeer(AutomationValueButton owner) : ButtonAutomationPeer(owner), IValueProvider
    {
        public bool IsReadOnly => true;
        public string Value => owner.Value;
        public void SetValue(string value) => throw new InvalidOperationException("The value is read-only.");
        protected override object GetPatternCore(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Value ? this : base.GetPatternCore(patternInterface);
    }
}
