using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using ValneLio.Core.Platform;
using ValneLio.Windows.Capture;

namespace ValneLio.Windows.Imaging;

/// <summary>
/// Converts captured frames into deliberately small JPEGs for remote viewing.
///
/// Resizing uses Fant interpolation, and the aspect ratio is preserved exactly.
/// </summary>
public sealed class JpegImageEncoder : IImageEncoder
{
    /// <summary>Prefix of the data URL produced by <see cref="ToDataUrl"/>.</summary>
    internal const string DataUrlPrefix = "data:image/jpeg;base64,";

    public async Task<ReducedImage> EncodeAsync(
        ICapturedImage image, int longEdge, double jpegQuality, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Only the Windows capture type carries the SoftwareBitmap the encoder needs.
        if (image is not CapturedImage captured)
        {
            throw new ArgumentException(
                "Only images captured on Windows can be encoded.", nameof(image));
        }

        // Cancellation is checked before anything is allocated. Later awaits observe ct through
        // AsTask.
        ct.ThrowIfCancellationRequested();

        var source = captured.Bitmap;
        var (width, height) = TargetSize(source.PixelWidth, source.PixelHeight, longEdge);
        // A non-finite quality falls back to 0.7.
        var quality = double.IsFinite(jpegQuality) ? Math.Clamp(jpegQuality, 0d, 1d) : 0.7d;

        using var memory = new InMemoryRandomAccessStream();

        // ImageQuality takes a float from 0 to 1, which is why quality is clamped above.
        var properties = new BitmapPropertySet
        {
            { "ImageQuality", new BitmapTypedValue((float)quality, global::Windows.Foundation.PropertyType.Single) },
        };

        var encoder = await BitmapEncoder
            .CreateAsync(BitmapEncoder.JpegEncoderId, memory, properties)
            .AsTask(ct).ConfigureAwait(false);

        encoder.SetSoftwareBitmap(source);

        // The transform is only set when the size changes, so frames already within budget are
        // encoded at native size without resampling.
        if (width != source.PixelWidth || height != source.PixelHeight)
        {
            encoder.BitmapTransform.ScaledWidth = (uint)width;
            encoder.BitmapTransform.ScaledHeight = (uint)height;
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        }

        await encoder.FlushAsync().AsTask(ct).ConfigureAwait(false);

        var encodedSize = memory.Size;
        // Zero bytes means nothing was written, and anything over int.MaxValue cannot fit in one
        // byte array.
        if (encodedSize is 0 or > int.MaxValue)
        {
            throw new InvalidOperationException("JPEG encoding produced no usable output.");
        }

        var bytes = new byte[(int)encodedSize];
        // Reading starts at offset 0, whatever stream position the encoder left behind.
        using (var reader = new DataReader(memory.GetInputStreamAt(0)))
        {
            var loaded = await reader.LoadAsync((uint)bytes.Length).AsTask(ct).ConfigureAwait(false);
            // A short load would leave trailing zeros in the array, so it is treated as a failure.
            if (loaded != bytes.Length)
            {
                throw new InvalidOperationException("JPEG output could not be read back.");
            }
            reader.ReadBytes(bytes);
        }

        return new ReducedImage(bytes, width, height);
    }

    public static string ToDataUrl(ReducedImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        return DataUrlPrefix + Convert.ToBase64String(image.Jpeg);
    }

    /// <summary>
    /// Pure so it can be tested without a bitmap: a long edge already within budget is left alone,
    /// otherwise it is scaled down (never up) preserving aspect, rounding half away from zero.
    /// </summary>
    internal static (int Width, int Height) TargetSize(int width, int height, int longEdge)
    {
        var current = Math.Max(width, height);
        // Non-positive dimensions or budget pass through unchanged.
        if (width <= 0 || height <= 0 || longEdge <= 0 || current <= longEdge)
        {
            return (width, height);
        }

        // Example: 1920x1080 with longEdge 640 gives a scale of 1/3, so the result is 640x360.
        var scale = (double)longEdge / current;
        // Max(1, ...) keeps a thin side from rounding to zero: 4000x1 with longEdge 1000 gives
        // 1000x1 rather than 1000x0.
        return (
            Math.Max(1, (int)Math.Round(width * scale, MidpointRounding.AwayFromZero)),
            Math.Max(1, (int)Math.Round(height * scale, MidpointRounding.AwayFromZero)));
    }
}
