using System.Globalization;
using ValneLio.Core.Platform;
using ValneLio.Windows.Tray;

namespace ValneLio.Windows.Startup;

/// <summary>A point size in WinUI 3 device-independent pixels (Win32 <c>DIP</c>).</summary>
/// <remarks>
/// WinUI 3 sizes are device-independent, like Swift's <c>NSSize</c> points: a 880 dip Settings
/// frame is <c>880 * scale</c> physical pixels wide. Kept distinct from <see cref="SizeI"/>, which
/// holds physical pixels, so the Win32-positioning step below cannot conflate the two spaces.
/// </remarks>
public readonly record struct LogicalSize(double Width, double Height);

/// <summary>
/// Opens windows matching macOS <c>MenuBarWidget</c>'s
/// <c>openFloatingWindow</c>: each window lives on the monitor under the cursor, sized to the
/// requested size (clamped to that monitor's <b>visible area</b>), centered there. The monitor is
/// resolved once and that same monitor is used to compute size and the point handed to
/// <c>AppWindow.Move</c> (also in the visible area, which WinUI treats as a top-left origin).
/// If WinUI drag-resize ends up off-monitor, <see cref="IsOnScreen"/> is the C#-testable check;
/// <see cref="Physical"/> and <see cref="Place"/> are the per-frame recentering arithmetic.
/// </summary>
public static class WindowPlacement
{
    /// <summary>Settings opens at this size, matching the macOS frame.</summary>
    public static readonly LogicalSize Settings = new(880, 721);

    /// <summary>
    /// Also in dips. At scale 1.5 this becomes 1140 x 1128 physical pixels before clamping.
    /// </summary>
    public static readonly LogicalSize Onboarding = new(760, 752);

    public const double SettingsLiveCardBandHeight = 72;

    /// <summary>
    /// InvariantCulture keeps '.' as the decimal point under any user locale. The "0.##" format
    /// drops trailing zeros, so 1.5 prints as "1.5" and 2 prints as "2".
    /// </summary>
    public static string PlacedLogLine(int x, int y, int width, int height, double scale, double windowScale) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"Window placed; rect={x},{y},{width},{height} scale={scale:0.##} windowScale={windowScale:0.##}");

    /// <summary>
    /// The monitor a window belongs on: the one under the pointer, else the primary, else the
    /// first listed.
    /// </summary>
    public static MonitorGeometry? TargetMonitor(IMonitorLocator monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        var underPointer = monitors.MonitorUnderPointer();
        if (underPointer is not null)
        {
            return underPointer;
        }

        // A missing primary monitor surfaces as InvalidOperationException. The fallback is the
        // first listed monitor, or null when none are listed.
        try
        {
            return monitors.Primary();
        }
        catch (InvalidOperationException) // No primary monitor.
        {
            var all = monitors.All();
            return all.Count > 0 ? all[0] : null;
        }
    }

    /// <summary>
    /// Converts a point size to <b>physical</b> pixels using the destination monitor's <paramref name="scale"/>.
    /// A non-positive scale falls back to 1.0.
    /// </summary>
    public static SizeI Physical(LogicalSize size, double scale)
    {
        // Example: 880 x 721 at scale 1.25 gives 1100 x 901.25, which rounds to 1100 x 901.
        // Math.Round sends exact halves to the even neighbour.
        var factor = scale > 0 ? scale : 1.0;
        return new SizeI((int)Math.Round(size.Width * factor), (int)Math.Round(size.Height * factor));
    }

    /// <summary>
    /// The window rect: the point size (physical pixels) centered on the monitor's visible area,
    /// in the visible area's own coordinate space. Forced to physical pixels through the monitor's
    /// scale so high-DPI targets do not under-size the Win32 window; the result is clamped to fit.
    /// Because it is centered by coordinates already in the visible area, the native height cannot
    /// creep with repeated opens.
    /// </summary>
    public static RectI Place(LogicalSize size, MonitorGeometry monitor)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        var area = monitor.WorkArea;
        var osSize = Physical(size, monitor.Scale);
        // Math.Max(1, ...) keeps the range valid on a zero-size work area, because Math.Clamp
        // throws when max is below min.
        var width = Math.Clamp(osSize.Width, 1, Math.Max(1, area.Width));
        var height = Math.Clamp(osSize.Height, 1, Math.Max(1, area.Height));
        // Integer division puts an odd leftover pixel on the right or bottom. Example: a work area
        // 1920 wide at X 0 with width 1100 gives x = 410.
        var x = area.X + (area.Width - width) / 2;
        var y = area.Y + (area.Height - height) / 2;
        return new RectI(x, y, width, height);
    }

    /// <summary>
    /// Converts a visible-frame-space rect to outer-window space before showing a Win32 window.
    /// A full visible frame is unchanged; a smaller one is treated as the ordinary native
    /// title-bar/frame inset without over-counting a full-screen top alert band.
    /// </summary>
    public static RectI ForVisibleFrame(RectI rect, RectI windowRect, RectI visibleFrame)
    {
        // A degenerate frame or window rect yields no usable inset, so the rect passes through
        // unchanged.
        if (visibleFrame.Width <= 0 || visibleFrame.Height <= 0 || windowRect.Width <= 0 || windowRect.Height <= 0)
        {
            return rect;
        }

        var leftInset = visibleFrame.X - windowRect.X;
        var topInset = visibleFrame.Y - windowRect.Y;
        var rightInset = (windowRect.X + windowRect.Width) - (visibleFrame.X + visibleFrame.Width);
        var bottomInset = (windowRect.Y + windowRect.Height) - (visibleFrame.Y + visibleFrame.Height);
        // Any inset below 0 or above 64 px is treated as unrelated geometry rather than a window
        // frame, and the rect is left as it is.
        if (leftInset < 0 || topInset < 0 || rightInset < 0 || bottomInset < 0 ||
            leftInset > 64 || topInset > 64 || rightInset > 64 || bottomInset > 64)
        {
            return rect;
        }

        // Grows the rect outward by the frame so the visible frame lands where the rect was.
        // Example: insets 8,31,8,8 turn 100,100,800,600 into 92,69,816,639.
        return new RectI(
            rect.X - leftInset,
            rect.Y - topInset,
            rect.Width + leftInset + rightInset,
            rect.Height + topInset + bottomInset);
    }

    /// <summary>Whether <paramref name="rect"/> lies entirely within <paramref name="monitor"/>'s visible area.</summary>
    public static bool IsOnScreen(RectI rect, MonitorGeometry monitor)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        var area = monitor.WorkArea;
        // The bounds are inclusive: a rect that ends exactly on the work area's right or bottom
        // edge counts as on screen.
        return rect.X >= area.X && rect.Y >= area.Y
            && rect.X + rect.Width <= area.X + area.Width
            && rect.Y + rect.Height <= area.Y + area.Height;
    }
}
