/*
 * Formats a one-line analysis timing diagnostic and carries client-reported metrics.
 * AnalysisTimings holds raw client values, which TimingLine logs unclamped. ToClientMetrics makes
 * a ClientMetrics copy with timings limited to 0..60000 and pixel sizes to 0..20000. SpokenInput's
 * ToString shows only which fields are set, never their text.
 */
using System.Globalization;

namespace ValneLio.Core.Analysis;

public static class AnalysisTelemetry
{
    /// <summary>Privacy-safe diagnostic after a completed or guided capture.</summary>
    public static string TimingLine(AnalysisTimings t, AnalysisInputMode mode, int screenTextChars, bool sloExceeded) => string.Create(CultureInfo.InvariantCulture,
            $"Analysis timing; captureMS={t.CaptureMs} ocrMS={t.OcrMs} encodeMS={t.EncodeMs} networkMS={t.NetworkMs} " +
            $"totalMS={t.TotalMs} inputMode={mode.LogLabel()} screenTextCharsBucket={LogBand.Chars(screenTextChars)} " +
            $"imagePixelWidth={t.ImagePixelWidth ?? 0} imagePixelHeight={t.ImagePixelHeight ?? 0} " +
            $"ocrFallback={Bool(t.OcrFallback)} ocrWarm={Bool(t.OcrWarm)} sloExceeded={Bool(sloExceeded)} " +
            $"spoken={Bool(t.Spoken)} spokenContext={Bool(t.SpokenContext)} preCaptured={Bool(t.PreCaptured)}");

    /// <summary>
    /// Lowercase literals keep the log independent of bool.ToString, which yields "True"/"False".
    /// </summary>
    private static string Bool(bool v) => v ? "true" : "false";
}

/// <summary>Client-measured values, clamped to sane ranges.</summary>
public sealed record ClientMetrics(
    int CaptureMs,
    int OcrMs,
    int EncodeMs,
    int ClientMs,
    int? ImagePixelWidth,
    int? ImagePixelHeight);

/// <summary>Client-measured values passed from the browser or desktop during analysis.</summary>
public sealed record AnalysisTimings
{
    public const int TimingLimit = 60000;
    public const int PixelLimit = 20000;

    public int CaptureMs { get; init; }
    public int OcrMs { get; init; }
    public int EncodeMs { get; init; }
    public int NetworkMs { get; init; }
    public int TotalMs { get; init; }                   // End-to-end
    public bool OcrFallback { get; init; }
    /// <summary>
    /// Defaults to true, so timings that never set it log ocrWarm=true.
    /// </summary>
    public bool OcrWarm { get; init; } = true;
    public bool Spoken { get; init; }
    public bool SpokenContext { get; init; }
    public bool PreCaptured { get; init; }
    public int? ImagePixelWidth { get; init; }          // Screenshot pixel dimensions
    public int? ImagePixelHeight { get; init; }

    /// <summary>Copy with timings and pixel sizes clamped to sane ranges.</summary>
    public ClientMetrics ToClientMetrics()
    {
        // TotalMs becomes ClientMs; NetworkMs and the boolean flags are not carried over.
        return new ClientMetrics(
            Clamp(CaptureMs, TimingLimit),
            Clamp(OcrMs, TimingLimit),
            Clamp(EncodeMs, TimingLimit),
            Clamp(TotalMs, TimingLimit),
            ImagePixelWidth is > 0 ? Clamp(ImagePixelWidth.Value, PixelLimit) : null,
            ImagePixelHeight is > 0 ? Clamp(ImagePixelHeight.Value, PixelLimit) : null);
    }

    /// <summary>
    /// Floors at 0 first, then caps: -3 gives 0, 70000 gives 60000, 500 stays 500.
    /// </summary>
    private static int Clamp(int value, int limit) => Math.Min(
        limit,
        Math.Max(0, value));
}

public sealed record SpokenInput(
    string? Request = null,
    string? Context = null,
    string? Language = null,
    string? PreviousAnswer = null,
    bool Certain = false)
{
    /// <summary>
    /// Reports presence only, so request, context and answer text stay out of logs; an empty string
    /// still counts as present.
    /// </summary>
    public override string ToString() =>
        $"SpokenInput {{ HasRequest = {Request is not null}, HasContext = {Context is not null}, HasLanguage = {Language is not null}, HasPreviousAnswer = {PreviousAnswer is not null}, Certain = {Certain} }}";
}
