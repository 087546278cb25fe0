using System;
using System.Collections.Generic;
using System.Linq;

namespace ValneLio.Live.Practice;

/// <summary>
/// One structured job description — substance the practice feature works over.
/// </summary>
public sealed record PracticeJob(int Index, string Title, string? Company = null,
                                 string? Source = null,
                                 IReadOnlyList<string>? Requirements = null)
{
    /// <summary>The job's requirements — never null.</summary>
    public IReadOnlyList<string> Requirements { get; init; } = Requirements ?? Array.Empty<string>();

    /// <summary>The field names a job is described by.</summary>
    public static IReadOnlySet<string> Keys { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "job", "title", "company", "source", "requirements" };

    /// <summary>The real role name where there is one, not "Job 1".</summary>
    /// <remarks>Display shape: "Title · Company" (or Source); folded when the two are equal.</remarks>
    public string DisplayTitle
    {
        get
        {
            var title = Title.Trim();
            var company = Company?.Trim() ?? "";
            // A blank or whitespace-only Company falls back to Source.
            var source = company.Length != 0 ? company : Source?.Trim() ?? "";   // Company first, Source when there is none
            if (title.Length == 0)
                return source.Length > 0 ? source : $"Job {Index + 1}";            // nothing real — the "Job 1" placeholder has no better alternative
            // The fold ignores case, so Title "Acme" with Company "ACME" shows just "Acme".
            if (source.Length == 0 || string.Equals(source, title, StringComparison.OrdinalIgnoreCase))
                return title;                                                      // identical
            return $"{title} · {source}";
        }
    }

    /// <summary>
    /// Record equality would compare Requirements by reference, while SequenceEqual compares the
    /// entries.
    /// </summary>
    public bool Equals(PracticeJob? other) =>
        other is not null
        && Index == other.Index
        && Title == other.Title
        && Company == other.Company
        && Source == other.Source
        && Requirements.SequenceEqual(other.Requirements);

    /// <summary>
    /// Only Count is hashed, so lists equal by content hash alike, consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Index, Title, Company, Source, Requirements.Count);

    /// <summary>
    /// Title, company and requirement text are left out of the string.
    /// </summary>
    public override string ToString() => $"PracticeJob {{ Index = {Index}, Requirements = {Requirements.Count} }}";
}
