using ValneLio.Live.Detection;
using ValneLio.Live.Pipeline;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Answer;

/// <summary>Retrieval context around a request: its speech window plus Topic Tracker tops and asked-question priors.</summary>
public sealed record AnswerContext(
    string Context,
    IReadOnlyList<string> Topics,
    IReadOnlyList<string> RecentQuestions,
    string? Summary = null,
    string ContextLabel = "last ~45 s",
    string? ConversationBlock = null)
{
    public override string ToString() =>
        $"AnswerContext {{ Topics = {Topics.Count}, RecentQuestions = {RecentQuestions.Count}, Block = {ConversationBlock != null} }}";
}

public static class ContextAssembler
{
    /// <summary>
    /// The filter runs before TakeLast, so excluded entries never occupy one of these slots.
    /// </summary>
    public const int MaxRecentQuestions = 3;

    /// <summary>
    /// The context family, selected by the conversation context control.
    /// Recent keeps the transcript tail; Summary also attaches the given
    /// rolling summary. A conversation timeline, when present, supplies the
    /// tail and the conversation block.
    /// </summary>
    public static AnswerContext Assemble(
        Trigger trigger,
        ulong nowNs,
        TranscriptStore transcript,
        TopicTracker topics,
        IReadOnlyList<AskedQuestion> asked,
        ConversationContextMode mode = ConversationContextMode.Recent,
        string? summary = null,
        ConversationTimeline.Context? timeline = null)
    {
        // Drop asked entries that are expired, the current trigger itself, and
        // fragment-chain members (ExtendsTriggerId/Replaces): a chain is a
        // continuation of the same interviewer line, and its earlier parts
        // would otherwise register as "interviewer already asked".
        var recent = asked
            .Where(q => q.Id != trigger.Id && q.Key != trigger.Key &&
                        q.Id != trigger.ExtendsTriggerId && q.Id != trigger.Replaces &&
                        !AskedBook.IsExpired(q.AtNs, nowNs))
            .TakeLast(MaxRecentQuestions)
            .Select(q => q.Text)
            .ToArray();

        // The label must track the source. The 45.0 window matches "last ~45 s", and a timeline
        // replaces both.
        return new AnswerContext(
            Context: timeline?.Tail ?? transcript.ContextBundle(nowNs, 45.0, 2000, trigger.Key),
            Topics: topics.TopTopics(nowNs, 15),
            RecentQuestions: Array.AsReadOnly(recent),
            Summary: mode == ConversationContextMode.Summary ? summary : null,
            ContextLabel: timeline == null ? "last ~45 s" : "newest lines; the earlier conversation is in the system prompt",
            ConversationBlock: timeline?.Block);
    }
}
