namespace ValneLio.Core.Text;

/// <summary>Structural intent of one numbered coding-answer step.</summary>
public enum CodingStepKind
{
    /// <summary>A tier's idea: prose with its complexity.</summary>
    Idea,
    /// <summary>A tier's code block.</summary>
    Code,
    Approach,
    Pitfall,
    Optimization,
    Proposal,
}
