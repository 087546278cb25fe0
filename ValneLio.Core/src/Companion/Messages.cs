/*
 * Defines the message records of the live-transcript protocol, each of which turns itself into a
 * JSON value with CompanionJsonObjectBuilder and reads itself back with CompanionJsonObjectReader.
 * Enums cross the wire as names converted by CompanionWireNames. A session holds its lines keyed
 * by LineId, and Upsert merges incoming lines by revision. A line event writes the line's fields
 * and session_id side by side in one object, so decoding reads that same object both for the event
 * and for its line.
 */
using System.Collections.Generic;

namespace ValneLio.Core.Companion;

/// <summary>
/// One transcript line as the glasses see it. Lines are identified, not positional —
/// a newer <see cref="Revision"/> replaces an older one.
/// </summary>
public sealed record CompanionLiveLine(string LineId, int Revision, CompanionLiveSpeaker Speaker, string Text, bool IsFinal) : ICompanionJsonCodable<CompanionLiveLine>
{
    /// <summary>
    /// Shares AddTo with CompanionLiveLineEvent, so a standalone line and a line event use
    /// identical field names.
    /// </summary>
    public CompanionJsonValue ToJsonValue() => AddTo(new CompanionJsonObjectBuilder()).Build();

    /// <summary>Contributes the line's fields into an enclosing envelope.</summary>
    internal CompanionJsonObjectBuilder AddTo(CompanionJsonObjectBuilder builder) =>
        builder.Add("line_id", LineId)
            .Add("revision", Revision)
            .Add("speaker", CompanionWireNames.ToWire(Speaker))
            .Add("text", Text)
            .Add("final", IsFinal);

    public static CompanionLiveLine FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        // The speaker arrives as its wire name and is converted back to the enum by
        // CompanionWireNames.
        return new CompanionLiveLine(
            reader.String("line_id"),
            reader.Int("revision"),
            CompanionWireNames.ParseLiveSpeaker(reader.String("speaker")),
            reader.String("text"),
            reader.Bool("final"));
    }

    /// <summary>
    /// Text is left out of the string form; only identity, revision, speaker and finality appear.
    /// </summary>
    public override string ToString() => $"CompanionLiveLine {{ LineId = {LineId}, Revision = {Revision}, Speaker = {Speaker}, IsFinal = {IsFinal} }}";
}

/// <summary>A complete session snapshot.</summary>
public sealed record CompanionLiveSession(string SessionId, string Topic, string MacName, IReadOnlyList<CompanionLiveLine> Lines, CompanionLiveState State = CompanionLiveState.Listening)
    : ICompanionJsonCodable<CompanionLiveSession>
{
    /// <summary>
    /// Returns a session with <paramref name="line"/> in place. Equal revisions are ignored,
    /// so replayed events are harmless.
    /// </summary>
    public CompanionLiveSession Upsert(CompanionLiveLine line)
    {
        // Works on a copy, so the current session's Lines is never modified and callers holding
        // the old snapshot see no change.
        var list = new List<CompanionLiveLine>(Lines);
        // Matches on LineId only; FindIndex yields -1 when no line with that id exists yet.
        int index = list.FindIndex(l => l.LineId == line.LineId);

        // A new id is appended. Otherwise, with a stored revision of 2, an incoming revision of 3
        // replaces it, while 2 or 1 returns this unchanged. Stale lines are therefore dropped as
        // well as replays.
        if (index < 0)
            list.Add(line);
        else if (line.Revision > list[index].Revision)
            list[index] = line;
        else
            return this;

        // The with-expression keeps SessionId, Topic, MacName and State and swaps in the merged
        // list.
        return this with { Lines = list };
    }

    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("session_id", SessionId)
            .Add("topic", Topic)
            .Add("mac_name", MacName)
            .Add("lines", Lines)
            .Add("state", CompanionWireNames.ToWire(State))
            .Build();

    public static CompanionLiveSession FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        // Lines are decoded element by element with the same FromJsonValue used for single lines.
        return new CompanionLiveSession(
            reader.String("session_id"),
            reader.String("topic"),
            reader.String("mac_name"),
            reader.Array("lines", CompanionLiveLine.FromJsonValue),
            CompanionWireNames.ParseLiveState(reader.String("state")));
    }

    // Force structural equality over the Lines array — value equality on sequences.
    public bool Equals(CompanionLiveSession? other) =>
        other is not null
        && SessionId == other.SessionId
        && Topic == other.Topic
        && MacName == other.MacName
        && State == other.State
        && CompanionEquality.Sequence(Lines, other.Lines);

    /// <summary>
    /// Uses only Lines.Count instead of the lines themselves. Sessions that Equals considers equal
    /// have equal ids, counts and states, so their hashes still agree.
    /// </summary>
    public override int GetHashCode() => System.HashCode.Combine(SessionId, Lines.Count, State);
    public override string ToString() => $"CompanionLiveSession {{ SessionId = {SessionId}, Lines = {Lines.Count}, State = {State} }}";
}

/// <summary>The ceremony's acknowledgement — the session is now active and events may follow.</summary>
public sealed record CompanionLiveStarted(string SessionId, string Topic, string MacName, System.DateTimeOffset? StartedAt = null)
    : ICompanionJsonCodable<CompanionLiveStarted>
{
    /// <summary>
    /// started_at is written only when StartedAt has a value, and is read back through
    /// OptionalDate.
    /// </summary>
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("session_id", SessionId)
            .Add("topic", Topic)
            .Add("mac_name", MacName)
            .AddIfPresent("started_at", StartedAt)
            .Build();

    public static CompanionLiveStarted FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        return new CompanionLiveStarted(
            reader.String("session_id"),
            reader.String("topic"),
            reader.String("mac_name"),
            reader.OptionalDate("started_at"));
    }
}

/// <summary>A new transcript line, or a revision of one still on screen.</summary>
public sealed record CompanionLiveLineEvent(string SessionId, CompanionLiveLine Line) : ICompanionJsonCodable<CompanionLiveLineEvent>
{
    public CompanionJsonValue ToJsonValue() =>
        // One flat envelope — no nested object.
        Line.AddTo(new CompanionJsonObjectBuilder()).Add("session_id", SessionId).Build();

    public static CompanionLiveLineEvent FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        // The line is decoded from the same flat object, ignoring session_id and reading its own
        // five keys.
        return new CompanionLiveLineEvent(reader.String("session_id"), CompanionLiveLine.FromJsonValue(value));
    }

    public override string ToString() => $"CompanionLiveLineEvent {{ SessionId = {SessionId}, Line = {Line} }}";
}

/// <summary>The mac's lifecycle changed.</summary>
public sealed record CompanionLiveStateEvent(string SessionId, CompanionLiveState State) : ICompanionJsonCodable<CompanionLiveStateEvent>
{
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("session_id", SessionId)
            .Add("state", CompanionWireNames.ToWire(State))
            .Build();

    public static CompanionLiveStateEvent FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        // The state string is mapped back to the enum with the same parser the session snapshot
        // uses.
        return new CompanionLiveStateEvent(reader.String("session_id"), CompanionWireNames.ParseLiveState(reader.String("state")));
    }
}
