using ValneLio.Core.Companion;

namespace ValneLio.Core.CompanionService;

/// <summary>
/// One live Studio event forwarded to connected phones: the forwarding service's domain
/// type for the companion.live.* set (started, line, state).
/// </summary>
/// <remarks>
/// The type holds no translation of its own - no switch over a wire string, no per-event
/// JSON. Each event builds the matching kit payload (<see cref="ToKitPayload"/>) and the
/// matching <see cref="CompanionCloudEvent"/> (<see cref="ToKitCloudEvent"/>), and
/// encodes either through <see cref="CompanionWire"/>.
/// </remarks>
public abstract record LiveForwardEvent
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so Started, Line and State
    /// are the whole set of events.
    /// </summary>
    private LiveForwardEvent()
    {
    }

    /// <summary>The kit's own message type for this event.</summary>
    public abstract CompanionMessageType MessageType { get; }

    /// <summary>The matching companion.live.* payload, kit-typed.</summary>
    public abstract ICompanionJsonEncodable ToKitPayload();

    /// <summary>The matching typed cloud event the relay publishes.</summary>
    public abstract CompanionCloudEvent ToKitCloudEvent();

    /// <summary>
    /// The event's wire kind, read off <see cref="MessageType"/> through
    /// <see cref="CompanionMessageTypes"/>.
    /// </summary>
    public string Type => CompanionMessageTypes.ToWire(MessageType);

    /// <summary>The payload's own JSON.</summary>
    public string ToPayloadJson()
    {
        // Payload and cloud JSON both go through CompanionWire, so no event type writes JSON of
        // its own.
        return CompanionWire.Encode(ToKitPayload());
    }

    /// <summary>The cloud event's JSON, as encoded from <see cref="ToKitCloudEvent"/>.</summary>
    public string ToCloudJson()
    {
        return CompanionWire.Encode(ToKitCloudEvent());
    }

    /// <summary>A live session began.</summary>
    public sealed record Started(string SessionId, string Topic, string ComputerName, DateTimeOffset StartedAt) : LiveForwardEvent
    {
        /// <summary>
        /// Type is read off this value, so the wire kind always matches the kit payload built
        /// below.
        /// </summary>
        public override CompanionMessageType MessageType => CompanionMessageType.LiveStarted;

        /// <summary>
        /// This is rebuilt on each access, so the payload and the cloud event carry the same values
        /// but are separate instances.
        /// </summary>
        private CompanionLiveStarted Kit => new(SessionId, Topic, ComputerName, StartedAt);

        public override ICompanionJsonEncodable ToKitPayload()
        {
            return Kit;
        }

        public override CompanionCloudEvent ToKitCloudEvent()
        {
            return new CompanionCloudEvent.LiveStarted(Kit);
        }

        // Every member is withheld, the topic and the computer name included.
        public override string ToString()
        {
            // Overriding ToString replaces the record's generated one, so none of the members
            // reach a log through it.
            return $"{nameof(LiveForwardEvent)}.{nameof(Started)} {{ <redacted> }}";
        }

        protected override bool PrintMembers(System.Text.StringBuilder builder)
        {
            // The base record's generated PrintMembers writes its own public properties and
            // returns true when it wrote any. The separator is only added in that case.
            if (base.PrintMembers(builder))
                builder.Append(", ");
            builder.Append("SessionId = ");
            builder.Append(SessionId);
            builder.Append(", Topic = ");
            builder.Append(Topic);
            builder.Append(", ComputerName = ");
            builder.Append(ComputerName);
            builder.Append(", StartedAt = ");
            builder.Append(StartedAt);
            return true;
        }
    }

    /// <summary>One caption segment.</summary>
    public sealed record Line(string SessionId, string LineId, int Revision, CompanionLiveSpeaker Speaker, string Text, bool IsFinal) : LiveForwardEvent
    {
        public override CompanionMessageType MessageType => CompanionMessageType.LiveLine;

        /// <summary>
        /// The caption fields are nested under the session id, the shape the kit's line event
        /// takes.
        /// </summary>
        private CompanionLiveLineEvent Kit => new(SessionId, new CompanionLiveLine(LineId, Revision, Speaker, Text, IsFinal));

        public override ICompanionJsonEncodable ToKitPayload()
        {
            return Kit;
        }

        public override CompanionCloudEvent ToKitCloudEvent()
        {
            return new CompanionCloudEvent.LiveLine(Kit);
        }

        // Text withheld, as in Started.ToString - only its length is shown.
        public override string ToString()
        {
            // Session id, line id and the text itself are left out. Only the text's length is
            // shown, so "hello" prints as TextLength = 5.
            return $"{nameof(LiveForwardEvent)}.{nameof(Line)} {{ Revision = {Revision}, Speaker = {Speaker}, IsFinal = {IsFinal}, TextLength = {Text.Length} }}";
        }

        protected override bool PrintMembers(System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
                builder.Append(", ");
            builder.Append("SessionId = ");
            builder.Append(SessionId);
            builder.Append(", LineId = ");
            builder.Append(LineId);
            builder.Append(", Revision = ");
            builder.Append(Revision);
            builder.Append(", Speaker = ");
            builder.Append(Speaker);
            builder.Append(", Text = ");
            builder.Append(Text);
            builder.Append(", IsFinal = ");
            builder.Append(IsFinal);
            return true;
        }
    }

    /// <summary>A session's own state - the kit's companion.live.state payload.</summary>
    public sealed record State(string SessionId, bool Ended) : LiveForwardEvent
    {
        public override CompanionMessageType MessageType => CompanionMessageType.LiveState;

        /// <summary>
        /// There are only two states: Ended true maps to Ended, and anything else is Listening.
        /// </summary>
        private CompanionLiveStateEvent Kit => new(SessionId, Ended ? CompanionLiveState.Ended : CompanionLiveState.Listening);

        public override ICompanionJsonEncodable ToKitPayload()
        {
            return Kit;
        }

        public override CompanionCloudEvent ToKitCloudEvent()
        {
            return new CompanionCloudEvent.LiveState(Kit);
        }

        public override string ToString()
        {
            // The session id is withheld. Only whether the session ended is shown.
            return $"{nameof(LiveForwardEvent)}.{nameof(State)} {{ Ended = {Ended} }}";
        }
    }
}
