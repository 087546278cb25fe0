/*
 * Computes the pixel size that a captured image is resized to before OCR, and declares the native
 * Tesseract entry points along with a resolver that loads that library from the application
 * folder. TargetSize converts the long edge to points using the image's point-to-pixel scale,
 * multiplies it by a factor, clamps it to a range and scales the short edge by the same ratio.
 * TesseractNative.EnsureResolver installs the resolver at most once per process. The runtime
 * consults the resolver when it first loads the library for an import, so EnsureResolver has to
 * run before any import is called.
 */
using System.Runtime.InteropServices;
using System.Threading;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Ocr;

public static class OcrInputScaler
{
    public const double DefaultFactor = 1.5;
    public const int DefaultMinLongEdge = 1600;
    public const int DefaultMaxLongEdge = 3840;

    /// <summary>
    /// Reads the width, height and point-to-pixel scale from the image and passes them to the
    /// overload below; a null image throws.
    /// </summary>
    public static (int Width, int Height) TargetSize(
        ICapturedImage image, double factor = DefaultFactor,
        int minLongEdge = DefaultMinLongEdge, int maxLongEdge = DefaultMaxLongEdge)
    {
        ArgumentNullException.ThrowIfNull(image);
        return TargetSize(image.PixelWidth, image.PixelHeight, image.PointPixelScale,
            factor, minLongEdge, maxLongEdge);
    }

    public static (int Width, int Height) TargetSize(
        int pixelWidth, int pixelHeight, double pointPixelScale,
        double factor = DefaultFactor,
        int minLongEdge = DefaultMinLongEdge, int maxLongEdge = DefaultMaxLongEdge)
    {
        // Zero or negative sizes come back unchanged, except that negatives become 0, so the ratio
        // below never divides by a zero long edge.
        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            return (Math.Max(0, pixelWidth), Math.Max(0, pixelHeight));
        }

        // A scale or factor that is zero, negative, NaN or infinite falls back to 1.0 or
        // DefaultFactor; if the bounds are crossed, the minimum wins.
        var scale = pointPixelScale > 0 && double.IsFinite(pointPixelScale) ? pointPixelScale : 1.0;
        if (!(factor > 0) || !double.IsFinite(factor))
        {
            factor = DefaultFactor;
        }
        if (maxLongEdge < minLongEdge)
        {
            maxLongEdge = minLongEdge;
        }

        var longEdge = Math.Max(pixelWidth, pixelHeight);
        // Example: 2560x1440 at scale 2.0 and factor 1.5 gives 2560 / 2 * 1.5 = 1920, inside
        // 1600..3840; 1000x800 at scale 1 gives 1500, which is clamped up to 1600.
        var targetLongEdge = (int)Math.Round(longEdge / scale * factor, MidpointRounding.AwayFromZero);
        targetLongEdge = Math.Clamp(targetLongEdge, minLongEdge, maxLongEdge);
        // When the clamped edge equals the current one, the original size is returned as is, so
        // the short edge picks up no rounding drift.
        if (targetLongEdge == longEdge)
        {
            return (pixelWidth, pixelHeight);
        }

        // Continuing the examples, ratio 0.75 gives 1920x1080 and ratio 1.6 gives 1600x1280; the
        // short edge is at least 1, and a square image takes the target on both edges.
        var ratio = targetLongEdge / (double)longEdge;
        var width = pixelWidth >= pixelHeight
            ? targetLongEdge
            : Math.Max(1, (int)Math.Round(pixelWidth * ratio, MidpointRounding.AwayFromZero));
        var height = pixelHeight > pixelWidth
            ? targetLongEdge
            : Math.Max(1, (int)Math.Round(pixelHeight * ratio, MidpointRounding.AwayFromZero));
        return (width, height);
    }
}

internal static partial class TesseractNative
{
    /// <summary>
    /// Every import below uses this name, and Resolve matches it and appends .dll to build the file
    /// name.
    /// </summary>
    internal const string Library = "tesseract55";

