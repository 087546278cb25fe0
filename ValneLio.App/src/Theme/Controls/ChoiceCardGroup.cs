using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ValneLio.App.Theme.Controls;

/// <summary>A radiogroup of <see cref="ChoiceCard"/>s: choosing one card selects it and deselects the rest.</summary>
/// <remarks>The group's value pattern reports the selected card's title.</remarks>
public sealed class ChoiceCardGroup : ValueStackPanel
{
    private string? _selectedId;
    private readonly List<ChoiceCard> _cards = [];

    public ChoiceCardGroup()
    {
        Spacing = 10;
        HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    public string Identifier
    {
        get => AutomationProperties.GetAutomationId(this);
        set => AutomationProperties.SetAutomationId(this, value ?? "");
    }

    public string AccessibleName
    {
        get => AutomationProperties.GetName(this);
        set => AutomationProperties.SetName(this, value ?? "");
    }

    public IReadOnlyList<ChoiceCard> Cards => _cards;
    public event EventHandler<string>? SelectionChanged;

    public ChoiceCard Add(string id, string automationId, string title, string detail, string glyph, UIElement body)
    {
        ChoiceCard card = new(id, title, detail, glyph, body) { HeaderAutomationId = automationId };
        // Ids are not checked for duplicates. Cards sharing an id would all be selected together.
        card.Chosen += (_, _) => Choose(id);
        _cards.Add(card);
        Children.Add(card);
        // A card added after SelectedId was set comes in already selected, with no animation.
        card.SetSelected(id == _selectedId, animate: false);
        // The new card may be the selected one, so its title may now be the group's value.
        UpdateValue();
        return card;
    }

    /// <summary>The id of the selected card, or <see langword="null"/> before any has been chosen.</summary>
    public string? SelectedId
    {
        get => _selectedId;
        set
        {
            // This setter never raises SelectionChanged; only a user choice through Choose does.
            if (_selectedId == value) return;
            _selectedId = value;
            // Bodies snap open or shut until the group is loaded, and animate only after that.
            foreach (ChoiceCard card in _cards) card.SetSelected(card.Id == value, animate: IsLoaded);
            UpdateValue();
        }
    }

    private void Choose(string id)
    {
        if (_selectedId == id) return;     // a second tap on the same card does nothing
        SelectedId = id;
        SelectionChanged?.Invoke(this, id);
    }

    /// <summary>
    /// When no card matches, including a null id, the value is the empty string.
    /// </summary>
    private void UpdateValue() => Value = _cards.FirstOrDefault(c => c.Id == _selectedId)?.Title ?? "";
}
