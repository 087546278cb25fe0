using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ValneLio.App.Theme;

/// <summary>
/// App-wide appearance: light or dark per window, and the system's reduce-motion setting.
/// </summary>
public static class ValneLioTheme
{
    private static global::Windows.UI.ViewManagement.UISettings? s_ui;

    /// <summary>Cross-fade used in place of a slide or scale when motion is reduced.</summary>
    public static readonly TimeSpan ReducedCrossFade = TimeSpan.FromMilliseconds(150);

    /// <summary>Set at launch for UI-testing runs.</summary>
    public static bool IsUiTesting { get; set; }

    /// <summary>True when Windows' "Animation effects" is off.</summary>
    public static bool ReduceMotion
    {
        get
        {
            try { return !(s_ui ??= new global::Windows.UI.ViewManagement.UISettings()).AnimationsEnabled; }
            catch (Exception) { return false; }
        }
    }

    public static ElementTheme ElementThemeFor(bool dark) => dark ? ElementTheme.Dark : ElementTheme.Light;

    /// <summary>Themes the window's content and its title bar.</summary>
    public static void Apply(Window window, bool dark)
    {
        if (window.Content is FrameworkElement root) root.RequestedTheme = ElementThemeFor(dark);
        ApplyTitleBar(window, dark);
    }

    /// <summary>Caption buttons follow the app's appearance rather than the system's.</summary>
    public static void ApplyTitleBar(Window window, bool dark)
    {
        var bar = window.AppWindow?.TitleBar;
        if (bar is null) return;
        var fg = dark ? Colors.White : Colors.Black;
        bar.ForegroundColor = fg;
        bar.ButtonForegroundColor = fg;
        bar.ButtonHoverForegroundColor = fg;
        bar.BackgroundColor = ThemeBrushes.GetColor(dark, "SurfaceWindowBrush");
        bar.ButtonBackgroundColor = Colors.Transparent;
        bar.ButtonInactiveBackgroundColor = Colors.Transparent;
        bar.ButtonHoverBackgroundColor = dark ? global::Windows.UI.Color.FromArgb(0x1F, 255, 255, 255) : global::Windows.UI.Color.FromArgb(0x0F, 0, 0, 0);
    }
}
