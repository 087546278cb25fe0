/*
 * Reads words from a captured Windows image with Tesseract through its native API. WarmUpAsync
 * must succeed first: it loads the English model bytes, creates and configures one native handle,
 * and runs a blank recognition. Until then, and after Dispose, RecognizeAsync throws
 * TextRecognitionUnavailableException. RecognizeAsync copies and rescales the capture through an
 * in-memory BMP round trip, converts it to 8-bit gray on a worker thread, and recognizes under the
 * lock. It returns each word with its confidence and a box in [0,1] coordinates. One lock guards
 * the handle and the ready and disposed flags.
 */
using System.Runtime.InteropServices;
using ValneLio.Core.Platform;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace ValneLio.Windows.Ocr;

/// <summary>Recognizes text with Tesseract reached directly through its C API. The English model is read from the tessdata directory and handed to the engine from memory; no child process is started. Tesseract is not threadsafe, so every call through this instance is serialized.</summary>
public sealed class TesseractTextRecognizer : ITextRecognizer, IDisposable
{
    private const string Language = "eng";
    /// <summary>
    /// Tesseract's iterator level for single words, used for the text, the boxes and the confidence
    /// alike.
    /// </summary>
    private const int RilWord = 3;

    /// <summary>
    /// Page segmentation modes for the constructor; the default asks Tesseract for as much
    /// scattered text as it can find, in no particular order.
    /// </summary>
    public const int SparseText = 11;
    public const int Auto = 3;

    private readonly string _tessdataDir;
    private readonly ILogSink _log;
    private readonly int _pageSegMode;
    private readonly object _gate = new();
    /// <summary>
    /// The native handle; it is zero whenever no engine exists, which lets FreeHandle be called
    /// repeatedly.
    /// </summary>
    private nint _api;
    private bool _ready;
    private bool _disposed;

    /// <param name="tessdataDir">A directory holding eng.traineddata.</param>
    public TesseractTextRecognizer(string tessdataDir, ILogSink log, int pageSegMode = SparseText)
    {
        _tessdataDir = tessdataDir ?? throw new ArgumentNullException(nameof(tessdataDir));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _pageSegMode = pageSegMode;
    }

    public string EngineName => "Tesseract";

    public Task<bool> WarmUpAsync(CancellationToken ct) => Task.Run(WarmUp, ct);

    public async Task<IReadOnlyList<TextFragment>> RecognizeAsync(ICapturedImage image, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image is not Capture.CapturedImage captured)
        {
            throw new ArgumentException("Only images captured on Windows can be read.", nameof(image));
        }
        // A quick rejection before the costly scaling; Recognize repeats the check under the lock
        // because Dispose can run in between.
        lock (_gate)
        {
            if (!_ready || _disposed)
            {
                throw new TextRecognitionUnavailableException();
            }
        }
        ct.ThrowIfCancellationRequested();

        // Upscales the capture by 1.5, with the 3840 cap keeping the work bounded.
        var (width, height) = OcrInputScaler.TargetSize(image, 1.5, 1600, 3840);

        byte[] bgra;
        // Works on a copy of the capture, which is disposed once the scaled pixels are read, so
        // the caller's bitmap is left untouched.
        using (var own = SoftwareBitmap.Copy(captured.Bitmap))
        {
            bgra = await ScaledBgraAsync(own, width, height, ct).ConfigureAwait(false);
        }
        ct.ThrowIfCancellationRequested();

