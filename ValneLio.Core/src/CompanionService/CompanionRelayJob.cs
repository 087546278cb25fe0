namespace ValneLio.Core.CompanionService;

/// One item queued for the trip to the phone.
public abstract record CompanionRelayJob
{
    /// <summary>
    /// The private constructor limits subclasses to the three nested records.
    /// </summary>
    private CompanionRelayJob() { }

    /// A capture started for a phone trigger, and whether it came over a local link.
    public sealed record Started(string TriggerId, string Preset, bool LocalLink) : CompanionRelayJob
    {
        /// <summary>
        /// Trigger id and preset stay out of the printout.
        /// </summary>
        public override string ToString() => $"Started {{ LocalLink = {LocalLink} }}";
    }

    /// A trigger that failed, with the code and message the phone is shown.
    public sealed record Failed(string TriggerId, string Code, string Message) : CompanionRelayJob
    {
        /// <summary>
        /// Trigger id and message stay out of the printout.
        /// </summary>
        public override string ToString() => "Failed { Code = " + Code + " }";
    }

    /// A live glasses event, with the generation it belongs to.
    public sealed record Live(LiveForwardEvent Event, int? Generation) : CompanionRelayJob
    {
        /// <summary>
        /// Only the event type is printed, never its contents or generation.
        /// </summary>
        public override string ToString() => "Live { Type = " + Event.Type + " }";
    }

    /// Whether this job is a live line.
    public bool IsLiveLine => this is Live { Event: LiveForwardEvent.Line };
}
