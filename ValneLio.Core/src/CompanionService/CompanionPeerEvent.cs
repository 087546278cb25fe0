/*
 * Defines a fixed set of companion peer events as nested records, some carrying a reason or an
 * acknowledged item.
 */
using ValneLio.Core.Companion;

namespace ValneLio.Core.CompanionService;

public abstract record CompanionPeerEvent
{
    /// <summary>
    /// Private, so only these nested records can derive from it.
    /// </summary>
    private CompanionPeerEvent()
    {
    }

    public sealed record Authenticated : CompanionPeerEvent;
    public sealed record SyncRequested : CompanionPeerEvent;
    public sealed record Acked(CompanionAckItem Item) : CompanionPeerEvent
    {
        /// <summary>
        /// Prints only the item's revision rather than the whole item.
        /// </summary>
        public override string ToString() => $"Acked {{ Revision = {Item.Revision} }}";
    }
    public sealed record Unpaired(CompanionUnpairReason Reason) : CompanionPeerEvent;
    public sealed record Ended(CompanionPeerEndReason Reason) : CompanionPeerEvent;
}
