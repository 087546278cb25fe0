namespace ValneLio.Core.Orchestration;

/// <summary>
/// Whether the first-launch setup screen should be up, and why.
///
/// Sits in core so the decision is testable without any UI. The state is one of
/// <see cref="Idle"/>, <see cref="Preparing"/> or <see cref="Ready"/>.
/// </summary>
public abstract record TextRecognitionWarmUp
{
    /// <summary>
    /// Private, so only the nested records can derive and every state is Idle, Preparing or Ready.
    /// </summary>
    private TextRecognitionWarmUp()
    {
    }

    /// <summary>A short quiet period, one second long.</summary>
    public static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(1);

    /// <summary>How long preparing is expected to take. The countdown and the
    /// progress figure are both measured against it.</summary>
    public static TimeSpan EstimatedDuration { get; } = TimeSpan.FromSeconds(25);

    /// <summary>Set only in <see cref="Preparing"/>, because it is the only state that is
    /// counted down from.</summary>
    public DateTimeOffset? StartedAt => this is Preparing p ? p.StartedAt : null;

    /// <summary>
    /// Null outside Preparing. Rounded up, so 10.5 s elapsed leaves 14.5 and shows 15. Once past
    /// the estimate it stays at 0 rather than going negative.
    /// </summary>
    public int? SecondsRemaining(DateTimeOffset now) =>
        this is not Preparing { StartedAt: var started }
            ? null
            : Math.Max(0, (int)Math.Ceiling((EstimatedDuration - (now - started)).TotalSeconds));

    /// <summary>0 to 1, capped at 0.95 so it never touches the end before the engine
    /// settles. Reaching the end is the moment the screen goes away, not a figure this
    /// predicts. A bar that has stopped reads as broken; one that parks near the end has
    /// told the truth.</summary>
    public double Progress(DateTimeOffset now) =>
        this is not Preparing { StartedAt: var started }
            ? 0
            : Math.Min(0.95, Math.Max(0, (now - started).TotalSeconds / EstimatedDuration.TotalSeconds));

    public sealed record Idle : TextRecognitionWarmUp;

    /// <summary>When this preparation began, kept here rather than rebuilt each tick so
    /// the countdown holds steady.</summary>
    public sealed record Preparing(DateTimeOffset StartedAt) : TextRecognitionWarmUp
    {
        /// <summary>
        /// Hides the base's nullable StartedAt, so a Preparing reference gives a time that is never
        /// null.
        /// </summary>
        public new DateTimeOffset StartedAt { get; init; } = StartedAt;
    }

    public sealed record Ready : TextRecognitionWarmUp;
}
