/*
 * Defines the practice bank's shapes: a question with id, text, category, optional tags and job
 * link, and a bank file with a files hash, creation time, questions, optional jobs and a version.
 * Both records turn a null list into an empty array, so callers can enumerate without null checks.
 * Static sets hold the property names used by the file, each question and each job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValneLio.Live.Practice;

namespace ValneLio.Live.Profile;

/// <summary>One question of the practice bank; tags compare by content.</summary>
public sealed record PracticeRoleQuestion(
    string Id,
    string Question,
    string Category,
    IReadOnlyList<string>? Tags = null,
    int? Job = null,
    string? JobTitle = null)
{
    public IReadOnlyList<string> Tags { get; init; } = Tags ?? Array.Empty<string>();

    /// <summary>
    /// Tags compare element by element in order, so two separate lists with the same tags count as
    /// equal.
    /// </summary>
    public bool Equals(PracticeRoleQuestion? other) =>
        other is not null && Id == other.Id && Question == other.Question && Category == other.Category
        && Job == other.Job && JobTitle == other.JobTitle && Tags.SequenceEqual(other.Tags);

    /// <summary>
    /// Only the tag count is hashed; this stays consistent with Equals, since equal tag sequences
    /// have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Question, Category, Job, JobTitle, Tags.Count);

    public override string ToString() => $"PracticeRoleQuestion {{ Id = {Id}, Category = {Category}, Job = {Job} }}";
}

/// <summary>The practice bank file's shape.</summary>
public sealed record PracticeRoleBankFile(string FilesHash, string CreatedAt, IReadOnlyList<PracticeRoleQuestion> Questions,
    IReadOnlyList<PracticeJob>? Jobs = null, int Version = PracticeRoleBankFile.CurrentVersion)
{
    public const int CurrentVersion = 3;
    /// <summary>
    /// Versions 1 and 2 remain readable alongside the current version 3.
    /// </summary>
    public static IReadOnlySet<int> ReadableVersions { get; } = new HashSet<int> { 1, 2, 3 };
    public static IReadOnlySet<string> FileKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
        { "version", "files_hash", "created_at", "questions", "jobs" };
    public static IReadOnlySet<string> QuestionKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
        { "id", "q", "category", "tags", "job", "job_title" };
    public static IReadOnlySet<string> JobKeys => PracticeJob.Keys;
    /// <summary>The jobs embedded in the bank; empty when the file carries none.</summary>
    public IReadOnlyList<PracticeJob> Jobs { get; init; } = Jobs ?? Array.Empty<PracticeJob>();

    /// <summary>
    /// Reports counts rather than contents, keeping output short for large banks.
    /// </summary>
    public override string ToString() => $"PracticeRoleBankFile {{ Version = {Version}, Questions = {Questions.Count}, Jobs = {Jobs.Count} }}";
}
