namespace ValneLio.Core.Platform;

/// <summary>Result of reducing a screenshot for the session contract's image
/// limits (data-model.md; contract.md "Frame Upload"): JPEG, longest side
/// &lt;=1568 px, size 350 KB..2 MB.</summary>
public sealed record ReducedImage(byte[] Jpeg, int PixelWidth, int PixelHeight);
