using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// Keycap presentation plus trailing control plus helper, used for recording and duplicate states.
/// </summary>
public sealed class ShortcutKeyCardsPanel : StackPanel
{
    private readonly ContentPresenter _trailing = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _helper;

    public ShortcutKeyCardsPanel()
    {
        Spacing = 10;
        KeyCards = new ShortcutKeyCards();
        Grid row = new() { ColumnSpacing = 8 };
        // The star column takes whatever width the Auto column leaves, so the trailing control
        // sizes to its content and sits at the right edge.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The keycaps stay left (an empty failed-recording card must not drift
        // center between retries). It is the Grid, not the content, that stretches.
        KeyCards.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(_trailing, 1);
        row.Children.Add(KeyCards);
        row.Children.Add(_trailing);
        _helper = SettingsControls.Text(12, secondary: true);
        Children.Add(row);
        Children.Add(_helper);
        SettingsControls.FollowTheme(this, () => _helper.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush"));
    }

    public ShortcutKeyCards KeyCards { get; }
    public UIElement? Trailing { get => _trailing.Content as UIElement; set => _trailing.Content = value; }

    /// <summary>
    /// Null is stored as an empty string, so the getter never returns null.
    /// </summary>
    public string Helper { get => _helper.Text; set => _helper.Text = value ?? ""; }
}
