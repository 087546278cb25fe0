/*
 * Record for one parsed coding-answer document; its equality is overridden so that the step list
 * is compared element by element rather than by list reference.
 */
namespace ValneLio.Core.Text;

/// <summary>The full parsed coding-answer document and its recovery metadata.</summary>
public sealed record CodingSolution(
        string Title,
        string Status,
        string Topic,
        IReadOnlyList<CodingStep> Steps,
        int ExpectedStepCount)
{
    public bool Equals(CodingSolution? other) =>
        other is not null
            && Title == other.Title
            && Status == other.Status
            && Topic == other.Topic
            && ExpectedStepCount == other.ExpectedStepCount
            && Steps.SequenceEqual(other.Steps);

    /// <summary>
    /// Hashes only the step count, not the step contents, so any two solutions that are equal under
    /// SequenceEqual always get the same hash.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Title, Status, Topic, Steps.Count, ExpectedStepCount);

    public override string ToString() =>
        $"CodingSolution {{ Steps = {Steps.Count}, ExpectedStepCount = {ExpectedStepCount} }}";
}
