using ValneLio.Live.Session;

namespace ValneLio.Live.Presentation;

/// <summary>
/// Which of the live-card presentations to show. The module decides; the view just
/// renders. Keeping this a plain union (rather than a view-model per phase) keeps every
/// phase's copy on one reviewable surface.
/// </summary>
public abstract record LiveCardPhase
{
    /// <summary>
    /// Private constructor: only these nested records can derive, so the seven cases below are the
    /// complete set a view must handle.
    /// </summary>
    private LiveCardPhase() { }

    public sealed record Setup(LiveCardSetup State) : LiveCardPhase;
    public sealed record Off : LiveCardPhase;
    /// <summary>
    /// A null Progress means starting without a progress value to show.
    /// </summary>
    public sealed record Starting(string Text, double? Progress) : LiveCardPhase;
    public sealed record Listening : LiveCardPhase;
    public sealed record Stopping : LiveCardPhase;
    public sealed record Ended(LiveSessionEnded Session) : LiveCardPhase;
    public sealed record Problem(string Text, LiveFixIt? FixIt) : LiveCardPhase;
}
