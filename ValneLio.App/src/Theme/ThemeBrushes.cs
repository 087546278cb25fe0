using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace ValneLio.App.Theme;

/// <summary>
/// Looks up the app's brushes (App.xaml theme dictionaries) for a given appearance, so code can
/// paint an element for its own theme rather than the application's.
/// </summary>
public static class ThemeBrushes
{
    public static Brush Get(FrameworkElement element, string key) => Get(element.ActualTheme == ElementTheme.Dark, key);

    public static Brush Get(bool dark, string key)
    {
        var resources = Application.Current?.Resources;
        if (resources is null) return new SolidColorBrush(Colors.Transparent);
        if (resources.ThemeDictionaries.TryGetValue(dark ? "Dark" : "Light", out var theme)
            && theme is ResourceDictionary dictionary && dictionary.TryGetValue(key, out var found) && found is Brush brush)
            return brush;
        return resources.TryGetValue(key, out var stock) && stock is Brush fallback
            ? fallback
            : new SolidColorBrush(Colors.Transparent);
    }

    public static global::Windows.UI.Color GetColor(bool dark, string key)
        => Get(dark, key) is SolidColorBrush solid ? solid.Color : Colors.Transparent;
}
