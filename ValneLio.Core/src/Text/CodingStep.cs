/*
 * Immutable record for one parsed step, holding its prose, its complexity notes and its code
 * block.
 */
namespace ValneLio.Core.Text;

/// <summary>One recovered coding-answer iteration.</summary>
public sealed record CodingStep(
        CodingStepKind Kind,
        string Label,
        string Title,
        string Body,
        string? Time,
        string? TimeNote,
        string? Space,
        string? SpaceNote,
        bool ShowsComplexity,
        string Code,
        string Language,
        bool CodeClosed)
{
    /// <summary>
    /// Prints only the kind and label, leaving out the long body and code text.
    /// </summary>
    public override string ToString() => $"CodingStep {{ Kind = {Kind}, Label = {Label} }}";
}
