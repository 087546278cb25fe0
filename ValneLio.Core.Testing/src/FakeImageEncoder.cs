using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// A scriptable <see cref="IImageEncoder"/>: returns a configurable
/// reduced image (a tiny fake JPEG by default — content never matters to
/// these tests) and records every request so a test can assert exactly
/// what geometry and quality the encoder was told to produce.
/// </summary>
public sealed class FakeImageEncoder : IImageEncoder
{
    /// <summary>What the encoder returns; replace freely before a test acts.</summary>
    public ReducedImage Output { get; set; } = new(new byte[] { 0xFF, 0xD8, 0xFF, 0x00, 1, 2, 3, 4 }, 1024, 640);

    /// <summary>When set, <see cref="EncodeAsync"/> throws it (failure-path tests).</summary>
    public Exception? ToThrow { get; set; }

    /// <summary>Every (longEdge, quality) request, in order.</summary>
    public List<(int LongEdge, double Quality)> Requests { get; } = [];

    /// <summary>How many times the encoder was called.</summary>
    public int EncodeCount { get; private set; }

    public Task<ReducedImage> EncodeAsync(
        ICapturedImage image, int longEdge, double jpegQuality, CancellationToken ct)
    {
        // The count and request are recorded before the failure check, so failed encodes still
        // appear in EncodeCount and Requests.
        EncodeCount++;
        Requests.Add((longEdge, jpegQuality));
        if (ToThrow is { } e)
            return Task.FromException<ReducedImage>(e);
        // Every call returns the same Output instance.
        return Task.FromResult(Output);
    }
}
