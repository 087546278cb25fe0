using System.Collections.Generic;

namespace ValneLio.Windows.Tray;

/// <summary>
/// One <c>HICON</c> per <c>(state, darkTaskbar, size)</c>, held for the process life.
/// Blink frames are supplied by the caller as distinct <see cref="TrayFrame"/> keys, so
/// non-capturing states cost one icon and only the capturing cycle creates frames.
///
/// Disposing the set frees every icon. Hold it for as long as they are handed to Win32.
/// </summary>
public sealed class TrayIconImages : global::System.IDisposable
{
    private readonly Dictionary<(TrayFrame frame, bool darkTaskbar, int size), nint> _icons = new();
    private bool _disposed;

    /// <summary>How many distinct icons have been rendered so far (test observation).</summary>
    public int Count => _icons.Count;

    /// <summary>
    /// The icon for <paramref name="frame"/> at <paramref name="size"/> px on the given
    /// taskbar background.
    /// </summary>
    public nint Icon(TrayFrame frame, bool darkTaskbar, int size)
    {
        global::System.ObjectDisposedException.ThrowIf(_disposed, this);
        // The key uses frame.Image, so a capturing frame at blink index 0 and the resting frame
        // share one icon. Every distinct badge, live or ring-span combination is its own key and
        // stays cached.
        var key = (frame.Image, darkTaskbar, size);
        if (_icons.TryGetValue(key, out var icon))
        {
            return icon;
        }

        var created = NativeIcon.FromBgra(TrayIconRenderer.Render(frame.Image, darkTaskbar, size), size);
        _icons[key] = created;
        return created;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before the handles are destroyed, so a second Dispose returns at once.
        _disposed = true;
        foreach (var icon in _icons.Values)
        {
            NativeIcon.Destroy(icon);
        }

        _icons.Clear();
    }
}
