using System;
using System.Collections.Generic;
using System.Linq;

namespace ValneLio.Live.Answer;

/// <summary>
/// A prepared answer's structured fields.
/// </summary>
public sealed record PreparedQA(
    string Id,
    string Question,
    string Summary,
    string Details)
{
    public string Category { get; init; }

    public IReadOnlyList<string> Tags { get; init; }

    public string PracticeQuestion { get; init; }

    /// <summary>
    /// The summary and the details joined by a rule line; the details are left out when blank.
    /// </summary>
    public string CardText => Summary.Trim() + (Details.Trim().Length == 0 ? "" : "\n---\n" + Details.Trim());

    /// <summary>
    /// Tags are compared element by element, not by reference, and null Tags equal only null.
    /// Strings compare ordinally.
    /// </summary>
    public bool Equals(PreparedQA other)
    {
        if (other is null || Id != other.Id || Question != other.Question || Summary != other.Summary
            || Details != other.Details || Category != other.Category || PracticeQuestion != other.PracticeQuestion)
            return false;

        if (Tags is null) return other.Tags is null;
        return other.Tags is not null && Tags.SequenceEqual(other.Tags);
    }

    /// <summary>
    /// Only the tag count is hashed, so records equal by tag sequence hash alike. ["a"] and ["b"]
    /// collide, and Equals tells them apart.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, Question, Summary, Details, Category, PracticeQuestion, Tags?.Count);

    /// <summary>
    /// Shows only the Id, so question and answer text never appear in output.
    /// </summary>
    public override string ToString() => "PreparedQA { Id = " + Id + " }";
}

/// <summary>
/// A story point: one observation in the source files, and the questions it anticipates.
/// </summary>
public sealed record PreparedPoint(
    string Id,
    string Header,
    string Detail,
    IReadOnlyList<int> Sources,
    IReadOnlyList<PreparedQA> Qa)
{
    /// <summary>
    /// Topic tags; null when absent.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; }

    /// <summary>
    /// Shows the Id and the question count, never the questions.
    /// </summary>
    public override string ToString() => $"PreparedPoint {{ Id = {Id}, Questions = {Qa.Count} }}";
}

/// <summary>
/// A prepared bank: the hash of its files, its creation time, its points and its format version.
/// </summary>
public sealed record PreparedBankFile(string FilesHash, string CreatedAt, IReadOnlyList<PreparedPoint> Points, int Version = 3)
{
    /// <summary>The version fresh prepares write.</summary>
    public const int CurrentVersion = 3;

    /// <summary>The oldest version this build can read.</summary>
    public const int OldestReadableVersion = 1;

    /// <summary>Whether <paramref name="version"/> is one this build can read back.</summary>
    public static bool IsReadable(int version) => version is >= OldestReadableVersion and <= CurrentVersion;

    /// <summary>
    /// The number of questions across all points.
    /// </summary>
    public int QuestionCount => Points.Sum(p => p.Qa.Count);

    /// <summary>
    /// QuestionCount walks every point on each access.
    /// </summary>
    public override string ToString() => $"PreparedBankFile {{ Version = {Version}, Points = {Points.Count}, Questions = {QuestionCount} }}";
}
