using ValneLio.Live.Presentation;

namespace ValneLio.Windows.Presentation;

/// <summary>
/// The spoken words and strings for the settings controls: values, back names, section
/// labels. Pure string logic, so it is testable.
/// </summary>
public static class SettingsControlsText
{
    /// <summary>
    /// The back button's control identifier, shared with the images-tour hook that clicks it and
    /// waits for it to disappear (macOS `LiveBackButtonIdentifier`).
    /// </summary>
    public const string BackButtonId = "liveBackButton";

    /// <summary>A selectable row's value: spoken selection simulation, never attached to a control view.</summary>
    public static string SelectionValue(bool selected) => selected ? "Selected" : "Not selected";

    /// <summary>A disclosure's value, spoken whenever one is reported.</summary>
    public static string ExpansionValue(bool open) => open ? "Expanded" : "Collapsed";

    /// <summary>An accessible button's name: the back control names the pane it returns to.</summary>
    public static string BackName(string parent) => $"Back to {parent}";

    /// <summary>The smallcaps section label drawn over a group of rows.</summary>
    public static string SectionLabel(string text) => (text ?? "").ToUpperInvariant();
}
