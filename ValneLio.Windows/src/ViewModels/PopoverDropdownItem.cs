namespace ValneLio.Windows.ViewModels;

/// <summary>
/// One item in the popover dropdown's flat model.
/// <list type="bullet">
///   <item><description><see cref="Id"/>  -  the item's identity.</description></item>
///   <item><description><see cref="SectionHeader"/>  -  the inline section label.</description></item>
///   <item><description><see cref="Title"/>  -  the visible label.</description></item>
///   <item><description><see cref="SpokenTitle"/>  -  the text for AutomationProperties.Name.</description></item>
///   <item><description><see cref="IsSelected"/>  -  whether the item is the current choice.</description></item>
/// </list>
/// </summary>
public sealed record PopoverDropdownItem(
    string Id, string Title, string SpokenTitle, string SectionHeader, bool IsSelected);
