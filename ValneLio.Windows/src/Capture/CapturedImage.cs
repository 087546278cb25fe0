/*
 * Wraps a captured SoftwareBitmap as an ICapturedImage; size and scale stay readable after
 * disposal, but the bitmap does not.
 */
#nullable enable
using Windows.Graphics.Imaging;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Capture;

/// <summary>An owned Windows software bitmap. Disposal releases the native pixel storage.</summary>
public sealed class CapturedImage : ICapturedImage
{
    private SoftwareBitmap? _bitmap;

    public CapturedImage(SoftwareBitmap bitmap, double pointPixelScale)
    {
        _bitmap = bitmap ?? throw new ArgumentNullException(nameof(bitmap));
        PixelWidth = bitmap.PixelWidth;
        PixelHeight = bitmap.PixelHeight;
        // Zero, negative, NaN or infinite scales fall back to 1.
        PointPixelScale = pointPixelScale > 0 && double.IsFinite(pointPixelScale) ? pointPixelScale : 1d;
    }

    public int PixelWidth { get; }
    public int PixelHeight { get; }
    public double PointPixelScale { get; }
    internal SoftwareBitmap Bitmap => _bitmap ?? throw new ObjectDisposedException(nameof(CapturedImage));

    /// <summary>
    /// Exchange makes disposal idempotent across threads, and later Bitmap reads throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _bitmap, null)?.Dispose();
}