    internal const int RilWord = 3;
    /// <summary>
    /// Holds 0 until EnsureResolver first runs and 1 after that; it changes only through
    /// Interlocked, so concurrent callers agree on which one installs the resolver.
    /// </summary>
    private static int _resolverInstalled;
    internal const int OemDefault = 3;

    [LibraryImport(Library)]
    internal static partial nint TessBaseAPICreate();

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int TessBaseAPIInit3(nint handle, string? datapath, string? language);

    /// <summary>
    /// Initialises from an in-memory buffer of dataSize bytes instead of a data path; configs and
    /// the variable arrays are passed as raw pointers with their counts.
    /// </summary>
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int TessBaseAPIInit5(
        nint handle, byte* data, int dataSize, string? language, int oem,
        nint configs, int configsSize, nint varsVec, nint varsValues, nuint varsVecSize,
        int setOnlyNonDebugParams);

    [LibraryImport(Library)]
    internal static partial void TessBaseAPISetPageSegMode(nint handle, int mode);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int TessBaseAPISetVariable(nint handle, string name, string value);

    /// <summary>
    /// bytesPerLine is the row stride of the buffer, which can be larger than width *
    /// bytesPerPixel.
    /// </summary>
    [LibraryImport(Library)]
    internal static unsafe partial void TessBaseAPISetImage(
        nint handle, byte* imagedata, int width, int height, int bytesPerPixel, int bytesPerLine);

    [LibraryImport(Library)]
    internal static partial int TessBaseAPIRecognize(nint handle, nint monitor);

    [LibraryImport(Library)]
    internal static partial nint TessBaseAPIGetIterator(nint handle);

    [LibraryImport(Library)]
    internal static partial void TessBaseAPIClear(nint handle);

    [LibraryImport(Library)]
    internal static partial nint TessResultIteratorGetPageIterator(nint resultIterator);

    [LibraryImport(Library)]
    internal static partial int TessPageIteratorNext(nint pageIterator, int level);

    [LibraryImport(Library)]
    internal static partial int TessPageIteratorBoundingBox(
        nint pageIterator, int level, out int left, out int top, out int right, out int bottom);

    /// <summary>
    /// The returned native string belongs to the caller and is released with TessDeleteText.
    /// </summary>
    [LibraryImport(Library)]
    internal static partial nint TessResultIteratorGetUTF8Text(nint resultIterator, int level);

    [LibraryImport(Library)]
    internal static partial float TessResultIteratorConfidence(nint resultIterator, int level);

    [LibraryImport(Library)]
    internal static partial void TessDeleteText(nint text);

    [LibraryImport(Library)]
    internal static partial void TessResultIteratorDelete(nint resultIterator);

    [LibraryImport(Library)]
    internal static partial void TessBaseAPIEnd(nint handle);

    [LibraryImport(Library)]
    internal static partial void TessBaseAPIDelete(nint handle);

    internal static void EnsureResolver()
    {
        // The first caller swaps the flag from 0 to 1 and continues; every later caller sees 1 and
        // returns at once.
        if (Interlocked.Exchange(ref _resolverInstalled, 1) != 0)
        {
            return;
        }

        try
        {
            NativeLibrary.SetDllImportResolver(typeof(TesseractNative).Assembly, Resolve);
        }
        catch (InvalidOperationException)
        {
            // A resolver is already installed.
        }
    }

    /// <summary>
    /// Returning 0 hands loading back to the runtime's default probing, both for any other library
    /// name and when the file next to the application cannot be loaded.
    /// </summary>
    private static nint Resolve(string libraryName, global::System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (libraryName != Library)
        {
            return 0;
        }
        var path = Path.Combine(AppContext.BaseDirectory, Library + ".dll");
        return NativeLibrary.TryLoad(path, out var handle) ? handle : 0;
    }
}
