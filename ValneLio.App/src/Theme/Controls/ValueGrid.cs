/*
 * Exposes a grid's text to UI automation as a read-only value. Its peer reports the grid as one
 * Text element with no automation children and answers value-pattern queries with ValueText.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// A read-only notes view that exposes its complete text through the automation value pattern.
/// </summary>
public sealed class ValueGrid : Grid
{
    /// <summary>
    /// A plain property with no change notification, so automation clients see a new value the next
    /// time they read the pattern.
    /// </summary>
    public string ValueText { get; set; } = string.Empty;

    protected override AutomationPeer OnCreateAutomationPeer() => new ValuePeer(this);

    private sealed class ValuePeer(ValueGrid grid) : FrameworkElementAutomationPeer(grid), IValueProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Text;

        protected override string GetClassNameCore() => nameof(ValueGrid);
        protected override bool IsControlElementCore() => true;
        /// <summary>
        /// The empty list hides the grid's child elements from the automation tree, so ValueText is
        /// the only content exposed.
        /// </summary>
        protected override IList<AutomationPeer> GetChildrenCore()
            => new List<AutomationPeer>();

        protected override object GetPatternCore(PatternInterface patternInterface)
            => patternInterface is PatternInterface.Value ? this : base.GetPatternCore(patternInterface);

        public bool IsReadOnly => true;
        public string Value => grid.ValueText;
        /// <summary>
        /// The peer reports IsReadOnly as true, and any write attempt throws.
        /// </summary>
        public void SetValue(string value)
            => throw new System.InvalidOperationException("The notes read view is read-only.");
    }
}
