/*
 * Builds one overlay window host with an empty text panel and a default-opacity plate, then closes
 * it at once and logs success at debug level.
 */
using System;
using ValneLio.App.Overlay;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Windows.Overlay;

namespace ValneLio.App.Startup;

public static class OverlayWarmUp
{
    public static void Run(ILogSink log)
    {
        try
        {
            var panel = new OverlayPanelModel
            {
                Kind = OverlayKind.Text,
                HeaderTitle = "",
                Text = "",
                Plate = OverlayCardPlate.Resolve(AppSettings.Defaults.BackgroundOpacity, reduceTransparency: false),
            };
            // The frame sits far off-screen at -32000. The inner rect is inset 16 pixels per side
            // (400 - 368 = 32).
            var frame = new OverlayFrame(
                new RectI(-32000, -32000, 400, 200),
                new RectI(-31984, -31984, 368, 168));
            var host = new OverlayWindowHost(panel, frame, log);
            host.Close();
            log.Log(LogCategory.Ui, LogLevel.Debug, "Overlay window warmed");
        }
        catch (Exception ex)
        {
            log.Log(LogCategory.Ui, LogLevel.Warning, $"Overlay warm-up failed; errorType={ex.GetType().Name}");
        }
    }
}
