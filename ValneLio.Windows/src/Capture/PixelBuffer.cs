using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;

namespace ValneLio.Windows.Capture;

/// <summary>Copies raw 32-bit BGRA rows into an owned <see cref="SoftwareBitmap"/>.</summary>
internal static class PixelBuffer
{
    /// <summary>
    /// Reads <paramref name="height"/> rows of <paramref name="width"/> pixels, each row starting
    /// <paramref name="stride"/> bytes after the last. Screen pixels carry no meaningful alpha, so
    /// every pixel is made opaque.
    /// </summary>
    public static unsafe SoftwareBitmap FromBgra(byte* data, int stride, int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "The image is empty.");
        var row = width * 4;
        var packed = new byte[row * height];
        for (var y = 0; y < height; y++)
        {
            new ReadOnlySpan<byte>(data + (long)y * stride, row).CopyTo(packed.AsSpan(y * row, row));
        }
        for (var i = 3; i < packed.Length; i += 4) packed[i] = 0xFF;
        var bitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
        bitmap.CopyFromBuffer(packed.AsBuffer());
        return bitmap;
    }
}
