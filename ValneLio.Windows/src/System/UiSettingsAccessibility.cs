using System;
using Windows.UI.ViewManagement;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.System;

/// <summary>Windows.UI.ViewManagement.UISettings-backed accessibility settings. A new
/// UISettings is constructed per read.</summary>
public sealed class UiSettingsAccessibility : IAccessibilitySettings
{
    /// <summary>
    /// ReduceMotion is the inverse of AnimationsEnabled. ReduceTransparency is the inverse of
    /// AdvancedEffectsEnabled.
    /// </summary>
    public bool ReduceMotion => Read(s => !s.AnimationsEnabled);

    public bool ReduceTransparency => Read(s => !s.AdvancedEffectsEnabled);

    private static bool Read(Func<UISettings, bool> f)
    {
        try
        {
            return f(new UISettings());
        }
        catch
        {
            // Default to false (keep motion, keep transparency) when the platform
            // setting is unreadable.
            return false;
        }
    }
}
