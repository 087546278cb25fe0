using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using ValneLio.Core.Auth;

namespace ValneLio.App.Account;

/// <summary>
/// Provider marks on tiles. Picks the on-light or on-dark variant that
/// matches the active theme. Google's mark is a raster image. GitHub's and
/// Facebook's marks are SVGs.
/// </summary>
internal static class ProviderLogo
{
    public static ImageSource For(AuthProvider provider, ElementTheme theme)
    {
        // Only Dark maps to on-dark; Default falls to on-light, as in BrandMark.
        string variant = theme == ElementTheme.Dark ? "on-dark" : "on-light";
        // Nothing is cached; each call builds a new image. Any provider not listed gets the GitHub
        // mark.
        return provider switch
        {
            AuthProvider.Google => new BitmapImage(
                new Uri($"ms-appx:///Assets/Providers/google-tile-{variant}.png")),
            AuthProvider.Facebook => new SvgImageSource(
                new Uri($"ms-appx:///Assets/Providers/facebook-tile-{variant}.svg")),
            _ => new SvgImageSource(
                new Uri($"ms-appx:///Assets/Providers/github-tile-{variant}.svg")),
        };
    }
}
