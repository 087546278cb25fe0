using System;

namespace ValneLio.Live.Answer;

/// <summary>
/// Kinds of answer cards.
/// </summary>
public static class AnswerCardKinds
{
    /// <summary>
    /// Returns the wire name for a kind.
    /// </summary>
    /// <param name="kind">The kind.</param>
    /// <returns>The wire name.</returns>
    public static string WireName(this AnswerCardKind kind) => kind switch
    {
        AnswerCardKind.Answer => "answer",
        AnswerCardKind.Coding => "coding",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };
}
