/*
 * Holds the notification panel's motion constants: the scale and offset for opening and closing,
 * their durations, a separate fade length, and the card's duration.
 */
namespace ValneLio.Windows.ViewModels;

public static class NotificationsMotion
{
    public const double PanelOpenScale = 0.92;
    public const double PanelOpenOffset = -8;
    public const double PanelCloseScale = 0.94;
    public const double PanelCloseOffset = -6;

    public static readonly TimeSpan PanelOpen = TimeSpan.FromMilliseconds(240);
    public static readonly TimeSpan PanelClose = TimeSpan.FromMilliseconds(170);
    public static readonly TimeSpan ReducedFade = TimeSpan.FromMilliseconds(160);
    public static readonly TimeSpan Card = TimeSpan.FromMilliseconds(340);
}
