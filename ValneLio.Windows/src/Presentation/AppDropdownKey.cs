namespace ValneLio.Windows.Presentation;

/// <summary>The keys an open dropdown list handles.</summary>
public enum AppDropdownKey { Up, Down, Enter, Escape }
