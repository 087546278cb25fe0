using System;
using ValneLio.Core.Auth;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// A textbox whose automation value is what <see cref="SpokenValue" /> carries rather than the raw text: it is
/// derived from the text and the <see cref="SpokenState" /> wording.
/// <see cref="TextBox.Text" /> itself is untouched.
/// </summary>
public sealed class SpokenTextBox : TextBox
{
    private string _state = "";

    /// <summary>
    /// A control's hint (the set/cleared wording). Setting it also raises the value-changed event when the
    /// spoken value moves, so an automation client watching the value learns of the change.
    /// </summary>
    public string SpokenState
    {
        get => _state;
        set
        {
            var state = value ?? "";
            if (state == _state) return;
            // The old value is captured before the state changes, so the event can carry both old
            // and new values.
            var before = SpokenValue;
            _state = state;
            RaiseValueChanged(before);
        }
    }

    /// <summary>What automation reports as the field's value.</summary>
    public string SpokenValue => AccountPassCopy.SpokenValue(Text, _state);

    public SpokenTextBox()
    {
        // last holds the value most recently reported for text edits. Each TextChanged compares
        // against it and then moves it forward.
        var last = SpokenValue;
        TextChanged += (_, _) =>
        {
            RaiseValueChanged(last);
            last = SpokenValue;
        };
    }

    // Only when the announced value actually moved.
    private void RaiseValueChanged(string before)
    {
        // Nothing is raised when no peer exists or when the spoken value is unchanged.
        if (FrameworkElementAutomationPeer.FromElement(this) is { } peer && before != SpokenValue)
        {
            peer.RaisePropertyChangedEvent(ValuePatternIdentifiers.ValueProperty, before, SpokenValue);
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new SpokenPeer(this);

    private sealed class SpokenPeer(SpokenTextBox owner) : TextBoxAutomationPeer(owner), IValueProvider
    {
        /// <summary>
        /// A disabled field counts as read-only, and SetValue refuses it.
        /// </summary>
        public bool IsReadOnly => owner.IsReadOnly || !owner.IsEnabled;
        public string Value => owner.SpokenValue;
        public void SetValue(string value)
        {
            if (IsReadOnly) throw new InvalidOperationException("The field is read-only.");
            // A null value is stored as empty text.
            owner.Text = value ?? "";
        }

        /// <summary>
        /// Returning this for the Value pattern makes clients read SpokenValue instead of the raw
        /// text.
        /// </summary>
        protected override object GetPatternCore(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Value ? this : base.GetPatternCore(patternInterface);
    }
}
