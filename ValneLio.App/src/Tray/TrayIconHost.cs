using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using H.NotifyIcon.Core;
using Microsoft.Win32;
using ValneLio.Core.Platform;
using ValneLio.Windows.Tray;

namespace ValneLio.App.Tray;

/// <summary>
/// Owns the tray <see cref="H.NotifyIcon.Core.TrayIcon"/> separately from the health UI.
/// </summary>
public sealed class TrayIconHost : ITrayIconHost
{
    private readonly TrayIcon _icon;
    private readonly TrayIconImages _images;
    private readonly ILogSink _log;
    private long? _lastLeft;
    private TrayFrame _frame;
    private bool _darkTaskbar;
    private bool _disposed;

    public TrayIconHost(ILogSink log)
    {
        _log = log;
        // The icon id is derived from the executable path, with a fixed name when the path is
        // unknown.
        _icon = new TrayIcon(TrayIcon.CreateUniqueGuidForProcessPath(Environment.ProcessPath ?? "ValneLio"))
        {
            UseStandardTooltip = true
        };
        _icon.MessageWindow.MouseEventReceived += OnMouse;
        _icon.MessageWindow.KeyboardEventReceived += OnKeyboard;
        _images = new TrayIconImages();
        _darkTaskbar = ReadDarkTaskbar();
    }

    public event Action? LeftClicked;
    public event Action? RightClicked;

    /// <summary>
    /// Whether the native icon is currently added to the shell's taskbar tray -- the real state of
    /// <see cref="H.NotifyIcon.Core.TrayIcon.IsCreated"/>, distinct from this object's mere existence.
    /// </summary>
    public bool IsCreated => !_disposed && _icon.IsCreated;

    /// <summary>
    /// The handle of the native window that owns the tray icon.
    /// </summary>
    public nint OwnerWindow => _icon.WindowHandle;

    public void Create(TrayFrame frame, string toolTip)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _frame = frame;
        // Image and tooltip are set before Create so the icon first appears complete.
        _icon.UpdateIcon(IconFor(frame));
        _icon.UpdateToolTip(toolTip);
        _icon.Create();
    }

    public void Remove()
    {
        if (!_disposed && _icon.IsCreated) _icon.TryRemove();
    }

    public void SetFrame(TrayFrame frame)
    {
        // The frame is kept even when no icon exists, so a later theme refresh uses it.
        _frame = frame;
        ApplyCurrent();
    }

    public void SetToolTip(string toolTip)
    {
        if (IsCreated) _icon.UpdateToolTip(toolTip);
    }

    public RectI? IconRect()
    {
        if (!IsCreated) return null;
        return NotifyIconRect.Get(_icon.WindowHandle, _icon.Id);
    }

    /// <summary>Re-reads the taskbar theme and re-renders the icon.</summary>
    public void RefreshTheme()
    {
        _darkTaskbar = ReadDarkTaskbar();
        ApplyCurrent();
    }

    private void ApplyCurrent()
    {
        if (!IsCreated) return;
        var icon = IconFor(_frame);
        // 0 means rendering failed, so the previous image stays rather than blanking the icon.
        if (icon != 0) _icon.UpdateIcon(icon);
    }

    private int IconSize()
    {
        return TrayIconRenderer.SizeFor(NativeIcon.SmallIconSize(_icon.WindowHandle));
    }

    /// <summary>
    /// Removes and disconnects the native icon. Safe to call more than once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _icon.MessageWindow.MouseEventReceived -= OnMouse;
        _icon.MessageWindow.KeyboardEventReceived -= OnKeyboard;
        _icon.TryRemove();
        _icon.Dispose();
        // Set before the images are freed; from here IconFor returns 0 without touching them.
        _disposed = true;
        _images.Dispose();
    }

    /// <summary>
    /// Rendering is isolated here: a rendering failure is logged and yields no image (0),
    /// so the next update retries.
    /// </summary>
    private nint IconFor(TrayFrame frame)
    {
        if (_disposed) return 0;
        try
        {
            // The size is re-read on every render so it follows the current small-icon metric.
            return _images.Icon(frame, _darkTaskbar, IconSize());
        }
        catch (Win32Exception ex)
        {
            _log.Log(LogCategory.Ui, LogLevel.Warning,
                $"Tray image unavailable; errorType={ex.GetType().Name}");
            return 0;
        }
    }

    private void OnMouse(object? sender, MessageWindow.MouseEventReceivedEventArgs e)
    {
        switch (e.MouseEvent)
        {
            case MouseEvent.IconLeftMouseUp:
                RaiseLeftClicked();
                break;
            case MouseEvent.IconRightMouseUp:
                // Right clicks are not debounced.
                RightClicked?.Invoke();
                break;
        }
    }

    /// <summary>
    /// The one left-click choke point: mouse-up and keyboard activation can fire for the same
    /// physical gesture. Two selections within <see cref="SelectDebounce"/> of each other are one gesture.
    /// </summary>
    private void RaiseLeftClicked()
    {
        // Stopwatch timestamps are monotonic, so wall-clock changes cannot open or close the
        // debounce window.
        var now = Stopwatch.GetTimestamp();
        // The first left selection always passes because _lastLeft starts null.
        if (_lastLeft is { } last
            && Stopwatch.GetElapsedTime(last, now) < SelectDebounce)
            return;
        // Only a raised click restarts the window. With clicks at 0, 100 and 200 ms, the first and
        // third are raised: 200 ms is measured from 0, not from the suppressed 100.
        _lastLeft = now;
        LeftClicked?.Invoke();
    }

    private void OnKeyboard(object? sender, MessageWindow.KeyboardEventReceivedEventArgs e)
    {
        switch (e.KeyboardEvent)
        {
            case KeyboardEvent.ContextMenu:
                // Keyboard equivalents of the right and left mouse gestures.
                RightClicked?.Invoke();
                break;
            case KeyboardEvent.KeySelect:
            case KeyboardEvent.Select:
                RaiseLeftClicked();
                break;
        }
    }

    // Absence or an unreadable value counts as a dark taskbar, never a crash.
    private const string PersonalizeKey =
        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private static readonly TimeSpan SelectDebounce = TimeSpan.FromMilliseconds(150);

    private static bool ReadDarkTaskbar()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // 0 means dark, any other int means light, and a missing key or non-int value counts
            // as dark.
            return key?.GetValue("SystemUsesLightTheme") is int v ? v == 0 : true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return true;
        }
    }
}
