using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace ValneLio.App.Settings;

/// <summary>A card grid that reports itself to automation as a group and exposes a single invoke,
/// which raises <see cref="MoveInvoked"/>.</summary>
internal sealed partial class FileCardGrid : Grid
{
    /// <summary>Raised when the card's automation invoke pattern is used.</summary>
    public Action? MoveInvoked { get; set; }

    protected override AutomationPeer OnCreateAutomationPeer() => new CardPeer(this);

    private sealed partial class CardPeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        private readonly FileCardGrid _owner;

        public CardPeer(FileCardGrid owner) : base(owner) => _owner = owner;

        /// <summary>
        /// It is reported as a group yet still exposes Invoke, so tools can run the move from the
        /// card.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override string GetClassNameCore() => nameof(FileCardGrid);
        protected override bool IsControlElementCore() => true;
        /// <summary>
        /// Only Invoke is answered here; every other pattern goes to the base peer.
        /// </summary>
        protected override object? GetPatternCore(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Invoke ? this : base.GetPatternCore(patternInterface);
        /// <summary>
        /// With no handler set, invoking does nothing.
        /// </summary>
        public void Invoke() => _owner.MoveInvoked?.Invoke();
    }
}
