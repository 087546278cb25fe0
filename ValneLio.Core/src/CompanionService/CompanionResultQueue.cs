using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ValneLio.Core.CompanionService;

/// <summary>
/// The fifteen-minute detached-provider result queue. A provider
/// can answer after the phone disconnected, so the service holds finished
/// results keyed by <c>triggerId</c>+<c>revision</c> for redelivery,
/// discarding any revision the phone <c>ack</c>s. Bounded at
/// <see cref="Capacity"/>, oldest evicted first.
/// Not internally synchronized.
/// </summary>
public sealed class CompanionResultQueue
{
    /// <summary>
    /// Entries are appended in arrival order, so index 0 is always the oldest.
    /// </summary>
    public const int Capacity = 10;

    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

    private readonly List<(CompanionForwardPayload Result, DateTimeOffset QueuedAt)> _entries = new();

    /// <summary>Earliest expiry, or null when empty — sizes the sweep timer.</summary>
    public DateTimeOffset? NextExpiry => _entries.Count == 0
        ? null
        : _entries.Min(e => e.QueuedAt) + Lifetime;

    public void Enqueue(CompanionForwardPayload result, DateTimeOffset now)
    {
        // Expired entries are dropped before the capacity check, so they never push out live ones.
        Prune(now);
        // A newer revision of the same trigger supersedes older stored ones.
        _entries.RemoveAll(e => e.Result.TriggerId == result.TriggerId
                             && result.Revision >= e.Result.Revision);
        // An equal revision is replaced too, which refreshes its queue time. An older revision
        // arriving late is stored alongside the newer one.
        _entries.Add((result, now));
        // Example: an 11th entry evicts index 0.
        if (_entries.Count > Capacity)
            _entries.RemoveRange(0, _entries.Count - Capacity);
    }

    /// <summary>
    /// Removes this revision and every earlier one of the trigger.
    /// </summary>
    public void Acknowledge(string triggerId, int revision) =>
        _entries.RemoveAll(e => e.Result.TriggerId == triggerId && e.Result.Revision <= revision);

    /// <summary>Unexpired results in the order they were queued.</summary>
    public IReadOnlyList<CompanionForwardPayload> Pending(DateTimeOffset now)
    {
        Prune(now);
        var pending = new List<CompanionForwardPayload>();
        pending.AddRange(_entries.Select(e => e.Result));
        // Copies the entries, so later changes to the queue do not show through.
        return new ReadOnlyCollection<CompanionForwardPayload>(pending);
    }

    public int Count(DateTimeOffset now) { Prune(now); return _entries.Count; }
    public void Clear() => _entries.Clear();

    /// <summary>
    /// Expiry is inclusive: an entry queued at t is gone at exactly t + 15 minutes.
    /// </summary>
    public void Prune(DateTimeOffset now) =>
        _entries.RemoveAll(e => now - e.QueuedAt >= Lifetime);
}
