namespace ValneLio.Windows.ViewModels;

/// <summary>
/// One line of the card's stats, in display order: a label and the value shown with it.
/// </summary>
public sealed record LiveCardStat(string Label, string Value);
