using ValneLio.App.Settings;

namespace ValneLio.App.Theme.Controls;

/// <summary>The app's named CSS-style easing curves.</summary>
internal static class CubicBezierEasing
{
    /// <summary>The house ease, as <see cref="WebsiteMark"/> draws it.</summary>
    public static readonly FileAreasPanel.CubicBezier House = new(0.32, 0.72, 0, 1);

    /// <summary>The glide the file areas and sliding content use.</summary>
    public static readonly FileAreasPanel.CubicBezier Glide = new(0.2, 0.7, 0.2, 1);
}
