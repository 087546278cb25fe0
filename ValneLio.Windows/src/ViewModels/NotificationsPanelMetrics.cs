namespace ValneLio.Windows.ViewModels;

/// <summary>
/// The geometry <c>NotificationsPanel.xaml</c> lays out, kept here so the surface and its triangle stay one
/// shape. A larger structure tip tapering back toward its body, with a longer soft finish where it meets it.
/// </summary>
public static class NotificationsPanelMetrics
{
    /// <summary>The panel’s width: the Account dashboard’s, since this opens over it.</summary>
    public const double Width = 370;

    /// <summary>
    /// The arrow and radius sit beside Width so the surface and its triangle are sized from one
    /// place.
    /// </summary>
    public const double ArrowHeight = 11;
    public const double ArrowWidth = 28;
    public const double Radius = 14;

    /// <summary>Where the panel’s edge sits inside the icon boundary, the width of its box’s shadow margin.</summary>
    public const double TrailingInset = 12;

    /// <summary>The row’s bell, 32 square. The tray item is 28, but that icon is blank padding.</summary>
    public const double BellSize = 32;

    /// <summary>
    /// Where the bell’s centre hangs from the row’s trailing edge. Its own box inset 12 with a 16 margin,
    /// so the glyph’s stem sits 10 off the ring, on the breathing-room grid.
    /// </summary>
    public const double BellTrailingInset = 22;

    /// <summary>
    /// The list’s height cap, named so the notification button can place the panel without reaching into
    /// the scroll host. Above it the list scrolls on the same fade mask Live’s transcript uses.
    /// </summary>
    public const double MaxListHeight = 420;

    /// <summary>
    /// Measured from the trailing edge, not the leading one, so a change to Width leaves the arrow
    /// under the bell.
    /// </summary>
    public static double ArrowFromTrailing => 26;
}
