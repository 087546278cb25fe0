using CommunityToolkit.Mvvm.ComponentModel;

namespace ValneLio.Live.Presentation;

/// <summary>
/// One reserved slot for the live teleprompter's translation feature.
/// A translation build sets <see cref="Locale"/> and the panel shows its language;
/// until then the slot stays empty and collapsed, so adding the engine later is pure content.
/// Main-thread only, like every panel view model.
/// </summary>
public sealed class LiveTranslationSlot : ObservableObject
{
    private string? _locale;

    /// The active translation locale; null while the slot is unused.
    public string? Locale
    {
        get => _locale;
        // Reserved is derived from _locale, so it is announced only when the locale value actually
        // changes.
        private set { if (SetProperty(ref _locale, value)) OnPropertyChanged(nameof(Reserved)); }
    }

    /// True once a translation has been set; false collapses the surface (no placeholder text).
    public bool Reserved => _locale is not null;

    /// Fills the slot with a translation (its language chip in the panel header).
    public void Set(string locale) => Locale = locale;

    /// <summary>
    /// Reports only Reserved, not the locale string.
    /// </summary>
    public override string ToString() => $"LiveTranslationSlot {{ Reserved = {Reserved} }}";
}
