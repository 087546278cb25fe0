/*
 * Turns ui-testing launch flags into an AppSettings value. It starts from defaults, sets
 * Configured and appearance from bare flags, then applies each "key=value" flag whose value
 * parses, and returns the normalized result. A flag that is absent or fails to parse leaves that
 * setting at its default instead of throwing.
 */
using System;
using System.Globalization;
using System.Linq;
using ValneLio.Core.Models;

namespace ValneLio.Windows.Startup;

/// <summary>
/// Project launch switches onto settings so the settings window can be shown
/// while its own screenshots run. Stays out of <see cref="UiTestingActivation"/>,
/// which only decodes arguments.
/// </summary>
public static class UiTestingSettings
{
    public static AppSettings Seed(UiTestingOptions ui)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // Dark appearance stays on unless the bare "light" flag is given.
        var settings = AppSettings.Defaults with
        {
            Configured = ui.Has("configured"),
            UseDarkAppearance = !ui.Has("light"),
        };
        if (Value(ui, "delivery") is { } delivery && Parse<DeliveryMode>(delivery) is { } mode)
        {
            settings = settings with { DeliveryMode = mode };
        }
        if (Value(ui, "position") is { } position && Parse<OverlayPosition>(position) is { } overlay)
        {
            settings = settings with { OverlayPosition = overlay };
        }
        if (Value(ui, "corner") is { } corner && Parse<ScreenCorner>(corner) is { } screenCorner)
        {
            settings = settings with { Corner = screenCorner };
        }
        // Invariant culture makes "2.5" read as 2.5 whatever the machine's locale.
        if (Value(ui, "seconds") is { } seconds
            && double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture,
                               out var holdSeconds))
        {
            settings = settings with { ResultSeconds = holdSeconds };
        }
        if (Number(ui, "scale") is { } scale)
        {
            settings = settings with { OverlayTextScale = scale };
        }
        if (Number(ui, "opacity") is { } opacity)
        {
            settings = settings with { BackgroundOpacity = opacity };
        }
        if (ui.Has("hotkey")) settings = settings with { ActivationMode = ActivationMode.Hotkey };
        if (ui.Has("keep")) settings = settings with { KeepUntilDismissed = true };
        if (ui.Has("esc-off")) settings = settings with { DismissWithEscape = false };
        if (ui.Has("click-through-off")) settings = settings with { OverlayClickThrough = false };
        if (ui.Has("hover-off")) settings = settings with { ExtendOnHover = false };
        if (ui.Has("paused")) settings = settings with { Paused = true };
        // Normalized runs after every override, so flag values go through it like any other
        // settings.
        return settings.Normalized();
    }

    private static double? Number(UiTestingOptions ui, string key)
    {
        var raw = Value(ui, key);
        return raw is not null
            && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    private static string? Value(UiTestingOptions ui, string key)
    {
        var prefix = key + "=";
        // The first matching flag wins. Because the prefix includes "=", "scale=1.5" yields "1.5"
        // for key "scale", while "scaled=2" does not match. The match is case-sensitive.
        var flag = ui.Flags.FirstOrDefault(
            value => value.StartsWith(prefix, StringComparison.Ordinal));
        return flag?[prefix.Length..];
    }

    /// <summary>
    /// Hyphens are dropped and case is ignored, so "top-left" can match a member named TopLeft.
    /// IsDefined rejects numeric strings such as "7", which TryParse accepts even when no member
    /// has that value.
    /// </summary>
    private static T? Parse<T>(string value) where T : struct, Enum =>
        Enum.TryParse<T>(value.Replace("-", "", StringComparison.Ordinal),
                         ignoreCase: true, out var parsed)
        && Enum.IsDefined(parsed)
            ? parsed
            : null;
}
