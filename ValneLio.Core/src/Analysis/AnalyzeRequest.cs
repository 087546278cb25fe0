using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ValneLio.Core.Models;

namespace ValneLio.Core.Analysis;

/// <summary>
/// Analyze request body. image_data_url is a base64 data URL of the captured image; screen_text
/// is present only when non-blank.
/// </summary>
public sealed record AnalyzeRequest(
    string? ImageDataUrl,
    string? ScreenText,
    string ClientVersion,
    ClientMetrics? Metrics,
    DeliveryMode Delivery,
    bool Stream,
    bool IncludeReasoning)
{
    /// <summary>
    /// Caps the decoded image bytes, not the data URL length: 15 * 1024 * 1024 = 15,728,640 bytes.
    /// </summary>
    public const int MaxImageBytes = 15 * 1024 * 1024;

    /// <summary>Caps on the spoken fields of a voice follow-up, counted in Unicode scalars.</summary>
    public const int SpokenRequestMaxChars = 2000, SpokenContextMaxChars = 4000;
    public const int MaxScreenTextChars = 20_000;

    /// <summary>
    /// The spoken fields are private-init, so they can only be set through WithSpoken, and the caps
    /// below always apply to them.
    /// </summary>
    public string? SpokenRequest { get; private init; }
    public string? SpokenContext { get; private init; }
    public string? SpokenLanguage { get; private init; }
    public string? PreviousAnswer { get; private init; }
    public bool SpokenCertain { get; private init; }

    /// <summary>
    /// A null spoken input clears every spoken field. PreviousAnswer is kept only alongside a
    /// request or context, and SpokenCertain only with a request. A non-null request implies spoken
    /// is non-null.
    /// </summary>
    public AnalyzeRequest WithSpoken(SpokenInput? spoken)
    {
        var request = SpokenRequestField(spoken?.Request);
        var context = SpokenContextField(spoken?.Context);
        return this with
        {
            SpokenRequest = request,
            SpokenContext = context,
            SpokenLanguage = spoken?.Language,
            PreviousAnswer = request is null && context is null ? null : PreviousAnswerField(spoken?.PreviousAnswer),
            SpokenCertain = request is not null && spoken!.Certain,
        };
    }

    /// <summary>Trimmed spoken request, capped at SpokenRequestMaxChars Unicode scalars.</summary>
    /// <remarks>Blank is "no request", not "a request that says nothing". Trimmed because the
    /// whitespace counts against the budget.</remarks>
    public static string? SpokenRequestField(string? raw)
    {
        var request = raw?.Trim();
        return string.IsNullOrEmpty(request) ? null : ScalarPrefix(request, SpokenRequestMaxChars);
    }

    /// <summary>Keeps the NEWEST spoken_context, where the question sits.</summary>
    public static string? SpokenContextField(string? raw)
    {
        var context = raw?.Trim();
        if (string.IsNullOrEmpty(context)) return null;
        if (ScalarCount(context) <= SpokenContextMaxChars) return context;
        // Cutting to the suffix can expose leading whitespace again, so trim once more.
        var tail = ScalarSuffix(context, SpokenContextMaxChars).Trim();
        return tail.Length == 0 ? null : tail;
    }

    public static string? PreviousAnswerField(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : ScalarPrefix(raw, PreviousAnswerMaxChars);

    /// <remarks>Manual so the image, screen text and spoken text never show in the output, only
    /// whether they are present.</remarks>
    public override string ToString() =>
        $"AnalyzeRequest {{ ClientVersion = {ClientVersion}, Delivery = {Delivery}, " +
        $"Stream = {Stream}, IncludeReasoning = {IncludeReasoning}, " +
        $"HasImage = {ImageDataUrl is not null}, HasScreenText = {ScreenText is not null}, " +
        $"HasSpokenRequest = {SpokenRequest is not null}, HasSpokenContext = {SpokenContext is not null}, " +
        $"HasSpokenLanguage = {SpokenLanguage is not null}, HasPreviousAnswer = {PreviousAnswer is not null}, " +
        $"SpokenCertain = {SpokenCertain}, Metrics = {Metrics} }}";

    /// <summary>Builds the JSON body by hand; client_metrics is omitted (not null) when absent.</summary>
    public string ToJson() => Write(null);

    /// <summary>Companion triggers share the normal analysis path but send stream as false and omit
    /// include_reasoning; trigger_id and the companion flags are added to the body.</summary>
    public string ToCompanionJson(CompanionService.CompanionAnalyzeFields companion)
        => Write(companion);

    private string Write(CompanionService.CompanionAnalyzeFields? companion)
    {
        // Whitespace-only screen text counts as absent. The cap is measured on the trimmed text,
        // but the untrimmed text is what gets sent.
        var screenText = string.IsNullOrWhiteSpace(ScreenText) ? null : ScreenText!;
        // Sizes are checked before anything is written, so an oversized body is never built.
        if ((ImageDataUrl is not null && DecodedLength(ImageDataUrl) > MaxImageBytes) ||
            screenText?.Trim().Length > MaxScreenTextChars)
        {
            throw new ValneLioException(new ValneLioError.RequestTooLarge());
        }
        // At least an image, screen text or spoken request is needed. Spoken context alone does
        // not count.
        if (ImageDataUrl is null && screenText is null && SpokenRequest is null)
            throw new ValneLioException(new ValneLioError.CaptureFailed());

        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            writer.WriteStartObject();
            if (ImageDataUrl is not null)
                writer.WriteString("image_data_url", ImageDataUrl);
            if (screenText is not null)
                writer.WriteString("screen_text", screenText);
            writer.WriteString("preset", "auto");
            writer.WriteString("client_version", ClientVersion);

            if (Metrics is { } m)
            {
                writer.WriteStartObject("client_metrics");
                writer.WriteNumber("capture_ms", m.CaptureMs);
                writer.WriteNumber("ocr_ms", m.OcrMs);
                writer.WriteNumber("encode_ms", m.EncodeMs);
                writer.WriteNumber("client_ms", m.ClientMs);
                if (m.ImagePixelWidth is { } w) writer.WriteNumber("image_pixel_width", w);
                if (m.ImagePixelHeight is { } h) writer.WriteNumber("image_pixel_height", h);
                writer.WriteEndObject();
            }

            // In a companion request the delivery mode is always "companion", whatever Delivery
            // holds.
            writer.WriteString("delivery_mode", companion is not null ? "companion" : Delivery switch
            {
                DeliveryMode.Clipboard => "clipboard",
                DeliveryMode.Both => "both",
                _ => "screen",
            });
            if (companion is not null)
            {
                writer.WriteString("trigger_id", companion.TriggerId);
                writer.WriteBoolean("companion_relay", companion.Relay);
                writer.WriteBoolean("companion_local_link", companion.LocalLink);
            }

            writer.WriteString("analysis_mode", "hyper_accurate");
            if (SpokenRequest is not null) writer.WriteString("spoken_request", SpokenRequest);
            if (SpokenContext is not null) writer.WriteString("spoken_context", SpokenContext);
            if (SpokenLanguage is not null) writer.WriteString("spoken_language", SpokenLanguage);
            if (PreviousAnswer is not null) writer.WriteString("previous_answer", PreviousAnswer);
            // spoken_certain is only ever written as true, and only when a request is present.
            if (SpokenCertain && SpokenRequest is not null) writer.WriteBoolean("spoken_certain", true);
            // stream is always written, and is false for companion requests.
            writer.WriteBoolean("stream", companion is null && Stream);
            if (companion is null && IncludeReasoning) writer.WriteBoolean("include_reasoning", true);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>Cap on previous_answer, counted in Unicode scalars.</summary>
    public const int PreviousAnswerMaxChars = 12_000;

    private static int ScalarCount(string s)
    {
        var n = 0;
        foreach (var _ in s.EnumerateRunes()) n++;
        return n;
    }

    /// <summary>Prefix of at most max scalars; returns s itself when it fits.</summary>
    private static string ScalarPrefix(string s, int max)
    {
        if (s.Length <= max) return s;  // a scalar is at least one UTF-16 unit
        var n = 0;
        var units = 0;
        foreach (var rune in s.EnumerateRunes())
        {
            // The check comes before counting, so exactly max scalars are kept.
            if (n == max) break;
            units += rune.Utf16SequenceLength;
            n++;
        }
        // Text whose Length exceeds max because of surrogate pairs can still fit in scalars. In
        // that case s itself is returned.
        return units == s.Length ? s : s[..units];
    }

    /// <summary>Suffix of at most max scalars; the NEWEST scalars are the ones kept, because the
    /// end is where a spoken question is.</summary>
    private static string ScalarSuffix(string s, int max)
    {
        // Example: 4005 scalars with max 4000 gives extra = 5, so the first 5 scalars are skipped.
        var extra = ScalarCount(s) - max;
        if (extra <= 0) return s;
        var skip = 0;
        foreach (var rune in s.EnumerateRunes())
        {
            if (extra-- == 0) break;
            skip += rune.Utf16SequenceLength;
        }
        return s[skip..];
    }

    /// <summary>Decoded byte count of a base64 data URL's payload, by length arithmetic alone.</summary>
    private static long DecodedLength(string dataUrl)
    {
        // The payload starts after the first comma. With no comma, the whole string is treated as
        // base64.
        var comma = dataUrl.IndexOf(',');
        var start = comma < 0 ? 0 : comma + 1;
        var payload = dataUrl.Length - start;
        if (payload <= 0) return 0;
        var pad = 0;
        if (dataUrl[^1] == '=') pad++;
        if (payload > 1 && dataUrl[^2] == '=') pad++;
        // Every 4 base64 chars hold 3 bytes, less the padding. "QUJD" gives 3 and "QUI=" gives 2.
        // The long arithmetic keeps payload * 3 from overflowing.
        return payload * 3L / 4 - pad;
    }
}
