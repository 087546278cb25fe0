using ValneLio.Core.Analysis;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Orchestration;

/// <summary>
/// One captured monitor, ready for the model: its image, and the text and attention
/// context recovered from it where that is possible.
/// </summary>
/// <remarks>
/// The capture and this preparation are the stages the two commands share, so a live
/// answer is computed from exactly what <c>peek</c> captured for itself.
/// </remarks>
public sealed record PreparedCapture(
    MonitorId Monitor,
    string ImageDataUrl,
    string? ScreenText,
    bool TextUnreadable,
    AnalysisTimings Timings,
    int ScreenTextChars)
{
    /// <summary>Leaves out the image and the screen text.</summary>
    public override string ToString() =>
        $"PreparedCapture {{ Monitor = {Monitor}, HasScreenText = {ScreenText is not null}, TextUnreadable = {TextUnreadable} }}";
}
