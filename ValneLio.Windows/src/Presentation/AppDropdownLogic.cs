using ValneLio.Live.Presentation;

namespace ValneLio.Windows.Presentation;

/// <summary>
/// One option: its identifier and its title. Option identifiers append to the dropdown's
/// identifier with an underscore, as macOS appends `_<id>` to the popup's identifier.
/// </summary>
public sealed record AppDropdownOption(string Id, string Title);

/// <summary>The result of one key press: where the highlight now is, what was picked, and whether to close.</summary>
public readonly record struct AppDropdownKeyResult(string? Highlight, string? Choose, bool Close);

/// <summary>
/// The dropdown's display and keyboard arithmetic, as the web app's <c>dropdownOverlay.tsx</c>,
/// macOS's <c>AppDropdownLogic</c>, and Zed's <c>PopoverMenuHandle</c> client: List Navigation
/// from Radix's <c>menu-list.ts</c>, Escape closing, Enter choosing the highlighted item. Pure of
/// UI types, so it is testable.
/// </summary>
public static class AppDropdownLogic
{
    public const double Width = 220;
    public const double RowHeight = 30;
    public const double MaxHeight = 300;
    public const double RowCornerRadius = 6;
    public const double RowSpacing = 2;
    public const double ListPadding = 7;
    public const double RowHorizontalPadding = 9;
    public const double PresenterCornerRadius = 10;
    public const double OptionTextSize = 13;
    public const double ValueTextSize = 14;
    public const double ChevronSize = 10;
    public const double CheckSize = 11;

    /// <summary>The list's height: its natural content height, capped at <see cref="MaxHeight"/>.</summary>
    public static double ListHeight(int count) => Math.Min(MaxHeight, NaturalHeight(count));

    /// <summary>Whether the list would exceed <see cref="MaxHeight"/> and must scroll.</summary>
    public static bool Scrolls(int count) => NaturalHeight(count) > MaxHeight;

    /// <summary>
    /// A negative count counts as zero, and every row adds its spacing, the last one included.
    /// Example: 5 options give 5 * 32 + 14 = 174. Nine options give 302, which is capped at 300 and
    /// scrolls.
    /// </summary>
    private static double NaturalHeight(int count) =>
        Math.Max(0, count) * (RowHeight + RowSpacing) + (ListPadding * 2);

    /// <summary>One option's automation identifier: the dropdown's identifier, an underscore, the identifier.</summary>
    public static string OptionAutomationId(string identifier, string optionId) => $"{identifier}_{optionId}";

    /// <summary>What the collapsed control displays.</summary>
    public static string ShownValue(IReadOnlyList<AppDropdownOption> options, string? selectedId, string? valueText)
    {
        ArgumentNullException.ThrowIfNull(options);
        // An explicit valueText wins even when it is empty, ahead of the selected option's title.
        if (valueText is not null)
        {
            return valueText;
        }

        // With duplicate ids, the first matching option supplies the title.
        foreach (var option in options)
        {
            if (option.Id == selectedId)
            {
                return option.Title;
            }
        }

        // A selection that matches no option shows blank text.
        return "";
    }

    /// <summary>The option highlighted when the list opens.</summary>
    public static string? InitialHighlight(string? selectedId, IReadOnlyList<AppDropdownOption> options) =>
        LivePaneLogic.InitialHighlight(selectedId, Ids(options));

    /// <summary>
    /// One key press through the arithmetic. Escape closes without choosing, Zed's exact
    /// behaviour.
    /// </summary>
    public static AppDropdownKeyResult Key(
        AppDropdownKey key,
        string? highlighted,
        IReadOnlyList<AppDropdownOption> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        switch (key)
        {
            // Up and Down move the highlight only. They never choose, and they keep the list open.
            case AppDropdownKey.Down:
                return new AppDropdownKeyResult(
                    LivePaneLogic.MovedHighlight(highlighted, 1, Ids(options)), null, false);
            case AppDropdownKey.Up:
                return new AppDropdownKeyResult(
                    LivePaneLogic.MovedHighlight(highlighted, -1, Ids(options)), null, false);
            case AppDropdownKey.Enter:
            {
                // Enter chooses only a highlight that still names a listed option, so a stale
                // highlight chooses nothing. Enter leaves closing to the caller.
                var choose = highlighted is not null && Ids(options).Contains(highlighted) ? highlighted : null;
                return new AppDropdownKeyResult(highlighted, choose, false);
            }
            // Every other key, Escape included, closes without choosing and keeps the current
            // highlight.
            default:
                return new AppDropdownKeyResult(highlighted, null, true);
        }
    }

    /// <summary>
    /// Copies the ids in option order on each call, so the result always reflects the current list.
    /// </summary>
    private static string[] Ids(IReadOnlyList<AppDropdownOption> options)
    {
        var ids = new string[options.Count];
        for (var i = 0; i < ids.Length; i++)
        {
            ids[i] = options[i].Id;
        }

        return ids;
    }
}
