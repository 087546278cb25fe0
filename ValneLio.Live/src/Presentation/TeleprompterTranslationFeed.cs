using CommunityToolkit.Mvvm.ComponentModel;

namespace ValneLio.Live.Presentation;

/// <summary>
/// The part of the model's translation the teleprompter may SHOW, and the state of that display.
/// Folds into a primitive one-way binding.
/// </summary>
public sealed class TeleprompterTranslationFeed : ObservableObject
{
    /// <summary>
    /// What the teleprompter may SHOW of the model's translation — already reduced, so the view
    /// renders a string and decides nothing. Null when nothing is shown.
    /// </summary>
    public TeleprompterTranslation? Current
    {
        get => _current;
        // SetProperty raises PropertyChanged only when the value differs.
        private set => SetProperty(ref _current, value);
    }
    private TeleprompterTranslation? _current;

    /// <summary>
    /// Record equality compares every field, so an identical excerpt rebuilt on each tick raises no
    /// change notification.
    /// </summary>
    internal void Set(TeleprompterTranslation? t) { if (t != _current) Current = t; }

    /// <summary>The raw state — never the translated strings, which may name the speaker.</summary>
    public override string ToString() => $"TeleprompterTranslationFeed {{ Shown = {_current is not null} }}";
}
