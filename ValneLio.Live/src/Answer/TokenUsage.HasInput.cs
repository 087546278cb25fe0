namespace ValneLio.Live.Answer;

public sealed partial record TokenUsage
{
    /// <summary>True once the provider reported an input count.</summary>
    public bool HasInput => InputTokens is not null;
}
