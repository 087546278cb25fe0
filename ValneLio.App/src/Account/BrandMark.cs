using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ValneLio.App.Account;

/// <summary>
/// The brand mark used inside the app interface (the top bar here).
///
/// There is one variant for a dark UI and one for a light UI. Each is a
/// live SVG rather than a raster export, so it scales crisply. Each variant
/// is loaded once and then reused.
/// </summary>
internal static class BrandMark
{
    private static SvgImageSource? s_dark;
    private static SvgImageSource? s_light;

    /// <summary>
    /// Only Dark picks the dark variant; Light and Default both get the light one. Each field is
    /// filled on first request, then that same instance is returned.
    /// </summary>
    public static SvgImageSource For(ElementTheme theme) =>
        theme == ElementTheme.Dark
            ? s_dark ??= new SvgImageSource(
                new Uri("ms-appx:///Assets/Brand/mark-colour-on-dark.svg"))
            : s_light ??= new SvgImageSource(
                new Uri("ms-appx:///Assets/Brand/mark-colour-on-light.svg"));
}
