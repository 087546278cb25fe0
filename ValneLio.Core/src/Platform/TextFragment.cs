namespace ValneLio.Core.Platform;

/// <summary>
/// A single run of recognised text from an OCR engine. <see cref="ToString"/>
/// leaves the recognised text out.
/// </summary>
/// <param name="Text">The recognised text.</param>
/// <param name="Confidence">The per-fragment confidence the engine reported.</param>
/// <param name="Box">The fragment's location on the screenshot.</param>
public sealed record TextFragment(string Text, double Confidence, RectD Box)
{
    /// <summary>
    /// Logging a fragment shows its position and confidence without carrying the screen text.
    /// </summary>
    public override string ToString() => $"TextFragment {{ Confidence = {Confidence}, Box = {Box} }}";
}
