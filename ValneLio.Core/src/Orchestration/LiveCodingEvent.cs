using ValneLio.Core.Analysis;

namespace ValneLio.Core.Orchestration;

/// <summary>What just changed, as the tray app expects to hear about.</summary>
public abstract record LiveCodingEvent
{
    /// <summary>
    /// The private constructor keeps the set closed: only the records nested here can derive, so a
    /// switch over them can list every case.
    /// </summary>
    private LiveCodingEvent()
    {
    }

    /// <summary>An answer the screen could not support was redirected.</summary>
    public sealed record Request(LiveCodingRequest CodingRequest, int Session) : LiveCodingEvent;

    /// <summary>The session the Chat card names was closed (its answer came back empty).</summary>
    public sealed record Cancel(int CardId, int Session) : LiveCodingEvent;

    /// <summary>There is no live session any more.</summary>
    public sealed record Ended : LiveCodingEvent;

    /// <summary>There is no live session any more.</summary>
    public static LiveCodingEvent SessionEnded { get; } = new Ended();
}
