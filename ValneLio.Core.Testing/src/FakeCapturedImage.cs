using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// A stand-in captured frame: no pixels, just the geometry the encoder is
/// driven by, plus a <see cref="Disposed"/> flag so a test can prove the
/// app never keeps a full-resolution frame around (TS-030).
/// </summary>
public sealed class FakeCapturedImage : ICapturedImage
{
    /// <summary>
    /// The defaults describe a 1920×1080 frame at scale 1.0. There are no pixels, so the encoder
    /// sees only these numbers.
    /// </summary>
    public FakeCapturedImage(int pixelWidth = 1920, int pixelHeight = 1080, double pointPixelScale = 1.0)
    {
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        PointPixelScale = pointPixelScale;
    }

    public int PixelWidth { get; }
    public int PixelHeight { get; }
    public double PointPixelScale { get; }

    public bool Disposed { get; private set; }

    /// <summary>
    /// Dispose only sets the flag, so disposing twice still reads true.
    /// </summary>
    public void Dispose() => Disposed = true;
}
