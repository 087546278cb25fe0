namespace ValneLio.App.Theme.Controls;

/// <summary>What a <see cref="StatusPill"/> reports; it picks the pill's colours and glyph.</summary>
public enum StatusPillMood
{
    Ready,
    Live,
    Paused,
    NeedsAttention,
}
