using System.Text.Json;
using ValneLio.Core.Analysis;
using ValneLio.Core.Models;

namespace ValneLio.Core.CompanionService;

/// What the server reports about an analysis: one JSON object. The legacy-shaped fields (request id, result, kind, question title, and answer
/// status) are read as before; <c>companion</c> is the new addition. Kind and answer status go through <see cref="PersistedValues"/>, and
/// unrecognized text is dropped. Deliberately not validated: a server that doesn't send <c>companion</c> at all yields
/// <see cref="CompanionDeliveryKind.NotReached"/> rather than an error.
public sealed record CompanionAnalyzeResponse(
    string RequestId,
    string? Result,
    ResultKind? Kind,
    string? QuestionTitle,
    LeetCodeAnswerStatus? AnswerStatus,
    CompanionDeliveryKind Delivery,
    CompanionForwardPayload? ForwardPayload)
{
    /// Rebuild the value the rest of the app works with from this response; no result means nothing to rebuild.
    public AnalysisResult? AsResult() => Result is null ? null : new AnalysisResult(RequestId, Result, Kind ?? ResultKind.Text, QuestionTitle, AnswerStatus);

    /// Wrap a plain result that wasn't forwarded: the same fields, with no companion delivery and no payload.
    public static CompanionAnalyzeResponse FromPlain(AnalysisResult result) => new(
        result.RequestId, result.Result, result.Kind, result.QuestionTitle, result.AnswerStatus,
        CompanionDeliveryKind.NotReached, ForwardPayload: null);

    /// <summary>
    /// Parse throws on text that isn't JSON or whose root isn't an object. A missing or non-object
    /// companion, or an unknown delivery word, leaves delivery at NotReached.
    /// </summary>
    public static CompanionAnalyzeResponse Parse(string json)
    {
        // The document is disposed when Parse returns, so no JsonElement taken from it may be used
        // after that.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("Expected an object.");
        }

        var requestId = CompanionResponseJson.RequiredString(root, "request_id");
        var result = CompanionResponseJson.OptionalString(root, "result");
        var kind = TryEnum<ResultKind>(CompanionResponseJson.OptionalString(root, "result_kind"));
        var title = CompanionResponseJson.OptionalString(root, "question_title");
        var answer = TryEnum<LeetCodeAnswerStatus>(CompanionResponseJson.OptionalString(root, "answer_status"));

        var delivery = CompanionDeliveryKind.NotReached;
        CompanionForwardPayload? payload = null;
        // Without this object the response still parses, as a plain result with no delivery and no
        // payload.
        if (root.TryGetProperty("companion", out var info) && info.ValueKind == JsonValueKind.Object)
        {
            delivery = CompanionResponseJson.OptionalString(info, "delivery") switch
            {
                "cloud" => CompanionDeliveryKind.Cloud,
                "local" => CompanionDeliveryKind.Local,
                "queued" => CompanionDeliveryKind.Queued,
                _ => CompanionDeliveryKind.NotReached,
            };
            // Nothing else from `companion` is read; a forward payload is only taken for local delivery.
            if (delivery == CompanionDeliveryKind.Local && info.TryGetProperty("forward_payload", out var forward))
            {
                // A forward_payload sent with cloud or queued delivery is ignored.
                payload = CompanionForwardPayload.From(forward);
            }
        }

        return new CompanionAnalyzeResponse(requestId, result, kind, title, answer, delivery, payload);
    }

    // A value this build doesn't recognize is dropped (never an error) and read as "unknown".
    private static T? TryEnum<T>(string? raw) where T : struct, Enum
    {
        // An absent field stays null without reaching the converter.
        if (raw is null)
        {
            return null;
        }
        // Only FormatException is absorbed; any other exception from the converter propagates out
        // of Parse.
        try
        {
            return PersistedValues.FromPersisted<T>(raw);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    // A short printout: the request id, the delivery, and whether there is a result, without the result text or payload.
    public override string ToString() => $"CompanionAnalyzeResponse {{ RequestId = {RequestId}, Delivery = {Delivery}, HasResult = {Result is not null} }}";
}
