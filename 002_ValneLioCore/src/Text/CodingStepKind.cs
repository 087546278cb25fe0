namespace ValneLio.Core.Text;

/// <summary>Structural intent of one numbered coding-answer step.</summary>
public enum CodingStepKind
{
    Approach,
    Pitfall,
    Optimization,
    Proposal,
}