        return await Task.Run(() =>
        {
            var gray = ToGray(bgra, width, height);
            ct.ThrowIfCancellationRequested();
            return Recognize(gray, width, height, ct);
        }, ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _ready = false;
            FreeHandle();
        }
    }

    /// <summary>
    /// Any failure that escapes the core, including native faults not caught there, marks the
    /// engine unavailable and frees the handle, so a later warm-up can start over.
    /// </summary>
    private bool WarmUp()
    {
        try
        {
            return WarmUpCore();
        }
        catch (Exception)
        {
            lock (_gate)
            {
                _ready = false;
                FreeHandle();
            }
            return Unavailable("native");
        }
    }

    private bool WarmUpCore()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }
            // Repeated warm-ups after a success return at once without reloading the model.
            if (_ready)
            {
                return true;
            }
            byte[] model;
            try
            {
                model = File.ReadAllBytes(Path.Combine(_tessdataDir, "eng.traineddata"));
            }
            catch (Exception catchEx) when (catchEx is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return Unavailable("tessdata");
            }
            if (model.Length == 0)
            {
                return Unavailable("tessdata");
            }
            try
            {
                TesseractNative.EnsureResolver();
                _api = TesseractNative.TessBaseAPICreate();
            }
            catch (Exception catchEx) when (catchEx is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                return Unavailable("native");
            }
            // Creation returned no handle, so there is nothing to free.
            if (_api == 0)
            {
                return Unavailable("native");
            }
            try
            {
                if (InitFromMemory(model) != 0)
                {
                    // A nonzero init result means the model was rejected; the handle is released
                    // before the failure is reported.
                    FreeHandle();
                    return Unavailable("tessdata");
                }
                TesseractNative.TessBaseAPISetPageSegMode(_api, _pageSegMode);

                // Keeps the spacing between words in the output text.
                SetVariable("preserve_interword_spaces", "1");
                // An empty blacklist leaves every character eligible.
                SetVariable("tessedit_char_blacklist", "");
                // Gives Tesseract an explicit resolution instead of its own assumption.
                SetVariable("user_defined_dpi", "144");

                // One throwaway pass over a blank frame pays the first recognition's one-off cost here rather than in the first real analysis.
                var blank = new byte[64 * 16];
                Array.Fill(blank, (byte)255);
                // Runs before _ready is set, so it calls RecognizeLocked directly; that works
                // because this method already holds the lock.
                RecognizeLocked(blank, 64, 16, CancellationToken.None);
            }
            catch (Exception catchEx) when (catchEx is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or InvalidOperationException)
            {
                FreeHandle();
                return Unavailable("native");
            }
            // Only reached when every step above has succeeded.
            _ready = true;
            _log.Log(LogCategory.Capture, LogLevel.Information, "ocr_ready engine=tesseract");
            return true;
        }
    }

    /// <summary>A setting Tesseract refuses costs that setting, not the analysis; the refusal is logged.</summary>
    private void SetVariable(string name, string value)
    {
        // The C API returns 0 when it does not accept a variable.
        if (TesseractNative.TessBaseAPISetVariable(_api, name, value) == 0)
        {
            _log.Log(LogCategory.Capture, LogLevel.Warning, "ocr_variable_rejected");
        }
    }

    private unsafe int InitFromMemory(byte[] model)
    {
        fixed (byte* data = model)
        {
            // fixed pins the model array so that its address stays valid during the native call.
            return TesseractNative.TessBaseAPIInit5(
                _api, data, model.Length, Language,
                TesseractNative.OemDefault, 0, 0, 0, 0, 0, 0);
        }
    }

    private bool Unavailable(string reason)
    {
        _log.Log(LogCategory.Capture, LogLevel.Error, $"ocr_unavailable reason={reason}");
        return false;
    }

    private IReadOnlyList<TextFragment> Recognize(byte[] gray, int width, int height, CancellationToken ct)
    {
        // Recognition and warm-up share this lock, so at most one native call runs on the handle
        // at a time.
        lock (_gate)
        {
            if (!_ready || _disposed)
            {
                throw new TextRecognitionUnavailableException();
            }
            ct.ThrowIfCancellationRequested();
            return RecognizeLocked(gray, width, height, ct);
        }
    }

    private unsafe List<TextFragment> RecognizeLocked(byte[] gray, int width, int height, CancellationToken ct)
    {
        var fragments = new List<TextFragment>();
        try
        {
            fixed (byte* pixels = gray)
            {
                // One byte per pixel, with a row stride equal to the width, since the gray buffer
                // has no padding.
                TesseractNative.TessBaseAPISetImage(_api, pixels, width, height, 1, width);
                if (TesseractNative.TessBaseAPIRecognize(_api, 0) != 0)
                {
                    throw new InvalidOperationException("Tesseract recognition failed.");
                }
            }
            ct.ThrowIfCancellationRequested();

            IntPtr iterator = TesseractNative.TessBaseAPIGetIterator(_api);
            if (iterator == IntPtr.Zero)
            {
                // No iterator means no results; the outer finally still clears the page.
                return fragments;
            }
            try
            {
                IntPtr level = TesseractNative.TessResultIteratorGetPageIterator(iterator);
                do
                {
                    IntPtr text = TesseractNative.TessResultIteratorGetUTF8Text(iterator, RilWord);
                    if (text != IntPtr.Zero)
                    {
                        string? line;
                        try
                        {
                            line = Marshal.PtrToStringUTF8(text);
                        }
                        finally
                        {
                            TesseractNative.TessDeleteText(text);
                        }
                        line = line?.Trim();
                        if (string.IsNullOrEmpty(line))
                        {
                            // Inside a do-while, continue jumps to the Next call in the condition,
                            // so empty words are skipped without ending the walk.
                            continue;
                        }
                        int left, top, right, bottom;
                        if (TesseractNative.TessPageIteratorBoundingBox(level, RilWord,
                                out left, out top, out right, out bottom) == 0)
                        {
                            continue;
                        }
                        // Tesseract reports confidence in percent; it is scaled to [0,1].
                        double confidence = TesseractNative.TessResultIteratorConfidence(iterator, RilWord) / 100.0;
                        // A NaN or infinite confidence becomes 0, and values outside 0 to 1 are
                        // clamped; a reading of 87 gives 0.87.
                        fragments.Add(new TextFragment(line,
                            Math.Clamp(double.IsFinite(confidence) ? confidence : 0, 0, 1),
                            Normalise(left, top, right, bottom, width, height)));
                    }
                } while (TesseractNative.TessPageIteratorNext(level, RilWord) != 0);
            }
            finally
            {
                TesseractNative.TessResultIteratorDelete(iterator);
            }
            return fragments;
        }
        finally
        {
            // Releases the per-page results so the next analysis starts clean.
            TesseractNative.TessBaseAPIClear(_api);
        }
    }

    /// <summary>Converts Tesseract's bounding box in image pixels to coordinates in [0,1].</summary>
    internal static RectD Normalise(int left, int top, int right, int bottom, int width, int height)
    {
        // Example: left 150 and right 450 in a 600-pixel-wide image give x 0.25 and width 0.5;
        // edges that lie past the image are clamped to it.
        var x = Math.Clamp((double)left / width, 0d, 1d);
        var y = Math.Clamp((double)top / height, 0d, 1d);
        var maxX = Math.Clamp((double)right / width, 0d, 1d);
        var maxY = Math.Clamp((double)bottom / height, 0d, 1d);
        // Max keeps the width and height from going negative when a clamped right or bottom ends
        // up before the left or top.
        return new RectD(x, y, Math.Max(0, maxX - x), Math.Max(0, maxY - y));
    }

    private static async Task<byte[]> ScaledBgraAsync(SoftwareBitmap bitmap, int width, int height, CancellationToken ct)
    {
        // Encoding to BMP in memory with a scaling transform, then decoding back, yields the
        // resized pixels as BGRA8; the Fant transform is set only when the size changes.
        var stream = new InMemoryRandomAccessStream();
        try
        {
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.BmpEncoderId, stream).AsTask(ct).ConfigureAwait(false);
            encoder.SetSoftwareBitmap(bitmap);
            if (width != bitmap.PixelWidth || height != bitmap.PixelHeight)
            {
                encoder.BitmapTransform.ScaledWidth = (uint)width;
                encoder.BitmapTransform.ScaledHeight = (uint)height;
                encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
            }
            await encoder.FlushAsync().AsTask(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();

            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(BitmapDecoder.BmpDecoderId, stream).AsTask(ct).ConfigureAwait(false);
            // Protects the later gray conversion, which indexes the buffer as exactly width times
            // height pixels.
            if (decoder.PixelWidth != (uint)width || decoder.PixelHeight != (uint)height)
            {
                throw new InvalidOperationException("Scaled frame has an unexpected size.");
            }
            var pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage)
                .AsTask(ct).ConfigureAwait(false);
            var data = pixels.DetachPixelData();
            if (data.Length < (long)width * height * 4)
            {
                throw new InvalidOperationException("Scaled frame is incomplete.");
            }
            return data;
        }
        finally
        {
            stream.Dispose();
        }
    }

    internal static byte[] ToGray(byte[] bgra, int width, int height)
    {
        var gray = new byte[width * height];
        for (var i = 0; i < gray.Length; i++)
        {
            // Integer luma with blue, green and red weights of 29, 150 and 77, which sum to 256,
            // so the shift divides by 256; a white pixel of 255, 255, 255 gives 255.
            gray[i] = (byte)((bgra[i * 4] * 29 + bgra[i * 4 + 1] * 150 + bgra[i * 4 + 2] * 77) >> 8);
        }
        return gray;
    }

    private void FreeHandle()
    {
        if (_api == 0)
        {
            return;
        }
        // End releases the engine's resources and Delete frees the handle itself; zeroing the
        // field makes a second call a no-op.
        TesseractNative.TessBaseAPIEnd(_api);
        TesseractNative.TessBaseAPIDelete(_api);
        _api = 0;
    }
}

/// <summary>
/// Thrown when recognition is requested before a successful warm-up or after disposal.
/// </summary>
public sealed class TextRecognitionUnavailableException : Exception
{
    public TextRecognitionUnavailableException() : base("Text recognition is unavailable.") { }
    public TextRecognitionUnavailableException(string message) : base(message) { }
    public TextRecognitionUnavailableException(string message, Exception inner) : base(message, inner) { }
}
