using System.Text;
using System.Text.Json;
using ValneLio.Core.Models;

namespace ValneLio.Core.Analysis;

/// <summary>
/// Cut mid-reply — by a dropped connection, a read timeout, or the stream ending without its terminal frame — a
/// completed reply now keeps the text that arrived, marked incomplete, instead of losing it outright. The error
/// that ended the stream is still carried, since some of those causes need their own handling rather than being
/// treated as just another cut.
/// </summary>
public sealed class StreamCutOffException : Exception {
    /// <summary>
    /// PartialText is empty when the stream dies before any delta arrives.
    /// </summary>
    public StreamCutOffException(string partialText, ValneLioError error) : base("The answer stream was cut off.") {
        PartialText = partialText;
        Error = error;
    }

    public string PartialText { get; }

    public ValneLioError Error { get; }
}

/// <summary>Folds a stream of parsed SSE events into one result, exactly as the service decides it.</summary>
public static class AnalysisStream {
    /// <summary>
    /// Pending until the first Open or text delta; Answer after that.
    /// </summary>
    private enum Shape { Pending, Answer, Coding }

    /// <summary>Reads the answer stream to its end: the terminal result frame, then any reasoning sections after it. A stream error, a faulted pipeline or a missing
    /// terminal frame ends it with a <see cref="StreamCutOffException"/> carrying the text received so far.</summary>
    public static async Task<AnalysisResult> ConsumeAsync(Stream body, IAnalysisStreamObserver observer, CancellationToken ct) {
        var parser = new SseParser();
        var shape = Shape.Pending;
        var answer = new StringBuilder();
        AnalysisResult? terminal = null;

        try {
            // Passing ct here lets cancellation stop the parser mid-read and reach the catch as
            // OperationCanceledException.
            await foreach (var sse in parser.ReadAsync(body, ct).ConfigureAwait(false)) {
                if (sse is SseEvent.Meta) continue;

                // Backend log lines are diagnostics for the service, not part of the answer.
                if (sse is SseEvent.Log) continue;

                if (sse is SseEvent.Open) {
                    // A second Open, or an Open after text, is invalid. It ends the stream as a
                    // cut-off with the text so far.
                    if (shape is not (Shape.Coding or Shape.Pending)) throw new ValneLioException(new ValneLioError.InvalidResponse());
                    shape = Shape.Answer;
                    continue;
                }

                if (sse is SseEvent.Section s) {
                    // Reasoning sections follow the result frame; before it they are invalid.
                    if (terminal is null) throw new ValneLioException(new ValneLioError.InvalidResponse());
                    observer.OnDetails(s.Data);
                    continue;
                }

                // After the result frame only reasoning sections are read.
                if (terminal is not null) continue;

                if (sse is SseEvent.Delta d) {
                    var text = shape switch {
                        // Compatibility: accept the generic delta vocabulary only for text cards. MCQ and coding have explicit partial-section events.
                        Shape.Pending or Shape.Answer when d.Event == BackendStreamEvents.Delta => d.Data,
                        Shape.Pending or Shape.Answer when d.Event == BackendStreamEvents.Text => ParseDelta(d.Data),
                        _ => null,
                    };
                    // A delta whose kind doesn't fit the current shape, or whose JSON is
                    // malformed, ends the stream as an invalid response.
                    if (text is null) throw new ValneLioException(new ValneLioError.InvalidResponse());
                    // The first delta opens the answer just as Open would.
                    if (shape == Shape.Pending) shape = Shape.Answer;
                    observer.OnDelta(text);
                    answer.Append(text);
                    continue;
                }

                if (sse is SseEvent.Result r) {
                    // The first result frame is the answer and goes out at once; a malformed one
                    // still becomes a cut-off through the catch. Reasoning sections may follow
                    // until the stream ends.
                    terminal = ParseResult(r.Data);
                    observer.OnAnswer(terminal);
                    continue;
                }

                if (sse is SseEvent.Error e) throw new ValneLioException(ParseStreamError(e.Data));
            }

            // The stream ended without a result frame.
            if (terminal is null) throw new ValneLioException(new ValneLioError.InvalidResponse());
            return terminal;
        } catch (Exception e) {
            // Anything but the caller's own cancellation keeps whatever text had already arrived — whether the stream died mid-delta, ended without its terminal frame, or faulted after a delta — rather than discarding it wholesale. Cancellation still propagates untouched.
            if (e is OperationCanceledException) throw;
            // A failure while reasoning sections are read keeps the answer that already arrived.
            if (terminal is not null) return terminal;
            // A ValneLioException keeps its error, so an Error frame's code still reaches Resolve.
            // I/O and parser failures become InvalidResponse.
            var cutOff = e is ValneLioException valneLioException ? valneLioException.Error : new ValneLioError.InvalidResponse();
            throw new StreamCutOffException(answer.ToString(), cutOff);
        }
    }

    /// <summary>Wire <see cref="ResultKind"/> and <see cref="LeetCodeAnswerStatus"/> are lowercase snake-case even when
    /// the C# enum is PascalCase.</summary>
    public static AnalysisResult ParseResult(string json) {
        try {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing, non-string or null field ends in one of the exceptions caught below, and
            // all of them map to InvalidResponse.
            var kind = PersistedValues.FromPersisted<ResultKind>(Req(root, "result_kind"));
            // An answer_status that is absent, JSON null or not a string gives a null status
            // rather than a failure.
            LeetCodeAnswerStatus? status = Str(root, "answer_status") is { } raw
                ? PersistedValues.FromPersisted<LeetCodeAnswerStatus>(raw)
                : null;
            return new AnalysisResult(Req(root, "request_id"), Req(root, "result"), kind, Str(root, "question_title"), status);
        } catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or NullReferenceException) {
            throw new ValneLioException(new ValneLioError.InvalidResponse());
        }
    }

    public static ValneLioError ParseStreamError(string json) {
        // An unparseable error payload becomes InvalidResponse, not a service error.
        var envelope = ApiErrorEnvelope.TryParse(json);
        if (envelope is null) return new ValneLioError.InvalidResponse();
        var code = envelope.Code;
        if (code is "mcq_questions_not_found" or "leetcode_problem_not_found") {
            // Recast as 422 so Resolve shows "Nothing found on screen." with Retry.
            return new ValneLioError.Service(code, 422, envelope.RequestId);
        }
        // Any code ending in "_timeout" counts, so "model_timeout" becomes upstream_error with 504
        // and shows "That took longer than expected."
        if (code == "live_timeout" || code.EndsWith("_timeout", StringComparison.Ordinal)) {
            return new ValneLioError.Service("upstream_error", 504, envelope.RequestId);
        }
        // Other codes keep their own text at 502. A code with no curated copy then falls to
        // Fallback, because 502 is neither 401 nor 429.
        return new ValneLioError.Service(code, 502, envelope.RequestId);
    }

    /// <summary>Compatibility for currently shipped MCQ and coding answer streams.</summary>
    private static string? ParseDelta(string json) {
        try {
            using var doc = JsonDocument.Parse(json);
            // A missing or non-string "text" gives null, and the caller treats that as an invalid
            // response.
            return doc.RootElement.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        } catch (JsonException) {
            return null;
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException when the field is absent, InvalidOperationException for a
    /// non-string, and FormatException for JSON null.
    /// </summary>
    private static string Req(JsonElement o, string name) => o.GetProperty(name).GetString() ?? throw new FormatException("null");

    private static string? Str(JsonElement o, string name) {
        // JSON null and other non-string values read as absent.
        if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }
}
