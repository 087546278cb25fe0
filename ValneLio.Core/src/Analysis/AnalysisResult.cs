/*
 * Carries one parsed answer: its request id, text, kind, optional question title and answer
 * status.
 */
using ValneLio.Core.Models;

namespace ValneLio.Core.Analysis;

/// <summary>The persisted result contract.</summary>
public sealed record AnalysisResult(
    string RequestId,
    string Result,
    ResultKind Kind,
    string? QuestionTitle,
    LeetCodeAnswerStatus? AnswerStatus) {
    /// <summary>
    /// Prints only the id, kind and status, and leaves out the answer text and title.
    /// </summary>
    public override string ToString() => $"AnalysisResult {{ RequestId = {RequestId}, Kind = {Kind}, AnswerStatus = {AnswerStatus} }}";
}
