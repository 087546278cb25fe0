using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// Runs a commit once a slider gesture ends (the pointer lets go of the slider, or an arrow, Page or
/// Home/End key is let go), so moving the thumb only previews.
/// </summary>
public static class SliderGesture
{
    public static void OnEnd(Slider slider, Func<Task?> commit)
    {
        async void Run()
        {
            if (commit() is { } pending) await pending;
        }
        slider.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler((_, _) => Run()), handledEventsToo: true);
        slider.AddHandler(UIElement.KeyUpEvent, new KeyEventHandler((_, e) =>
        {
            if (e.Key is VirtualKey.Left or VirtualKey.Right or VirtualKey.Up or VirtualKey.Down
                or VirtualKey.PageUp or VirtualKey.PageDown or VirtualKey.Home or VirtualKey.End)
                Run();
        }), handledEventsToo: true);
    }
}
