/*
 * Decides, from an optional vector similarity and a word-coverage fraction, whether a match counts
 * as instant or only as grounding. When no similarity is given it judges on coverage alone.
 */
namespace ValneLio.Live.Embedding;

/// <summary>
/// The single frozen threshold/word-coverage table (spec §3.3); these
/// values are the contract.
/// </summary>
public static class SentenceMatchThresholds
{
    public const double InstantSimilarity = 0.90;
    public const double InstantCoverage = 0.75;
    public const double InstantSimilarityAllWords = 0.85;
    public const double InstantCoverageWithoutVectors = 0.90;
    public const double GroundingSimilarity = 0.55;
    public const double GroundingCoverage = 0.50;
    public const int MaxGrounding = 3;

    public static bool IsInstant(double? similarity, double coverage)
    {
        // Zero coverage fails both checks whatever the similarity. With a similarity, 0.92 at
        // coverage 0.8 passes the first rule, 0.87 needs coverage 1.0, and 0.87 at 0.9 fails;
        // without one, coverage must reach 0.90.
        if (coverage <= 0)
        {
            return false;
        }

        if (similarity is double s)
        {
            return (s >= InstantSimilarity && coverage >= InstantCoverage)
                || (s >= InstantSimilarityAllWords && coverage >= 1.0);
        }

        return coverage >= InstantCoverageWithoutVectors;
    }

    /// <summary>
    /// Either test is enough once coverage is positive, e.g. similarity 0.6 at coverage 0.1, or no
    /// similarity at coverage 0.5.
    /// </summary>
    public static bool IsGrounding(double? similarity, double coverage) =>
        coverage > 0
        && ((similarity is double s && s >= GroundingSimilarity)
            || coverage >= GroundingCoverage);
}
