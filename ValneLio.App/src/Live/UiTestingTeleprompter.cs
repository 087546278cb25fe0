/*
 * Opens a light-themed teleprompter window for UI testing, showing a new view over fresh live
 * models and the system clock at 620 by 200.
 */
using System;
using Microsoft.UI.Xaml;
using ValneLio.App.Theme;
using ValneLio.Live.Presentation;

namespace ValneLio.App.Live;

internal static class UiTestingTeleprompter
{
    public static Window Show()
    {
        // Kept in a local so it can be told an answer is shown once the window is active.
        LiveLineKeysHint lineKeysModel = new();
        LiveTeleprompterView content = new(
            new TeleprompterModel(TimeProvider.System),
            new LiveTranscriptFeed(),
            new LiveContextHint(),
            new LiveTranslationSlot(),
            new LiveCodingIndicator(),
            lineKeysModel)
        { RequestedTheme = ValneLioTheme.ElementThemeFor(dark: false) };
        Window window = new() { Title = "ValneLio teleprompter (UI testing)", Content = content };
        ValneLioTheme.Apply(window, dark: false);
        window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32(620, 200));
        window.Activate();
        lineKeysModel.AnswerShown();
        return window;
    }
}
