namespace ValneLio.Live.Answer;

/// <summary>
/// Reference answer-state implementations.
/// </summary>
/// <param name="Status">The phase status.</param>
/// <param name="Failure">The optional failure reason.</param>
public sealed record PhaseState(PhaseStatus Status, AnswerFailure? Failure = null)
{
    /// <summary>
    /// Pending state.
    /// </summary>
    public static PhaseState Pending { get; } = new(PhaseStatus.Pending);
    /// <summary>
    /// Streaming state.
    /// </summary>
    public static PhaseState Streaming { get; } = new(PhaseStatus.Streaming);
    /// <summary>
    /// Done state.
    /// </summary>
    public static PhaseState Done { get; } = new(PhaseStatus.Done);
    /// <summary>
    /// Skipped state.
    /// </summary>
    public static PhaseState Skipped { get; } = new(PhaseStatus.Skipped);
    /// <summary>
    /// Cancelled state.
    /// </summary>
    public static PhaseState Cancelled { get; } = new(PhaseStatus.Cancelled);

    /// <summary>
    /// Failed state.
    /// </summary>
    /// <param name="failure">The reported failure.</param>
    /// <returns>The failed state.</returns>
    public static PhaseState Failed(AnswerFailure failure) => new(PhaseStatus.Failed, failure);
}
