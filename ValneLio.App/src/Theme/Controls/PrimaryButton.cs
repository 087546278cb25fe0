using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// The shared primary action button: a real <see cref="Microsoft.UI.Xaml.Controls.Button"/>
/// subclass that takes the application's accent <c>ValneLioPrimaryButtonStyle</c> when that
/// resource is present.
/// </summary>
public sealed class PrimaryButton : Microsoft.UI.Xaml.Controls.Button
{
    public PrimaryButton()
    {
        // With no application or no such resource the default button style stays. A resource of
        // another type would make the cast throw.
        if (Microsoft.UI.Xaml.Application.Current?.Resources.TryGetValue(
                "ValneLioPrimaryButtonStyle", out var style) == true)
        {
            Style = (Microsoft.UI.Xaml.Style)style;
        }
    }
}
